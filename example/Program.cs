// A short console example: one traced call to --url, one skipped call, one check, then the snapshot.
using System.Net.Http.Headers;
using System.Text;
using Calravex.BranchAuth.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
var url = configuration["url"];
if (string.IsNullOrEmpty(url))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- --url URL [--token JWT] [--body JSON] [--HttpTrace:MaxBodyChars N] [--HttpTrace:Enabled false]");
    return 2;
}

var services = new ServiceCollection()
    .AddLogging(b => b.AddConsole())
    .AddHttpTracing(configuration, "example");
services.AddHttpClient();
var provider = services.BuildServiceProvider();
var client = provider.GetRequiredService<IHttpClientFactory>().CreateClient();
var logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger(HttpTraceLog.Category);

IReadOnlyList<HttpTraceStep> steps;
using (HttpTraceCollector.Begin(out var collector))
{
    var succeeded = false;
    var detail = "no response";
    try
    {
        var body = configuration["body"];
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, url);
        if (configuration["token"] is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request);
        succeeded = response.IsSuccessStatusCode;
        detail = "status " + (int)response.StatusCode;

        using var skipped = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, url).SkipHttpTrace());
    }
    catch (HttpRequestException ex)
    {
        // No server there: the traced call has already been recorded as an error step.
        detail = ex.GetType().Name;
    }
    HttpTraceCollector.Check(logger, "example", "first call", succeeded, detail);
    steps = collector.Snapshot();
}

// Disposing the provider flushes the console logger, so the log lines come before the snapshot.
provider.Dispose();
foreach (var step in steps)
    Console.WriteLine(step);
return 0;
