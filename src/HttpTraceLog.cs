/*
 * Turns HttpTraceStep records into two Information events under the Calravex.HttpTrace category:
 * event 4100 for HTTP steps and event 4101 for checks. Null fields are replaced with "", "-" or
 * "error", so every placeholder in the templates gets a value.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Calravex.BranchAuth.Diagnostics;

public static partial class HttpTraceLog
{
    public const string Category = "Calravex.HttpTrace";

    [LoggerMessage(EventId = 4100, Level = LogLevel.Information,
        Message = "HTTP {Service} {Arrow} {Method} {Url} => {Status} in {DurationMs} ms trace={TraceId} | request headers: {RequestHeaders} | request body: {RequestBody} | response headers: {ResponseHeaders} | response body: {ResponseBody} | error: {Error}")]
    private static partial void Log(
        ILogger logger, string service, string arrow,
        string method, string url, string status, double durationMs, string traceId,
        string requestHeaders, string requestBody, string responseHeaders, string responseBody, string error);

    /// <summary>
    /// Direction "in" shows as "&lt;-" and any other value shows as "-&gt;". A null Status, which a
    /// failed send leaves, prints "error". The duration is rounded to one decimal place, so 12.347
    /// becomes 12.3.
    /// </summary>
    public static void Write(ILogger logger, HttpTraceStep s) =>
        Log(logger,
            s.Service, s.Direction == "in" ? "<-" : "->",
            s.Method, s.Url, s.Status?.ToString(CultureInfo.InvariantCulture) ?? "error",
            Math.Round(s.DurationMs, 1), s.TraceId ?? "-",
            s.RequestHeaders ?? "", s.RequestBody ?? "",
            s.ResponseHeaders ?? "", s.ResponseBody ?? "", s.Error ?? "");

    [LoggerMessage(EventId = 4101, Level = LogLevel.Information,
        Message = "CHECK {Service} {What}: {Result} | {Detail} | trace={TraceId}")]
    private static partial void LogCheck(
        ILogger logger, string service, string what, string result, string detail, string traceId);

    /// <summary>
    /// A check keeps its name in Url and its detail in RequestBody. HttpTraceCollector.Check sets
    /// 200, which prints "passed", or 403, which prints "refused".
    /// </summary>
    public static void WriteCheck(ILogger logger, HttpTraceStep s) =>
        LogCheck(logger, s.Service, s.Url,
            (s.Status is >= 200 and < 300) ? "passed" : "refused",
            s.RequestBody ?? "", s.TraceId ?? "-");
}
