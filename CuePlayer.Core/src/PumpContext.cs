/*
 * Queues posted continuations until whichever thread calls RunPending runs them in order, while
 * Send runs its callback at once on the caller's thread.
 */
namespace CuePlayer.Core;

using System.Collections.Concurrent;

/// Runs posted continuations on the thread that pumps it.
public sealed class PumpContext : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state) => d(state);

    public void RunPending()
    {
        // TryTake returns at once when empty, so this never blocks, and work posted by a running
        // callback is run in the same call.
        while (queue.TryTake(out var work))
            work.Callback(work.State);
    }
}
