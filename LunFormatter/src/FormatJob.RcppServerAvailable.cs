using Vcs.RcpPlus;
using System.Threading;

namespace LunFormatter
{
    public partial class FormatJob
    {
        private const int SW_VERSION_WAIT_MS = 6000;

        /// <summary>
        /// Connects to the VRM on this machine, registers for its format status and multipath state
        /// messages and waits for its software version.
        /// </summary>
        /// <returns>true if a VRM of version 3 or later answered in time</returns>
        protected bool RcppServerAvailable()
        {
            m_rcpClient = new RcpClient("srvadmin@127.0.0.1", 0, 0);
            m_rcpClient.registerMessageCallback((OpCode)CONF_FORMAT_FS_SPANS_STATUS, new RcpCallback(RcppCB));
            m_rcpClient.registerMessageCallback((OpCode)CONF_ISCSI_MULTIPATH_STATE, new RcpCallback(RcppCB));
            SendSWVersionRequest();

            for (int waited = 0; !m_softwareVersionReceived && waited < SW_VERSION_WAIT_MS; waited += 100)
            {
                Thread.Sleep(100);
            }
            return m_softwareVersionReceived;
        }
    }
}
