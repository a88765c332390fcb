/*
 * P/Invoke declarations into kernel32 for hosting a child on a Windows pseudoconsole: pipes for
 * its input and output, creating, resizing and closing the pseudoconsole, plus console-mode and
 * control-handler calls with their constants.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ValvoVia.Sockets.WinPTY.ConPTY.Win32
{
    internal static class ConsoleApi
    {
        public const int STD_OUTPUT_HANDLE = -11;
        /// <summary>
        /// Mode bits OR-ed into the value read with GetConsoleMode before SetConsoleMode; both
        /// together give 4 | 8 = 12.
        /// </summary>
        public const uint ENABLE_VIRTUAL_TERMINAL_PROCESSING = 4;
        public const uint DISABLE_NEWLINE_AUTO_RETURN = 8;

        /// <summary>
        /// Attribute key for placing a pseudoconsole handle into a process-creation attribute list.
        /// </summary>
        public const uint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetConsoleMode(SafeFileHandle hConsoleHandle, uint mode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetConsoleMode(SafeFileHandle handle, out uint mode);

        // Registers or unregisters an application-defined HandlerRoutine function
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);

        // Creates a new pseudoconsole object and returns the associated handle
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int CreatePseudoConsole(COORD size, SafeHandle hInput, SafeHandle hOutput, uint dwFlags, out IntPtr phPC);

        // Reallocate the size of the buffer of a pseudoconsole
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ResizePseudoConsole(IntPtr hPC, COORD size);

        // Releases all attached resources to a pseudoconsole
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ClosePseudoConsole(IntPtr hPC);

        // Creates a pipe for the standard input and output
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CreatePipe(out SafePipeHandle hReadPipe, out SafePipeHandle hWritePipe, IntPtr lpPipeAttributes, int nSize);

        //
        // Console Control Events
        //
        // https://docs.microsoft.com/en-us/windows/console/handlerroutine#parameters
        public enum CtrlTypes : uint
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            /// <summary>
            /// Values 3 and 4 are unused, so this jumps to 5.
            /// </summary>
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        /// <summary>
        /// Native code holds this delegate while it is registered, so the instance must stay
        /// referenced until removed or the garbage collector may free it; returning true marks the
        /// event handled.
        /// </summary>
        public delegate bool ConsoleEventDelegate(CtrlTypes ctrlType);

        /// <summary>
        /// Two 16-bit fields in Win32 COORD order; as a size, X counts columns and Y rows, so 80 by
        /// 25 is X = 80, Y = 25.
        /// </summary>
        public struct COORD
        {
            public short X;
            public short Y;
        }
    }
}
