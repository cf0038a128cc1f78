/*
 * Appends timestamped, leveled lines to a log file under the common application data folder and
 * echoes each line to the console, all under one lock. Every public overload ends in the
 * four-argument log. That method opens a new file on first use, or when the next line would pass
 * the size limit. Opening a file also prunes the folder to at most five files whose names hold the
 * log suffix and a parsable timestamp prefix. The writer and the running size are static, so every
 * caller in the process shares one file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LunFormatter
{
    public class Logger
    {
        #region Constants

        /// <summary>
        /// Limit of 10,485,760, checked against a running count of characters in which each line
        /// counts its length plus two for the CR LF that WriteLine appends on Windows.
        /// </summary>
        private const int c_maxFileSize = 10 * 1024 * 1024;
        private const int c_maxFileCount = 5;
        private const int c_maxOpenAttempts = 10;
        /// <summary>
        /// Fixed-width pattern for line timestamps and for the file name prefix; its length of 19
        /// characters is also how much of a file name is parsed back into a time.
        /// </summary>
        private const string c_dateTimeString = "yyyy-MM-dd_HH-mm-ss";

        #endregion


        #region Private static fields

        /// <summary>
        /// Null until the first log call; on every rotation it is closed and replaced.
        /// </summary>
        private static StreamWriter m_logWriter = null;
        /// <summary>
        /// Guards the writer, the size counter and rotation, so lines from different threads never
        /// interleave.
        /// </summary>
        private static object m_lockobject = new object();
        /// <summary>
        /// Counts characters written to the current file since it was opened; it is set to zero
        /// before each new file is created.
        /// </summary>
        private static long s_currentDataSize = 0;

        // For performance
        private static CultureInfo c_enUs = new CultureInfo("en-US");

        #endregion


        #region Public Enums

        public enum LogType
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Writes a Debug message.
        /// </summary>
        /// <param name="message">Defines the contents of the log message</param>
        public static void log(string message)
        {
            log(LogType.Debug, null, message, false);
        }

        /// <summary>
        /// Writes a Debug message and attaches a context to it.
        /// </summary>
        /// <param name="context">Defines a context or a tag for the message</param>
        /// <param name="message">Defines the contents of the log message</param>
        public static void log(string context, string message)
        {
            log(LogType.Debug, context, message, false);
        }

        /// <summary>
        /// Writes a message according to passed type.
        /// </summary>
        /// <param name="type">Defines the level of the log message</param>
        /// <param name="message">Defines the contents of the log message</param>
        public static void log(LogType type, string message)
        {
            log(type, null, message, false);
        }

        /// <summary>
        /// Forces to write a log to log file.
        /// </summary>
        /// <param name="message">Defines the contents of the log message</param>
        public static void forceLog(string message)
        {
            log(LogType.Debug, null, message, true);
        }

        /// <summary>
        /// Forces to write a log to log file.
        /// </summary>
        /// <param name="context">Defines a context or a tag for the message</param>
        /// <param name="message">Defines the contents of the log message</param>
        public static void forceLog(string context, string message)
        {
            log(LogType.Debug, context, message, true);
        }

        /// <summary>
        /// Forces to write a log to log file.
        /// </summary>
        /// <param name="type">Defines the level of the log message</param>
        /// <param name="message">Defines the contents of the log message</param>
        public static void forceLog(LogType type, string message)
        {
            log(type, null, message, true);
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Returns false instead of throwing; a folder that already exists counts as success.
        /// </summary>
        private static bool createLogDirectory(string logFileLocation)
        {
            try
            {
                Directory.CreateDirectory(logFileLocation);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes any current writer, then opens the file, truncating it when append is false, and
        /// writes a header with the time and assembly version. A failed open is retried every 500
        /// ms, while the caller still holds the lock, up to c_maxOpenAttempts times; then lines go
        /// to the console only until the next file is opened.
        /// </summary>
        private static void createLogFile(string logFileName, bool append)
        {
            if (m_logWriter != null)
            {
                m_logWriter.Close();
            }

            bool retry = true;
            int attempts = 0;

            while (retry)
            {
                try
                {
                    m_logWriter = new StreamWriter(logFileName, append);
                    retry = false;

                    // write first log after opening new log file
                    string s = String.Format("{0};[{1}];{2}", DateTime.Now.ToString(), LogType.Info, Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    m_logWriter.WriteLine(s);
                }
                catch
                {
                    if (++attempts == c_maxOpenAttempts)
                    {
                        m_logWriter = StreamWriter.Null;
                        retry = false;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Expects the location to end with a slash; the name is the location, then the
        /// 19-character stamp, then "_LunFormatter.log".
        /// </summary>
        private static string getLogFileString(string logFileLocation, DateTime dt)
        {
            return logFileLocation + dt.ToString(c_dateTimeString) + "_LunFormatter.log";
        }

        #endregion


        #region Log method

        /// <summary>
        /// Formats the line as stamp;[Level];context;message and leaves out the context part when
        /// it is null. For example, Info with no context gives "stamp;[Info];Virtual NIC is
        /// installing.".
        /// </summary>
        public static void log(LogType type, string context, string message, bool force)
        {
            lock (m_lockobject)
            {
                DateTime now = DateTime.Now;

                string result = String.Format("{0};[{1}];{2}{3}",
                    now.ToString(c_dateTimeString),
                    type.ToString(),
                    (context == null) ? "" : context + ";",
                    message);

                int strSize = result.Length + 2;

                // A line that alone passes the limit still goes into a fresh file, because the
                // count restarts at zero.
                if ((m_logWriter == null) || (s_currentDataSize + strSize > c_maxFileSize))
                {
                    string logFileLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                             "\\Ixdalin\\DivarIP\\log";

                    // Turns separators into forward slashes and drops any trailing one, so that
                    // exactly one slash is appended below.
                    logFileLocation = logFileLocation.Replace('\\', '/');

                    if (logFileLocation.EndsWith("/"))
                    {
                        logFileLocation = logFileLocation.Substring(0, logFileLocation.Length - 1);
                    }

                    // A failure is only reported on standard error; the listing and the file
                    // creation below still run.
                    if (!createLogDirectory(logFileLocation))
                    {
                        Console.Error.WriteLine("Cannot write to log directory {0}",
                            logFileLocation);
                    }

                    logFileLocation += "/";

                    // get all files
                    DirectoryInfo tempDirLogFiles = new DirectoryInfo(logFileLocation);
                    FileInfo[] logFiles = tempDirLogFiles.Exists ? tempDirLogFiles.GetFiles() : new FileInfo[0];

                    // filter our files from others
                    List<DateTime> logTimes = new List<DateTime>();
                    foreach (FileInfo fi in logFiles)
                    {
                        // Keeps names that contain the suffix and whose first 19 characters parse
                        // under the fixed culture; pruning rebuilds each file name from its parsed
                        // time.
                        if ((fi.Name.Contains("_LunFormatter")) &&
                            DateTime.TryParseExact(fi.Name.Substring(0, c_dateTimeString.Length), c_dateTimeString, c_enUs, DateTimeStyles.None, out DateTime dt))
                        {
                            logTimes.Add(dt);
                        }
                    }

                    logTimes.Sort();

                    // file name
                    string logFileName = getLogFileString(logFileLocation, now);
                    s_currentDataSize = 0;
                    createLogFile(logFileName, false);
                    // The new file is added last, so pruning from the front never reaches it.
                    logTimes.Add(now);

                    // check file count
                    while (logTimes.Count > c_maxFileCount)
                    {
                        // Deletes entries from the front, the oldest first. A failed delete is
                        // ignored but still counts as removed. For example, five old files plus the
                        // new one give six entries, so one file is deleted.
                        logFileName = getLogFileString(logFileLocation, logTimes[0]);
                        logTimes.RemoveAt(0);

                        try
                        {
                            File.Delete(logFileName);
                        }
                        catch
                        {
                            // cannot delete file
                        }
                    }
                }

                // A failed write is swallowed and leaves the size count unchanged; each line is
                // flushed at once so the file stays current.
                try
                {
                    Console.WriteLine("##### " + result + " #####");
                    // write log
                    m_logWriter.WriteLine(result);
                    m_logWriter.Flush();
                    s_currentDataSize += strSize;
                }
                catch (Exception) { }
            }
        }

        #endregion
    }
}
