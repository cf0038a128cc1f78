/*
 * Represents one iSCSI target from the discovery reply and its volumes. The target sends one
 * format-status request per volume, counts the replies, and once every volume has answered, passes
 * itself to FormatJob.FormatLuns. A status NACK of InvalidRequest sets a volume's BlockCount to 0,
 * which marks it for formatting.
 */
using Vcs.RcpPlus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace LunFormatter
{
    public class IscsiTarget
    {
        /// <summary>
        /// This status opcode is different from the progress opcode that FormatJob handles in
        /// RcppCB.
        /// </summary>
        private const int CONF_FORMAT_FS_SPAN_STATUS = 0x9E60C30;
        protected string m_url;
        protected string m_name;
        protected List<IscsiVolume> m_volumes;
        /// <summary>
        /// Counts every reply for this target, including NACKs and timeouts, so one failed volume
        /// does not stop the target from reaching FormatLuns.
        /// </summary>
        protected int m_statusResponseCount;
        protected FormatJob m_currentFormatJob;

        /// <summary>
        /// The same 1073741824 block size that StartFormat builds, reversed once into big-endian
        /// order.
        /// </summary>
        static byte[] s_BLOCKSIZE = System.BitConverter.GetBytes(1024 * 1024 * 1024).Reverse().ToArray(); // 1GB, 4 bytes big endian

        public IscsiTarget(String name, String url)
        {
            m_name = name;
            m_url = url;
            m_volumes = new List<IscsiVolume>();
            m_statusResponseCount = 0;
        }

        public List<IscsiVolume> Volumes { get { return m_volumes; } }
        public String Name { get { return m_name; } }

        /// <summary>
        /// Expects an iSCSI root with Target elements, each with TargetName, TargetAddress and
        /// ReportLun/Volume children holding Lun, SizeMB, LockStatus and FileSystem. A missing
        /// element causes a NullReferenceException, and a Lun above 255 makes byte.Parse throw.
        /// Returns true only if at least one volume was found; targets without volumes are still
        /// added.
        /// </summary>
        public static bool TryParseISCSIDiscovery(string iSCSIMessage, ref List<IscsiTarget> iSCSITargets)
        {
            bool retVal = false;
            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources referenced by the XML are not fetched.
            doc.XmlResolver = null;
            doc.InnerXml = iSCSIMessage;
            Logger.log(Logger.LogType.Info, "Starting to parse ISCSI discovery message.");

            foreach (XmlNode n in doc.SelectNodes("iSCSI/Target"))
            {
                String url = n.SelectSingleNode("TargetAddress").InnerText;

                IscsiTarget target = new IscsiTarget(n.SelectSingleNode("TargetName").InnerText, url);
                iSCSITargets.Add(target);

                foreach (XmlNode volume in n.SelectNodes("ReportLun/Volume"))
                {
                    byte lunID = byte.Parse(volume.SelectSingleNode("Lun").InnerText);
                    long size = long.Parse(volume.SelectSingleNode("SizeMB").InnerText);
                    string lockStatus = volume.SelectSingleNode("LockStatus").InnerText;
                    string fileSystem = volume.SelectSingleNode("FileSystem").InnerText;

                    IscsiVolume vol = new IscsiVolume(lunID, size, lockStatus, fileSystem);
                    target.Volumes.Add(vol);

                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the number of requests sent, which is the volume count, or 0 if no adapter holds
        /// the address. A null formatJob means replies are only logged.
        /// </summary>
        public int RequestVolumeFormatStati(RcpClient rcpClient, FormatJob formatJob = null)
        {
            m_statusResponseCount = 0;  // we should have only a single request ongoing. so if we reset the response counter after the request loop, we might miss a few responses and block forever.
            int retVal = 0;
            var ipV4 = Helper.GetIPV4Address();
            if (ipV4 == null)
            {
                Logger.log(Logger.LogType.Error, String.Format("{0}: no network adapter holds the iSCSI address, no format status requested.", this.Name));
                return retVal;
            }
            byte[] ipAdr = ipV4.Address.GetAddressBytes();

            foreach (var volume in m_volumes)
            {
                // set our job of this volume, we need it later to know if a job is finished and we can start the next one....
                volume.Formatter = formatJob;

                // The payload has the same layout as StartFormat's: address bytes, LUN number 0,
                // LUN offset, 0xffff and the block size.
                RcpOutputStream ros = new RcpOutputStream();
                // see RemoteRequest.xsd type: BlockDeviceRequest
                ros.write(ipAdr, 0, 4); 
                ros.writeOctet(0); // LunNumber
                ros.writeOctet(volume.LunID);  // LunOffset
                ros.writeUShort(0xffff); // NumBlocks
                ros.write(s_BLOCKSIZE, 0, s_BLOCKSIZE.Length); // BlockSize

                rcpClient.sendRequest(5000, (OpCode)CONF_FORMAT_FS_SPAN_STATUS, ros, new RcpCallback(RcppLunStatusCB), volume);
                retVal++;
            }
            return retVal;
        }

        protected void RcppLunStatusCB(Object obj, RcpHeader hdr, RcpInputStream ris)
        {
            if ((int)hdr.opCode == CONF_FORMAT_FS_SPAN_STATUS)
            {
                m_statusResponseCount++;
                IscsiVolume volume = obj as IscsiVolume;

                if ((hdr.action == RcpAction.NACK) || (hdr.action == RcpAction.TIMEOUT))
                {
                    // InvalidRequest is read as an unformatted LUN and sets BlockCount to 0 so
                    // FormatLuns queues it. Other errors leave BlockCount at -1, so that LUN is
                    // not formatted.
                    if (hdr.status == (byte)StatusCode.InvalidRequest)
                    {
                        volume.BlockCount = 0;
                        Logger.log(Logger.LogType.Info, String.Format("{0}: Lun {1} needs to be formatted.", this.Name, volume.LunID));
                    }
                    else
                    {
                        Logger.log(Logger.LogType.Error, String.Format("{0}: Error {1} received reading lun {2} format status (0x{3:x8}).", this.Name, hdr.status, volume.LunID, (int)hdr.opCode));
                    }
                }
                else
                {

                    // see RemoteRequest.xsd type: BlockDeviceRequest
                    byte[] ipAddress = new byte[4];
                    // Reads the reply in the request's layout; only NumBlocks is kept, and the
                    // block size is reversed back from big-endian for the log.
                    ris.read(ipAddress, 0, ipAddress.Length ); // IP address
                    ris.readOctet(); // LunNumber
                    byte lunoffs = ris.readOctet();  // LunOffset
                    volume.BlockCount = ris.readUShort(); // NumBlocks
                    byte[] blkSizeBytes = new byte[4];
                    ris.read(blkSizeBytes, 0, blkSizeBytes.Length); // BlockSize
                    Array.Reverse(blkSizeBytes, 0, 4);
                    Logger.log(Logger.LogType.Info, String.Format("{0}: Lun {1} status response: block count {2}, block size {3} MB", this.Name, lunoffs, volume.BlockCount,BitConverter.ToInt32(blkSizeBytes, 0) ));
                }
                // The last reply to arrive triggers formatting. All volumes got the same Formatter
                // in the request loop, so checking this volume's Formatter is enough.
                if ((m_statusResponseCount == m_volumes.Count) && (volume.Formatter != null))
                {
                    volume.Formatter.FormatLuns(this);
                }
            }
            else
            {
                Logger.log(Logger.LogType.Warning, string.Format("Class IscsiTArget: Unknown RCPP response received, opcode is {0:x8}.", (int)hdr.opCode));
            }
        }
    }
}
