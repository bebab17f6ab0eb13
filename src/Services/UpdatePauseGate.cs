/*
 * Pauses update work at checkpoints: Pause arms a shared task, WaitAsync awaits it, and Resume
 * completes it.
 */
using System.Threading.Tasks;

namespace Alretix.Updater.Services;

public sealed class UpdatePauseGate
{
    private readonly object syncRoot = new();
    private TaskCompletionSource? pauseSource;

    public void Pause()
    {
        // Repeated Pause calls keep one task. Asynchronous continuations keep Resume from running
        // waiters inline.
        lock (syncRoot)
            pauseSource ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? source;
        lock (syncRoot)
        {
            source = pauseSource;
            pauseSource = null;
        }

        source?.TrySetResult();
    }

    public async Task WaitAsync()
    {
        // Loops because Pause may be called again after the awaited task completes.
        while (true)
        {
            Task? waitTask;
            lock (syncRoot)
                waitTask = pauseSource?.Task;

            if (waitTask is null)
                return;

            await waitTask.ConfigureAwait(false);
        }
    }
}
