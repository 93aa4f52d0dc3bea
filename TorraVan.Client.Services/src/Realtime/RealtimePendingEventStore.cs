using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Services.Realtime;

/// <summary>
/// The bridge's queue of events not yet delivered to the client, saved whole so a restart resumes it in order.
/// </summary>
public sealed class RealtimePendingEventStore
{
    private readonly string _filePath;
    private readonly object _sync = new();

    public RealtimePendingEventStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(AppPaths.StateRoot, "realtime-bridge-pending.json");
    }

    /// <summary>
    /// An empty list when the file is missing or unreadable; never throws.
    /// </summary>
    public List<RealtimeEnvelope> Load()
    {
        try
        {
            return StateFileStore.Read<List<RealtimeEnvelope>>(_filePath) ?? new List<RealtimeEnvelope>();
        }
        catch
        {
            return new List<RealtimeEnvelope>();
        }
    }

    /// <summary>
    /// Replaces the stored queue with the given snapshot.
    /// </summary>
    public void Save(IReadOnlyCollection<RealtimeEnvelope> envelopes)
    {
        lock (_sync)
        {
            StateFileStore.Write(_filePath, envelopes);
        }
    }
}
