/*
 * Provides one process-wide logger, created on first use. It stamps each entry with the time and
 * level, keeps the newest 400 lines in a concurrent queue for Snapshot, and passes the same text
 * to AppendToFile. A separate map keeps the latest text for each status key. Changed fires on the
 * calling thread after every write, status update and clear.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace weibianji.App.Infrastructure;

/// <summary>运行诊断日志：内存中保留最近若干行供诊断面板查询，并追加写入日志目录。</summary>
public sealed partial class WindowDiagnosticLogger
{
    private const int MaxMemoryLines = 400;

    private static readonly Lazy<WindowDiagnosticLogger> LazyInstance = new(() => new WindowDiagnosticLogger());

    public static WindowDiagnosticLogger Instance => LazyInstance.Value;

    private readonly ConcurrentQueue<string> _lines = new();
    private readonly ConcurrentDictionary<string, string> _status = new(StringComparer.Ordinal);
    private readonly object _fileLock = new();
    private string? _logDirectory;

    public event Action? Changed;

    public void Configure(string logDirectory)
    {
        // The directory is assigned before it is created, so a failure can clear it back to null
        // before the warning is logged.
        _logDirectory = logDirectory;
        try
        {
            Directory.CreateDirectory(logDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logDirectory = null;
            Warn("日志目录不可用：" + ex.Message);
        }
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null)
    {
        Write("ERROR", exception is null ? message : message + " | " + exception.GetType().Name + ": " + exception.Message);
    }

    public void SetStatus(string key, string value)
    {
        // Overwrites any earlier value for the same key.
        _status[key] = value;
        Changed?.Invoke();
    }

    public string GetStatus(string key, string fallback = "") => _status.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Returns a copy in oldest-first order, so callers can read it while writes continue.
    /// </summary>
    public IReadOnlyList<string> Snapshot() => _lines.ToArray();

    public void Clear()
    {
        while (_lines.TryDequeue(out _))
        {
        }
        Changed?.Invoke();
    }

    private void Write(string level, string message)
    {
        // Uses local time with milliseconds and UTC offset, formatted with the invariant culture.
        var formatted = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} [{level}] {message}");
        _lines.Enqueue(formatted);
        // Drops the oldest lines from the front until no more than 400 remain.
        while (_lines.Count > MaxMemoryLines && _lines.TryDequeue(out _))
        {
        }

        AppendToFile(formatted);
        Changed?.Invoke();
    }
}
