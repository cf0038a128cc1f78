/*
 * Static utilities: Windows service control through ServiceController, switching the iSCSI server
 * target on or off through the PowerShell cmdlet Set-IscsiServerTarget, and finding the local IPv4
 * address used in RCPP payloads. RestartService calls StopService and then StartService; FormatJob
 * wraps the restart between DisableIscsiTarget and EnableIscsiTarget. Failures are logged and not
 * rethrown, so callers carry on whatever the outcome.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Management;
using System.Management.Automation;
using Microsoft.Win32;
using System.Net.Sockets;

namespace LunFormatter
{
    /// <summary>
    /// Helper class with static methods
    /// </summary>
    class Helper
    {
        /// <summary>
        /// Starts a service, wait till fully started 
        /// </summary>
        public static void StartService(String serviceName)
        {
            // A missing service is logged and skipped instead of letting ServiceController throw.
            if (!ServiceExists(serviceName))
            {
                Logger.log(Logger.LogType.Error, "The service '" + serviceName + "' does not exist.");
                return;
            }

            ServiceController service = new ServiceController(serviceName);
            try
            {
                // A running service is left as it is. A service in StartPending is not started
                // again but still waited for. WaitForStatus throws after 60 seconds, and the catch
                // below logs that.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    if (service.Status != ServiceControllerStatus.StartPending)
                    {
                        service.Start();
                    }

                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                }
            }
            catch (Exception e)
            {
                Logger.log(Logger.LogType.Error, "Exception when starting service " + serviceName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Compares ServiceName with an exact, case-sensitive string match against every installed
        /// service.
        /// </summary>
        private static bool ServiceExists(String serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName == serviceName)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Stops a service / Wait until service stopped
        /// </summary>
        public static void StopService(String serviceName)
        {
            if (!ServiceExists(serviceName))
            {
                Logger.log(Logger.LogType.Error, "The service '" + serviceName + "' does not exist. ");
                return;
            }

            ServiceController service = new ServiceController(serviceName);
            try
            {
                // Only a running or starting service is sent Stop. The wait that follows runs in
                // every state, so an already stopped service returns at once and a paused one
                // times out after 60 seconds.
                if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                {
                    service.Stop();
                    Logger.log(Logger.LogType.Info, "Stopping service " + serviceName + ".");
                }
                Logger.log(Logger.LogType.Info, "Waiting for service " + serviceName + " to stop.");
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));

            }
            catch (Exception e)
            {
                Logger.log(Logger.LogType.Error, "Exception when stopping service: " + serviceName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Restart the service by first stop and then start it.
        /// </summary>
        public static void RestartService(String serviceName)
        {
            StopService(serviceName);
            StartService(serviceName);
        }

        /// <summary>
        ///  Enables the iSCSI target. This is needed when target service has been restarted
        /// </summary>
        public static void EnableIscsiTarget()
        {
            SetIscsiTarget(true);
        }

        /// <summary>
        /// Disables the iSCSI target. This is needed when you want to restart target service
        /// </summary>
        public static void DisableIscsiTarget()
        {
           SetIscsiTarget(false);
        }
        /// <summary>
        /// Enables or disables  the iSCSI target.
        /// </summary>
        private static void SetIscsiTarget(Boolean isEnabled)
        {
            // The target name is fixed, so only this target is switched.
            string targetName = "TG0";
            Logger.log(Logger.LogType.Info, String.Format("Trying to set property 'Enable' of IscsiTarget with TargetName '{0}' to '{1}", targetName, isEnabled));

            try
            {
                using PowerShell powerShell = PowerShell.Create();
                // Runs the cmdlet in a fresh runspace and logs each returned object; a cmdlet
                // error that raises an exception is caught and logged below.
                Collection<PSObject> results = powerShell
                    .AddCommand("Set-IscsiServerTarget")
                    .AddParameter("TargetName", targetName)
                    .AddParameter("Enable", isEnabled)
                    .Invoke();
                foreach (PSObject result in results)
                {
                    Logger.log(Logger.LogType.Info, String.Format("result: {0}", result));
                }
                Logger.log(Logger.LogType.Info, String.Format("Property 'Enable' of IscsiTarget with TargetName '{0}' is set to '{1}", targetName, isEnabled));
            }
            catch (Exception e)
            {
                Logger.log(Logger.LogType.Error, String.Format("Exception when property 'Enable' of IscsiTarget with TargetName '{0}' is set to '{1}'. {2}", targetName, isEnabled, e));
            }
        }

        /// <summary>
        /// Gets the currently set in-use ipV4 address.
        /// </summary>
        /// <returns>UnicastIPAddressInformation</returns>
        public static UnicastIPAddressInformation GetIPV4Address()
        {
            // Only Ethernet and wireless adapters are searched. The first unicast IPv4 address
            // equal to the fixed literal is returned; null means no adapter holds it, which Start
            // and RequestVolumeFormatStati treat as no address.
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters)
            {
                if ((adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) || (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
                {
                    Console.WriteLine(adapter.Name);
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if ((ip.Address.AddressFamily == AddressFamily.InterNetwork) && (ip.Address.ToString().Equals("10.10.10.11")))
                        {
                            return ip;
                        }
                    }
                }
            }
            return null;
        }
    }
}
