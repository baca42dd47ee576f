using Calravex.BranchAuth.Diagnostics;
using Microsoft.Extensions.Logging;

namespace HttpTrace.Tests;

/// <summary>A logger provider that keeps the lines it is given, so a test can read what was logged.</summary>
public sealed class LogSink : ILoggerProvider
{
    private readonly List<(string Category, int EventId, string Line)> _lines = [];

    /// <summary>The formatted lines logged under this event id and category, in order.</summary>
    public IReadOnlyList<string> Lines(int eventId, string category = HttpTraceLog.Category)
    {
        lock (_lines)
            return _lines.Where(l => l.EventId == eventId && l.Category == category).Select(l => l.Line).ToList();
    }

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(LogSink sink, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (sink._lines)
                sink._lines.Add((category, eventId.Id, formatter(state, exception)));
        }
    }
}
