/*
 * Stand-in for the VRM's RCP+ server: answers LunFormatter's requests from a plain config file
 * (see vrm.conf) and prints each change of a LUN's state. Start: VrmServer.exe <config> [port];
 * the port is otherwise RCPP_PORT or 1756. It runs until it is stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Vcs.RcpPlus;

namespace VrmServer
{
    /// <summary>
    /// One LUN from a lun= config line. Its counters are used up by the requests that arrive.
    /// </summary>
    public class Lun
    {
        public string Target;
        public byte Id;
        public long SizeMB;
        public bool Formatted;
        /// <summary>
        /// How many more format attempts end in failure before one succeeds.
        /// </summary>
        public int FailingAttempts;
        /// <summary>
        /// How many more format requests get a NACK before one is accepted.
        /// </summary>
        public int RefusedRequests;
    }

    public class VrmServer
    {
        private readonly TcpListener m_listener;
        private readonly string m_version;
        private readonly string m_password = "";
        /// <summary>
        /// Discovery or GET requests still to be refused, one per request.
        /// </summary>
        private int m_discoveryFailures;
        /// <summary>
        /// Target name and address pairs, in config order.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> m_targets = new List<KeyValuePair<string, string>>();

        public readonly List<Lun> Luns = new List<Lun>();

        public VrmServer(string configPath, int port)
        {
            // Lines are key=values, with values separated by single spaces. Unknown keys are
            // ignored.
            foreach (string line in File.ReadAllLines(configPath).Where(l => l.Contains('=') && !l.StartsWith("#")))
            {
                string key = line.Substring(0, line.IndexOf('='));
                string[] values = line.Substring(key.Length + 1).Split(' ');
                if (key == "version") m_version = values[0];
                if (key == "password") m_password = values[0];
                if (key == "discoveryfailures") m_discoveryFailures = int.Parse(values[0]);
                if (key == "target") m_targets.Add(new KeyValuePair<string, string>(values[0], values[1]));
                if (key == "lun")
                {
                    // The values are id, sizeMB, formatted or anything else, failing attempts, and
                    // optional refused requests. The LUN belongs to the last target line above it,
                    // so a lun line before any target makes Last throw. For example, lun=2 2048
                    // unformatted 1 gives an unformatted LUN whose first format fails.
                    Luns.Add(new Lun { Target = m_targets.Last().Key, Id = byte.Parse(values[0]), SizeMB = long.Parse(values[1]), Formatted = values[2] == "formatted", FailingAttempts = int.Parse(values[3]), RefusedRequests = values.Length > 4 ? int.Parse(values[4]) : 0 });
                }
            }
            // Accepts connections on the loopback address only.
            m_listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static int Main(string[] args)
        {
            string port = Environment.GetEnvironmentVariable("RCPP_PORT");
            // A port argument wins over RCPP_PORT, which wins over 1756.
            VrmServer server = new VrmServer(args[0], args.Length > 1 ? int.Parse(args[1]) : string.IsNullOrEmpty(port) ? 1756 : int.Parse(port));
            server.Start();
            // Accepting happens on a background thread, so the main thread must stay alive to keep
            // the process running.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = m_listener.AcceptTcpClient();
                        // One background thread per connection, each with its own login state.
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("VRM stand-in listening on port {0}.", ((IPEndPoint)m_listener.LocalEndpoint).Port);
        }

        public void Stop()
        {
            // Stopping the listener makes AcceptTcpClient throw SocketException, which ends the
            // accept thread. Connections already open keep being served.
            m_listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            bool loggedIn = false;
            try
            {
                RcpHeader hdr;
                byte[] payload;
                while ((payload = RcpFrame.Read(stream, out hdr)) != null)
                {
                    RcpOutputStream reply = new RcpOutputStream();
                    ushort status = 0;
                    if (hdr.opCode == OpCode.RCP_LOGIN)
                    {
                        // Splits at the first colon only, so a password may itself contain colons,
                        // and a payload with no colon means an empty password.
                        string[] user = Encoding.UTF8.GetString(payload).Split(new[] { ':' }, 2);
                        // Only srvadmin with the configured password is accepted. A later failed
                        // login on the same connection clears an earlier success.
                        loggedIn = user[0] == "srvadmin" && (user.Length > 1 ? user[1] : "") == m_password;
                        status = loggedIn ? (ushort)0 : (ushort)StatusCode.AccessDenied;
                        Console.WriteLine(loggedIn ? "Login of {0} accepted." : "Login of {0} refused.", user[0]);
                    }
                    else if (!loggedIn)
                    {
                        // Every request before a successful login is answered with an AccessDenied
                        // NACK.
                        status = (ushort)StatusCode.AccessDenied;
                    }
                    else
                    {
                        status = Answer(stream, hdr, new RcpInputStream(payload), reply);
                    }

                    // Format threads write progress messages to this same stream. Locking on it
                    // keeps each frame whole.
                    lock (stream)
                    {
                        // The answer keeps the request's opcode and request id, which is how the
                        // client matches it. A NACK carries no payload.
                        hdr.action = status == 0 ? RcpAction.REPLY : RcpAction.NACK;
                        hdr.status = status;
                        RcpFrame.Write(stream, hdr, status == 0 ? reply.ToArray() : new byte[0]);
                    }
                }
            }
            catch (IOException)
            {
                // client gone
            }
            client.Close();
        }

        /// <summary>Writes the reply of one request; returns 0 or the status of a NACK.</summary>
        private ushort Answer(Stream stream, RcpHeader hdr, RcpInputStream request, RcpOutputStream reply)
        {
            // STR_SPM_UPSTR_REQUEST_T of the POST and GET requests: server address (4), then 64 zero bytes
            if ((hdr.opCode == OpCode.ConfigManagement_POST_Request || hdr.opCode == OpCode.ConfigManagement_GET_Request) && request.read(new byte[68], 0, 68) < 68)
            {
                // read returns fewer bytes than asked on a short payload, so anything under 68
                // bytes is refused before a reply is written.
                return (ushort)StatusCode.InvalidRequest;
            }

            switch (hdr.opCode)
            {
                case OpCode.CONF_SW_VERSION:
                case OpCode.ConfigManagement_POST_Request:
                    // The reply payload is the bare UTF-8 version text.
                    WriteString(reply, m_version);
                    return 0;

                case OpCode.ISCSI_DISCOVERY_REQUEST:
                case OpCode.ConfigManagement_GET_Request:
                    // The first discoveryfailures such requests are NACKed, one per request;
                    // discoveryfailures=4 refuses four before one succeeds.
                    if (m_discoveryFailures > 0)
                    {
                        m_discoveryFailures--;
                        return (ushort)StatusCode.InvalidRequest;
                    }
                    WriteString(reply, DiscoveryXml());
                    return 0;

                case OpCode.CONF_FORMAT_FS_SPAN_STATUS:
                case OpCode.ConfigManagement_GET_LunStatus:
                case OpCode.CONF_FORMAT_FS_SPAN:
                    // The request starts with an address (4), one skipped byte, then the LUN id
                    // (1).
                    byte[] ip = new byte[4];
                    request.read(ip, 0, 4);
                    request.readOctet();
                    byte lunId = request.readOctet();
                    // BlockDeviceRequest: the block count (2) and block size (4) follow, and nothing else
                    if (hdr.opCode != OpCode.ConfigManagement_GET_LunStatus && request.read(new byte[7], 0, 7) != 6)
                    {
                        // Asking for 7 bytes and requiring exactly 6 refuses both a short tail and
                        // any extra bytes. The status request is exempt from this check.
                        return (ushort)StatusCode.InvalidRequest;
                    }
                    // Matched by id alone across all targets, and the first match wins.
                    Lun lun = Luns.FirstOrDefault(l => l.Id == lunId);
                    // Status requests need a formatted LUN. A format request is taken whatever the
                    // LUN's state.
                    if (lun == null || (hdr.opCode != OpCode.CONF_FORMAT_FS_SPAN && !lun.Formatted))
                    {
                        return (ushort)StatusCode.InvalidRequest;
                    }
                    if (hdr.opCode == OpCode.CONF_FORMAT_FS_SPAN)
                    {
                        // Refusals come before any attempt, so lun=1 2048 unformatted 0 2 NACKs
                        // two format requests and runs the third.
                        if (lun.RefusedRequests > 0)
                        {
                            lun.RefusedRequests--;
                            return (ushort)StatusCode.InvalidRequest;
                        }
                        // The request is acknowledged right away. Progress follows later as
                        // MESSAGE frames on the same stream.
                        new Thread(() => Format(stream, lun)) { IsBackground = true }.Start();
                        return 0;
                    }
                    reply.write(ip, 0, 4);
                    reply.writeOctet(0);
                    reply.writeOctet(lun.Id);
                    // Whole 1024 MB blocks: 2048 gives 2, and anything under 1024 MB still reports
                    // 1.
                    reply.writeUShort((ushort)Math.Max(1, lun.SizeMB / 1024)); // blocks of 1 GB
                    reply.writeULong(1024); // block size in MB
                    return 0;

                default:
                    return (ushort)StatusCode.InvalidRequest;
            }
        }

        /// <summary>Sends the format progress messages of one LUN: 50 %, then done or failed.</summary>
        private void Format(Stream stream, Lun lun)
        {
            // The pauses give Serve time to write the reply to the format request before the first
            // progress message.
            Thread.Sleep(200);
            SendFormatStatus(stream, lun, 1, 50);
            Thread.Sleep(200);
            // A failure uses up one failing attempt and leaves the LUN unformatted, so a later
            // format request can still succeed.
            bool fail = lun.FailingAttempts > 0;
            if (fail)
            {
                lun.FailingAttempts--;
            }
            else
            {
                lun.Formatted = true;
            }
            Console.WriteLine(fail ? "LUN {0} of {1}: formatting failed." : "LUN {0} of {1}: formatted.", lun.Id, lun.Target);
            // Ends with status 2 at 100 on success, or 255 at 50 on failure.
            SendFormatStatus(stream, lun, fail ? (byte)255 : (byte)2, fail ? (ushort)50 : (ushort)100);
        }

        private static void SendFormatStatus(Stream stream, Lun lun, byte status, ushort percent)
        {
            RcpOutputStream message = new RcpOutputStream();
            message.writeOctet(status == 255 ? (byte)1 : (byte)0); // major failure
            message.writeOctet(status);
            message.writeUShort(percent);
            message.writeULong(0); // block index
            message.writeOctet(0); // error
            message.writeOctet(lun.Id);
            lock (stream)
            {
                // Request id 0 and action MESSAGE make the client route this by opcode to its
                // registered callback.
                RcpFrame.Write(stream, new RcpHeader { action = RcpAction.MESSAGE, opCode = OpCode.CONF_FORMAT_FS_SPANS_STATUS }, message.ToArray());
            }
        }

        private string DiscoveryXml()
        {
            // One Target element per target line, each listing a Volume for each of its LUNs.
            // FileSystem reflects the current state, so discovery after a format reports
            // formatted.
            StringBuilder xml = new StringBuilder("<iSCSI>");
            foreach (KeyValuePair<string, string> target in m_targets)
            {
                xml.AppendFormat("<Target><TargetName>{0}</TargetName><TargetAddress>{1}</TargetAddress><ReportLun>", target.Key, target.Value);
                foreach (Lun lun in Luns.Where(l => l.Target == target.Key))
                {
                    xml.AppendFormat("<Volume><Lun>{0}</Lun><SizeMB>{1}</SizeMB><LockStatus>unlocked</LockStatus><FileSystem>{2}</FileSystem></Volume>",
                        lun.Id, lun.SizeMB, lun.Formatted ? "formatted" : "none");
                }
                xml.Append("</ReportLun></Target>");
            }
            return xml.Append("</iSCSI>").ToString();
        }

        private static void WriteString(RcpOutputStream ros, string text)
        {
            // Plain UTF-8 bytes with no terminator or length prefix.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ros.write(bytes, 0, bytes.Length);
        }
    }
}
