using Calravex.BranchAuth.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HttpTrace.Tests;

/// <summary>
/// A service joined to the library as a real one is: AddLogging, AddHttpTracing and AddHttpClient.
/// Only the primary handler, which answers in place of a server, and the log sink are the test's own.
/// </summary>
public sealed class TracedService
{
    public LogSink Logs { get; } = new();
    public IConfigurationRoot Configuration { get; }
    public ServiceProvider Provider { get; }

    public TracedService(
        Func<HttpRequestMessage, HttpResponseMessage> answer,
        Dictionary<string, string?>? settings = null,
        string? serviceName = "orders")
    {
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build();
        var services = new ServiceCollection();
        services.AddLogging(b => b.AddProvider(Logs));
        services.AddHttpTracing(Configuration, serviceName);
        services.AddHttpClient();
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => new Answering(answer)));
        Provider = services.BuildServiceProvider();
    }

    /// <summary>A client from IHttpClientFactory; the empty name is the unnamed client.</summary>
    public HttpClient Client(string name = "") =>
        Provider.GetRequiredService<IHttpClientFactory>().CreateClient(name);

    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
