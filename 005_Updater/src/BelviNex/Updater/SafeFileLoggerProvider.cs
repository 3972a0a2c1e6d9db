/*
 * Writes log entries as single lines appended to one file, dropping entries below Information and
 * swallowing any failure so logging cannot stop the host. Every logger the provider creates gets
 * the same path and the same lock object, so within the process lines from different categories
 * are written one at a time.
 */
using Microsoft.Extensions.Logging;

namespace BelviNex.Updater;

/// <summary>
/// Log su file, silenzioso in caso di errore: il log è diagnostica e non deve mai bloccare il servizio che applica gli aggiornamenti.
/// </summary>
public sealed class SafeFileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    /// <summary>
    /// Shared by all loggers of this provider and held across the size check, rotation and append,
    /// so no writer appends while another rotates.
    /// </summary>
    private readonly object _gate = new();

    public SafeFileLoggerProvider(string path) => _path = path;

    public ILogger CreateLogger(string categoryName) => new Logger(_path, categoryName, _gate);

    public void Dispose()
    {
    }

    private sealed class Logger : ILogger
    {
        private readonly string _path;
        private readonly string _category;
        private readonly object _gate;

        public Logger(string path, string category, object gate)
        {
            _path = path;
            _category = category;
            _gate = gate;
        }

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            try
            {
                string message = formatter(state, exception);
                string line = $"{DateTimeOffset.UtcNow:O} [{logLevel}] {_category}: {message}";
                if (exception is not null) line += " · " + exception.GetType().Name + ": " + exception.Message;
                lock (_gate)
                {
                    string? dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                    // Past 2 MiB (2,097,152 bytes) the file is renamed to path.1, replacing any
                    // earlier copy, so at most two files exist and the current line starts a fresh
                    // file.
                    if (File.Exists(_path) && new FileInfo(_path).Length > 2 * 1024 * 1024)
                        File.Move(_path, _path + ".1", overwrite: true);
                    File.AppendAllText(_path, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Il log non deve mai interrompere il servizio.
            }
        }
    }
}
