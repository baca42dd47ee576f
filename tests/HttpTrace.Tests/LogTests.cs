using Calravex.BranchAuth.Diagnostics;

namespace HttpTrace.Tests;

/// <summary>Job 7: writing a step or a check to a log.</summary>
public sealed class LogTests
{
    [Fact]
    public void Write_ShowsTheInboundArrowAnErrorStatusAndEmptyNulls_WriteCheckPassesAny2xx()
    {
        var logs = new LogSink();
        var logger = logs.CreateLogger(HttpTraceLog.Category);
        var step = new HttpTraceStep(DateTimeOffset.UnixEpoch, "orders", "in", "GET", "/x", null, 1.26, null, null, null, null, "boom", null);

        HttpTraceLog.Write(logger, step);
        HttpTraceLog.WriteCheck(logger, step with { Status = 204 });

        Assert.Equal(
            "HTTP orders <- GET /x => error in 1.3 ms trace=- | request headers:  | request body:  | response headers:  | response body:  | error: boom",
            Assert.Single(logs.Lines(4100)));
        Assert.Equal("CHECK orders /x: passed |  | trace=-", Assert.Single(logs.Lines(4101)));
    }
}
