using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Core.Logging;

/// <summary>
/// Structured log of one process run. Each entry is appended to this run's file under
/// AppPaths.LogsRoot and kept in memory (the newest maxEntries) for upload. Thread-safe; a call
/// never throws, because callers log from inside catch blocks.
/// </summary>
public sealed class ClientLogService
{
    private static readonly JsonSerializerOptions IndentedOptions = new() { WriteIndented = true };
    private readonly object _syncRoot = new();
    private readonly Queue<ClientLogEntry> _entries = new();
    private readonly int _maxEntries;

    public ClientLogService(string source, int maxEntries = 1000)
    {
        Source = string.IsNullOrWhiteSpace(source) ? "client" : source.Trim();
        _maxEntries = Math.Max(1, maxEntries);
        SessionId = Guid.NewGuid().ToString("N");
        StartedAt = DateTimeOffset.Now;
        try
        {
            LogFilePath = Path.Combine(AppPaths.LogsRoot, $"{Source}-{StartedAt:yyyyMMdd-HHmmss}-{Process.GetCurrentProcess().Id}.log");
        }
        catch
        {
            LogFilePath = string.Empty;
        }
    }

    public string Source { get; }

    /// <summary>Id of this run, sent as session_id when its logs are uploaded.</summary>
    public string SessionId { get; }

    public DateTimeOffset StartedAt { get; }

    /// <summary>This run's log file; empty when the log folder could not be resolved.</summary>
    public string LogFilePath { get; }

    public void Info(string eventType, string message, IReadOnlyDictionary<string, object?>? data = null)
        => Write("info", eventType, message, data, null);

    public void Warning(string eventType, string message, IReadOnlyDictionary<string, object?>? data = null)
        => Write("warning", eventType, message, data, null);

    public void Error(string eventType, string message, IReadOnlyDictionary<string, object?>? data = null, Exception? exception = null)
        => Write("error", eventType, message, data, exception);

    /// <summary>The entries kept in memory, oldest first.</summary>
    public IReadOnlyList<ClientLogEntry> GetEntriesSnapshot()
    {
        lock (_syncRoot)
        {
            return _entries.ToList();
        }
    }

    public ClientLogUploadPackage CreateUploadPackage(string clientVersion)
        => new()
        {
            SessionId = SessionId,
            ClientVersion = clientVersion ?? string.Empty,
            Logs = GetEntriesSnapshot().ToList(),
        };

    private void Write(string level, string eventType, string message, IReadOnlyDictionary<string, object?>? data, Exception? exception)
    {
        try
        {
            var entry = new ClientLogEntry
            {
                Timestamp = DateTimeOffset.Now.ToString("O"),
                Level = level,
                EventType = eventType ?? string.Empty,
                Message = message ?? string.Empty,
                Details = BuildDetails(data, exception),
            };
            var text = new StringBuilder()
                .Append(entry.Timestamp).Append(" [").Append(level.ToUpperInvariant()).Append("] ")
                .Append(Source).Append(' ').Append(entry.EventType).Append(": ").Append(entry.Message)
                .AppendLine();
            if (entry.Details is not null)
            {
                text.AppendLine("details:").AppendLine(entry.Details.ToJsonString(IndentedOptions));
            }

            lock (_syncRoot)
            {
                _entries.Enqueue(entry);
                while (_entries.Count > _maxEntries)
                {
                    _entries.Dequeue();
                }

                if (LogFilePath.Length > 0)
                {
                    File.AppendAllText(LogFilePath, text.ToString(), Encoding.UTF8);
                }
            }
        }
        catch
        {
            // Logging must never replace the caller's own exception or flow.
        }
    }

    /// <summary>
    /// Values are copied as JSON now, so later changes to the caller's objects do not alter the
    /// entry; a value that cannot be serialised is kept as its text. The exception goes under
    /// "traceback".
    /// </summary>
    private static JsonObject? BuildDetails(IReadOnlyDictionary<string, object?>? data, Exception? exception)
    {
        if (data is not { Count: > 0 } && exception is null)
        {
            return null;
        }

        var details = new JsonObject();
        if (data is not null)
        {
            foreach (var pair in data)
            {
                JsonNode? value;
                try
                {
                    value = pair.Value is null ? null : JsonSerializer.SerializeToNode(pair.Value, pair.Value.GetType());
                }
                catch
                {
                    value = JsonValue.Create(pair.Value?.ToString());
                }

                details[pair.Key] = value;
            }
        }

        if (exception is not null)
        {
            details["exception_type"] = exception.GetType().FullName;
            details["exception_message"] = exception.Message;
            details["traceback"] = exception.ToString();
        }

        return details;
    }
}

public sealed class ClientLogEntry
{
    /// <summary>ISO-8601 time with offset.</summary>
    public string Timestamp { get; set; } = string.Empty;

    /// <summary>"info", "warning" or "error".</summary>
    public string Level { get; set; } = string.Empty;

    public string EventType { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public JsonObject? Details { get; set; }
}

/// <summary>The body of POST /client-logs: one run's entries.</summary>
public sealed class ClientLogUploadPackage
{
    public string SessionId { get; set; } = string.Empty;

    public string ClientVersion { get; set; } = string.Empty;

    public List<ClientLogEntry> Logs { get; set; } = new();
}
