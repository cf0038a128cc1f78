/*
 * Decodes an 8-character version string into major, minor and build, with a zero-padded ToString
 * form; FormatJob only checks Major.
 */
using System;

namespace LunFormatter
{
    /// <summary>
    /// Represents VRM version and provides decoding.
    /// </summary>
    public class VRMVersion
    {
        private string m_asString;
        private uint m_major;
        private uint m_minor;
        private uint m_build;

        /// <summary>
        /// Construct version
        /// </summary>
        /// <param name="versionAsString">example: "02130024"</param>
        public VRMVersion(string versionAsString)
        {
            m_asString = versionAsString;
            // For "02130024": major is characters 4-5, "00", giving 0; minor is "24", giving 24;
            // build is "13" + "02" = "1302", giving 1302; ToString gives "00.24.1302". Any other
            // length gives all zeros, and non-digit characters make Convert.ToUInt32 throw.
            if (versionAsString.Length == 8)
            {
                m_major = Convert.ToUInt32(versionAsString.Substring(4, 2));
                m_minor = Convert.ToUInt32(versionAsString.Substring(6, 2));
                m_build = Convert.ToUInt32(versionAsString.Substring(2, 2) + versionAsString.Substring(0, 2));
            }
            else
            {
                m_major = m_minor = m_build = 0;
            }
        }

        public uint Major
        {
            get { return m_major;}
        }

        public uint Minor
        {
            get { return m_minor; }
        }

        public uint Build
        {
            get { return m_build; }
        }

        public string AsString
        {
            get { return m_asString; }
        }

        public override string ToString()
        {
            return String.Format("{0:D2}.{1:D2}.{2:D4}", m_major, m_minor, m_build);
        }
    }

}
