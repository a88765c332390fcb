/*
 * Starts a process attached to a Windows pseudo console and keeps the parent's ends of two
 * anonymous pipes. Bytes written to WritePipe reach the process as console input, and its output
 * is read from ReadPipe. Create runs Start and disposes the half-built object if any step throws.
 * Start's order matters: first the pipes, then the pseudo console over their far ends, then a
 * thread attribute list carrying the console handle, and last CreateProcessW with that list.
 * Dispose releases each resource it finds in a field and zeroes it, so it copes with fields a
 * failed Start never set.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

using ValvoVia.Sockets.WinPTY.ConPTY.Win32;

namespace ValvoVia.Sockets.WinPTY.ConPTY
{
    /// <summary>
    /// A Windows pseudo console (ConPTY) with a process attached to it: the process's output is read from ReadPipe,
    /// its input written to WritePipe.
    /// </summary>
    public sealed class IChPseudoConsole : IDisposable
    {
        public SafePipeHandle ReadPipe { get; private set; }
        public SafePipeHandle WritePipe { get; private set; }
        /// <summary>
        /// Stays empty if the image name query fails.
        /// </summary>
        public string ExePathFromProcess { get; private set; } = string.Empty;

        private IntPtr m_hPseudoConsole;
        private IntPtr m_pAttributeList;
        /// <summary>
        /// Dispose closes hThread by hand, while hProcess belongs to m_hProcess.
        /// </summary>
        private PROCESS_INFORMATION m_ProcessInfo;
        private SafeProcessHandle m_hProcess;

        /// <summary>
        /// Private, so every instance comes through Create, which disposes it on failure.
        /// </summary>
        private IChPseudoConsole() { }

        public static IChPseudoConsole Create(string strExePath, string strCmdLineArgs, string strStartInFolderPath, int iColumns, int iRows)
        {
            IChPseudoConsole pseudoConsole = new IChPseudoConsole();
            try
            {
                pseudoConsole.Start(strExePath, strCmdLineArgs, strStartInFolderPath, iColumns, iRows);
                return pseudoConsole;
            }
            catch
            {
                pseudoConsole.Dispose();
                throw;
            }
        }

        private void Start(string strExePath, string strCmdLineArgs, string strStartInFolderPath, int iColumns, int iRows)
        {
            // Two one-way pipes: the console reads input from hInputRead and writes output into
            // hOutputWrite. The other two ends are the ones kept here.
            if (!ConsoleApi.CreatePipe(out SafePipeHandle hInputRead, out SafePipeHandle hInputWrite, IntPtr.Zero, 0)
                || !ConsoleApi.CreatePipe(out SafePipeHandle hOutputRead, out SafePipeHandle hOutputWrite, IntPtr.Zero, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            ReadPipe = hOutputRead;
            WritePipe = hInputWrite;

            int iResult = ConsoleApi.CreatePseudoConsole(ToCoord(iColumns, iRows), hInputRead, hOutputWrite, 0, out m_hPseudoConsole);
            // The pseudo console keeps its own copies of the ends it was given, so these are
            // closed here. If they stayed open, ReadPipe would not see end of file once the
            // console closes.
            hInputRead.Dispose();
            hOutputWrite.Dispose();
            if (iResult != 0)
                throw new Win32Exception(iResult);

            IntPtr iSize = IntPtr.Zero;
            // This first call, with no buffer, only reports in iSize the size needed for one
            // attribute. Its false result is expected and ignored.
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref iSize);
            m_pAttributeList = Marshal.AllocHGlobal(iSize);
            // The value is the pseudo console handle itself, sized IntPtr.Size, so the child
            // attaches to this console.
            if (!InitializeProcThreadAttributeList(m_pAttributeList, 1, 0, ref iSize)
                || !UpdateProcThreadAttribute(m_pAttributeList, 0, (IntPtr)ConsoleApi.PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, m_hPseudoConsole, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            STARTUPINFOEX StartupInfo = new STARTUPINFOEX();
            // The size must cover the whole STARTUPINFOEX, because EXTENDED_STARTUPINFO_PRESENT
            // tells CreateProcessW to read lpAttributeList after the base structure.
            StartupInfo.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
            StartupInfo.lpAttributeList = m_pAttributeList;

            // Quoting keeps a path with spaces as one token: C:\Program Files\x.exe with arguments
            // -l gives "C:\Program Files\x.exe" -l.
            string strCommandLine = StringUtil.IsDoubleQuoted(strExePath) ? strExePath : $"\"{strExePath}\"";
            if (!string.IsNullOrEmpty(strCmdLineArgs))
                strCommandLine += " " + strCmdLineArgs;

            // A null application name makes CreateProcessW take the program from the command line,
            // which it may write to, hence the StringBuilder. An empty folder becomes null, so the
            // child starts in this process's current folder.
            if (!CreateProcessW(null, new StringBuilder(strCommandLine), IntPtr.Zero, IntPtr.Zero, false, EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT,
                    IntPtr.Zero, string.IsNullOrEmpty(strStartInFolderPath) ? null : strStartInFolderPath, ref StartupInfo, out m_ProcessInfo))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // With ownsHandle true, disposing m_hProcess closes hProcess.
            m_hProcess = new SafeProcessHandle(m_ProcessInfo.hProcess, true);

            // iLength goes in as the buffer's capacity in characters and comes back as the path's
            // length without the terminator.
            StringBuilder sbExePath = new StringBuilder(1024);
            int iLength = sbExePath.Capacity;
            if (QueryFullProcessImageNameW(m_ProcessInfo.hProcess, 0, sbExePath, ref iLength))
                ExePathFromProcess = sbExePath.ToString(0, iLength);
        }

        /// <summary>Returns once the process has exited (ConPTY keeps ReadPipe open after that). The handle stays open
        /// while it waits, even if the console is disposed meanwhile.</summary>
        public void WaitForProcessExit() => WaitForSingleObject(m_hProcess, uint.MaxValue);

        public void NotifyConsoleSizeChange(int iColumns, int iRows)
        {
            // After Dispose the handle is zero and the resize is skipped.
            if (m_hPseudoConsole != IntPtr.Zero)
                ConsoleApi.ResizePseudoConsole(m_hPseudoConsole, ToCoord(iColumns, iRows));
        }

        /// <summary>
        /// Sizes below one are raised to one, so 0 columns by 40 rows becomes 1 by 40.
        /// </summary>
        private static ConsoleApi.COORD ToCoord(int iColumns, int iRows) =>
            new ConsoleApi.COORD() { X = (short)Math.Max(1, iColumns), Y = (short)Math.Max(1, iRows) };

        public void Dispose()
        {
            // The console is closed first, then its attribute list, then the process and thread
            // handles, and last the pipes.
            if (m_hPseudoConsole != IntPtr.Zero)
            {
                ConsoleApi.ClosePseudoConsole(m_hPseudoConsole);
                m_hPseudoConsole = IntPtr.Zero;
            }
            if (m_pAttributeList != IntPtr.Zero)
            {
                DeleteProcThreadAttributeList(m_pAttributeList);
                Marshal.FreeHGlobal(m_pAttributeList);
                m_pAttributeList = IntPtr.Zero;
            }
            // A nonzero hProcess marks a successful CreateProcessW, the only case in which
            // m_hProcess and hThread exist.
            if (m_ProcessInfo.hProcess != IntPtr.Zero)
            {
                m_hProcess.Dispose();
                CloseHandle(m_ProcessInfo.hThread);
                m_ProcessInfo = default;
            }
            ReadPipe?.Dispose();
            WritePipe?.Dispose();
        }

        #region Process creation (kernel32)

        /// <summary>
        /// Marks lpStartupInfo as a STARTUPINFOEX whose attribute list must be read.
        /// </summary>
        private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        /// <summary>
        /// With lpEnvironment zero, the child inherits this process's environment.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        /// <summary>
        /// The attribute list pointer follows the embedded STARTUPINFO directly, as the Win32
        /// layout requires.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFOEX
        {
            public STARTUPINFO StartupInfo;
            public IntPtr lpAttributeList;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr Attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessW(string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFOEX lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Taking the SafeProcessHandle lets the marshaller hold a reference for the whole wait, so
        /// the handle stays open if Dispose runs meanwhile.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(SafeProcessHandle hHandle, uint dwMilliseconds);

        #endregion
    }
}
