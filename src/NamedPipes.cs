/*
 * Wraps the Win32 named-pipe calls so that a listener can take one message at a time from a local
 * pipe. OpenPipe creates a duplex, message-mode pipe instance and returns it as a SafePipeHandle.
 * WaitReadPipe then blocks until a client connects, reads a single message and closes that
 * instance, so OpenPipe must be called again before each further message. The CreateFile and
 * WriteFile imports, with GENERIC access and OPEN_EXISTING, are what a client uses to open the
 * same name and write to it. Every handle that kernel32 returns is released through CloseHandle
 * when its SafePipeHandle is closed or finalized.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace namedpipes
{
    public static class NamedPipes
    {
        private const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        private const uint PIPE_TYPE_MESSAGE = 0x00000004;
        private const uint PIPE_READMODE_MESSAGE = 0x00000002;
        private const uint PIPE_UNLIMITED_INSTANCES = 255;
        private const int ERROR_PIPE_CONNECTED = 535;

        public class SafePipeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// The marshaller creates instances itself when CreateNamedPipe or CreateFile returns,
            /// so no public constructor is needed; passing true marks the handle as owned, so it is
            /// closed on release.
            /// </summary>
            private SafePipeHandle() : base(true) { }

            /// <summary>
            /// Not called for a handle of 0 or -1, so a failed create, which yields
            /// INVALID_HANDLE_VALUE, never reaches CloseHandle.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                return NativeMethod.CloseHandle(handle);
            }
        }

        [Flags]
        public enum FileDesiredAccess : uint
        {
            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000
        }

        public enum FileShareMode : uint
        {
            Zero = 0x00000000
        }

        public enum FileCreationDisposition : uint
        {
            OPEN_EXISTING = 3
        }

        /// <summary>
        /// Declared as a class so that passing null marshals as a null pointer, which gives the
        /// pipe or file the default security descriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        public static class NativeMethod
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern SafePipeHandle CreateNamedPipe(
                            string lpName,                      // pipe name
                            uint dwOpenMode,                    // pipe open mode
                            uint dwPipeMode,                    // pipe-specific modes
                            uint nMaxInstances,                 // maximum number of instances
                            uint nOutBufferSize,                // output buffer size
                            uint nInBufferSize,                 // input buffer size
                            uint nDefaultTimeOut,               // time-out interval
                            SECURITY_ATTRIBUTES lpSecurityAttributes  // SD
            );

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool ConnectNamedPipe(
                            SafePipeHandle hNamedPipe,
                            IntPtr lpOverlapped
            );

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern SafePipeHandle CreateFile(
                            string lpFileName,                  // file name
                            FileDesiredAccess dwDesiredAccess,  // access mode
                            FileShareMode dwShareMode,          // share mode
                            SECURITY_ATTRIBUTES lpSecurityAttributes,  // SD
                            FileCreationDisposition dwCreationDisposition,  // how to create
                            uint dwFlagsAndAttributes,          // file attributes
                            IntPtr hTemplateFile                // handle to template file
            );

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool ReadFile(
                            SafePipeHandle hFile,
                            byte[] lpBuffer,
                            int nNumberOfBytesToRead,
                            out int lpNumberOfBytesRead,
                            IntPtr lpOverlapped
            );

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool WriteFile(
                            SafePipeHandle hFile,
                            byte[] lpBuffer,
                            int nNumberOfBytesToWrite,
                            out int lpNumberOfBytesWritten,
                            IntPtr lpOverlapped
            );

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(
                            IntPtr hObject
            );
        }

        public static SafePipeHandle OpenPipe(string pipeName, int bufferSize)
        {
            // A timeout of 0 selects the system default wait, and both buffer sizes are the
            // caller's bufferSize. On failure the returned handle's IsInvalid is true and
            // Marshal.GetLastWin32Error holds the reason.
            return NativeMethod.CreateNamedPipe(pipeName, PIPE_ACCESS_DUPLEX,
                            PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE, PIPE_UNLIMITED_INSTANCES,
                            (uint)bufferSize, (uint)bufferSize, 0, null);
        }

        // Waits for a client, reads one message and closes this instance of the pipe
        public static string WaitReadPipe(SafePipeHandle pipeHandle)
        {
            // Only as much of a message as fits in these 4096 bytes is read and decoded.
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            // ConnectNamedPipe returns false with ERROR_PIPE_CONNECTED when a client connected
            // between creation and this call, and that still counts as connected. Any other
            // failure skips the read and leaves bytesRead at 0, so an empty string is returned.
            if (NativeMethod.ConnectNamedPipe(pipeHandle, IntPtr.Zero) || Marshal.GetLastWin32Error() == ERROR_PIPE_CONNECTED)
                NativeMethod.ReadFile(pipeHandle, buffer, buffer.Length, out bytesRead, IntPtr.Zero);
            // The handle is closed whether or not a read happened, so the caller's handle is
            // unusable after this call.
            pipeHandle.Close();
            // Bytes outside 0 to 127 decode as '?'.
            return Encoding.ASCII.GetString(buffer, 0, bytesRead);
        }
    }
}
