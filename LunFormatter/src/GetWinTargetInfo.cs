/*
 * Queries a VRM server over an RcpClient connection and prints what it learns to the console: its
 * version, its known iSCSI targets and the status of each logical unit. The constructor sends two
 * requests, and their replies arrive in RcppCB. The target-list reply fills m_targets and sends
 * one LUN status request per volume; those replies go to RcppCB1 with the volume attached. The
 * server address worked out in the constructor starts every request payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vcs.RcpPlus;
using System.Net;

namespace LunFormatter
{
    public class GetWinTargetInfo
    {
        /// <summary>
        /// Header action values that mark a reply as an error; both callbacks test for either one.
        /// </summary>
        private const int c_actionErrorResponse = 3;
        private const int c_actionErroredTransaction = 255;

        protected RcpClient m_rcpClient;
        protected List<IscsiTarget> m_targets;
        uint m_serverip;

        public GetWinTargetInfo(string vrmPassword, string vrmIpv4)
        {
            m_targets = new List<IscsiTarget>();
            // The user part is srvadmin, followed by a colon and the password only when the
            // password is not empty, then "@" and the address.
            m_rcpClient = new RcpClient(string.Format("srvadmin{0}@{1}", vrmPassword == string.Empty ? "" : ":" + vrmPassword, vrmIpv4), 0, 0);
            
            RcpOutputStream ros = new RcpOutputStream();

            byte[] ip = IPAddress.Parse(vrmIpv4).GetAddressBytes();
            Array.Reverse(ip, 0, ip.Length);
            m_serverip = BitConverter.ToUInt32(ip, 0);

            // These fields form the payload of the POST and the GET below: four bytes of server
            // address, then 64 zero bytes.
            ros.writeULong(m_serverip);
            ros.write(new byte[64], 0, 64);

            // POST request for VRM - STR_SPM_UPSTR_REQUEST_T
            m_rcpClient.sendRequest(8000, OpCode.ConfigManagement_POST_Request, ros, RcppCB, null);

            // GET request for known targets - STR_SPM_UPSTR_REQUEST_T
            m_rcpClient.sendRequest(8000, OpCode.ConfigManagement_GET_Request, ros, RcppCB, null);
        }

        /// <summary>
        /// On an error action, only the opcode and status are printed in hex, and nothing else is
        /// read from the reply.
        /// </summary>
        public void RcppCB(object obj, RcpHeader hdr, RcpInputStream ris)
        {
            if ((hdr.action == c_actionErrorResponse) || (hdr.action == c_actionErroredTransaction))
            {
                Console.WriteLine("Error received from RCPP opCode = 0x{0:x8} - status 0x{1:x4}", (int)hdr.opCode, hdr.status);
            }
            else
                switch (hdr.opCode)
                {
                    //STR_SPM_DOWNSTR_PARAMETERS_T
                    case OpCode.ConfigManagement_POST_Request:
                        VRMVersion vrmVer = new VRMVersion(ris.readString());
                        Console.WriteLine(string.Format("Received VRM version is {0}.", vrmVer.ToString()));
                        break;

                    case OpCode.ConfigManagement_GET_Request:
                        string response = ris.readString();
                        Console.WriteLine(response);

                        // Fills m_targets through the ref argument, then requests status for every
                        // volume of every target and passes the volume along so RcppCB1 can name
                        // it.
                        IscsiTarget.TryParseISCSIDiscovery(response, ref m_targets);
                        foreach (IscsiTarget target in m_targets)
                        {
                            foreach (IscsiVolume volume in target.Volumes)
                            {
                                RcpOutputStream ros = new RcpOutputStream();
                                // Payload: server address, a zero logical unit number octet, then
                                // the volume's LunID.
                                ros.writeULong(m_serverip);
                                // Logical unit number
                                ros.writeOctet(0);
                                // ID of the logical unit in the target
                                ros.writeOctet(volume.LunID);

                                m_rcpClient.sendRequest(10000, OpCode.ConfigManagement_GET_LunStatus, ros, RcppCB1, volume);
                            }
                        }
                        break;
                    case OpCode.ConfigManagement_GET_LunStatus:

                        byte[] ipBytes = new byte[4];
                        ris.read(ipBytes, 0, ipBytes.Length);
                        // Logical unit number (reserved)
                        ris.readOctet();
                        // ID of the logical unit in the target
                        byte lunId = ris.readOctet();
                        ushort blockCount = ris.readUShort();
                        byte[] blockSizeBytes = new byte[4];
                        ris.read(blockSizeBytes, 0, blockSizeBytes.Length);
                        // The block size arrives most significant byte first. For example, 00 00
                        // 02 00 is reversed to 00 02 00 00, which reads as 512.
                        Array.Reverse(blockSizeBytes, 0, 4);

                        Console.WriteLine(string.Format("Lun status response:\n  lun id: {0}\n  block Count {1}\n  block size: {2}",
                                                        lunId,
                                                        blockCount,
                                                        BitConverter.ToInt32(blockSizeBytes, 0)));
                        break;
                    default:
                        Console.WriteLine("Unknown response received.");
                        break;
                }
        }

        /// <summary>
        /// obj is the IscsiVolume sent with the request. An error reply is reported as an
        /// unformatted LUN along with the volume's file system. Otherwise the reply is read with
        /// the same layout as in RcppCB and printed.
        /// </summary>
        public void RcppCB1(object obj, RcpHeader hdr, RcpInputStream ris)
        {
            if (hdr.opCode == OpCode.ConfigManagement_GET_LunStatus)
            {
                if ((hdr.action == c_actionErrorResponse) || (hdr.action == c_actionErroredTransaction))
                {
                    IscsiVolume volume = obj as IscsiVolume;
                    Console.WriteLine("Lun {0} is unformatted. Error received from RCPP opCode = 0x{1:x8} - status 0x{2:x4}", volume.LunID, (int)hdr.opCode, hdr.status);
                    Console.WriteLine(" --> " + volume.FileSystem);
                }
                else
                {
                    byte[] ipBytes = new byte[4];
                    ris.read(ipBytes, 0, ipBytes.Length);
                    // Logical unit number (reserved)
                    ris.readOctet();
                    // ID of the logical unit in the target
                    byte lunId = ris.readOctet();
                    ushort blockCount = ris.readUShort();
                    byte[] blockSizeBytes = new byte[4];
                    ris.read(blockSizeBytes, 0, blockSizeBytes.Length);
                    Array.Reverse(blockSizeBytes, 0, 4);

                    Console.WriteLine("Lun status response:\n  lun id: {0}\n  block Count {1}\n  block size: {2}",
                                                    lunId,
                                                    blockCount,
                                                    BitConverter.ToInt32(blockSizeBytes, 0));
                }
            }
            else
            {
                Console.WriteLine("RCppCB1: Unknown response received.");
            }
        }
    }
}
