/*
 * Event data holding three strings, AccountId, CmsSeqNum and CmdSeqNum, which callers read and
 * write through plain properties.
 */
namespace IpReceiver.CMSServers
{
    using System;

    public class Cms2WayServiceArgs : EventArgs
    {
        /// <summary>
        /// All three fields start as null and stay null until a setter runs, so readers must allow
        /// for null.
        /// </summary>
        private string m_accountId = null;
        private string m_cmsSeqNum = null;
        private string m_cmdSeqNum = null;

        public Cms2WayServiceArgs()
        {
        }

        /// <summary>
        /// Each setter stores the given value without any null, empty or format check.
        /// </summary>
        public string AccountId
        {
            get
            {
                return m_accountId;
            }

            set
            {
                m_accountId = value;
            }
        }

        public string CmsSeqNum
        {
            get
            {
                return m_cmsSeqNum;
            }

            set
            {
                m_cmsSeqNum = value;
            }
        }

        public string CmdSeqNum
        {
            get
            {
                return m_cmdSeqNum;
            }

            set
            {
                m_cmdSeqNum = value;
            }
        }
    }
}
