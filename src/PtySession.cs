/*
 * Wraps one ConPty connection with three background tasks: a blocking reader that raises Output,
 * an input writer fed by an unbounded queue, and an exit waiter. Write and Resize act only while
 * the process runs. Dispose closes the job, which ends the process, and the exit waiter then
 * closes the console. The waiter waits for the reader to finish before raising Exited, so every
 * Output event comes before Exited.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Deck;

/// <summary>Owns the native console pair used by one shell process.</summary>
public sealed class PtySession : IDisposable
{
    private readonly object gate = new();
    private ConPty.Connection? connection;
    private ChannelWriter<string>? input;
    private bool started;
    private bool disposed;

    /// <summary>Terminal bytes emitted by the native console.</summary>
    public event Action<string>? Output;

    /// <summary>Raised after the process exits and its console resources are closed.</summary>
    public event Action<int>? Exited;

    public int? ProcessId
    {
        get
        {
            lock (gate) return connection?.ProcessId;
        }
    }

    public void Start(string executable, IReadOnlyList<string?> arguments, string? workingDirectory,
        int columns, int rows, IReadOnlyDictionary<string, string>? environment = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (started) throw new InvalidOperationException("This terminal session has already started.");
            Channel<string> queue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

            ConPty.Connection native = ConPty.Start(executable, arguments, workingDirectory, columns, rows, environment);
            // State changes only after ConPty.Start succeeds, so a failed start leaves the session
            // able to start again.
            started = true;
            connection = native;
            input = queue.Writer;
            Task outputPump = Task.Factory.StartNew(() => ReadOutput(native.Output), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // A native console write may block until the shell reads the other end.
            _ = Task.Run(() => WriteInputAsync(queue.Reader, native.Input));
            Task.Factory.StartNew(() => AwaitExit(native, outputPump), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }

    public void Write(string value)
    {
        // TryWrite on the unbounded queue never waits. After exit or Dispose, input is null and
        // the text is discarded.
        lock (gate) input?.TryWrite(value);
    }

    public void Resize(int columns, int rows)
    {
        lock (gate) connection?.Resize(columns, rows);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            input?.TryComplete();
            input = null;
            // Disposing the job terminates the process through its kill-on-close limit, and
            // AwaitExit then finishes the teardown.
            connection?.Job.Dispose();
            connection = null;
        }
    }

    private static async Task WriteInputAsync(ChannelReader<string> queue, Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        using FileStream stream = new(handle, FileAccess.Write, 1);
        // A buffer size of 1 leaves the stream unbuffered. With AutoFlush and the BOM-free
        // encoding, each queued string goes out at once with no byte-order mark. A broken pipe
        // after exit ends the loop through IOException.
        try
        {
            using StreamWriter writer = new(stream, new UTF8Encoding(false)) { AutoFlush = true };
            await foreach (string text in queue.ReadAllAsync().ConfigureAwait(false)) writer.Write(text);
        }
        catch (IOException)
        {
        }
    }

    private void ReadOutput(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        using FileStream stream = new(handle, FileAccess.Read);
        using StreamReader reader = new(stream, Encoding.UTF8, false);
        char[] buffer = new char[8192];
        int carried = 0;
        try
        {
            while (true)
            {
                int read = reader.Read(buffer, carried, buffer.Length - carried);
                // Zero means the output pipe has closed, which follows CloseConsole.
                if (read is 0) break;
                read += carried;
                // A trailing high surrogate is held back and moved to the front of the buffer, so
                // a pair split between reads is emitted whole. For example, 8192 characters ending
                // in one yield 8191 now, and the next read fills from index 1.
                carried = char.IsHighSurrogate(buffer[read - 1]) ? 1 : 0;
                if (read > carried) Output?.Invoke(new string(buffer, 0, read - carried));
                if (carried is 1) buffer[0] = buffer[read - 1];
            }
        }
        catch (IOException)
        {
        }
    }

    private void AwaitExit(ConPty.Connection native, Task outputPump)
    {
        int code = native.WaitForExit();
        lock (gate)
        {
            connection = null;
            input?.TryComplete();
            input = null;
            native.Job.Dispose();
        }

        // Closing the console ends the output pipe, which lets the reader finish before Exited is
        // raised.
        native.CloseConsole();

        outputPump.GetAwaiter().GetResult();
        Exited?.Invoke(code);
    }
}
