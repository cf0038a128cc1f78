/*
 * Reads the manufacturer, model, SKU and OS caption through WMI queries in the constructor and
 * caches them; the getters only return the cached strings.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace LunFormatter
{
    /// <summary>
    /// Provides some information about our hardware and installed operating system 
    /// </summary>
    public class MachineInfo
    {
        protected const string c_wmiComputerSystem = "Win32_ComputerSystem";
        protected const string c_wmiOperatingSystem = "Win32_OperatingSystem";

        protected String m_sku;
        protected String m_model;
        protected String m_manufacturer;
        protected String m_osName;

        public MachineInfo()
        {
            m_manufacturer = GetWMIClassProperty(c_wmiComputerSystem, "Manufacturer");

            m_model = GetWMIClassProperty(c_wmiComputerSystem, "Model");
            m_sku = GetWMIClassProperty(c_wmiComputerSystem, "SystemSKUNumber");
            m_osName = GetWMIClassProperty(c_wmiOperatingSystem, "Caption");
        }

        /// <summary>
        /// Queries all instances of the class. With several instances, the last non-null value
        /// wins; a missing property or any exception gives an empty string, and exceptions are
        /// logged.
        /// </summary>
        public static string GetWMIClassProperty(string wmiClassName, string propertyName)
        {
            string name = string.Empty;
            try
            {
                // query the value of the property from the given WMI class
                using (var searcher =
                    new ManagementObjectSearcher(
                        new ObjectQuery("SELECT * FROM " + wmiClassName)))
                {
                    // ReSharper disable once LoopCanBeConvertedToQuery
                    foreach (var info in searcher.Get())
                    {
                        if (info[propertyName] != null)
                        {
                            name = info[propertyName].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log(Logger.LogType.Error, String.Format("Getting property {0} on {1} raised an exception: {2}", propertyName, wmiClassName, ex));
                name = string.Empty;

            }
            return name;
        }

        public String SKU
        {
            get { return m_sku; }
        }

        public String Model
        {
            get { return m_model; }
        }

        public String Manufacturer
        {
            get { return m_manufacturer; }
        }

        public String OSName
        {
            get { return m_osName; }
        }

    }
}
