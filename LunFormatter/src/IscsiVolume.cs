/*
 * Holds one LUN's discovery data, plus the BlockCount learned from its status reply and the
 * FormatJob that handles it.
 */
namespace LunFormatter
{
    public class IscsiVolume
    {
        protected byte m_lunId;
        protected long m_sizeInMB;
        protected string m_lockStatus;
        protected string m_fileSystem;
        protected int m_blockCount;

        protected FormatJob m_FormatJob;

        public IscsiVolume(byte lunID, long sizeInMB, string lockStatus, string fileSystem)
        {
            m_lunId = lunID;
            m_sizeInMB = sizeInMB;
            m_lockStatus = lockStatus;
            m_fileSystem = fileSystem;
            // -1 means no status reply has arrived yet, 0 means the LUN needs formatting, and
            // other values come from the status reply's NumBlocks.
            m_blockCount = -1; // invalid
            // Set by IscsiTarget.RequestVolumeFormatStati; its callback uses it to reach
            // FormatLuns.
            m_FormatJob = null;
        }

        public byte LunID { get { return m_lunId; } }
        public long SizeInMB { get { return m_sizeInMB; } }
        public string LockStatus { get { return m_lockStatus; } }
        public string FileSystem { get { return m_fileSystem; } }
        public int BlockCount { get { return m_blockCount; } set { m_blockCount = value; } }
        public FormatJob Formatter { get { return m_FormatJob; } set { m_FormatJob = value; } }
    }
}
