/*
 * Launches a console program under a Windows pseudo console and returns the host's pipe ends
 * together with the handles that control it. Start quotes the command line and builds an optional
 * environment block. It creates two pipes, the console and a kill-on-close job, then starts the
 * child suspended with an attribute list that carries the console handle, assigns it to the job
 * and resumes it. The returned Connection then serves resizing, waiting for exit and closing the
 * console.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Deck;

internal static class ConPty
{
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint CreateSuspended = 0x00000004;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint StartfUseStdHandles = 0x00000100;
    private const nuint ProcThreadAttributePseudoConsole = 22 | 0x00020000;
    /// <summary>
    /// With this limit set, closing the job's last handle terminates the processes in it, so
    /// disposing Connection.Job ends the shell.
    /// </summary>
    private const uint JobObjectLimitKillOnJobClose = 0x00002000;
    private const int JobObjectExtendedLimitInformation = 9;
    private const uint WaitTimeout = 0x00000102;
    private const uint Infinite = uint.MaxValue;
    private const string Kernel = "kernel32.dll";

    [DllImport(Kernel, SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attributes, uint size);

    [DllImport(Kernel)]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out nint console);

    [DllImport(Kernel)]
    private static extern int ResizePseudoConsole(nint console, Coord size);

    [DllImport(Kernel)]
    private static extern void ClosePseudoConsole(nint console);

    [DllImport(Kernel, SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, uint flags, ref nuint size);

    [DllImport(Kernel, SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nuint attribute, nint value, nuint size, nint previousValue, nint returnSize);

    [DllImport(Kernel)]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport(Kernel, SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool CreateProcessW(
        string? application,
        StringBuilder commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        uint flags,
        string? environment,
        string? directory,
        ref StartupInfoEx startup,
        out ProcessInfo info);

    [DllImport(Kernel, SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateJobObjectW(nint attributes, string? name);

    [DllImport(Kernel, SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int kind, ref ExtendedLimitInformation info, uint size);

    [DllImport(Kernel, SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, SafeFileHandle process);

    [DllImport(Kernel, SetLastError = true)]
    private static extern uint ResumeThread(SafeFileHandle thread);

    [DllImport(Kernel, SetLastError = true)]
    private static extern bool TerminateProcess(SafeFileHandle process, uint code);

    [DllImport(Kernel)]
    private static extern uint WaitForSingleObject(SafeFileHandle handle, uint milliseconds);

    [DllImport(Kernel, SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeFileHandle process, out uint code);

    /// <summary>
    /// Any failure surfaces as a Win32Exception or an HRESULT exception, after the finally block
    /// has terminated a created process and released every handle made so far.
    /// </summary>
    internal static Connection Start(
        string executable,
        IReadOnlyList<string?> arguments,
        string? workingDirectory,
        int columns,
        int rows,
        IReadOnlyDictionary<string, string>? overrides)
    {
        // Quote throws on a null argument, so a null entry fails here before any native resource
        // exists.
        StringBuilder command = new(Quote(executable));
        foreach (string? argument in arguments) command.Append(' ').Append(Quote(argument));
        SafeFileHandle? inputRead = null, inputWrite = null, outputRead = null, outputWrite = null;
        SafeFileHandle? processHandle = null, job = null;
        nint console = nint.Zero;
        bool succeeded = false;
        try
        {
            // The pseudo console reads from inputRead and writes to outputWrite, while the host
            // keeps inputWrite and outputRead.
            Check(CreatePipe(out inputRead, out inputWrite, nint.Zero, 0));
            Check(CreatePipe(out outputRead, out outputWrite, nint.Zero, 0));
            Marshal.ThrowExceptionForHR(CreatePseudoConsole(Size(columns, rows), inputRead, outputWrite, 0, out console));
            job = CreateJobObjectW(nint.Zero, null);
            Check(!job.IsInvalid);
            ExtendedLimitInformation limit = new();
            limit.Basic.LimitFlags = JobObjectLimitKillOnJobClose;
            Check(SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref limit,
                (uint)Marshal.SizeOf<ExtendedLimitInformation>()));
            using ConsoleAttributes attributes = new(console);
            // The standard handle fields stay zero under StartfUseStdHandles, so the child does
            // not pick up this process's standard handles.
            StartupInfoEx startup = new() { Startup = { Size = Marshal.SizeOf<StartupInfoEx>(), Flags = StartfUseStdHandles },
                Attributes = attributes.Address };
            // CreateSuspended keeps the child from running before it is in the job.
            // CreateUnicodeEnvironment matches the UTF-16 block, and a null block gives the child
            // this process's environment. Handles are not inherited, because the console reaches
            // the child through the attribute list.
            Check(CreateProcessW(executable, command, nint.Zero, nint.Zero, false,
                CreateSuspended | ExtendedStartupInfoPresent | CreateUnicodeEnvironment,
                EnvironmentBlock(overrides), workingDirectory, ref startup, out ProcessInfo process));
            processHandle = new(process.Process, true);
            using SafeFileHandle thread = new(process.Thread, true);
            Check(AssignProcessToJobObject(job, processHandle));
            // ResumeThread reports failure as uint.MaxValue, which is the value of Infinite.
            Check(ResumeThread(thread) != Infinite);
            Connection connection = new(console, processHandle, job, inputWrite!, outputRead!, process.ProcessId);
            // Set just before returning, so any earlier throw leaves it false and triggers the
            // cleanup below.
            succeeded = true;
            return connection;
        }
        finally
        {
            // The console-side pipe ends are closed in every case; on success only the host ends,
            // now owned by Connection, stay open.
            inputRead?.Dispose();
            outputWrite?.Dispose();
            if (!succeeded)
            {
                // Terminate before closing: a process that failed to join the job is still
                // suspended and would outlive the job handle.
                if (processHandle is not null) { TerminateProcess(processHandle, 1); processHandle.Dispose(); }
                job?.Dispose();
                inputWrite?.Dispose();
                outputRead?.Dispose();
                if (console != nint.Zero) ClosePseudoConsole(console);
            }
        }
    }

    /// <summary>
    /// Null or empty overrides return null so the child inherits this process's environment.
    /// Otherwise current variables and overrides are merged with keys sorted and compared
    /// case-insensitively, and written as name=value entries each ending in a null character, plus
    /// one final null. For example, Path=X with override TERM=xterm gives Path=X, a null,
    /// TERM=xterm, a null, then the closing null.
    /// </summary>
    private static string? EnvironmentBlock(IReadOnlyDictionary<string, string>? overrides)
    {
        if (overrides is null || overrides.Count is 0) return null;

        SortedDictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry value in Environment.GetEnvironmentVariables())
            values[(string)value.Key] = (string)value.Value!;
        foreach ((string key, string value) in overrides)
        {
            // An empty name, a name containing '=' or a null, or a value containing a null would
            // break the entry boundaries of the block, so each is rejected.
            if (key.Length is 0 || key.IndexOfAny(['\0', '=']) >= 0 || value.Contains('\0'))
                throw new ArgumentException("Invalid process environment variable.");
            values[key] = value;
        }

        StringBuilder block = new();
        foreach ((string key, string value) in values)
            block.Append(key).Append('=').Append(value).Append('\0');
        return block.Append('\0').ToString();
    }

    /// <summary>
    /// Quotes one argument for the usual Windows command-line parsing. A non-empty argument without
    /// spaces, tabs, newlines or quotes passes through unchanged. Any other argument is wrapped in
    /// quotes, with backslashes before a quote written as 2n+1 and trailing backslashes doubled
    /// before the closing quote. For example, C:\my dir\ becomes "C:\my dir\\", and an empty
    /// argument becomes "".
    /// </summary>
    private static string Quote(string? argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        if (argument.Contains('\0')) throw new ArgumentException("A process argument contains a null character.");
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\r', '"']) < 0) return argument;
        StringBuilder result = new("\"");
        int slashes = 0;
        foreach (char value in argument)
        {
            if (value is '\\') { slashes++; continue; }
            // Pending backslashes before an ordinary character are kept as they are. Before a
            // quote they escape both themselves and the quote: a, one backslash, a quote and b
            // yields a, three backslashes, a quote and b.
            result.Append('\\', value is '"' ? 2 * slashes + 1 : slashes);
            result.Append(value);
            slashes = 0;
        }
        return result.Append('\\', 2 * slashes).Append('"').ToString();
    }

    /// <summary>
    /// Clamps each dimension to the range 1 to 32767, so the cast to short cannot wrap and the
    /// console never gets a zero size.
    /// </summary>
    private static Coord Size(int columns, int rows) => new() { X = (short)Math.Clamp(columns, 1, short.MaxValue),
        Y = (short)Math.Clamp(rows, 1, short.MaxValue) };
    /// <summary>
    /// Turns false into a Win32Exception with the thread's last error. Where the condition is not
    /// itself an API result, this reports the error left by the preceding call.
    /// </summary>
    private static void Check(bool success)
    {
        if (!success) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Owns unmanaged memory holding a one-entry attribute list with the pseudo console handle,
    /// referenced by STARTUPINFOEX. The first sizing call only reports the needed size; the memory
    /// is then allocated, initialised and updated, and any failure frees it before throwing.
    /// </summary>
    private sealed class ConsoleAttributes : IDisposable
    {
        internal nint Address { get; }

        internal ConsoleAttributes(nint console)
        {
            nuint size = 0;
            InitializeProcThreadAttributeList(nint.Zero, 1, 0, ref size);
            Check(size > 0);
            Address = Marshal.AllocHGlobal(checked((nint)size));
            if (!InitializeProcThreadAttributeList(Address, 1, 0, ref size))
            {
                Win32Exception exception = new(Marshal.GetLastWin32Error());
                Marshal.FreeHGlobal(Address);
                throw exception;
            }
            if (!UpdateProcThreadAttribute(Address, 0, ProcThreadAttributePseudoConsole, console,
                    (nuint)nint.Size, nint.Zero, nint.Zero))
            {
                Win32Exception exception = new(Marshal.GetLastWin32Error());
                Dispose();
                throw exception;
            }
        }

        public void Dispose()
        {
            DeleteProcThreadAttributeList(Address);
            Marshal.FreeHGlobal(Address);
        }
    }

    /// <summary>
    /// Host-side handles for one started child. Input and Output are the pipe ends the caller
    /// writes and reads, and disposing Job ends the process through the kill-on-close limit.
    /// </summary>
    internal sealed class Connection
    {
        private nint console;
        private SafeFileHandle process;

        public Connection(nint console, SafeFileHandle process, SafeFileHandle job,
            SafeFileHandle input, SafeFileHandle output, uint processId)
        {
            this.console = console;
            this.process = process;
            Input = input;
            Output = output;
            Job = job;
            ProcessId = checked((int)processId);
        }

        internal SafeFileHandle Input { get; }
        internal SafeFileHandle Output { get; }
        internal SafeFileHandle Job { get; }
        internal int ProcessId { get; }

        internal void Resize(int columns, int rows)
        {
            int result = ResizePseudoConsole(console, Size(columns, rows));
            // A failed resize is ignored once a zero-timeout wait shows the process has exited, so
            // a resize that races with exit does not throw.
            if (result < 0 && WaitForSingleObject(process, 0) == WaitTimeout)
                Marshal.ThrowExceptionForHR(result);
        }

        internal int WaitForExit()
        {
            // Returns -1 if the wait does not report the process as signalled or the exit code
            // cannot be read. Codes above int.MaxValue come back negative through the cast.
            if (WaitForSingleObject(process, Infinite) != 0 || !GetExitCodeProcess(process, out uint code))
                return -1;
            return (int)code;
        }

        /// <summary>
        /// Closing the pseudo console closes its end of the output pipe, so a reader of Output
        /// reaches end of stream.
        /// </summary>
        internal void CloseConsole()
        {
            process.Dispose();
            ClosePseudoConsole(console);
        }
    }

    /// <summary>
    /// These layouts mirror the Win32 COORD, PROCESS_INFORMATION, STARTUPINFOW and STARTUPINFOEXW
    /// structures, so field order and widths must stay as they are.
    /// </summary>
    private struct Coord { internal short X, Y; }
    private struct ProcessInfo { internal nint Process, Thread; internal uint ProcessId, ThreadId; }
    private struct StartupInfo
    {
        internal int Size;
        internal nint Reserved, Desktop, Title;
        internal uint X, Y, Width, Height, Columns, Rows, FillAttribute, Flags;
        internal ushort ShowWindow, ReservedSize;
        internal nint ReservedBytes, StdInput, StdOutput, StdError;
    }
    private struct StartupInfoEx { internal StartupInfo Startup; internal nint Attributes; }
    private struct BasicLimitInformation
    {
        internal long ProcessTime, JobTime; internal uint LimitFlags;
        internal nuint MinimumWorkingSet, MaximumWorkingSet;
        internal uint ActiveProcesses;
        internal nuint Affinity;
        internal uint Priority, SchedulingClass;
    }
    private struct ExtendedLimitInformation
    {
        internal BasicLimitInformation Basic;
        internal ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
        internal nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemory, PeakJobMemory;
    }
}
