/*
 * Stand-in for PowerShell (System.Management.Automation): Invoke() runs the named command from PATH
 * as a process, each parameter given as "-Name value", and returns its output lines.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

namespace System.Management.Automation
{
    /// <summary>
    /// Wraps any object; ToString forwards to it, so for Invoke results it returns the output line.
    /// </summary>
    public class PSObject
    {
        private readonly object m_baseObject;

        public PSObject(object baseObject)
        {
            m_baseObject = baseObject;
        }

        public override string ToString() { return m_baseObject.ToString(); }
    }

    public class PowerShell : IDisposable
    {
        /// <summary>
        /// Only the last AddCommand is kept, while parameters keep accumulating across calls.
        /// </summary>
        private string m_command;
        private readonly StringBuilder m_arguments = new StringBuilder();

        public static PowerShell Create() { return new PowerShell(); }

        public void Dispose() { }

        public PowerShell AddCommand(string cmdlet)
        {
            m_command = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            // For example, AddParameter("Name", 5) appends  -Name "5", the value formatted through
            // its ToString.
            m_arguments.AppendFormat(" -{0} \"{1}\"", parameterName, value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(m_command, m_arguments.ToString().Trim())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Collection<PSObject> results = new Collection<PSObject>();
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read to the end before waiting for the process to exit.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code throws with the error text, and the output read so far is
                // discarded.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(m_command + " failed: " + error);
                }
                // Splits on '\n' only, so a line from CRLF output keeps its trailing '\r'. Empty
                // entries are dropped.
                foreach (string line in output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    results.Add(new PSObject(line));
                }
            }
            return results;
        }
    }
}
