namespace Watchdog.Tests;

/// <summary>
/// Keeps every formatted log line, so tests can look for what the code logged.
/// </summary>
public class TestLogger<T> : ILogger<T>
{
    public List<string> Lines { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (Lines)
            Lines.Add(formatter(state, exception));
    }

    public bool Has(string text)
    {
        lock (Lines)
            return Lines.Any(l => l.Contains(text));
    }
}
