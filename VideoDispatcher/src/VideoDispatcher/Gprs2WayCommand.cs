/*
 * Base for outgoing two-way panel commands. It holds the command code, sequence numbers, account,
 * user credentials and optional data, and getBytes turns them into one ASCII frame. Subclasses
 * choose the code and data, and may tighten isParameterValid on top of the user-type and
 * password-length rule kept here. AddToDBRec stores the command together with its current Ack
 * value.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace VideoDispatcher
{
    public class Gprs2WayCommand : BaseEvent
    {
        protected TGprsV2WayCmd m_cmdCode;
		protected string m_GprsSeqNum;
		protected string m_CmsSeqNum;
		protected string m_CmdSeqNum;
		protected bool m_ackReq;
		protected bool m_encrypted;
        protected TTwoWayAck m_Ack = TTwoWayAck.Nack;
		protected byte[] m_data;

		protected string m_UserType;
		protected string m_Password;

		protected bool m_Support2WayCmd = true;
		protected bool m_CmsAckRequired = true;

		/// <summary>
		/// Prefix written at the start of every serialized command frame.
		/// </summary>
		private static string startOfMsg ="MTGPRSV";

		//UserType
		//Total 3 Type: "01","02","03"; Each Type need Password range
		protected static string[] m_UserTypes;
		/// <summary>
		/// Indexed in step with m_UserTypes; each entry holds the {minimum, maximum} password
		/// length for that user type.
		/// </summary>
		protected static int[][] m_UserPasswordLength;
	
		public Gprs2WayCommand()
		{
			m_cmdCode = TGprsV2WayCmd.Unknown;
			Account = string.Empty;
			m_GprsSeqNum = string.Empty;
			m_CmdSeqNum = string.Empty;
            
		}
		public Gprs2WayCommand(TGprsV2WayCmd a_cmdCode, string a_CmsSeqNum, string a_CmdSeqNum, 
			string a_accountNumber, string a_UserType, string a_Password, 
			bool a_ackReq, bool a_encrypted, byte[] a_data)
		{
			m_cmdCode = a_cmdCode;
			m_CmsSeqNum = a_CmsSeqNum;
			m_CmdSeqNum = a_CmdSeqNum;
			Account = a_accountNumber;
			m_Password = a_Password;
			m_UserType = a_UserType;

			m_ackReq = a_ackReq;
			m_encrypted = a_encrypted;
			m_data = a_data;

		}

		public Gprs2WayCommand(TGprsV2WayCmd a_cmdCode, string a_CmsSeqNum, string a_CmdSeqNum, 
			string a_accountNumber, string a_UserType, string a_Password, 
			bool a_ackReq, bool a_encrypted, string a_data)
		{
			m_cmdCode = a_cmdCode;
			m_CmsSeqNum = a_CmsSeqNum;
			m_CmdSeqNum = a_CmdSeqNum;
			Account = a_accountNumber;
			m_Password = a_Password;
			m_UserType = a_UserType;

			m_ackReq = a_ackReq;
			m_encrypted = a_encrypted;
			// Stores the text as ASCII bytes; a null string throws here, while the byte[] overload
			// accepts null data.
			m_data = System.Text.Encoding.ASCII.GetBytes(a_data);
		}

		public bool isCommandCodeValid()
		{
			return !(m_cmdCode == TGprsV2WayCmd.Unknown);
			
		}

		/// <summary>
		/// The user type must equal "01", "02" or "03" exactly, with no padding applied. Types 01
		/// and 02 need a 4–8 character password, and 03 needs an empty one. A null password with a
		/// valid type throws.
		/// </summary>
		public virtual bool isParameterValid()
		{
			bool retVal = false;
			int idx = Array.IndexOf(m_UserTypes, m_UserType);
			if( idx >= 0 )
			{
				if( m_Password.Length >= m_UserPasswordLength[idx][0] && m_Password.Length <= m_UserPasswordLength[idx][1] )
				{
					retVal = true;
				}
			}
			return retVal;
		}

		public string GprsSequenceNumber
		{
			get
			{
				return m_GprsSeqNum;
			}
			set
			{
				m_GprsSeqNum = value;
			}
		}
		public string CmsSequenceNumber
		{
			get
			{
				return m_CmsSeqNum;
			}
			set
			{
				m_CmsSeqNum = value;
			}
		}
		/// <summary>
		/// Values longer than four characters are returned whole, e.g. "12345" stays five
		/// characters.
		/// </summary>
		public string CmdSeqNum
		{
			get
			{
				//return 4 digits
				return m_CmdSeqNum.PadLeft(4, '0');
			}
			set
			{
				m_CmdSeqNum = value;
			}			
		}

		public TTwoWayAck Ack
		{
			get
			{
				return m_Ack;
			}
			set
			{
				m_Ack = value;
			}
		}

		public bool isCmsAckRequired
		{
			get
			{
				return m_CmsAckRequired;
			}
		}
		/// <summary>
		/// True when the padded value starts with '9', e.g. "9000" from the remote-connection
		/// constructor; an empty value pads to "0000" and gives false.
		/// </summary>
		public bool IsGeneratedByIpReceiver
		{
			get
			{
				return CmdSeqNum[0].Equals('9');
			}
		}

        /// <summary>
        /// Frame layout: prefix, "81", a 2-character GPRS sequence, a 2-hex control byte, an
        /// 8-character account, a 6-hex payload length, then the payload. The payload is the user
        /// type, password length and password, a 4-character command sequence, a 2-hex command code
        /// and the data.
        /// </summary>
        public byte[] getBytes()
        {
            string strAll = startOfMsg;
            string strProtocolVersion = string.Format("{0:X}", (byte)0x81);
            strAll += strProtocolVersion;

            string strGprs = GprsSequenceNumber;
            // Only the last two characters are kept, e.g. "123" becomes "23". GprsSequenceNumber
            // must be set first, because the parameterised constructors leave it null and Length
            // would throw.
            while (strGprs.Length > 2)
            {
                strGprs = strGprs.Remove(0, 1);
            }
            strAll += strGprs.PadLeft(2, '0');

            byte byteControl = 0x00;
            if (m_ackReq)
            {
                byteControl |= 0x80;
            }
            if (m_encrypted)
            {
                byteControl |= 0x01;
            }
            if (m_Support2WayCmd)
            {
                byteControl |= 0x20;
            }
            // Bit 0x02 is always set; with ack required, the default two-way support and no
            // encryption, the byte is 0x80|0x20|0x02 = 0xA2, written "A2".
            byteControl |= 0x02;
            string strControl = byteControl.ToString("X");
            strAll += strControl.PadLeft(2, '0');

            strAll += Account.PadLeft(8, '0');

            string strPayload = m_UserType.PadLeft(2, '0');
            // The length is written in decimal with no padding: a 4-character password gives "4"
            // followed by the password, and an empty one gives "0".
            strPayload += m_Password.Length + m_Password;

            strPayload += CmdSeqNum;

            string strCommandCode = string.Format("{0:X}", (byte)m_cmdCode);
            strPayload += strCommandCode.PadLeft(2, '0');

            if (m_data != null)
            {
                strPayload += System.Text.Encoding.ASCII.GetString(m_data);
            }

            // Counts payload characters and writes them as hex padded to six digits, e.g. 30
            // characters gives "00001E".
            string strLength = strPayload.Length.ToString("X");

            strAll += strLength.PadLeft(6, '0');
            strAll += strPayload;

            return System.Text.Encoding.ASCII.GetBytes(strAll);
        }

        public override void AddToDBRec(ConfigDB conf)
        {
            TDB db = new TDB(conf);
            string strData = string.Empty;
            if (m_data != null)
            {
                strData = System.Text.Encoding.ASCII.GetString(m_data);
            }
            // The command code is stored as two hex digits and the data as ASCII text, which is
            // empty when there is no data.
            db.AddTwoWayCommand(Account, GprsSequenceNumber, CmdSeqNum, ((int)m_cmdCode).ToString("X2"), strData, Ack);
        }

        public static string NormalizeIpAddressForPanel(string sIp)
        {
            string strIp = string.Empty;
            string[] ipSegments = sIp.Split(new char[] { '.' });
            foreach (string seg in ipSegments)
            {
                strIp += seg.PadLeft(3, '0') + ".";
            }
            // remove tail '.'
            if (strIp.Length > 0)
            {                
                strIp = strIp.Remove(strIp.Length - 1); 
            }

            return strIp;
        }

        /// <summary>
        /// Runs once before the type is first used, filling the tables that isParameterValid reads.
        /// </summary>
        static Gprs2WayCommand()
        {
            m_UserTypes = new string[]{
																		  "01","02","03"};
            m_UserPasswordLength = new int[3][];
            m_UserPasswordLength[0] = new int[]{4,8};
            m_UserPasswordLength[1] = new int[]{4,8};
            m_UserPasswordLength[2] = new int[]{0,0};
        }
    }
}
