/*
 * Formats iSCSI LUNs over RCPP in a chain of asynchronous requests. Start checks for the local
 * iSCSI address and an RCPP server, then sends a discovery request; RcppCB parses the reply into
 * targets, and each target asks for every volume's format status and calls FormatLuns once all its
 * replies are in. FormatLuns queues the volumes that need formatting and starts up to four format
 * requests; each final progress message or failed request frees a slot for the next queued LUN.
 * When nothing is active or queued, CheckForRemainingLuns gives failed LUNs one second round and
 * then calls Finish, which sets the state WaitForExit polls and leaves the exit code in m_result.
 */
using Vcs.RcpPlus;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading;
using System.Management.Automation;

namespace LunFormatter
{
    /// <summary>
    /// Holds the retry count for one chain of discovery attempts. It travels as the callback object
    /// of each discovery request, so HandleRcppError can compare the count against MaxRetries and
    /// pass the same tracker to the next attempt.
    /// </summary>
    public class IscsiDiscoveryTracker
    {
        protected int m_maxRetries;
        protected int m_retryCount;

        public IscsiDiscoveryTracker(int maxRetries)
        {
            m_retryCount = 0;
            m_maxRetries = maxRetries;
        }

        public int RetryCount
        {
            get { return m_retryCount; }
            set { m_retryCount = value; }
        }

        public int MaxRetries
        {
            get { return m_maxRetries; }
        }
    }

    public partial class FormatJob
    {
        /// <summary>
        /// Start resets the state to Initial, FormatLuns sets FirstRound, CheckForRemainingLuns
        /// sets SecondRound when LUNs are left over, and Finish or an early exit in Start sets
        /// Finished.
        /// </summary>
        protected enum JobState
        {
            Initial,
            FirstRound,
            SecondRound,
            Finished,
        }

        /// <summary>
        /// Caps how many format requests a round starts at once: 10 queued LUNs start 4 jobs, 3
        /// queued LUNs start 3.
        /// </summary>
        private const int FORMAT_JOBS_PARALLEL = 4;

        /// <summary>
        /// Incremented for each LUN dequeued in FormatNextLun and decremented on a final progress
        /// status or a failed format request; zero with an empty queue ends the round.
        /// </summary>
        protected int m_activeFormatJobs;
        protected int m_progressTotal;
        protected RcpClient m_rcpClient;

        protected System.Net.NetworkInformation.UnicastIPAddressInformation m_ipV4;

        protected List<IscsiTarget> m_targets;
        protected Queue<IscsiVolume> m_formatQueue;
        /// <summary>
        /// LUNs sent for formatting in the current round, keyed by LunID. An entry is removed only
        /// on status 2 at 100 percent, so the entries left when a round ends are the failed LUNs.
        /// </summary>
        protected Dictionary<byte, IscsiVolume> m_lunsInProgress;
        protected Dictionary<int, int> m_lunFormattingProgress;

        protected VRMVersion m_vrmVersion;
        protected bool m_softwareVersionReceived;
        /// <summary>
        /// Marked volatile because WaitForExit reads it in a loop while callbacks change it.
        /// </summary>
        protected volatile JobState m_jobState;
        /// <summary>
        /// 0 on success; failure paths store a CmdExitCode value, which callers read through Result
        /// after WaitForExit.
        /// </summary>
        protected int m_result;

        #region RCPP Opcodes
        private const int CONF_FORMAT_FS_SPAN = 0x9E60C31;

        private const int CONF_FORMAT_FS_SPANS_STATUS = 0x9F50C30;
        private const int CONF_ISCSI_MULTIPATH_STATE = 0xC140C30;
        private const int ISCSI_DISCOVERY_REQUEST = 0x9CC0C30;
        private const OpCode VRM_DB_NODE_COMMIT = (OpCode)0xd0041431;
        private const OpCode VRM_DB_LOGIN = (OpCode)0xd0021431;
        #endregion

        public FormatJob()
        {
            m_targets = new List<IscsiTarget>();

            m_formatQueue = new Queue<IscsiVolume>();
            m_lunsInProgress = new Dictionary<byte, IscsiVolume>();
            m_lunFormattingProgress = new Dictionary<int, int>();
        }

        public int Result { get { return m_result; } }

        // Called to start the format job. 
        public void Start()
        {
            // Resets per-run state so the job can be started again; m_targets is cleared because
            // the discovery reply only appends to it.
            m_result = 0;
            m_targets.Clear();
            m_ipV4 = Helper.GetIPV4Address();
            m_softwareVersionReceived = false;
            m_jobState = JobState.Initial;

            // Both discovery and format payloads begin with this address's bytes, so without it no
            // request can be built.
            if (m_ipV4 == null)
            {
                Logger.log(Logger.LogType.Error, "No network adapter holds the iSCSI address. LUNs won't be formatted.");
                m_result = (int)CmdExitCode.NoLunFound;
                m_jobState = JobState.Finished;
            }
            else if (RcppServerAvailable())
            {
                // Begins the discovery chain with up to 3 retries after the first failure.
                StartISCSIDiscovery(new IscsiDiscoveryTracker(3));
            }
            else
            {
                Logger.log(Logger.LogType.Error, "No Rcpp server available on system. LUNs won't be formatted.");
                m_result = (int)CmdExitCode.NoRcppServer;
                m_jobState = JobState.Finished;
            }

        }


        public int WaitForExit()
        {
            // Polls every 3 seconds with no timeout, so it returns only after Finished is set.
            while (m_jobState != JobState.Finished)
            {
                Thread.Sleep(3000);
            }

            return 0; // no error handling
        }


        private void StartISCSIDiscovery(IscsiDiscoveryTracker discoveryTracker)
        {
            // The discovery payload is the 4 IPv4 address bytes followed by 64 zero bytes.
            var zeroByteArray = new byte[64];
            m_lunFormattingProgress.Clear();

            // The request has a 15-second timeout; the reply is handled by RcppCB, and a NACK or
            // timeout goes to HandleRcppError with the tracker.
            RcpOutputStream ros = new RcpOutputStream();
            ros.write(m_ipV4.Address.GetAddressBytes(), 0, m_ipV4.Address.GetAddressBytes().Length);
            ros.write(zeroByteArray, 0, zeroByteArray.Length);

            // Rcpp Receiving functions
            m_rcpClient.sendRequest(15000, (OpCode)ISCSI_DISCOVERY_REQUEST, ros, new RcpCallback(RcppCB), discoveryTracker);

            Logger.log(Logger.LogType.Info, "Rcpp ISCSI dicovery request has been sent.");
        }

        /// <summary>
        /// The reply is handled by the CONF_SW_VERSION case in RcppCB, which sets
        /// m_softwareVersionReceived.
        /// </summary>
        protected void SendSWVersionRequest()
        {
            RcpOutputStream ros = new RcpOutputStream();
            m_rcpClient.sendRequest(5000, OpCode.CONF_SW_VERSION, ros, new RcpCallback(RcppCB), null);
        }


        /// <summary>
        /// Runs when a round has no active or queued jobs. After the first round, leftover LUNs are
        /// queued for one retry round; after the second, any leftovers set NotAllLunsFormatted. For
        /// example, 6 LUNs with 2 failures give a second round that starts 2 jobs.
        /// </summary>
        protected void CheckForRemainingLuns()
        {
            if (m_jobState == JobState.FirstRound)
            {
                if (m_lunsInProgress.Count > 0)
                {
                    m_jobState = JobState.SecondRound;
                    // The volumes are enqueued before ProcessFormatQueue clears m_lunsInProgress;
                    // StartFormat adds each one back as it is sent.
                    foreach (byte lunID in m_lunsInProgress.Keys)
                    {
                        m_formatQueue.Enqueue(m_lunsInProgress[lunID]);
                    }
                    var jobCount = (FORMAT_JOBS_PARALLEL < m_formatQueue.Count) ? FORMAT_JOBS_PARALLEL : m_formatQueue.Count;
                    Logger.log(Logger.LogType.Warning, String.Format("Format job failed on {0} luns. Trying to format them again, starting with {1} jobs in parallel",
                        m_formatQueue.Count, jobCount));
                    ProcessFormatQueue(jobCount);
                }
                else
                {
                    Logger.log(Logger.LogType.Info, "Formatting job has completed successfully.");
                    Finish();
                }
                // Returns so the first round does not fall through to the second-round result
                // logic.
                return;
            }

            if (m_lunsInProgress.Count == 0)
            {
                Logger.log(Logger.LogType.Info, "Formatting job has completed successfully after second format round.");
            }
            else
            {
                m_result = (int)CmdExitCode.NotAllLunsFormatted;
                Logger.log(Logger.LogType.Error, String.Format("Formatting job has failed: {0} Luns could not be formatted.", m_lunsInProgress.Count));
            }

            Finish();
        }

        /// <summary>
        /// Called by an IscsiTarget once every status reply for its volumes has arrived. Only
        /// volumes with BlockCount 0 are queued; volumes still at -1 or with a nonzero count are
        /// skipped.
        /// </summary>
        public void FormatLuns(IscsiTarget target)
        {
            m_jobState = JobState.FirstRound;
            m_formatQueue.Clear();
            foreach (var volume in target.Volumes)
            {
                if (volume.BlockCount == 0)
                {
                    m_formatQueue.Enqueue(volume);
                }
            }

            var jobCount = (FORMAT_JOBS_PARALLEL < m_formatQueue.Count) ? FORMAT_JOBS_PARALLEL : m_formatQueue.Count;
            Logger.log(Logger.LogType.Info, String.Format("{0} luns on {1} need to be formatted, starting with {2} jobs in parallel", m_formatQueue.Count, target.Name, jobCount));
            ProcessFormatQueue(jobCount);
        }


        /// <summary>
        /// With no jobs there is nothing to format, so the job finishes at once. Otherwise the
        /// given number of requests are started, and later ones are started from completion
        /// handlers.
        /// </summary>
        protected void ProcessFormatQueue(int initialJobCount)
        {
            m_lunsInProgress.Clear();
            if (initialJobCount > 0)
            {
                while (initialJobCount-- > 0)
                {
                    FormatNextLun();
                }
            }
            else
            {
                Finish();
            }
        }



        /// <summary>
        /// Does nothing on an empty queue, so completion handlers can call it without checking
        /// first.
        /// </summary>
        protected void FormatNextLun()
        {
            if (m_formatQueue.Count > 0)
            {
                m_activeFormatJobs++;
                StartFormat(m_formatQueue.Dequeue());
            }
        }

        /// <summary>
        ///  sends the format request for one lun
        /// </summary>
        /// <param name="volume">Iscsi volume to format</param>
        protected void StartFormat(IscsiVolume volume)
        {
            RcpOutputStream ros = new RcpOutputStream();

            // 1024 * 1024 * 1024 = 1073741824 as a 4-byte int; BitConverter gives host byte order,
            // which the next line reverses.
            byte[] blockSize = System.BitConverter.GetBytes(1024 * 1024 * 1024); // 1GB, 4 bytes
            Array.Reverse(blockSize); // big endian

            // Dictionary.Add throws on a duplicate key, so a LunID that is already tracked is left
            // as it is.
            if (!m_lunsInProgress.ContainsKey(volume.LunID))
            {
                m_lunsInProgress.Add(volume.LunID, volume);
            }

            // see RemoteRequest.xsd type: BlockDeviceRequest
            ros.write(m_ipV4.Address.GetAddressBytes(), 0, m_ipV4.Address.GetAddressBytes().Length); // IP address
            ros.writeOctet(0); // LunNumber = 0
            ros.writeOctet(volume.LunID);  // Lun offset
            ros.writeUShort(0xffff); // NumBlocks
            ros.write(blockSize, 0, blockSize.Length); // BlockSize

            // The direct reply only acknowledges the request; progress arrives later as
            // CONF_FORMAT_FS_SPANS_STATUS messages. The volume is the callback object so
            // HandleRcppError can name the LUN.
            m_rcpClient.sendRequest(5000, (OpCode)CONF_FORMAT_FS_SPAN, ros, new RcpCallback(RcppCB), volume);
        }

        protected void RcppCB(Object obj, RcpHeader hdr, RcpInputStream ris)
        {
            // NACKs and timeouts for every opcode go to HandleRcppError before any payload is
            // read.
            if ((hdr.action == RcpAction.NACK) || (hdr.action == RcpAction.TIMEOUT))
            {
                HandleRcppError(obj, hdr);
                return;
            }

            switch (hdr.opCode)
            {
                case OpCode.CONF_SW_VERSION:
                    m_vrmVersion = new VRMVersion(ris.readString());
                    // Only a major version of 3 or more counts as received; a string that is not 8
                    // characters parses as 0 and fails this check.
                    m_softwareVersionReceived = m_vrmVersion.Major >= 3;
                    Logger.log(Logger.LogType.Info, String.Format("Received VRM version is {0}.", m_vrmVersion.ToString()));
                    break;

                case (OpCode)ISCSI_DISCOVERY_REQUEST:
                    string iSCSIMessage = ris.readString();
                    int lunCount = 0;

                    // Each parsed target is appended to m_targets. RequestVolumeFormatStati marks
                    // this job as each volume's Formatter, which leads to FormatLuns for that
                    // target.
                    IscsiTarget.TryParseISCSIDiscovery(iSCSIMessage, ref m_targets);
                    foreach (var target in m_targets)
                    {
                        int sendCount = target.RequestVolumeFormatStati(m_rcpClient, this);
                        lunCount += sendCount;
                        if (sendCount == target.Volumes.Count)
                        {
                            Logger.log(Logger.LogType.Info, String.Format("All {0} format status requests for {1} have been sent.", target.Volumes.Count, target.Name));
                        }
                        else
                        {
                            Logger.log(Logger.LogType.Error, String.Format("{0} format status requests for {1} missing.", target.Volumes.Count - sendCount, target.Name));
                        }
                    }
                    // A discovery reply with no volumes ends the job with NoLunFound.
                    if (lunCount == 0)
                    {
                        m_result = (int)CmdExitCode.NoLunFound;
                        Logger.log(Logger.LogType.Warning, "No LUNs found!  Iscsi targets detected: " + m_targets.Count);
                        Finish();
                    }
                    break;

                case (OpCode)CONF_FORMAT_FS_SPANS_STATUS:

                    // Fields are read in wire order: fail byte, status, procent, a skipped 4-byte
                    // index, err, then lunID; changing the order misreads every later field.
                    byte majorFail = ris.readOctet();
                    byte status = ris.readOctet();
                    ushort procent = ris.readUShort();
                    // procent is the sum of all blocks ???
                    // 4 byte block index
                    ris.readULong();
                    // this 2 bytes are a nummerical enum id and the lun offset into 1 byte and another unknown enum into 1 byte
                    byte err = ris.readOctet();
                    byte lunID = ris.readOctet();

                    Logger.log(Logger.LogType.Info, string.Format("LUN {0} formatting progress:  {1} {2} {3}  {4}%", lunID, status, err, majorFail, procent));

                    // A LUN is done on status 2 at 100 percent (success) or status 255 (failure);
                    // other messages are only logged. A failed LUN stays in m_lunsInProgress for
                    // the retry round.
                    if ((status == 2 && procent == 100) || (status == 255))
                    {
                        m_activeFormatJobs--;
                        if (status == 255)
                        {
                            Logger.log(Logger.LogType.Error, "Formatting job of LUN " + lunID + " has failed!");
                        }
                        else
                        {
                            m_lunsInProgress.Remove(lunID);
                        }
                        FormatNextLun();
                        // Checked after FormatNextLun, so the round ends only when that call found
                        // nothing left to start.
                        if ((m_activeFormatJobs == 0) && (m_formatQueue.Count == 0))
                        {
                            CheckForRemainingLuns();
                        }
                    }
                    break;

                case (OpCode)CONF_ISCSI_MULTIPATH_STATE:
                    Logger.log(Logger.LogType.Info, "Iscsi multipath state received.");
                    break;

                case (OpCode)CONF_FORMAT_FS_SPAN:
                    // RCPP response to format request, we do not read all data
                    break;

                default:
                    Logger.log(Logger.LogType.Warning, string.Format("Class FormatJob: Unknown RCPP response received, opcode is {0:x8}.", (int)hdr.opCode));
                    break;
            }
        }


        /// <summary>
        /// Disconnects and clears the client, so a second call skips the disconnect. Finished is
        /// set last, which releases WaitForExit.
        /// </summary>
        protected void Finish()
        {
            if (m_rcpClient != null)
            {
                m_rcpClient.disconnect();
                m_rcpClient = null;
            }
            Logger.log(Logger.LogType.Info, "Exiting format job.");
            m_jobState = JobState.Finished;
        }

        /// <summary>
        /// Discovery failures are retried and failed format requests end that LUN's job; errors for
        /// other opcodes are only logged. Because of the post-increment, with MaxRetries 3 the
        /// counts 0, 1 and 2 pass the check and 3 fails, so at most 4 discovery requests are sent
        /// and the final log reports 4 tries.
        /// </summary>
        protected void HandleRcppError(Object obj, RcpHeader hdr)
        {
            int opcode = (int)hdr.opCode;
            Logger.log(Logger.LogType.Error, string.Format("Error received from RCPP opCode = 0x{0:x8} - status 0x{1:x4}", opcode, hdr.status));

            if (opcode == ISCSI_DISCOVERY_REQUEST)
            {
                IscsiDiscoveryTracker discoveryTracker = obj as IscsiDiscoveryTracker;
                if (discoveryTracker.RetryCount++ < discoveryTracker.MaxRetries)
                {
                    // restart targetservice after first error
                    if (discoveryTracker.RetryCount == 1)
                    {
                        Logger.log(Logger.LogType.Warning, "Restarting IscsiTarget after iscsi discovery failure.");
                        // Disables the target, restarts the service and enables the target again,
                        // in that order. This happens only once per tracker.
                        Helper.DisableIscsiTarget();
                        Helper.RestartService("WinTarget");
                        Helper.EnableIscsiTarget();
                    }

                    Logger.log(Logger.LogType.Warning, "Number of iscsi discovery failures: " + discoveryTracker.RetryCount);
                    StartISCSIDiscovery(discoveryTracker);
                }
                else
                {
                    Logger.log(Logger.LogType.Error, string.Format("No iscsi target found after {0} tries.", discoveryTracker.RetryCount));
                    m_result = (int)CmdExitCode.NoLunFound;
                    Finish();
                }
            }

            if (opcode == CONF_FORMAT_FS_SPAN)
            {
                // The LUN stays in m_lunsInProgress, so it is retried in the second round or
                // counted as unformatted after it.
                m_activeFormatJobs--;
                IscsiVolume volume = obj as IscsiVolume;
                Logger.log(Logger.LogType.Error, string.Format("Formatting LUN {0} cancelled.", volume.LunID));
                FormatNextLun();
                if ((m_activeFormatJobs == 0) && (m_formatQueue.Count == 0))
                {
                    CheckForRemainingLuns();
                }
            }
        }


    }
}
