/*
 * Saves the Start value of the tzautoupdate service key when constructed; SwitchToAuto writes 3
 * there and Restore writes the saved value back. The manager must be created before SwitchToAuto,
 * or it would save the switched value.
 */
using Microsoft.Win32;
using System;

namespace LunFormatter
{
    public class TimeZoneManager
    {
        protected const string c_tzAutoUpdateKey = @"SYSTEM\CurrentControlSet\Services\tzautoupdate";

        uint m_autoTimezoneValue;

        public TimeZoneManager()
        {
            // Convert.ToUInt32 turns a null result (value not present) into 0, so Restore would
            // then write 0.
            m_autoTimezoneValue = Convert.ToUInt32(GetRegistryValue("Start", c_tzAutoUpdateKey));
            Logger.log(Logger.LogType.Info, String.Format("Original value for automatic time zone switch is {0}.", m_autoTimezoneValue));
        }

        /// <summary>
        /// Opens the hive in the 64-bit view by default. CreateSubKey opens the subkey or creates
        /// it if missing, and GetValue returns null for an absent value.
        /// </summary>
        public static object GetRegistryValue(string value, string subKeyString, RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64)
        {
            Object retVal = 0u;
            using RegistryKey key = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey subKey = key.CreateSubKey(subKeyString);

            if (key != null)
            {
                retVal = subKey.GetValue(value);
            }
            else
            {
                Logger.log(Logger.LogType.Error, String.Format("Registry access failed. {1}\\{0} could not be read.", value, subKeyString));
            }

            return retVal;
        }

        /// <summary>
        /// Writes a DWord by default, again creating the subkey if it is missing.
        /// </summary>
        public static void SetRegistryValue(Object data, string value, string subKeyString, RegistryValueKind valueKind = RegistryValueKind.DWord, RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64)
        {
            using RegistryKey key = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey subKey = key.CreateSubKey(subKeyString);
            if (key != null)
            {
                subKey.SetValue(value, data, valueKind);
            }
            else
            {
                Logger.log(Logger.LogType.Error, String.Format("Registry access failed. {2}\\{1} could not be set to to value {0}.", data, value, subKeyString));
            }
        }

        public void SwitchToAuto()
        {
            SetRegistryValue(3, "Start", c_tzAutoUpdateKey);
        }

        public void Restore()
        {
            SetRegistryValue(m_autoTimezoneValue, "Start", c_tzAutoUpdateKey);
        }

        public uint AutoTimeZone { get { return m_autoTimezoneValue; } }
    }
}
