/*
 * Launches a tunnel executable as a hidden, suspended child with its own console, gives it a
 * configuration over standard input, and later asks it to stop by sending Ctrl+C to that console.
 * Start connects the child's stdin to an anonymous pipe and its stdout and stderr to NUL. It puts
 * the child in the given job before resuming it, then writes the configuration and closes the
 * pipe. RequestStop briefly attaches this process to the child's console and first makes this
 * process ignore Ctrl+C. Start clears that ignore state before each launch.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Syratix;

internal static class ConsoleTunnelProcess {
    /// <summary>
    /// Held for the whole detach, attach, signal and detach sequence, so concurrent stop requests
    /// cannot move this process between consoles at the same time.
    /// </summary>
    private static readonly object ConsoleLock = new();

    internal static async Task<Process> Start(string executable, string config, TunnelJob job, CancellationToken cancellationToken) {
        SecurityAttributes attributes = new() { Size = Marshal.SizeOf<SecurityAttributes>(), Inherit = 1 };
        // Both ends are created inheritable, so the write end must be made private below. That way
        // only the read end reaches the child as its stdin.
        if (!CreatePipe(out SafeFileHandle input, out SafeFileHandle inputWriter, ref attributes, 0)) {
            throw new Win32Exception();
        }

        using (input)
        using (inputWriter) {
            // Clears the inherit flag on the write end. If the child also held a copy, the pipe
            // would never report end of input after this process closes its own.
            if (!SetHandleInformation(inputWriter, 1, 0)) {
                throw new Win32Exception();
            }

            using SafeFileHandle output = File.OpenHandle("NUL", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, FileOptions.None);
            using SafeFileHandle inheritedOutput = DuplicateForChild(output);

            // The flags enable ShowWindow, which is left at zero so the new console stays hidden,
            // and the three standard handles below.
            StartupInfo startup = new() {
                Size = Marshal.SizeOf<StartupInfo>(),
                Flags = 1 | 0x100,
                StandardInput = input.DangerousGetHandle(),
                StandardOutput = inheritedOutput.DangerousGetHandle(),
                StandardError = inheritedOutput.DangerousGetHandle()
            };

            // RequestStop leaves this process ignoring Ctrl+C, and a child inherits that. Clear it
            // here, once the earlier event has long arrived, so this child stops on Ctrl+C.
            SetConsoleCtrlHandler(nint.Zero, false);

            // CreateProcess may write into the command-line buffer, which is why this is a
            // StringBuilder rather than a string.
            StringBuilder commandLine = new($"\"{executable}\" run -format json -config stdin:");
            // The child gets a new console of its own, which RequestStop later attaches to. It
            // also starts suspended, so it cannot run before it is in the job.
            if (!CreateProcess(
                executable,
                commandLine,
                nint.Zero,
                nint.Zero,
                true,
                0x4 | 0x10,
                nint.Zero,
                Path.GetDirectoryName(executable),
                ref startup,
                out ProcessInformation process)) {
                throw new Win32Exception();
            }

            using SafeFileHandle nativeProcess = new(process.Process, true);
            using SafeFileHandle nativeThread = new(process.Thread, true);
            Process? managed = null;
            try {
                managed = Process.GetProcessById(process.ProcessId);
                // This runs while the main thread is still suspended, so nothing the child runs or
                // starts escapes the job.
                job.Attach(managed);
                // ResumeThread reports failure as uint.MaxValue.
                if (ResumeThread(nativeThread) == uint.MaxValue) {
                    throw new Win32Exception();
                }

                // Drops this process's copy of the read end now that the child holds its own.
                // Otherwise closing the writer would not give the child end of input.
                input.Dispose();
                using FileStream pipe = new(inputWriter, FileAccess.Write);
                // Disposing the stream after this write closes the pipe, which tells the child the
                // configuration is complete. A cancelled or failed write lands in the catch.
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(config), cancellationToken);
                return managed;
            }
            catch {
                // Any failure after creation ends the child with exit code 1, including a failed
                // job attach or a failed write, so no half-started child is left running.
                TerminateProcess(nativeProcess, 1);
                managed?.Dispose();
                throw;
            }
        }
    }

    internal static bool RequestStop(Process process) {
        lock (ConsoleLock) {
            uint[] before = new uint[2];
            // Zero means this process has no console. One means this process is the only one on
            // it.
            uint current = GetConsoleProcessList(before, (uint)before.Length);
            // Goes on only with no console, or with a windowless console used by this process
            // alone, which is then freed. A shared or visible console is left untouched and the
            // request fails.
            if (current != 0 && (current != 1 || before[0] != Environment.ProcessId || GetConsoleWindow() != nint.Zero || !FreeConsole())) {
                return false;
            }

            if (!AttachConsole((uint)process.Id)) {
                return false;
            }

            try {
                uint[] processes = new uint[2];
                uint count = GetConsoleProcessList(processes, (uint)processes.Length);
                // Group zero sends Ctrl+C to every process on the console, hence the check that
                // exactly this process and the child are attached. The ignore handler is set first
                // so this process survives its own event. True means the event was sent, not that
                // the child exited.
                return count == 2
                    && processes.Contains((uint)Environment.ProcessId)
                    && processes.Contains((uint)process.Id)
                    && SetConsoleCtrlHandler(nint.Zero, true)
                    && GenerateConsoleCtrlEvent(0, 0);
            }
            finally {
                // Detaches but keeps ignoring Ctrl+C; Start clears that later.
                FreeConsole();
            }
        }
    }

    private static SafeFileHandle DuplicateForChild(SafeFileHandle handle) {
        nint process = GetCurrentProcess();
        // Option 2 keeps the same access rights. The copy is inheritable, while the original
        // handle stays private to this process.
        if (!DuplicateHandle(process, handle, process, out SafeFileHandle duplicate, 0, true, 2)) {
            throw new Win32Exception();
        }

        return duplicate;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes attributes, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string? application, StringBuilder arguments, nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory, ref StartupInfo startup, out ProcessInformation process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(SafeFileHandle thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeFileHandle process, uint code);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(nint source, SafeFileHandle handle, nint target, out SafeFileHandle duplicate, uint access, bool inherit, uint options);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetConsoleProcessList([Out] uint[] processes, uint capacity);

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(nint handler, bool add);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint signal, uint group);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    /// <summary>
    /// Field order and types mirror the native structures for marshalling and must not change.
    /// </summary>
    private struct SecurityAttributes {
        public int Size;
        public nint Descriptor;
        public int Inherit;
    }

    private struct StartupInfo {
        public int Size;
        public nint Reserved;
        public nint Desktop;
        public nint Title;
        public int X, Y, Width, Height, Columns, Rows, Fill;
        public int Flags;
        public short ShowWindow;
        public short ReservedSize;
        public nint ReservedData;
        public nint StandardInput;
        public nint StandardOutput;
        public nint StandardError;
    }

    private struct ProcessInformation {
        public nint Process;
        public nint Thread;
        public int ProcessId;
        public int ThreadId;
    }
}
