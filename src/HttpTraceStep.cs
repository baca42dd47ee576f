namespace Calravex.BranchAuth.Diagnostics;

/// <summary>
/// One recorded outgoing call, or a check stored as a pseudo-step. Its URL, headers, bodies and
/// error are redacted when the step is made, so a step can be logged or shown as it is.
/// </summary>
/// <param name="Status">Null when the send threw; the log shows it as "error".</param>
public sealed record HttpTraceStep(
    DateTimeOffset StartedUtc,
    string Service,
    string Direction,
    string Method,
    string Url,
    int? Status,
    double DurationMs,
    string? RequestHeaders,
    string? RequestBody,
    string? ResponseHeaders,
    string? ResponseBody,
    string? Error,
    string? TraceId);
