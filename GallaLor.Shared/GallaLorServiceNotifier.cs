/*
 * Signals a local listening process over a named pipe by writing one "queue_changed" line. Calls
 * return at once while the send runs on the thread pool, and a one-slot semaphore lets only one
 * send run at a time, dropping requests that arrive meanwhile. Connecting, writing and flushing
 * share one 350 ms deadline, and every exception is discarded.
 */
using System.IO.Pipes;
using System.Text;

namespace GallaLor;

public static class GallaLorServiceNotifier
{
    private const string PipeName = "GallaLorSyncService";
    private static readonly SemaphoreSlim NotifyGate = new SemaphoreSlim(1, 1);

    public static void NotifyQueueChanged()
    {
        _ = Task.Run(NotifyQueueChangedInternalAsync);
    }

    public static async Task NotifyQueueChangedAsync()
    {
        NotifyQueueChanged();
        // Completes once the send has started, not when it is delivered.
        await Task.CompletedTask;
    }

    private static async Task NotifyQueueChangedInternalAsync()
    {
        if (!await NotifyGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(350));
            using var pipe = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out,
                PipeOptions.Asynchronous);

            await pipe.ConnectAsync(cancellationTokenSource.Token);

            var payload = Encoding.UTF8.GetBytes("queue_changed\n");
            await pipe.WriteAsync(payload, 0, payload.Length, cancellationTokenSource.Token);
            await pipe.FlushAsync(cancellationTokenSource.Token);
        }
        catch
        {
        }
        finally
        {
            NotifyGate.Release();
        }
    }
}
