using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Calravex.BranchAuth.Diagnostics;

/// <summary>
/// A per-request list of <see cref="HttpTraceStep"/>s, shared with <see cref="HttpTraceHandler"/>
/// through an <see cref="AsyncLocal{T}"/> so every outgoing call made while the collector is
/// in scope is recorded on it.
/// </summary>
public sealed class HttpTraceCollector
{
    /// <summary>
    /// The trace ID of the activity that was current when the collector was created, if any.
    /// </summary>
    public string TraceId { get; }

    /// <summary>
    /// Steps past this count are dropped rather than stored, so a chatty request cannot grow its
    /// trace without bound.
    /// </summary>
    public const int MaxSteps = 50;

    /// <summary>
    /// ConcurrentQueue plus a separate counter, so the cap check does not walk the collection.
    /// </summary>
    private readonly ConcurrentQueue<HttpTraceStep> _steps = new();
    /// <summary>
    /// Counts every Add attempt, including dropped ones, so it can exceed MaxSteps while the queue
    /// never does.
    /// </summary>
    private int _count;

    /// <summary>
    /// AsyncLocal flows to awaited continuations and child tasks, so calls started later in the
    /// same request see this collector; changes made inside a child do not flow back.
    /// </summary>
    private static readonly AsyncLocal<HttpTraceCollector?> CurrentCollector = new();

    public static HttpTraceCollector? Current => CurrentCollector.Value;

    /// <summary>
    /// Sets the ambient collector for the calling async context. The returned IDisposable
    /// restores whatever was there before on Dispose, so a nested Begin doesn't clobber its
    /// parent's collector.
    /// </summary>
    public static IDisposable Begin(out HttpTraceCollector collector)
    {
        var previous = CurrentCollector.Value;
        collector = new HttpTraceCollector();
        CurrentCollector.Value = collector;
        return new Restore(previous);
    }

    /// <summary>Adds a step; steps beyond <see cref="MaxSteps"/> are dropped.</summary>
    public void Add(HttpTraceStep step)
    {
        // Increment-then-compare lets concurrent callers race without a lock: exactly the first
        // MaxSteps increments enqueue.
        if (Interlocked.Increment(ref _count) <= MaxSteps)
            _steps.Enqueue(step);
    }

    /// <summary>
    /// Steps from parallel calls can be enqueued out of start order, so the snapshot re-sorts by
    /// StartedUtc; the queue itself is left untouched.
    /// </summary>
    public IReadOnlyList<HttpTraceStep> Snapshot() =>
        _steps.OrderBy(s => s.StartedUtc).ToList();

    /// <summary>
    /// Records one pass/fail check on the ambient trace and logs it via WriteCheck. Does
    /// nothing when no collector is in scope.
    /// </summary>
    public static void Check(ILogger logger, string service, string what, bool passed, string detail)
    {
        // Outside a Begin scope checks are neither stored nor logged, not just unstored.
        var collector = Current;
        if (collector == null) return;

        // A check is stored as a pseudo-step: passed maps to 200 and failed to 403, which
        // WriteCheck turns back into passed or refused.
        var step = new HttpTraceStep(
            StartedUtc: DateTimeOffset.UtcNow,
            Service: service,
            Direction: "check",
            Method: "CHECK",
            Url: what,
            Status: passed ? 200 : 403,
            DurationMs: 0,
            RequestHeaders: null,
            RequestBody: HttpTraceRedactor.RedactText(detail),
            ResponseHeaders: null,
            ResponseBody: null,
            Error: null,
            TraceId: Activity.Current?.TraceId.ToHexString() ?? collector.TraceId);

        collector.Add(step);
        // A null logger still records the step on the trace, only the log line is skipped.
        if (logger != null) HttpTraceLog.WriteCheck(logger, step);
    }

    public HttpTraceCollector() =>
        TraceId = Activity.Current?.TraceId.ToHexString();

    private sealed class Restore : IDisposable
    {
        private readonly HttpTraceCollector? _previous;
        public Restore(HttpTraceCollector? previous) => _previous = previous;
        /// <summary>
        /// Restores the previous value rather than null, so nested scopes unwind correctly;
        /// disposing out of order leaves whichever previous value was captured.
        /// </summary>
        public void Dispose() => CurrentCollector.Value = _previous;
    }
}
