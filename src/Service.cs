/*
 * Runs the program as a Windows service and installs or removes it, through native service-control
 * calls wrapped by ServicesAPI. RunService hands ServiceMain to the dispatcher. ServiceMain
 * registers ServiceCtrlHandlerX, reports a new state and then blocks inside recv.MainLoop. A stop
 * or shutdown request sets recv.serviceStop, which MainLoop polls, and the handler then reports
 * the stopped state. ServiceStatus and hStatus are static, so ServiceMain and the handler update
 * the same status record.
 */
using System;
using System.Threading;

namespace CashDrawReceive
{
    public static class Service
    {
        private static string sSource = "Satin";
        private static string sLog = "Application";
        /// <summary>
        /// Name used for the dispatcher entry, the handler registration, install, removal and the
        /// description; all of these must match for the control manager to find the service.
        /// </summary>
        public static string serviceName = "Satin-Cash-Drawer";

        


        private static ServicesAPI.SERVICE_STATUS ServiceStatus;
        private static IntPtr hStatus;
        /// <summary>
        /// Holding the delegate in a static field keeps it reachable for as long as native code may
        /// call it; a local would let the garbage collector reclaim it.
        /// </summary>
        private static ServicesAPI.ServiceCtrlHandlerProc ServiceCtrlHandler;

        public static void RunService()
        {
            // Creates the event source on first run, so the WriteEntry calls below have a
            // registered source.
            if (!System.Diagnostics.EventLog.SourceExists (sSource))
                System.Diagnostics.EventLog.CreateEventSource(sSource,sLog);
            System.Diagnostics.EventLog.WriteEntry(sSource, "Run Service Started", System.Diagnostics.EventLogEntryType.Information, 234);
            // The table ends in an entry with a null name and procedure, which marks the end of
            // the list for the dispatcher.
            ServicesAPI.SERVICE_TABLE_ENTRY[] temp = new ServicesAPI.SERVICE_TABLE_ENTRY[2];
            temp[0].lpServiceName = serviceName;
            temp[0].lpServiceProc = new ServicesAPI.ServiceMainProc(ServiceMain);
            temp[1].lpServiceName = null;
            temp[1].lpServiceProc = null;

            // The dispatcher call returns only after the service stops or when it fails. A zero
            // result is treated as failure and only logged, after which Main continues to its
            // final sleep.
            if (ServicesAPI.StartServiceCtrlDispatcher(temp) == 0)
            {
                System.Diagnostics.EventLog.WriteEntry(sSource, "Error in StartServiceCtrlDispatcher", System.Diagnostics.EventLogEntryType.Information, 234);
            }
        }

        /// <summary>
        /// Runs as the service's main routine. It fills the status record, registers the control
        /// handler, reports a new state and runs MainLoop until it returns, then reports a final
        /// state.
        /// </summary>
        public static void ServiceMain(int argc, string[] argv)
        {
            System.Diagnostics.EventLog.WriteEntry(sSource, "ServiceMainProc Started", System.Diagnostics.EventLogEntryType.Information, 234);
            ServiceStatus.dwServiceType = 48;
            ServiceStatus.dwCurrentState = 2;
            ServiceStatus.dwControlsAccepted = 7;
            ServiceStatus.dwWin32ExitCode = 0;
            ServiceStatus.dwServiceSpecificExitCode = 0;
            ServiceStatus.dwCheckPoint = 0;
            ServiceStatus.dwWaitHint = 0;
            ServiceCtrlHandler = new ServicesAPI.ServiceCtrlHandlerProc(ServiceCtrlHandlerX);
            hStatus = ServicesAPI.RegisterServiceCtrlHandler(serviceName, ServiceCtrlHandler);
            // Without a status handle nothing can be reported, so the method returns without
            // running MainLoop.
            if (hStatus == IntPtr.Zero)
                return;
            System.Diagnostics.EventLog.WriteEntry(sSource, "RegisterServiceCtrlHandler return = " + hStatus.ToInt32().ToString(), System.Diagnostics.EventLogEntryType.Information, 231);
            ServiceStatus.dwCurrentState = 4;
            ServicesAPI.SetServiceStatus(hStatus, ref ServiceStatus);
            System.Diagnostics.EventLog.WriteEntry(sSource, "MainLoop Started", System.Diagnostics.EventLogEntryType.Information, 232);
            // Blocks until serviceStop becomes true and MainLoop returns.
            recv.MainLoop();
            ServiceStatus.dwCurrentState = 1;
            ServicesAPI.SetServiceStatus(hStatus, ref ServiceStatus);
            return;

        }

        /// <summary>
        /// Called for each control request; every request writes an event-log entry first.
        /// </summary>
        private static void ServiceCtrlHandlerX(int Opcode)
        {
            
            System.Diagnostics.EventLog.WriteEntry(sSource, "ControlHandler Started", System.Diagnostics.EventLogEntryType.Information, 233);
            
            switch (Opcode)
            {
                // Setting serviceStop lets MainLoop, which checks it once per second, abort both
                // worker threads. The 2-second wait gives MainLoop time to see the flag before the
                // stopped state is reported.
                case ServicesAPI.SERVICE_CONTROL_STOP:
                    {
                        // stop
                        recv.serviceStop = true;
                        ServiceStatus.dwWin32ExitCode = 0;
                        Thread.Sleep(2000);
                        // Update the service status.
                        ServiceStatus.dwCurrentState = 1;
                        ServicesAPI.SetServiceStatus(hStatus, ref ServiceStatus);
                        break;
                    }
                // Handled exactly like stop.
                case ServicesAPI.SERVICE_CONTROL_SHUTDOWN:
                    {
                        // stop
                        recv.serviceStop = true;
                        ServiceStatus.dwWin32ExitCode = 0;
                        Thread.Sleep(2000);
                        // Update the service status.
                        ServiceStatus.dwCurrentState = 1;
                        ServicesAPI.SetServiceStatus(hStatus, ref ServiceStatus);

                        break;
                    }
                // Any other request re-reports the current status unchanged.
                default:
                    ServicesAPI.SetServiceStatus(hStatus, ref ServiceStatus);
                    break;
            }

            return;
        }

        /// <summary>
        /// Stops the service and deletes it. Nothing happens when the manager or the service cannot
        /// be opened, e.g. when the service is not installed. The requested access covers the stop,
        /// status query and delete used here.
        /// </summary>
        public static void UninstallService()
        {

            IntPtr scm = ServicesAPI.OpenSCManagerA(null, null, ServicesAPI.ServiceControlManagerType.SC_MANAGER_CONNECT);

            if (scm != IntPtr.Zero)
            {
                IntPtr service = ServicesAPI.OpenService(scm, serviceName, ServicesAPI.ACCESS_TYPE.SERVICE_STOP | ServicesAPI.ACCESS_TYPE.SERVICE_QUERY_STATUS | ServicesAPI.ACCESS_TYPE.DELETE);
                if (service != IntPtr.Zero)
                {
                    ServicesAPI.SERVICE_STATUS svcStatus = new  ServicesAPI.SERVICE_STATUS();
                    ServicesAPI.ControlService(service, ServicesAPI.SERVICE_CONTROL_STOP, ref svcStatus);
                    ServicesAPI.DeleteService(service);
                    ServicesAPI.CloseServiceHandle(service);
                }
                ServicesAPI.CloseServiceHandle(scm);
            }
        }
        /// <summary>
        /// Removes any existing copy and waits 5 seconds. It then registers this executable as an
        /// auto-start service running in its own process and starts it at once.
        /// </summary>
        public static void InstallService()
        {
            // Uninstall it first
            UninstallService();
            // Sleep 5 seconds to let the service can be install again.
            Thread.Sleep(5000);

            IntPtr scm = ServicesAPI.OpenSCManagerA(null, null, ServicesAPI.ServiceControlManagerType.SC_MANAGER_CREATE_SERVICE);
            if (scm != IntPtr.Zero)
            {
                string path = System.Reflection.Assembly.GetEntryAssembly().Location;

                if (path.Length > 0)
                {
                    // The path is quoted so the command line stays intact when a folder name
                    // contains spaces.
                    IntPtr service = ServicesAPI.CreateService(scm, serviceName, serviceName, ServicesAPI.ACCESS_TYPE.SERVICE_ALL_ACCESS, ServicesAPI.ServiceType.SERVICE_WIN32_OWN_PROCESS, ServicesAPI.ServiceStartType.SERVICE_AUTO_START, ServicesAPI.ServiceErrorControl.SERVICE_ERROR_NORMAL, "\"" + path + "\"", null, 0, null, null, null);
                    if (service != IntPtr.Zero)
                    {
                        IntPtr result = ServicesAPI.StartService(service, 0, null);
                        // A failed start is reported on the console only, and the service stays
                        // installed.
                        if (result == IntPtr.Zero)
                        {
                            int err = ServicesAPI.GetLastError();
                            System.Console.WriteLine("Error Starting Service (" + err.ToString() + ")");
                        }
                        ServicesAPI.CloseServiceHandle(service);
                    }
                    else
                    {
                        int err = ServicesAPI.GetLastError();
                        System.Diagnostics.EventLog.WriteEntry(sSource, "Error Installing Service (" + err.ToString() + ")", System.Diagnostics.EventLogEntryType.Information, 234);
                        System.Console.WriteLine("Error Installing Service (" + err.ToString() + ")");
                    }
                }
                ServicesAPI.CloseServiceHandle(scm);
                // Runs whether or not creation succeeded, and opens its own manager and service
                // handles.
                DoUpdateSvcDesc();
                System.Console.WriteLine("Service Installed");
                Thread.Sleep(5000);
            
            }
            else
            {
                int err = ServicesAPI.GetLastError();
                System.Console.WriteLine("Error Installing Service " + err.ToString());
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Opens the manager and the service with change-config access, then replaces the service's
        /// description text.
        /// </summary>
        public static void DoUpdateSvcDesc()
        {
            IntPtr schSCManager;
            IntPtr schService;
            ServicesAPI.SERVICE_DESCRIPTION ssd;
                
            string szDesc = "Satin Cash Drawer Service.";
            
            // Get a handle to the SCM database. 
            schSCManager = ServicesAPI.OpenSCManagerA(
                null,                    // local computer
                null,                    // ServicesActive database 
                ServicesAPI.ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);  // full access rights 

            // Get a handle to the service.

            schService = ServicesAPI.OpenService(
                schSCManager,              // SCM database 
                serviceName,                // name of service 
                ServicesAPI.ACCESS_TYPE.SERVICE_CHANGE_CONFIG);  // need change config access 

            // Change the service description.

            ssd.lpDescription = szDesc;

            // A failure, such as a service that does not exist, is only printed; the handles are
            // closed either way.
            if (!ServicesAPI.ChangeServiceConfig2A(
                    schService,                 // handle to service
                    ServicesAPI.InfoLevel.SERVICE_CONFIG_DESCRIPTION, // change: description
                    ref ssd))             // new description 
            {
                System.Console.WriteLine("ChangeServiceConfig2 failed");
            }
            else System.Console.WriteLine("Service description updated successfully.");

            ServicesAPI.CloseServiceHandle(schService);
            ServicesAPI.CloseServiceHandle(schSCManager); 
        }
    }
}
