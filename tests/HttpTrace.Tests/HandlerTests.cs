using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using Calravex.BranchAuth.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace HttpTrace.Tests;

/// <summary>Jobs 1 to 3: wiring, tracing each outgoing call, and leaving a call untraced.</summary>
public sealed class HandlerTests
{
    private static HttpResponseMessage Ok(HttpRequestMessage _) => new(HttpStatusCode.OK);

    [Fact]
    public async Task AddHttpTracing_AddsOneHandlerToNamedAndUnnamedClients()
    {
        var service = new TracedService(Ok);

        await service.Client().GetAsync("http://api.test/a");
        await service.Client("billing").GetAsync("http://api.test/b");

        Assert.Equal(2, service.Logs.Lines(4100).Count);
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddHttpTracing(null!));
    }

    [Fact]
    public void ServiceName_PrefersConfigurationThenArgumentThenEntryAssembly()
    {
        static string NameOf(string? configured, string? argument) =>
            new TracedService(Ok, new() { ["HttpTrace:ServiceName"] = configured }, argument)
                .Provider.GetRequiredService<HttpTraceServiceName>().Name;

        Assert.Equal("gateway", NameOf("gateway", "orders"));
        Assert.Equal("orders", NameOf(null, "orders"));
        Assert.Equal(Assembly.GetEntryAssembly()!.GetName().Name, NameOf(null, null));
    }

    [Fact]
    public async Task SendAsync_RecordsOneRedactedStepAndLogsIt()
    {
        var service = new TracedService(_ => new HttpResponseMessage(HttpStatusCode.Created)
        {
            Content = new StringContent("{\"access_token\":\"" + Samples.Jwt + "\"}", Encoding.UTF8, "application/json"),
        });
        using var activity = new Activity("request").Start();
        using var scope = HttpTraceCollector.Begin(out var collector);
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://bob:pw@api.test/token?code=abc&page=2")
        {
            Content = new StringContent("{\"password\":\"hunter2\",\"user\":\"bob\"}", Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new("Bearer", Samples.Jwt);

        using var response = await service.Client().SendAsync(request);

        Assert.Contains(Samples.Jwt, await response.Content.ReadAsStringAsync());
        var step = Assert.Single(collector.Snapshot());
        const string url = "https://api.test/token?code=[redacted]&page=2";
        Assert.Equal(("orders", "out", "POST", url, 201), (step.Service, step.Direction, step.Method, step.Url, step.Status));
        Assert.Contains("Authorization: Bearer [token #", step.RequestHeaders);
        Assert.Contains("Content-Type: application/json; charset=utf-8", step.RequestHeaders);
        Assert.Equal("{\"password\":\"[redacted]\",\"user\":\"bob\"}", step.RequestBody);
        Assert.Contains("Content-Type: application/json", step.ResponseHeaders);
        Assert.Matches(@"^\{""access_token"":""\[token #[0-9a-f]{8} iss=idp sub=alice exp=2023-11-14T22:13:20Z\]""\}$", step.ResponseBody);
        Assert.Null(step.Error);
        Assert.Equal(activity.TraceId.ToHexString(), step.TraceId);
        Assert.StartsWith("HTTP orders -> POST " + url + " => 201 in ", Assert.Single(service.Logs.Lines(4100)));
    }

    [Fact]
    public async Task SendAsync_ThatThrows_RecordsAnErrorStepAndRethrowsTheSameException()
    {
        var thrown = new HttpRequestException("no route for key " + Samples.Opaque);
        var service = new TracedService(_ => throw thrown);
        using var scope = HttpTraceCollector.Begin(out var collector);

        var caught = await Assert.ThrowsAsync<HttpRequestException>(() => service.Client().GetAsync("http://api.test/x"));

        Assert.Same(thrown, caught);
        var step = Assert.Single(collector.Snapshot());
        Assert.Null(step.Status);
        Assert.Equal("HttpRequestException: no route for key [redacted]", step.Error);
        Assert.Contains(" => error in ", Assert.Single(service.Logs.Lines(4100)));
    }

    [Fact]
    public async Task SendAsync_SummarisesBinaryBodiesAndCutsLongOnesAfterRedaction()
    {
        const string text = Samples.Opaque + " and then some more text";
        var service = new TracedService(
            request => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsolutePath == "/logo"
                    ? new ByteArrayContent([1, 2, 3, 4]) { Headers = { ContentType = new("image/png") } }
                    : new StringContent(text),
            },
            new() { ["HttpTrace:MaxBodyChars"] = "12" });
        using var scope = HttpTraceCollector.Begin(out var collector);
        var client = service.Client();

        await client.GetAsync("http://api.test/logo");
        Assert.Equal(text, await client.GetStringAsync("http://api.test/text"));

        var steps = collector.Snapshot();
        Assert.Equal("[binary image/png, 4 bytes]", steps[0].ResponseBody);
        Assert.Equal("[redacted] a…[truncated 22 chars]", steps[1].ResponseBody);
    }

    [Fact]
    public async Task SkippedOrDisabledCalls_GoThroughUntraced()
    {
        var calls = 0;
        var service = new TracedService(_ => { calls++; return new HttpResponseMessage(HttpStatusCode.OK); });
        using var scope = HttpTraceCollector.Begin(out var collector);
        var client = service.Client();

        await client.GetAsync("http://api.test/traced");
        await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://api.test/skipped").SkipHttpTrace());
        service.Configuration["HttpTrace:Enabled"] = "false";
        service.Configuration.Reload();
        await client.GetAsync("http://api.test/disabled");

        Assert.Equal(3, calls);
        Assert.Equal("http://api.test/traced", Assert.Single(collector.Snapshot()).Url);
        Assert.Single(service.Logs.Lines(4100));
    }
}
