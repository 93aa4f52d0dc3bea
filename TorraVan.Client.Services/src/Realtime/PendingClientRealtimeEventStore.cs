using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Services.Realtime;

/// <summary>
/// Realtime events the service got while the client was away; the client reads them in order and removes each.
/// Both processes share the file; events are deduplicated by MessageId in write order.
/// </summary>
public sealed class PendingClientRealtimeEventStore : PendingItemStore<RealtimeEnvelope>
{
    public PendingClientRealtimeEventStore(string? filePath = null)
        : base(filePath, AppPaths.PendingClientEventsFilePath, item => item.MessageId)
    {
    }

    public void Enqueue(RealtimeEnvelope envelope)
        => Update(events =>
        {
            if (string.IsNullOrWhiteSpace(envelope.MessageId) || !events.Any(item => HasId(item, envelope.MessageId)))
            {
                events.Add(envelope);
            }
        });
}
