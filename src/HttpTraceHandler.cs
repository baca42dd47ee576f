using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.BranchAuth.Diagnostics;

/// <summary>
/// Captures every outgoing HTTP request a service makes -- method, url, the request and
/// response header sets and the bodies -- redacts them, logs the step, and adds it to
/// <see cref="HttpTraceCollector.Current"/>'s trace when one is in scope.
///
/// <para>Added to every HttpClient by <see cref="HttpTraceExtensions.AddHttpTracing"/>.</para>
///
/// <para><b>Time captured</b>:
///   - StartedUtc: wall-clock time the request was started.
///   - DurationMs: this one SendAsync, including the response body download.</para>
/// </summary>
public sealed class HttpTraceHandler : DelegatingHandler
{
    private readonly IOptionsMonitor<HttpTraceOptions> _options;
    private readonly string _serviceName;
    private readonly ILogger _logger;

    public HttpTraceHandler(IOptionsMonitor<HttpTraceOptions> options, ILoggerFactory loggers, string serviceName)
    {
        _options = options;
        _serviceName = serviceName;
        _logger = loggers.CreateLogger(HttpTraceLog.Category);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        // && binds tighter than ||, so this reads as disabled, or skip set and true.
        if (!options.Enabled || request.Options.TryGetValue(HttpTraceExtensions.SkipKey, out var skip) && skip)
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var startedUtc = DateTimeOffset.UtcNow;
        // Content headers live on HttpContent, not on the request, so both sets are merged to
        // capture Content-Type and Content-Length.
        var requestHeaders = HttpTraceRedactor.RedactHeaders(request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()));

        // The request body is read before the stopwatch starts, so buffering it is not counted in
        // DurationMs.
        var requestBody = await ReadAsync(request.Content, options.MaxBodyChars, cancellationToken).ConfigureAwait(false);
        var swFull = Stopwatch.StartNew();

        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed send is recorded with a null Status, which the log renders as "error", and
            // then rethrown unchanged.
            Record(new HttpTraceStep(
                StartedUtc: startedUtc,
                Service: _serviceName,
                Direction: "out",
                Method: request.Method.Method,
                Url: HttpTraceRedactor.RedactUrl(request.RequestUri),
                Status: null,
                DurationMs: swFull.Elapsed.TotalMilliseconds,
                RequestHeaders: requestHeaders,
                RequestBody: requestBody,
                ResponseHeaders: null,
                ResponseBody: null,
                Error: ex.GetType().Name + ": " + HttpTraceRedactor.RedactText(ex.Message),
                TraceId: Activity.Current?.TraceId.ToHexString()));
            throw;
        }

        // Runs after the handler downstream has returned, so the response body download counts
        // toward DurationMs; a cancellation here throws without recording a step, and the
        // response, which no caller will get, is disposed to release its connection.
        string? responseBody;
        try
        {
            responseBody = await ReadAsync(response.Content, options.MaxBodyChars, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            response.Dispose();
            throw;
        }

        Record(new HttpTraceStep(
            StartedUtc: startedUtc,
            Service: _serviceName,
            Direction: "out",
            Method: request.Method.Method,
            Url: HttpTraceRedactor.RedactUrl(request.RequestUri),
            Status: (int)response.StatusCode,
            DurationMs: swFull.Elapsed.TotalMilliseconds,
            RequestHeaders: requestHeaders,
            RequestBody: requestBody,
            ResponseHeaders: HttpTraceRedactor.RedactHeaders(response.Headers.Concat(response.Content.Headers)),
            ResponseBody: responseBody,
            Error: null,
            TraceId: Activity.Current?.TraceId.ToHexString()));

        return response;
    }

    private void Record(HttpTraceStep step)
    {
        // Every step is logged even when no collector is in scope.
        HttpTraceCollector.Current?.Add(step);
        HttpTraceLog.Write(_logger, step);
    }

    private static async Task<string?> ReadAsync(HttpContent? content, int maxChars, CancellationToken ct)
    {
        if (content == null) return null;

        var type = content.Headers.ContentType?.MediaType;
        // Binary media types are summarised by type and declared length instead of being read; an
        // unknown length shows as "?".
        if (HttpTraceRedactor.IsBinary(type))
            return "[binary " + type + ", " + (content.Headers.ContentLength?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?") + " bytes]";

        // Buffering first lets the caller still read the content after this read consumes it.
        await content.LoadIntoBufferAsync().ConfigureAwait(false);
        var s = await content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return HttpTraceRedactor.RedactBody(type, s, maxChars);
    }
}
