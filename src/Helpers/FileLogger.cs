/*
 * Writes log lines to a main file that is emptied each time a logger is constructed. It also keeps
 * every message in memory for GetTail. The uid overloads also append the same line to a file under
 * a logs subfolder, named after that uid, which keeps its lines across runs. Writers for these
 * per-uid files open on first use and stay cached until Dispose. Writes, tail reads, per-uid file
 * reads and disposal all take the same lock, so the files and the in-memory list stay in the same
 * order.
 */
using System.Collections.Concurrent;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Services;

namespace PelreZo.Flux.Helpers;

using PelreZo.Flux.Models;

public class FileLogger : ILogger, IDisposable
{
    private readonly string _logPath;
    private readonly string _logsDirectory;
    private StreamWriter? _writer;
    private bool _disposed;
    private readonly object _lock = new();
    /// <summary>
    /// Holds every message written since construction, in write order; GetTail copies from its end.
    /// </summary>
    private readonly List<LogMessage> _messages = new();
    private readonly ConcurrentDictionary<Guid, StreamWriter> _uidWriters = new();

    public FileLogger(SettingsService settingsService)
    {
        _logPath = Path.Combine(DirectoryHelper.DataDirectory, "PelreZoFlux.log");
        _logsDirectory = Path.Combine(DirectoryHelper.DataDirectory, "logs");
        lock (_lock)
        {
            // FileMode.Create empties the previous run's main log, FileShare.ReadWrite lets other
            // readers open the file while it is held, and AutoFlush sends each line to disk as
            // soon as it is written.
            _writer = new StreamWriter(
                new FileStream(_logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                leaveOpen: false) { AutoFlush = true };
            Directory.CreateDirectory(_logsDirectory);
        }
    }

    private string GetUidLogPath(Guid uid) => Path.Combine(_logsDirectory, $"{uid}.log");

    private StreamWriter GetUidWriter(Guid uid)
    {
        // Only called under _lock, so in this class the factory opens each uid's file once;
        // FileMode.Append adds to lines from earlier runs.
        return _uidWriters.GetOrAdd(uid, id => new StreamWriter(
            new FileStream(GetUidLogPath(id), FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
            leaveOpen: false) { AutoFlush = true });
    }

    private void Write(LogMessage message)
    {
        if (_disposed)
            return;
        lock (_lock)
        {
            _messages.Add(message);
            // Lines take the form "yyyy-MM-dd HH:mm:ss.fff [Warning] text", using local time from
            // DateTime.Now.
            _writer?.WriteLine($"{message.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{message.Severity}] {message.Message}");
        }
    }

    private void Write(LogMessage message, Guid uid)
    {
        // Both writes happen under the same lock, so the main log and the per-uid log receive
        // lines in the same order. Disposed is checked under it too, so no writer opens after
        // Dispose.
        lock (_lock)
        {
            if (_disposed)
                return;
            _messages.Add(message);
            _writer?.WriteLine($"{message.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{message.Severity}] {message.Message}");
            GetUidWriter(uid).WriteLine($"{message.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{message.Severity}] {message.Message}");
        }
    }

    public void ILog(string message)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Info, Message = message });
    }
    public void ILog(string message, Guid uid)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Info, Message = message }, uid);
    }

    /// <summary>
    /// Changes the Severity of the caller's own object before it is stored, so the caller sees Info
    /// afterwards too.
    /// </summary>
    public void Raw(LogMessage message)
    {
        // Force Info level
        message.Severity = LogSeverity.Info;
        Write(message);
    }

    public void DLog(string message)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Debug, Message = message });
    }
    public void DLog(string message, Guid uid)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Debug, Message = message }, uid);
    }

    public void WLog(string message)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Warning, Message = message });
    }
    public void WLog(string message, Guid uid)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Warning, Message = message }, uid);
    }

    public void ELog(string message)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Error, Message = message });
    }
    public void ELog(string message, Guid uid)
    {
        Write(new LogMessage { Timestamp = DateTime.Now, Severity = LogSeverity.Error, Message = message }, uid);
    }

    /// <summary>
    /// With 120 stored messages and length 50, GetRange(70, 50) returns the newest 50; with 30
    /// stored, all 30 are copied. Both branches return a new list.
    /// </summary>
    public IReadOnlyList<LogMessage> GetTail(int length = 50)
    {
        lock (_lock)
        {
            if (_messages.Count <= length)
                return _messages.ToList();

            return _messages.GetRange(_messages.Count - length, length);
        }
    }

    /// <summary>
    /// Opening with FileShare.ReadWrite lets the read succeed while the cached writer still holds
    /// the file; a missing file or a read error gives an empty string.
    /// </summary>
    public string GetFileLog(Guid uid)
    {
        lock (_lock)
        {
            var logFile = GetUidLogPath(uid);
            if (!File.Exists(logFile))
                return string.Empty;

            try
            {
                using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before taking the lock, so Write calls that begin afterwards return early and do not
        // add to the list or the files.
        _disposed = true;
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
            foreach (var w in _uidWriters.Values)
                w.Dispose();
            _uidWriters.Clear();
        }
    }
}
