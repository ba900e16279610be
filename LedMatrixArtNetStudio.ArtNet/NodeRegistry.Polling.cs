/*
 * The polling part of NodeRegistry: one poll reads a node's info (once) and status over its
 * management client and replaces the entry's observation. The node's own state string names the
 * NodeState (READY, RUNNING...). A failed poll keeps the last info, status and last-seen time and
 * counts the failure: a node seen before shows DEGRADED for its first two failures, then OFFLINE;
 * a node marked UPDATING stays so while its firmware update runs.
 */
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.ArtNet;

public sealed partial class NodeRegistry
{
    private static async Task PollAsync(Entry entry, CancellationToken token)
    {
        var previous = Volatile.Read(ref entry.Observation);
        try
        {
            var info = previous.Info ?? await entry.Client.GetInfoAsync(token);
            var status = await entry.Client.GetStatusAsync(token);
            var state = Enum.TryParse<NodeState>(status.State, out var reported) ? reported : NodeState.ERROR;
            Volatile.Write(ref entry.Observation, new NodeObservation(entry.Controller.Id, state, info, status, DateTimeOffset.UtcNow, 0, ""));
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            Volatile.Write(ref entry.Observation, previous with
            {
                State = previous.State == NodeState.UPDATING ? NodeState.UPDATING
                    : previous.LastSeen is not null && previous.ConsecutiveFailures < 2 ? NodeState.DEGRADED : NodeState.OFFLINE,
                ConsecutiveFailures = previous.ConsecutiveFailures + 1,
                Error = ex.Message
            });
        }
    }
}
