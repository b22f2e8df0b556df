/*
 * Runs one pane's PtySession and hands its output to the UI dispatcher one batch at a time. Output
 * events push into a bounded queue, and a background loop drains up to about 64K characters and
 * posts them. The loop then waits for Acknowledge before taking the next batch. Once the session
 * exits and the queue is drained, the loop posts the exit code.
 */
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Threading;

namespace Deck;

/// <summary>Owns one native terminal session for a single pane.</summary>
internal sealed class PaneConnection : IDisposable
{
    private readonly PtySession terminal = new();
    /// <summary>
    /// Bounded to 32 chunks: when the queue is full, QueueOutput blocks the session's reader
    /// thread, which throttles the shell instead of dropping data.
    /// </summary>
    private readonly Channel<string> output = Channel.CreateBounded<string>(32);
    private readonly CancellationTokenSource closed = new();
    /// <summary>
    /// Starts at zero with a maximum of one, so the loop waits for the UI to acknowledge each batch
    /// before sending another.
    /// </summary>
    private readonly SemaphoreSlim rendered = new(0, 1);
    private int exitCode;

    public int? ProcessId => terminal.ProcessId;

    public PaneConnection()
    {
        terminal.Output += QueueOutput;
        terminal.Exited += code =>
        {
            exitCode = code;
            // exitCode is stored before the queue completes, so the loop reads it only after the
            // last output.
            output.Writer.TryComplete();
        };
    }

    /// <summary>Starts the shell and relays terminal bytes to the UI thread.</summary>
    public void Start(LaunchCommand command, string? directory, int columns, int rows,
        Dispatcher dispatcher, Action<string> sendOutput, Action<int> sendExit)
    {
        terminal.Start(command.Executable, command.Arguments, directory, columns, rows, command.Environment);
        _ = Task.Run(async () =>
        {
            try
            {
                while (await output.Reader.WaitToReadAsync(closed.Token))
                {
                    StringBuilder batch = new();
                    while (batch.Length < 64 * 1024 && output.Reader.TryRead(out string? text))
                        batch.Append(text);
                    await dispatcher.InvokeAsync(
                        () => sendOutput(batch.ToString()),
                        DispatcherPriority.Normal,
                        closed.Token);
                    await rendered.WaitAsync(closed.Token);
                }
                await dispatcher.InvokeAsync(() => sendExit(exitCode), DispatcherPriority.Normal, closed.Token);
            }
            catch (OperationCanceledException) when (closed.IsCancellationRequested || dispatcher.HasShutdownStarted)
            {
            }
        });
    }

    // This queue must not be lossy.
    private void QueueOutput(string data)
    {
        try { output.Writer.WriteAsync(data, closed.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (closed.IsCancellationRequested) { }
    }

    public void Acknowledge()
    {
        // Releasing only at zero keeps repeated acknowledgements from exceeding the semaphore's
        // maximum of one.
        if (rendered.CurrentCount == 0) rendered.Release();
    }

    public void Write(string data) => terminal.Write(data);

    public void Resize(int columns, int rows) => terminal.Resize(columns, rows);

    public void Dispose()
    {
        // Cancelling first stops the loop and frees any QueueOutput call blocked on a full queue.
        closed.Cancel();
        terminal.Dispose();
    }
}
