using Calravex.BranchAuth.Diagnostics;

namespace HttpTrace.Tests;

/// <summary>Jobs 4 and 5: collecting one request's trace, and recording pass/fail checks on it.</summary>
public sealed class CollectorTests
{
    private static HttpTraceStep Step(DateTimeOffset started, int status) =>
        new(started, "orders", "out", "GET", "/x", status, 0, null, null, null, null, null, null);

    [Fact]
    public async Task Begin_MakesTheCollectorAmbientAndDisposeRestoresTheOuterOne()
    {
        using (HttpTraceCollector.Begin(out var outer))
        {
            await Task.Run(() => Assert.Same(outer, HttpTraceCollector.Current));
            using (HttpTraceCollector.Begin(out var inner))
                Assert.Same(inner, HttpTraceCollector.Current);
            Assert.Same(outer, HttpTraceCollector.Current);
        }
        Assert.Null(HttpTraceCollector.Current);
    }

    [Fact]
    public void Add_KeepsTheFirstFiftySteps_AndSnapshotOrdersThemByStart()
    {
        var collector = new HttpTraceCollector();

        for (var i = 60; i > 0; i--)
            collector.Add(Step(DateTimeOffset.UnixEpoch.AddSeconds(i), i));

        Assert.Equal(Enumerable.Range(11, HttpTraceCollector.MaxSteps), collector.Snapshot().Select(s => s.Status!.Value));
    }

    [Fact]
    public void Check_RecordsAPseudoStepAndLogsPassedOrRefused()
    {
        var logs = new LogSink();
        var logger = logs.CreateLogger(HttpTraceLog.Category);
        using var scope = HttpTraceCollector.Begin(out var collector);

        HttpTraceCollector.Check(logger, "orders", "branch 12", passed: true, "key " + Samples.Opaque);
        HttpTraceCollector.Check(logger, "orders", "branch 13", passed: false, "no grant");

        var steps = collector.Snapshot();
        Assert.Equal([200, 403], steps.Select(s => s.Status));
        Assert.All(steps, s => Assert.Equal(("check", "CHECK"), (s.Direction, s.Method)));
        Assert.Equal("key [redacted]", steps[0].RequestBody);
        Assert.Equal(
            ["CHECK orders branch 12: passed | key [redacted] | trace=-", "CHECK orders branch 13: refused | no grant | trace=-"],
            logs.Lines(4101));
    }

    [Fact]
    public void Check_OutsideAScopeDoesNothing_AndWithANullLoggerStillRecords()
    {
        var logs = new LogSink();
        HttpTraceCollector.Check(logs.CreateLogger(HttpTraceLog.Category), "orders", "branch", true, "");
        Assert.Empty(logs.Lines(4101));

        using var scope = HttpTraceCollector.Begin(out var collector);
        HttpTraceCollector.Check(null!, "orders", "branch", true, "");
        Assert.Single(collector.Snapshot());
    }
}
