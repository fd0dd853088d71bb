/*
 * Wraps a parsed XML message and reads its command code, account and message number lazily, each
 * cached on first use with a default when the node or attribute is absent. getAck reads all three
 * and builds a TwoWayCmsAckEvent, an Ack for Say_Hello and a Nack for any other code.
 */
using System.Xml;

namespace VideoDispatcher
{
    internal class MtxmlCommand
    {
        protected XmlDocument m_Xml;
        private ConfigDB conf;
        private string m_CommandCode = null;
        private string m_AccountId = null;
        private string m_MessageNumber = null;

        public MtxmlCommand(XmlDocument a_Xml, ConfigDB a_conf)
        {
            m_Xml = a_Xml;
            conf = a_conf;
        }

        public TwoWayCmsAckEvent getAck()
        {
            int cmdCode;
            // A non-numeric code becomes -1; the default "00" parses to 0.
            if (false == int.TryParse(CommandCode, out cmdCode))
            {
                cmdCode = -1;
            }

            TTwoWayAck ack;

            switch ((TMtxmlCmd)cmdCode)
            {
                case (TMtxmlCmd.Say_Hello):
                    ack = TTwoWayAck.Ack;
                    break;
                default:
                    ack = TTwoWayAck.Nack;
                    break;
            }


            return new TwoWayCmsAckEvent(AccountId, MessageNumber, ack, conf);
        }

        public string CommandCode
        {
            get
            {
                // The default is set before the lookup, so a missing node or attribute, which
                // throws inside the try, leaves "00" and the XML is not queried again.
                if (null == m_CommandCode)
                {
                    m_CommandCode = "00";
                    try
                    {
                        m_CommandCode = m_Xml.SelectSingleNode("/Message/Command").Attributes["CmdCode"].Value;
                    }
                    catch
                    {
                    }
                }
                return m_CommandCode;
            }
        }

        public string AccountId
        {
            get
            {
                if (null == m_AccountId)
                {
                    m_AccountId = "0000";
                    try
                    {   
                        // The attribute is left-padded to eight characters, so "1234" becomes
                        // "00001234"; the "0000" default is not padded.
                        m_AccountId = m_Xml.SelectSingleNode("/Message").Attributes["AccountID"].Value.PadLeft(8, '0');
                    }
                    catch
                    {
                    }
                }
                return m_AccountId;
            }
        }

        public string MessageNumber
        {
            get
            {
                if (null == m_MessageNumber)
                {
                    m_MessageNumber = "0000";
                    try
                    {
                        // MsgNum is passed through as read, with no padding.
                        m_MessageNumber = m_Xml.SelectSingleNode("/Message").Attributes["MsgNum"].Value;
                    }
                    catch
                    {
                    }
                }
                return m_MessageNumber;
            }
        }
    }
}
