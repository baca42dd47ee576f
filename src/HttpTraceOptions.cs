namespace Calravex.BranchAuth.Diagnostics;

/// <summary>
/// Settings bound from the <c>HttpTrace</c> configuration section. The defaults trace every call,
/// so a service that has no such section is still traced.
/// </summary>
public sealed class HttpTraceOptions
{
    /// <summary>False turns tracing off for later requests, without a restart.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Bodies are cut to this many characters after redaction, so a log line stays bounded.</summary>
    public int MaxBodyChars { get; set; } = 4096;

    /// <summary>Takes precedence over the name a service passes to AddHttpTracing.</summary>
    public string? ServiceName { get; set; }
}
