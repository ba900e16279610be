/*
 * Holds one entry per enabled controller that has a node, and each entry keeps its own management
 * client, a cloned controller and its latest observation. A background loop polls every entry once
 * at start and then every second. Each poll first takes one of four shared slots and then the
 * entry's own gate, so at most four nodes are polled at once and a poll never overlaps an
 * operation run through WithClientAsync on the same node: a node busy with one is skipped until the
 * next round. Controllers and observations are
 * replaced whole with volatile writes, so Snapshot reads complete records without a lock.
 */
using System.Collections.Concurrent;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.ArtNet;

public sealed partial class NodeRegistry : IAsyncDisposable
{
    /// <summary>
    /// Per-node state: Controller and Observation are plain fields so they can be swapped whole
    /// with Volatile, and Gate serialises all work on this node.
    /// </summary>
    private sealed class Entry
    {
        public Entry(Controller controller, NodeManagementClient client)
        {
            Controller = controller;
            Client = client;
            // Starts as DISCOVERED with empty details until the first poll replaces it.
            Observation = new NodeObservation(controller.Id, NodeState.DISCOVERED, null, null, null, 0, "");
        }
        public Controller Controller;
        public NodeManagementClient Client { get; }
        public NodeObservation Observation;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }
    private readonly ConcurrentDictionary<Guid, Entry> entries = new();
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task loop;
    private readonly SemaphoreSlim concurrency = new(4);

    public NodeRegistry(IEnumerable<Controller> controllers,
        Func<Controller, NodeManagementClient>? factory = null, bool startPolling = true)
    {
        // Disabled controllers and those without a node are never registered, so later lookups by
        // their id throw.
        foreach (Controller source in controllers.Where(c => c.Node is not null && c.Enabled))
        {
            // The stored clone keeps later changes to the caller's object out of the registry.
            Controller controller = NodeJson.Clone(source);
            NodeManagementClient client = factory?.Invoke(controller)
                ?? new NodeManagementClient(source.IpAddress, source.Node!.ManagementPort, source.Node.UseHttps);
            // Set even when the factory built the client, so every client carries the configured
            // node id.
            client.ExpectedNodeId = source.Node!.NodeId;
            entries[source.Id] = new Entry(controller, client);
        }
        // With startPolling false no loop runs, and polling happens only through explicit
        // PollOnceAsync calls.
        loop = startPolling ? Task.Run(RunAsync) : Task.CompletedTask;
    }

    public NodeObservation[] Snapshot => entries.Values.Select(e => Volatile.Read(ref e.Observation)).ToArray();
    /// <summary>
    /// Throws KeyNotFoundException for an unknown id; only State changes and the rest of the last
    /// observation is kept.
    /// </summary>
    public void MarkUpdating(Guid id) { var e = entries[id]; var o = Volatile.Read(ref e.Observation); Volatile.Write(ref e.Observation, o with { State = NodeState.UPDATING }); }
    public bool Reconfigure(IEnumerable<Controller> controllers)
    {
        Controller[] configured = controllers.Where(c => c.Node is not null && c.Enabled).ToArray();
        // Succeeds only if the ids are the same and each node's address, port, HTTPS flag and node
        // id are unchanged, because clients are built once from those values. Otherwise it returns
        // false and changes nothing, e.g. the same two controllers with one port moved from 80 to
        // 8080.
        if (configured.Length != entries.Count || configured.Any(c => !entries.TryGetValue(c.Id, out var e)
            || e.Controller.IpAddress != c.IpAddress || e.Controller.Node!.ManagementPort != c.Node!.ManagementPort
            || e.Controller.Node.UseHttps != c.Node.UseHttps || e.Controller.Node.NodeId != c.Node.NodeId)) return false;
        foreach (var controller in configured)
        {
            var entry = entries[controller.Id];
            // Other settings are taken in place, and each observation drops back to DISCOVERED until
            // the next poll.
            Volatile.Write(ref entry.Controller, NodeJson.Clone(controller));
            var current = Volatile.Read(ref entry.Observation);
            Volatile.Write(ref entry.Observation, current with { State = NodeState.DISCOVERED });
        }
        return true;
    }
    /// <summary>
    /// Returns the client without taking the gate, so calls made through it are not serialised with
    /// polls.
    /// </summary>
    public NodeManagementClient Client(Guid controllerId) => entries[controllerId].Client;

    /// <summary>A műveletek sorosak maradnak egy csomóponton belül, de a lassú csomópont nem tartja fel a többieket.</summary>
    public async Task<T> WithClientAsync<T>(Guid id, Func<NodeManagementClient, Task<T>> operation)
    {
        var entry = entries[id];
        // Waiting is cancelled once the registry is disposed, so a queued operation then throws
        // OperationCanceledException.
        await entry.Gate.WaitAsync(cancellation.Token);
        try { return await operation(entry.Client); }
        finally { entry.Gate.Release(); }
    }

    private async Task RunAsync()
    {
        try
        {
            // Polls at once instead of waiting for the first one-second tick.
            await PollOnceAsync(cancellation.Token);
            while (await Task.Delay(1000, cancellation.Token).ContinueWith(t => !t.IsCanceled))
                await PollOnceAsync(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    public async Task PollOnceAsync(CancellationToken token = default)
        => await Task.WhenAll(entries.Values.Select(async entry =>
        {
            // The shared slot is taken before the node gate; a node busy with an operation is
            // skipped this round, so it neither holds a slot nor holds up the other nodes.
            await concurrency.WaitAsync(token);
            try { if (!await entry.Gate.WaitAsync(0, token)) return; try { await PollAsync(entry, token); } finally { entry.Gate.Release(); } }
            finally { concurrency.Release(); }
        }));

    public async ValueTask DisposeAsync()
    {
        // The loop is awaited before clients are disposed, so no poll is still using them.
        cancellation.Cancel(); await loop;
        // Taking each gate first lets any running operation on that node finish before its client
        // is disposed.
        foreach (Entry entry in entries.Values) { await entry.Gate.WaitAsync(); entry.Client.Dispose(); entry.Gate.Release(); entry.Gate.Dispose(); }
        cancellation.Dispose();
        concurrency.Dispose();
    }
}
