/*
 * Binds tracing options from the "HttpTrace" configuration section, registers one service name for
 * the whole container, and adds an HttpTraceHandler to every HttpClient the factory builds.
 * SkipHttpTrace sets a request option that the handler reads to send a request through without
 * recording or logging it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.BranchAuth.Diagnostics;

/// <summary>
/// Wires <see cref="HttpTraceHandler"/> into every HttpClient a service creates.
/// </summary>
public static class HttpTraceExtensions
{
    public static readonly HttpRequestOptionsKey<bool> SkipKey = new("Calravex.HttpTrace.Skip");

    public static IServiceCollection AddHttpTracing(
        this IServiceCollection services,
        IConfiguration configuration,
        string? serviceName = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        services.AddOptions<HttpTraceOptions>().Bind(configuration.GetSection("HttpTrace"));
        // Name fallback order: configured ServiceName, then the serviceName argument, then the
        // entry assembly's name, then "service". For example, with no config value and a null
        // argument, the entry assembly name is used.
        services.AddSingleton(sp => new HttpTraceServiceName(
            sp.GetRequiredService<IOptions<HttpTraceOptions>>().Value.ServiceName
            ?? serviceName
            ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name
            ?? "service"));

        // ConfigureAll reaches every named client. Options come through IOptionsMonitor, so the
        // handler reads Enabled on each request.
        services.ConfigureAll<HttpClientFactoryOptions>(o =>
            o.HttpMessageHandlerBuilderActions.Add(builder =>
                builder.AdditionalHandlers.Add(new HttpTraceHandler(
                    builder.Services.GetRequiredService<IOptionsMonitor<HttpTraceOptions>>(),
                    builder.Services.GetRequiredService<ILoggerFactory>(),
                    builder.Services.GetRequiredService<HttpTraceServiceName>().Name))));

        return services;
    }

    /// <summary>
    /// Marks a request so <see cref="HttpTraceHandler"/> neither records nor logs it.
    /// </summary>
    public static HttpRequestMessage SkipHttpTrace(this HttpRequestMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Options.Set(SkipKey, true);
        return request;
    }
}
