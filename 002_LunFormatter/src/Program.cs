/*
 * Runs the steps in a fixed order: automatic time zone, loopback adapter, the formatting job
 * awaited to its end, then adapter removal and time zone restore, so formatting runs with both
 * changes in place.
 */
using System;

namespace LunFormatter
{
    class Program
    {
        static void Main(string[] args)
        {
            TimeZoneManager timeZoneMan = new TimeZoneManager();
            timeZoneMan.SwitchToAuto();

            NICManager virtualNICManager = new NICManager();
            virtualNICManager.InstallVirtualAdapter();

            // Running the formatting process
            FormatJob formatJob = new FormatJob();
            formatJob.Start();
            formatJob.WaitForExit();

            virtualNICManager.RemoveVirtualAdapter();
            // Restoring timezone
            timeZoneMan.Restore();

            Logger.log(Logger.LogType.Info, "Lun formatting has finshed. Exiting program.");
            // The job's result becomes the process exit code.
            Environment.Exit(formatJob.Result);
        }
    }
}
