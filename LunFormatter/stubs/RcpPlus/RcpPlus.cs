/*
 * Stand-in for the maker's RCP+ client library (Vcs.RcpPlus), written from its callers in LunFormatter.
 * Plain wire format over TCP, one frame each: length (4), action (1), opcode (4), status (2),
 * request id (4), payload; all numbers big-endian. On connect the client sends an RCP_LOGIN request
 * with "user[:password]". The port is 1756 unless the environment variable RCPP_PORT says otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Vcs.RcpPlus
{
    public enum OpCode : uint
    {
        RCP_LOGIN = 0x00000001,
        CONF_SW_VERSION = 0x00000002,
        ConfigManagement_POST_Request = 0x0B000C31,
        ConfigManagement_GET_Request = 0x0B000C30,
        ConfigManagement_GET_LunStatus = 0x0B010C30,
        ISCSI_DISCOVERY_REQUEST = 0x9CC0C30,
        CONF_FORMAT_FS_SPAN_STATUS = 0x9E60C30,
        CONF_FORMAT_FS_SPAN = 0x9E60C31,
        CONF_FORMAT_FS_SPANS_STATUS = 0x9F50C30,
        CONF_ISCSI_MULTIPATH_STATE = 0xC140C30,
        VRM_DB_LOGIN = 0xd0021431,
        VRM_DB_NODE_COMMIT = 0xd0041431
    }

    public enum StatusCode : ushort
    {
        InvalidRequest = 0x0001,
        AccessDenied = 0x0002
    }

    public static class RcpAction
    {
        public const int REQUEST = 0;
        public const int REPLY = 1;
        public const int MESSAGE = 2;
        public const int NACK = 3;
        public const int TIMEOUT = 255;
    }

    public class RcpHeader
    {
        public int action;
        public OpCode opCode;
        public ushort status;
        public uint requestId;
    }

    /// <summary>
    /// Gets the sender's state object (null for unsolicited messages), the received header and a
    /// stream over the payload. On a timeout the header's action is TIMEOUT and the payload is
    /// empty.
    /// </summary>
    public delegate void RcpCallback(object obj, RcpHeader hdr, RcpInputStream ris);

    public class RcpOutputStream
    {
        /// <summary>
        /// Bytes collect in memory and go nowhere until ToArray is handed to RcpFrame.Write.
        /// </summary>
        private readonly MemoryStream m_buffer = new MemoryStream();

        public void write(byte[] data, int offset, int count) { m_buffer.Write(data, offset, count); }

        public void writeOctet(byte value) { m_buffer.WriteByte(value); }

        /// <summary>
        /// Big-endian, high byte first: 0x1234 is written as 0x12 then 0x34.
        /// </summary>
        public void writeUShort(ushort value) { writeOctet((byte)(value >> 8)); writeOctet((byte)value); }

        /// <summary>
        /// Two ushort writes, high half first, so 0x0B000C31 gives the bytes 0B 00 0C 31.
        /// </summary>
        public void writeULong(uint value) { writeUShort((ushort)(value >> 16)); writeUShort((ushort)value); }

        public byte[] ToArray() { return m_buffer.ToArray(); }
    }

    public class RcpInputStream
    {
        private readonly byte[] m_data;
        private int m_position;

        /// <summary>
        /// Keeps a reference to the given array and starts reading at position 0.
        /// </summary>
        public RcpInputStream(byte[] data) { m_data = data; }

        public int read(byte[] data, int offset, int count)
        {
            // Clamps the count to what remains, so a short payload returns fewer bytes instead of
            // throwing. Callers compare the returned count to detect short input.
            count = Math.Min(count, m_data.Length - m_position);
            Array.Copy(m_data, m_position, data, offset, count);
            m_position += count;
            return count;
        }

        public byte readOctet()
        {
            // Unlike read, single values throw once the payload is used up, so readUShort and
            // readULong also fail on a truncated payload.
            if (m_position >= m_data.Length)
            {
                throw new EndOfStreamException("RCP+ payload is too short.");
            }
            return m_data[m_position++];
        }

        /// <summary>
        /// C# evaluates operands left to right, so the first byte read becomes the high byte.
        /// </summary>
        public ushort readUShort() { return (ushort)((readOctet() << 8) | readOctet()); }

        public uint readULong() { return ((uint)readUShort() << 16) | readUShort(); }

        /// <summary>Reads the rest of the payload as UTF-8 text.</summary>
        public string readString()
        {
            // Takes everything left in the payload and moves the position to the end. Trailing NUL
            // bytes are then trimmed, so zero padding does not reach the caller.
            string text = Encoding.UTF8.GetString(m_data, m_position, m_data.Length - m_position);
            m_position = m_data.Length;
            return text.TrimEnd('\0');
        }
    }

    /// <summary>Reads and writes the frames of the wire format above; the stand-in server uses it too.</summary>
    public static class RcpFrame
    {
        public static void Write(Stream stream, RcpHeader hdr, byte[] payload)
        {
            RcpOutputStream ros = new RcpOutputStream();
            // The length field counts the 11 bytes that follow it (action 1, opcode 4, status 2,
            // request id 4) plus the payload, but not its own 4 bytes. For example, a 5-byte
            // payload gives 16.
            ros.writeULong((uint)(11 + payload.Length));
            ros.writeOctet((byte)hdr.action);
            ros.writeULong((uint)hdr.opCode);
            ros.writeUShort(hdr.status);
            ros.writeULong(hdr.requestId);
            ros.write(payload, 0, payload.Length);
            byte[] frame = ros.ToArray();
            // The whole frame goes out in one Write call, so a writer that locks the stream around
            // this call cannot interleave with another frame.
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>Returns the payload, or null when the connection has ended.</summary>
        public static byte[] Read(Stream stream, out RcpHeader hdr)
        {
            hdr = null;
            // The first 4 bytes give the length of the rest. If the connection ends during either
            // read, the method returns null.
            byte[] length = ReadExactly(stream, 4);
            byte[] frame = length == null ? null : ReadExactly(stream, (int)new RcpInputStream(length).readULong());
            if (frame == null)
            {
                return null;
            }
            RcpInputStream ris = new RcpInputStream(frame);
            hdr = new RcpHeader { action = ris.readOctet(), opCode = (OpCode)ris.readULong(), status = ris.readUShort(), requestId = ris.readULong() };
            // The payload is whatever follows the 11 header bytes; a length field of 16 leaves a
            // 5-byte payload.
            byte[] payload = new byte[frame.Length - 11];
            ris.read(payload, 0, payload.Length);
            return payload;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            // Stream.Read may return fewer bytes than asked, so the loop continues until count
            // bytes are in. A return of 0 means the peer has closed the connection.
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(data, read, count - read);
                if (n == 0)
                {
                    return null;
                }
            }
            return data;
        }
    }

    public class RcpClient
    {
        /// <summary>
        /// One outstanding request: who to call back, with what state, and the one-shot timer that
        /// ends it with TIMEOUT.
        /// </summary>
        private class PendingRequest
        {
            public RcpCallback Callback;
            public object State;
            public OpCode OpCode;
            public Timer Timer;
        }

        /// <summary>
        /// Guards the pending and message tables, m_tcpClient and the id counter. Callbacks are
        /// also invoked while holding it.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly Dictionary<uint, PendingRequest> m_pending = new Dictionary<uint, PendingRequest>();
        private readonly Dictionary<OpCode, RcpCallback> m_messageCallbacks = new Dictionary<OpCode, RcpCallback>();
        private TcpClient m_tcpClient;
        /// <summary>
        /// Ids start at 1. The login frame goes out with id 0, which never enters m_pending, so
        /// Complete drops its reply.
        /// </summary>
        private uint m_nextRequestId = 1;

        /// <param name="url">"user[:password]@host"</param>
        public RcpClient(string url, int unused1, int unused2)
        {
            // The text after the last @ is the host and the text before it is the login payload.
            // Without @, at is -1, so the whole url is the host and the login is empty.
            int at = url.LastIndexOf('@');
            string port = Environment.GetEnvironmentVariable("RCPP_PORT");
            try
            {
                // Uses RCPP_PORT when it is set and non-empty, otherwise 1756.
                m_tcpClient = new TcpClient(url.Substring(at + 1), string.IsNullOrEmpty(port) ? 1756 : int.Parse(port));
                byte[] login = Encoding.UTF8.GetBytes(url.Substring(0, Math.Max(at, 0)));
                RcpFrame.Write(m_tcpClient.GetStream(), new RcpHeader { action = RcpAction.REQUEST, opCode = OpCode.RCP_LOGIN }, login);
                // The reader thread receives the TcpClient object itself, so it still ends on the
                // closed socket after disconnect clears the field.
                new Thread(ReadLoop) { IsBackground = true }.Start(m_tcpClient);
            }
            catch (SocketException)
            {
                m_tcpClient = null; // every request ends in TIMEOUT
            }
        }

        public void registerMessageCallback(OpCode opCode, RcpCallback callback)
        {
            lock (m_lock)
            {
                m_messageCallbacks[opCode] = callback;
            }
        }

        public void sendRequest(int timeoutMs, OpCode opCode, RcpOutputStream ros, RcpCallback callback, object obj)
        {
            lock (m_lock)
            {
                // The entry is registered before the frame is sent. The reader's Complete waits on
                // m_lock, so a fast reply cannot arrive for an id that is not yet known.
                uint requestId = m_nextRequestId++;
                PendingRequest request = new PendingRequest { Callback = callback, State = obj, OpCode = opCode };
                m_pending[requestId] = request;
                // Fires once after timeoutMs. If the reply wins, Complete disposes the timer, and
                // a firing already queued finds no entry and does nothing.
                request.Timer = new Timer(state => Complete(requestId, new RcpHeader { action = RcpAction.TIMEOUT, opCode = opCode }, new byte[0]), null, timeoutMs, Timeout.Infinite);
                try
                {
                    if (m_tcpClient != null)
                    {
                        RcpFrame.Write(m_tcpClient.GetStream(), new RcpHeader { action = RcpAction.REQUEST, opCode = opCode, requestId = requestId }, ros.ToArray());
                    }
                }
                catch (Exception)
                {
                    // the request times out
                }
            }
        }

        public void disconnect()
        {
            lock (m_lock)
            {
                // Outstanding requests are dropped without their callbacks being called.
                foreach (PendingRequest request in m_pending.Values)
                {
                    request.Timer.Dispose();
                }
                m_pending.Clear();
                if (m_tcpClient != null)
                {
                    m_tcpClient.Close();
                    m_tcpClient = null;
                }
            }
        }

        private void Complete(uint requestId, RcpHeader hdr, byte[] payload)
        {
            lock (m_lock)
            {
                PendingRequest request;
                // Whichever of reply, NACK or timeout comes first completes the request. Any later
                // completion for the same id finds no entry and is ignored.
                if (m_pending.TryGetValue(requestId, out request))
                {
                    m_pending.Remove(requestId);
                    request.Timer.Dispose();
                    // Runs inside m_lock. Because Monitor locks are reentrant, the callback may
                    // call sendRequest on the same client.
                    request.Callback(request.State, hdr, new RcpInputStream(payload));
                }
            }
        }

        private void ReadLoop(object client)
        {
            try
            {
                Stream stream = ((TcpClient)client).GetStream();
                RcpHeader hdr;
                byte[] payload;
                while ((payload = RcpFrame.Read(stream, out hdr)) != null)
                {
                    // Replies and NACKs are matched to their pending request by id. MESSAGE frames
                    // go to the callback registered for their opcode, and are dropped if none is
                    // registered.
                    if (hdr.action != RcpAction.MESSAGE)
                    {
                        Complete(hdr.requestId, hdr, payload);
                        continue;
                    }
                    lock (m_lock)
                    {
                        RcpCallback callback;
                        if (m_messageCallbacks.TryGetValue(hdr.opCode, out callback))
                        {
                            callback(null, hdr, new RcpInputStream(payload));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // connection closed by disconnect() or the server
            }
        }
    }
}
