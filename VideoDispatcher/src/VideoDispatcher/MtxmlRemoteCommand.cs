/*
 * Reads a remote command out of a parsed XML message and turns it into a Gprs2WayCommand object of
 * the matching type. Each command field is read from a fixed XPath on its first access and cached.
 * A missing node or attribute leaves a default ("00", "0" or "0000") instead of throwing.
 * get2WayCommand parses the numeric RemCmdCode, picks the command class, and passes it the message
 * number, sequence number, account, user type and password. Commands that need more also get
 * attributes of RemCmdData.
 */
using System;
using System.Xml;

namespace VideoDispatcher
{
    internal class MtxmlRemoteCommand
    {
        protected XmlDocument m_Xml;
        /// <summary>
        /// null means the value has not been read yet. Each getter stores a default before the
        /// lookup, so a cached value is never null again after the first access.
        /// </summary>
        private string m_CommandCode = null;
        private string m_AccountId = null;
        private string m_MessageNumber = null;
        private string m_CommandNumber = null;
        private string m_UserType = null;
        private string m_UserPassword = null;

        public MtxmlRemoteCommand(XmlDocument a_Xml)
        {
            m_Xml = a_Xml;
        }

        /// <summary>
        /// Returns null when RemCmdCode is not a decimal integer, or when a command constructor
        /// throws; the throw is logged through conf. Codes outside the listed cases yield a
        /// Gprs2WayUnknownCommand rather than null.
        /// </summary>
        public Gprs2WayCommand get2WayCommand(ConfigDB conf)
        {
            // /Message/RemoteCommand/RemCmdCode

            string code = CommandCode;
            int commandCode = 0;
            
            // Parsed as decimal, so "02" gives 2. The missing-node default "00" parses to 0 and
            // still goes through the switch.
            if (!Int32.TryParse(code, out commandCode))         // check for invalid conversion
            {
                return null;
            }

            try
            {
                switch ((TMtxmlRemoteCmd)commandCode)
                {
                    case TMtxmlRemoteCmd.Disarm:
                        return new Gprs2WayCmdDisarm(MessageNumber, CommandNumber, AccountId, UserType, UserPassword);

                    case TMtxmlRemoteCmd.Arm_Away:
                        return new Gprs2WayCmdArmAway(MessageNumber, CommandNumber, AccountId, UserType, UserPassword);

                    case TMtxmlRemoteCmd.Arm_Home:
                        return new Gprs2WayCmdArmHome(MessageNumber, CommandNumber, AccountId, UserType, UserPassword);

                    case TMtxmlRemoteCmd.Arm_Partial:
                        return new Gprs2WayCmdArmPartial(MessageNumber, CommandNumber, AccountId, UserType, UserPassword);

                    case TMtxmlRemoteCmd.Remote_LookIn:
                        return new Gprs2WayCmdImageRequest(MessageNumber, CommandNumber, AccountId, UserType, UserPassword, getCommandData("ZoneID"), getCommandData("BinType"));

                    case TMtxmlRemoteCmd.PGM_OnOff:
                        return new Gprs2WayCmdPgmOnOff(MessageNumber, CommandNumber, AccountId, UserType, UserPassword, getCommandData("PgmID"), getCommandData("PgmState"));

                    case TMtxmlRemoteCmd.RemoteConnection:
                        // The port is left-padded to five digits, for example "80" becomes
                        // "00080". A missing Port attribute becomes "00000", because
                        // getCommandData returns an empty string.
                        return new Gprs2WayCmdRemoteConnection(MessageNumber, CommandNumber, AccountId, UserType, UserPassword, Gprs2WayCommand.NormalizeIpAddressForPanel(getCommandData("IpAddress")), getCommandData("Port").PadLeft(5, '0'));

                    default:
                        return new Gprs2WayUnknownCommand(MessageNumber, CommandNumber, AccountId, UserType, UserPassword);
                }
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception during creation of the 2-Way command: " + e.Message);
            }

            return null;
         }

       #region Variables

        public string CommandCode
        {
            get
            {
                if (m_CommandCode == null)
                {
                    // Setting the default before the try matters. SelectSingleNode returns null
                    // for a missing node, the InnerText access then throws, and the empty catch
                    // leaves "00" in place.
                    m_CommandCode = "00";       // invalid command
                    try
                    {
                        m_CommandCode = m_Xml.SelectSingleNode("/Message/RemoteCommand/RemCmdCode").InnerText;
                    }
                    catch { }
                }
                return m_CommandCode;
            }
        }

        /// <summary>
        /// Not cached: each call runs the XPath again. If RemCmdData or the named attribute is
        /// absent, the null dereference is caught and an empty string is returned.
        /// </summary>
        public string getCommandData(string a_AttributeName)
        {
            string rVal = string.Empty;

            try
            {
                rVal = m_Xml.SelectSingleNode("/Message/RemoteCommand/RemCmdData").Attributes[a_AttributeName].Value;
            }
            catch { }

            return rVal;
        }

        public string AccountId
        {
            get
            {
                if (m_AccountId == null)
                {
                    m_AccountId = "0";
                    try
                    {
                        // The account is padded to eight digits, for example "1234" becomes
                        // "00001234". The fallback "0" is not padded.
                        m_AccountId = m_Xml.SelectSingleNode("/Message").Attributes["AccountID"].Value.PadLeft(8, '0');
                    }
                    catch { }
                }
                return m_AccountId;
            }
        }

        public string MessageNumber
        {
            get
            {
                if (m_MessageNumber == null)
                {
                    m_MessageNumber = "0000";
                    try
                    {
                        m_MessageNumber = m_Xml.SelectSingleNode("/Message").Attributes["MsgNum"].Value;
                    }
                    catch { }
                }
                return m_MessageNumber;
            }
        }

        public string CommandNumber
        {
            get
            {
                if (m_CommandNumber == null)
                {
                    m_CommandNumber = "0000";
                    try
                    {
                        m_CommandNumber = m_Xml.SelectSingleNode("/Message/RemoteCommand").Attributes["RemCmdSeqNum"].Value;
                    }
                    catch { }
                }
                return m_CommandNumber;
            }
        }

        /// <summary>
        /// Unlike get2WayCommand, this property throws on a non-numeric code instead of returning
        /// null.
        /// </summary>
        public TMtxmlRemoteCmd MtxmlCommandCode
        {
            get
            {
                // /Message/RemoteCommand/RemCmdCode
                string code = CommandCode;
                int commandCode = 0;

                if (!Int32.TryParse(code, out commandCode))         // check for invalid conversion
                {
                    throw new Exception("Unknown 2-Way Command");
                }

                return (TMtxmlRemoteCmd)commandCode;
            }
        }

        public string UserType
        {
            get
            {
                // /Message/RemoteCommand/Source/@Type
                if (m_UserType == null)
                {
                    // "0" is kept when Source or its Type attribute is missing.
                    m_UserType = "0";
                    try
                    {
                        m_UserType = m_Xml.SelectSingleNode("/Message/RemoteCommand/Source").Attributes["Type"].Value;
                    }
                    catch { }
                }
                return m_UserType;
            }
        }

        public string UserPassword
        {
            get
            {
                // /Message/RemoteCommand/Source/@Password
                if (m_UserPassword == null)
                {
                    // "0" is kept when Source or its Password attribute is missing.
                    m_UserPassword = "0";
                    try
                    {
                        m_UserPassword = m_Xml.SelectSingleNode("/Message/RemoteCommand/Source").Attributes["Password"].Value;
                    }
                    catch { }
                }
                return m_UserPassword;
            }
        }

        #endregion
    }
}
