/*
 * Sets up a loopback network adapter with a fixed address and later removes it, running devcon.exe
 * and netsh as child processes and using WMI to find the adapter. Both public methods follow the
 * same frame: stop the recording manager service, disable the iSCSI target and stop WinTarget,
 * change the devices, then restore the services in reverse order. Installing adds the loopback
 * device and disables three groups of PCI devices before setting the address. Removing enables
 * those groups again and deletes the loopback device.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net;

namespace LunFormatter
{
    public class NICManager
    {
        /// <summary>
        /// One start description serves every devcon call and only its arguments change, so calls
        /// must not overlap.
        /// </summary>
        ProcessStartInfo m_devconStartInfo;

        public NICManager()
        {
            this.m_devconStartInfo = new ProcessStartInfo
            {
                FileName = "devcon.exe",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
        }

        public void InstallVirtualAdapter()
        {
            Logger.log(Logger.LogType.Info, "Virtual NIC is installing.");

            Helper.StopService("Ixdalin Video Recording Manager");
            Helper.DisableIscsiTarget();
            Helper.StopService("WinTarget");

            // Installs the loopback device from the system's netloop.inf under hardware id
            // *msloop, the same id the remove call uses.
            RunDevconCommand(@"install C:\Windows\inf\netloop.inf *msloop");

            // Disables every PCI device that matches these wildcard patterns; RemoveVirtualAdapter
            // enables the same three patterns.
            RunDevconCommand("disable PCI\\VEN_8086*SUBSYS_15*");
            RunDevconCommand("disable PCI\\VEN_8086*SUBSYS_00*");
            RunDevconCommand("disable PCI\\VEN_8086*SUBSYS_0D*");

            SetIP("10.10.10.11", "255.255.0.0");
            Helper.EnableIscsiTarget();
            Helper.StartService("WinTarget");
            Helper.StartService("Ixdalin Video Recording Manager");
            Logger.log(Logger.LogType.Info, "Virtual NIC has been installed.");
        }

        public void RemoveVirtualAdapter()
        {
            Logger.log(Logger.LogType.Info, "Virtual NIC is removing.");
            Helper.StopService("Ixdalin Video Recording Manager");
            Helper.DisableIscsiTarget();
            Helper.StopService("WinTarget");

            RunDevconCommand("enable PCI\\VEN_8086*SUBSYS_00*");
            RunDevconCommand("enable PCI\\VEN_8086*SUBSYS_15*");
            RunDevconCommand("enable PCI\\VEN_8086*SUBSYS_0D*");
            RunDevconCommand("remove *msloop");
            Helper.EnableIscsiTarget();
            Helper.StartService("WinTarget");
            Helper.StartService("Ixdalin Video Recording Manager");
            Logger.log(Logger.LogType.Info, "Virtual NIC has been removed.");
        }

        /// <summary>
        /// Blocks until devcon exits, so each device change finishes before the next step starts.
        /// </summary>
        protected void RunDevconCommand(string devconCommandline)
        {
            m_devconStartInfo.Arguments = devconCommandline;
            Process p = new Process {StartInfo = m_devconStartInfo};
            p.Start();
            p.WaitForExit();
        }

        public static void SetIP(string ip_address, string subnet_mask)
        {
            if (!IPAddress.TryParse(ip_address, out IPAddress parsedAddress) || !IPAddress.TryParse(subnet_mask, out IPAddress parsedMask))
            {
                Logger.log(Logger.LogType.Error, "Invalid IP address or subnet mask for virtual NIC.");
                return;
            }

            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection objMOC = objSearcher.Get();
            foreach (ManagementObject objMO in objMOC)
            {
                if (objMO["Caption"] != null)
                {
                    uint vAdapterNumber = (uint)objMO["InterfaceIndex"];
                    if (objMO["ServiceName"] != null)
                    {

                        string vAdapterServiceName = objMO["ServiceName"].ToString();
                        Console.WriteLine("  + ServiceName: " + vAdapterServiceName);
                        if (vAdapterServiceName.LastIndexOf("loop") != -1)
                        {
                            Logger.log(Logger.LogType.Info, "Virtual NIC has been found.");
                            Process managesetip = new Process();
                            managesetip.StartInfo = new ProcessStartInfo("netsh", string.Format("interface ip set address name={0} static {1} {2} none 1", vAdapterNumber, ip_address, subnet_mask));
                            managesetip.StartInfo.UseShellExecute = false;
                            managesetip.Start();
                            managesetip.WaitForExit();
                            Logger.log(Logger.LogType.Info, string.Format("IP address {0} has been assigned to virtual NIC.", ip_address));
                            return;
                        }
                    }
                }
            }   
        }
    }
}
