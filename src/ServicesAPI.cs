/*
 * Declares the advapi32 calls for both sides of a Windows service. Inside the service process,
 * StartServiceCtrlDispatcher takes a table of SERVICE_TABLE_ENTRY and calls each ServiceMainProc.
 * That procedure registers a ServiceCtrlHandlerProc with RegisterServiceCtrlHandler and reports a
 * SERVICE_STATUS through SetServiceStatus, after which control opcodes such as
 * SERVICE_CONTROL_STOP reach the handler. For installing and removing, a manager handle from
 * OpenSCManagerA feeds CreateService or OpenService, and the resulting service handle is used with
 * StartService, ControlService, ChangeServiceConfig2A or DeleteService. Each of these handles is
 * released with CloseServiceHandle, and strings marshal as ANSI, the DllImport default.
 */
using System;
using System.Runtime.InteropServices;

namespace CashDrawReceive
{
    public static class ServicesAPI
    {
        /// <summary>
        /// These are the opcodes that the control handler receives and that ControlService sends:
        /// stop is sent on request, and shutdown is sent when the system shuts down.
        /// </summary>
        public const int SERVICE_CONTROL_STOP = 0x00000001;
        public const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;

        [Flags]
        public enum ServiceControlManagerType : uint
        {
            SC_MANAGER_CONNECT = 0x0001,
            SC_MANAGER_CREATE_SERVICE = 0x0002,
            SC_MANAGER_ALL_ACCESS = 0xF003F
        }

        [Flags]
        public enum ACCESS_TYPE : uint
        {
            SERVICE_CHANGE_CONFIG = 0x0002,
            SERVICE_QUERY_STATUS = 0x0004,
            SERVICE_STOP = 0x0020,
            DELETE = 0x10000,
            SERVICE_ALL_ACCESS = 0xF01FF
        }

        public enum ServiceType : uint
        {
            SERVICE_WIN32_OWN_PROCESS = 0x00000010
        }

        public enum ServiceStartType : uint
        {
            SERVICE_AUTO_START = 0x00000002
        }

        public enum ServiceErrorControl : uint
        {
            SERVICE_ERROR_NORMAL = 0x00000001
        }

        public enum InfoLevel : uint
        {
            SERVICE_CONFIG_DESCRIPTION = 1
        }

        /// <summary>
        /// Filled in by ControlService and passed to SetServiceStatus; dwCurrentState uses the
        /// Win32 state numbers, for example 1 for stopped and 4 for running.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_STATUS
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        /// <summary>
        /// StartServiceCtrlDispatcher reads the array up to an entry whose two fields are both
        /// null, so the array passed in must end with such an entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_TABLE_ENTRY
        {
            public string lpServiceName;
            public ServiceMainProc lpServiceProc;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        /// <summary>
        /// argv is marshalled as an array of ANSI strings, and its length is taken from argc.
        /// </summary>
        public delegate void ServiceMainProc(int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 0)] string[] argv);
        /// <summary>
        /// Native code keeps any delegate passed to RegisterServiceCtrlHandler or placed in a
        /// service table, so the caller must hold a reference to it for as long as the service
        /// runs, or the garbage collector may free it.
        /// </summary>
        public delegate void ServiceCtrlHandlerProc(int Opcode);

        /// <summary>
        /// Blocks until every service in the table has stopped, and returns 0 on failure, for
        /// example when the process was not started by the service manager.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int StartServiceCtrlDispatcher(SERVICE_TABLE_ENTRY[] lpServiceTable);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr RegisterServiceCtrlHandler(string lpServiceName, ServiceCtrlHandlerProc lpHandlerProc);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetServiceStatus(IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);
        /// <summary>
        /// The A suffix selects the ANSI export by name; the calls without a suffix resolve to
        /// their ANSI exports because of the default Ansi character set.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenSCManagerA(string lpMachineName, string lpDatabaseName, ServiceControlManagerType dwDesiredAccess);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ACCESS_TYPE dwDesiredAccess);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, ACCESS_TYPE dwDesiredAccess, ServiceType dwServiceType, ServiceStartType dwStartType, ServiceErrorControl dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr ControlService(IntPtr hService, int dwControl, ref SERVICE_STATUS lpServiceStatus);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DeleteService(IntPtr hService);
        /// <summary>
        /// With SERVICE_CONFIG_DESCRIPTION the info argument points to a SERVICE_DESCRIPTION, so
        /// passing this struct by ref sets the service's description text.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ChangeServiceConfig2A(IntPtr hService, InfoLevel dwInfoLevel, ref SERVICE_DESCRIPTION lpInfo);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);
        [DllImport("kernel32.dll")]
        public static extern int GetLastError();
    }
}
