/*
 * Runs the steps in a fixed order: automatic time zone, loopback adapter, the formatting job
 * awaited to its end, then adapter removal and time zone restore, so formatting runs with both
 * changes in place. Removal and restore run even when a step before them throws.
 */
using System;

namespace LunFormatter
{
    class Program
    {
        static void Main(string[] args)
        {
            MachineInfo machineInfo = new MachineInfo();
            Logger.log(Logger.LogType.Info, String.Format("Machine: manufacturer {0}, model {1}, SKU {2}, OS {3}.",
                machineInfo.Manufacturer, machineInfo.Model, machineInfo.SKU, machineInfo.OSName));

            // Given the VRM password and IPv4 address, only prints the VRM's version, targets and LUNs.
            if (args.Length == 2)
            {
                new GetWinTargetInfo(args[0], args[1]);
                System.Threading.Thread.Sleep(5000);
                return;
            }

            TimeZoneManager timeZoneMan = new TimeZoneManager();
            timeZoneMan.SwitchToAuto();

            NICManager virtualNICManager = new NICManager();
            FormatJob formatJob = new FormatJob();
            try
            {
                virtualNICManager.InstallVirtualAdapter();

                // Running the formatting process
                formatJob.Start();
                formatJob.WaitForExit();
            }
            finally
            {
                try
                {
                    virtualNICManager.RemoveVirtualAdapter();
                }
                finally
                {
                    // Restoring timezone
                    timeZoneMan.Restore();
                }
            }

            Logger.log(Logger.LogType.Info, "Lun formatting has finshed. Exiting program.");
            // The job's result becomes the process exit code.
            Environment.Exit(formatJob.Result);
        }
    }
}
