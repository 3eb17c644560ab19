using System.Collections.Concurrent;

namespace RenteZo.Tests;

/// <summary>
/// A stand-in for the app's UI thread in view-model tests: one thread runs the test body and everything
/// posted to its SynchronizationContext, in order, as the dispatcher does in the app.
/// </summary>
sealed class UiThread : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state)
    {
        try { _queue.Add((d, state)); } catch (InvalidOperationException) { /* the test is over */ }
    }

    public static Task RunAsync(Func<Task> body)
    {
        var ui = new UiThread();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(ui);
            ui.Post(async _ =>
            {
                try { await body(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
                ui._queue.CompleteAdding();
            }, null);
            foreach (var (d, s) in ui._queue.GetConsumingEnumerable()) d(s);
        }) { IsBackground = true };
        thread.Start();
        return done.Task;
    }

    /// <summary>Waits (on the UI thread, letting posted work run) until the condition holds, at most five seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var t = DateTime.UtcNow; !condition(); await Task.Delay(20))
            if (DateTime.UtcNow - t > TimeSpan.FromSeconds(5)) throw new TimeoutException("condition not met");
    }
}
