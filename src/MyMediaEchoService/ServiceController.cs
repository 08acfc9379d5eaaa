/*
 * Controls and inspects Windows services by name through System.ServiceProcess.ServiceController;
 * the parameterless overloads target ConfigurationStatic.ServiceName. A stop is sent only from
 * Running and a start only from Stopped, and each then blocks up to one minute for the target
 * state. RestartService starts the service only after a successful stop. Startup mode comes from a
 * WMI query on Win32_Service, and AuthenticateUser checks a user name and password through the
 * Win32 LogonUser call. Name matching is case-sensitive in StopService, StartService and
 * IsServiceInstalled but case-insensitive in WaitForServiceToStart and GetServiceStatus.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

///
/// extends to allow restart
///

namespace MyMediaEchoService
{
    public static class ServiceController
    {
        /// <summary>
        /// On success the logon token comes back in phToken and must be released with CloseHandle.
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser
            (String lpszUsername,
             String lpszDomain,
             String lpszPassword,
             int dwLogonType,
             int dwLogonProvider,
             out IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Value passed to LogonUser as dwLogonProvider; only the default provider is declared.
        /// </summary>
        public enum LogonProvider
        {
            LOGON32_PROVIDER_DEFAULT = 0,
        }

        /// <summary>
        /// Values passed to LogonUser as dwLogonType; AuthenticateUser uses the interactive one.
        /// </summary>
        public enum LogonType : int
        {
            LOGON32_LOGON_INTERACTIVE = 2, // Only for account on the local computer
            LOGON32_LOGON_NETWORK = 3, // For domain accounts and some local computer accounts
            LOGON32_LOGON_BATCH = 4,
            LOGON32_LOGON_SERVICE = 5,
            LOGON32_LOGON_UNLOCK = 7,
            LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
            LOGON32_LOGON_NEW_CREDENTIALS = 9,
        }

        /// <summary> Restarts the service.</summary>
        public static bool RestartService(string strServiceName)
        {
            // When the stop fails or the service is not found, no start is attempted and false is
            // returned.
            if (!StopService(strServiceName))
                return false;

            return StartService(strServiceName);
        }

        public static bool RestartService()
        {
            return RestartService(ConfigurationStatic.ServiceName);
        }

        /// <summary>
        /// Stops the service and waits until it has stopped.
        /// </summary>
        public static bool StopService(string strServiceName)
        {
            // Enumerates all installed services and matches the name exactly; when no name
            // matches, the method returns false without waiting.
            System.ServiceProcess.ServiceController[] controllerList = System.ServiceProcess.ServiceController.GetServices();

            foreach (System.ServiceProcess.ServiceController controller in controllerList)
            {
                if (controller.ServiceName == strServiceName)
                {
                    try
                    {
                        // A stop request is sent only from Running; a service in any other state
                        // is just waited on. One already stopped returns true at once. One that
                        // does not reach Stopped within a minute makes WaitForStatus throw a
                        // System.ServiceProcess.TimeoutException.
                        if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            controller.Stop();
                        }

                        controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));

                        if (controller.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                        {
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    return true;

                }
            }
            return false;
        }

        public static bool StopService()
        {
            return StopService(ConfigurationStatic.ServiceName);
        }

        public static bool StartService()
        {
            return StartService(ConfigurationStatic.ServiceName);
        }

        public static bool StartService(string strServiceName)
        {
            System.ServiceProcess.ServiceController[] controllerList = System.ServiceProcess.ServiceController.GetServices();

            foreach (System.ServiceProcess.ServiceController controller in controllerList)
            {
                if (controller.ServiceName == strServiceName)
                {
                    try
                    {
                        Logger.Log("StartService - about to start Service " + strServiceName, "StartService");
                        // Start is sent only from Stopped. A service that is already starting or
                        // running is just waited on for up to one minute, and a timeout throws
                        // from WaitForStatus.
                        if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                        {
                            Logger.Log("StartService - service is stopped to starting it now...", "StartService");
                            controller.Start();
                            Logger.Log("StartService - service controller has returned", "StartService");

                        }
                        Logger.Log("StartService - waiting for status to be Running...", "StartService");
                        controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, new TimeSpan(0, 1, 0));
                        Logger.Log("StartService - Status is now - " + controller.Status.ToString(), "StartService");
                        if (controller.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log("StartService - error " + e.ToString(), "StartService");
                        throw e;
                    }
                    return true;

                }
            }
            return false;
        }

        /// <summary> Waits for a service to be running until the max wait has elapsed.</summary>
        /// <param name="servicename">The servicename.</param>
        /// <param name="maxWait">The max wait.</param>
        /// <returns></returns>
        public static bool WaitForServiceToStart(string servicename, TimeSpan maxWait)
        {
            // Polls every 500 ms until a service whose name matches case-insensitively reports
            // Running, or until maxWait has elapsed. A zero or negative maxWait returns false
            // without checking.
            DateTime startTime = DateTime.Now;

            while ((DateTime.Now - startTime) < maxWait)
            {
                System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
                foreach (System.ServiceProcess.ServiceController service in services)
                {
                    if (service.ServiceName.ToLower() == servicename.ToLower() &&
                        service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    // Each poll fetches a fresh list, so controllers that fail the test are
                    // disposed as the loop passes them.
                    service.Dispose();
                }

                Thread.Sleep(500);
            }

            return false;
        }

        /// <summary>
        /// Status of the configured service; a missing service or an error reads as Stopped, as
        /// GetServiceStatus falls back to that.
        /// </summary>
        public static System.ServiceProcess.ServiceControllerStatus ServiceStatus
        {
            get
            {
                return GetServiceStatus(ConfigurationStatic.ServiceName);
            }
        }

        /// <summary>
        /// Result of GetStartupState: Unknown when no service matched the name, Refused when the
        /// permission demand fails, Error for any other exception.
        /// </summary>
        public enum StartupState
        {
            Unknown,
            Disabled,
            Enabled,
            Refused,
            Error
        }

        public static StartupState GetStartupState(string serviceName)
        {
            StartupState ret = StartupState.Unknown;
            try
            {
                // Demands unrestricted permissions up front; a SecurityException from this demand
                // is reported as Refused.
                System.Security.PermissionSet permissionSet = new System.Security.PermissionSet(System.Security.Permissions.PermissionState.Unrestricted);
                permissionSet.Demand();
                // Escapes backslashes and single quotes for the quoted WQL string literal, so a'b
                // is sent as a\'b; a null name becomes an empty literal.
                string escapedName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using System.Management.ManagementObjectSearcher managementSearcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name='" + escapedName + "'");
                using System.Management.ManagementObjectCollection services = managementSearcher.Get();
                foreach (System.Management.ManagementObject managementObject in services)
                {
                    // Any StartMode other than Disabled, such as Auto or Manual, counts as
                    // Enabled. If several objects come back, the last one decides.
                    if (managementObject["StartMode"].ToString() == "Disabled")
                        ret = StartupState.Disabled;
                    else
                        ret = StartupState.Enabled;
                }
                return ret;
            }
            catch (System.Security.SecurityException)
            {
                return StartupState.Refused;
            }
            catch (Exception)
            {
                return StartupState.Error;
            }
        }



        /// <summary>
        /// Gets the service status.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns></returns>
        public static System.ServiceProcess.ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            try
            {
                // A missing service and any exception both yield Stopped, so callers cannot tell
                // an absent service from a stopped one.
                System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
                foreach (System.ServiceProcess.ServiceController service in services)
                {
                    if (service.ServiceName.ToLower() == serviceName.ToLower())
                    {
                        return service.Status;
                    }
                }
                return System.ServiceProcess.ServiceControllerStatus.Stopped;

            }
            catch (Exception e)
            {
                Logger.Log("GetServiceStatus - " + serviceName + " -exception:" + e.ToString(), "GetServiceStatus");
                return System.ServiceProcess.ServiceControllerStatus.Stopped;
            }
        }

        public static bool IsServiceInstalled
        {
            get
            {
                // Exact, case-sensitive comparison with the configured name.
                System.ServiceProcess.ServiceController[] controllerList = System.ServiceProcess.ServiceController.GetServices();

                foreach (System.ServiceProcess.ServiceController controller in controllerList)
                {
                    if (controller.ServiceName == ConfigurationStatic.ServiceName)
                    {
                        return true;
                    }
                }
                return false;
            }
        }


        private class DomainAuthCredentials
        {
            public DomainAuthCredentials(string domainUser, string password)
            {
                Username = domainUser;
                Password = password;

                // Without a backslash the domain stays ".", which LogonUser treats as the local
                // account database.
                Domain = ".";

                if (!domainUser.Contains("\\"))
                    return;

                // Splits at the first backslash only, so a\b\c gives domain a and user b\c.
                string[] parts = domainUser.Split(new char[] { '\\' }, 2);
                Domain = parts[0];
                Username = parts[1];

            }

            /// <summary>
            /// Leaves Username and Password null and Domain empty.
            /// </summary>
            public DomainAuthCredentials()
            {
                Domain = String.Empty;
            }

            public string Domain { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }

        /// <summary> Checks the given credentials by logging on the user.</summary>
        /// <param name="domainUser">The user name, optionally prefixed with the domain.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public static bool AuthenticateUser(string domainUser, string password)
        {
            IntPtr tokenHandle = IntPtr.Zero;
            DomainAuthCredentials cred = new DomainAuthCredentials(domainUser, password);

            // Interactive logon with the default provider, checking the parsed user, domain and
            // password.
            bool returnValue = MyMediaEchoService.ServiceController.LogonUser(
                cred.Username,
                cred.Domain,
                cred.Password,
                (int)MyMediaEchoService.ServiceController.LogonType.LOGON32_LOGON_INTERACTIVE,
                (int)MyMediaEchoService.ServiceController.LogonProvider.LOGON32_PROVIDER_DEFAULT,
                out tokenHandle);
            if (false == returnValue)
            {
                // Reads the last Win32 error straight after the failed call and wraps it in a
                // Win32Exception only to log the system message for that code; the password is not
                // logged.
                System.ComponentModel.Win32Exception ex = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                Logger.Log("Error while authenticating user: " + ex, "AuthenticateUser");
                return false;
            }
            System.Security.Principal.WindowsIdentity newId = new System.Security.Principal.WindowsIdentity(tokenHandle);
            // Closes the token from the successful logon so its handle does not stay open after
            // the check.
            if (tokenHandle != IntPtr.Zero)
            {
                CloseHandle(tokenHandle);
            }
            return true;
        }
    }
}
