namespace Calravex.BranchAuth.Diagnostics;

/// <summary>
/// The service name resolved once by AddHttpTracing and handed to every HttpTraceHandler, so all
/// steps of a service carry the same name.
/// </summary>
public sealed record HttpTraceServiceName(string Name);
