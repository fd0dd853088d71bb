/*
 * Parses the byte stream from one panel TCP connection into frames and turns each frame into a
 * receiver event. AddPacket feeds the bytes one at a time through a state machine: SearchForSOM
 * matches the start marker, ReadHeader waits for the 27-byte header and decodes type, sequence,
 * control bitmap, account and hex data length, and ReadData collects the payload. When a frame is
 * complete, CreateEvent dispatches on its type to m_Receiver, and an ack is written back on the
 * socket if the control bitmap asks for one. StateChanged reports every transition; after
 * MessageHandled, further bytes are refused and AddPacket leaves them unconsumed.
 */
using TCPServerTutorial;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Net.Sockets;
using HTTPServer;
using VideoDispatcher;
using System.Net;

namespace VideoDispatcher
{
    public class MTGPRSVMessage
    {
        /// <summary>
        /// Filled by readHeader from fixed header offsets; MSGtype, SequenceNumber and
        /// ControlBitmap are two-character hex text.
        /// </summary>
        public string MSGtype;
        public string SequenceNumber;
        public string ControlBitmap;
        /// <summary>
        /// Peer address, written with each CID event's timestamp record.
        /// </summary>
        public IPAddress otherIP;
        public int DataLength;
        public byte[] Data;

        public string HeaderAccount = null;
        private ConfigDB conf;
        private DateTime m_MessageStartTime;
        private TcpClient tcpClient;
        private string SuperCIDRestore;
        string headerString;
        /// <summary>
        /// Named values for the control-bitmap bits that KeepSocketOpenMask selects.
        /// </summary>
        public enum KeepSocketOpenEnum
        {
            Disable = 0x00,
            Ping30Sec = 0x04,
            Ping45Sec = 0x08,
            Ping60Sec = 0x0C,
            Ping90Sec = 0x10
        }

        /// <summary>
        /// Static, so the duplicate check in CreateEvent runs one at a time across every
        /// connection's parser, not just this one.
        /// </summary>
        private static object m_Locker_IsNew = new object();

        public enum MessageState
        {
            SearchForSOM,
            ReadHeader,
            ReadData,
            MessageHandled
        }
        /// <summary>
        /// Start-of-message marker; searchForSom and searchForSomOntheFly match incoming bytes
        /// against it one index at a time, and getAck sends it back at the head of each ack.
        /// </summary>
        private byte[] SOM = { 0x4D, 0x54, 0x47, 0x50, 0x52, 0x53, 0x56 };
        /// <summary>
        /// Selects bits 0x04, 0x08 and 0x10 (together 0x1C) of the control bitmap.
        /// </summary>
        private int KeepSocketOpenMask = 0x0C + 0x10;
        private int MtgprsV2WayMask = 0x20;
        /// <summary>
        /// The ack-request bit; readData sends an ack only when it is set, and removeAckRequiredBit
        /// clears it from the echoed bitmap.
        /// </summary>
        private int MtgprsVAckReqMask = 0x80;

        /// <summary>
        /// Holds the current frame from its first marker byte on; readHeader reads the header from
        /// offset 0 and readData reads the payload from offset 27.
        /// </summary>
        private List<byte> m_MessageBytes;
        private Receiver m_Receiver;
        public MessageState m_State;
        /// <summary>
        /// Bytes consumed in the current state; changeState resets it to 0.
        /// </summary>
        private int m_StateByteCount;
        /// <summary>
        /// Marker progress tracked on every accepted byte in every state, so a marker that arrives
        /// mid-frame restarts parsing.
        /// </summary>
        private int ByteCounterOnTheFly;


        /// <summary>
        /// conf is queried here, so it must be non-null; parsing starts in marker search with an
        /// empty buffer.
        /// </summary>
        public MTGPRSVMessage(Receiver receiver, ConfigDB _conf, TcpClient Client, IPAddress TheIP)
        {
            conf = _conf;
            otherIP = TheIP;
            m_Receiver = receiver;
            m_MessageBytes = new List<byte>();
            m_State = MessageState.SearchForSOM;
            tcpClient = Client;
            SuperCIDRestore = conf.Query("CidCodes", "Desc", "System Communication Restore", "Code");
        }
        public event StateChangedHandler StateChanged;
        public delegate void StateChangedHandler(MTGPRSVMessage a_Sender, MessageState a_CurrentState, TcpClient a_PanelStream);

        /// <summary>
        /// The per-state byte count is reset before StateChanged subscribers are called.
        /// </summary>
        private void changeState(MessageState nextState)
        {
            m_State = nextState;
            m_StateByteCount = 0;
            if (null != StateChanged)
            {
                StateChanged(this, nextState, tcpClient);
            }
        }

        public event PanelTypeReceivedHandler PanelTypeReceived;
        public delegate void PanelTypeReceivedHandler(string a_AccountId, TPanelType a_PanelType);

        /// <summary>
        /// Compares only the newest buffered byte with the marker at the current index. A mismatch
        /// clears both the count and the buffer, so while searching the buffer holds only matched
        /// marker bytes. It always returns true, so the byte counts as consumed.
        /// </summary>
        private bool searchForSom()
        {
            try
            {
                byte b = m_MessageBytes[m_MessageBytes.Count - 1]; ;
                if (SOM[m_StateByteCount] == b)
                {
                    m_StateByteCount++;
                    if (m_StateByteCount == 1)
                    {
                        m_MessageStartTime = DateTime.Now;
                    }
                    if (m_StateByteCount == SOM.Length)
                    {
                        changeState(MessageState.ReadHeader);
                        // AddPacket passes this same byte to searchForSomOntheFly next; resetting
                        // its counter here keeps that call from completing the marker again and
                        // raising a second ReadHeader transition.
                        ByteCounterOnTheFly = 0;
                    }
                }
                else
                {
                    m_StateByteCount = 0;
                    m_MessageBytes.Clear();
                }
            }
            catch (Exception e)
            {
                m_StateByteCount = 0;
                conf.DebugWriteText("Exeption in searchForSom: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Counts header bytes after the marker; nothing is decoded until all 20 have arrived.
        /// </summary>
        private bool readHeader()
        {
            try
            {
                m_StateByteCount++;
                const int HeaderTotalSize = 27;
                // This is 27 minus the 7 marker bytes, so the buffer is then exactly 27 bytes
                // long, which the CopyTo below needs.
                if (m_StateByteCount >= (HeaderTotalSize - 7))
                {
                    System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                    byte[] bHeader = new byte[HeaderTotalSize];
                    m_MessageBytes.CopyTo(0, bHeader, 0, HeaderTotalSize);
                    headerString = encoding.GetString(bHeader, 0, HeaderTotalSize);

                    MSGtype = headerString.Substring(7, 2);
                    SequenceNumber = headerString.Substring(9, 2);
                    ControlBitmap = headerString.Substring(11, 2);
                    HeaderAccount = headerString.Substring(13, 8);
                    // Offsets: 7 type, 9 sequence, 11 control, 13 account (8 characters), and 21
                    // length as six hex digits, e.g. "00001E" means 30 payload bytes. A non-hex
                    // length throws, and parsing goes back to marker search.
                    DataLength = int.Parse(headerString.Substring(21, 6), NumberStyles.HexNumber);

                    if (DataLength > 0)
                    {
                        changeState(MessageState.ReadData);
                    }
                    else
                    {
                        // A zero-length frame completes on the last header byte: readData copies
                        // an empty payload and creates the event without ever entering ReadData.
                        readData();
                    }
                }
            }
            catch (Exception e)
            {
                // Any header error drops the buffered bytes and goes back to marker search.
                m_StateByteCount = 0;
                m_MessageBytes.Clear();
                changeState(MessageState.SearchForSOM);
                conf.DebugWriteText("Exception in readHeader: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Counts payload bytes; the frame completes when the count reaches DataLength, e.g. on the
        /// 30th byte for a length of 30.
        /// </summary>
        private bool readData()
        {
            try
            {
                m_StateByteCount++;
                if (DataLength > m_StateByteCount)
                {
                }
                else
                {
                    Data = new byte[DataLength];
                    // The payload starts right after the 27-byte header.
                    m_MessageBytes.CopyTo(27, Data, 0, DataLength);
                    // Entered before CreateEvent runs and before the ack is sent, so StateChanged
                    // subscribers see MessageHandled first; handleByte refuses all later bytes.
                    changeState(MessageState.MessageHandled);
                    bool created = CreateEvent();
                    short control = short.Parse(ControlBitmap, NumberStyles.HexNumber);
                    // The ack goes out only when CreateEvent caught no exception and bit 0x80 of
                    // the control bitmap is set; the comparison with 0x01 is true for any nonzero
                    // masked value.
                    if (created && (control & MtgprsVAckReqMask) > 0x01)
                    {
                        Server.sendData(tcpClient, getAck());
                    }
                }
            }
            catch (Exception e)
            {
                m_StateByteCount = 0;
                changeState(MessageState.SearchForSOM);
                conf.DebugWriteText("Exception in readData: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// The ack is the marker, a reply type, the received sequence number, the control bitmap
        /// without the ack bit, the account, and a length of "000000", so it has no payload.
        /// </summary>
        private byte[] getAck()
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            string ackStr = encoding.GetString(SOM);
            // Command replies ("82") and remote look-in frames ("53") get "F1"; every other type
            // gets "FE".
            if (MSGtype.Equals("82") || MSGtype.Equals("53"))
            {
                ackStr += "F1";
            }
            else //A1 or unknown
            {
                ackStr += "FE";
            }
            // For supervision frames CreateEvent has already replaced SequenceNumber, so the ack
            // echoes that new value.
            ackStr += SequenceNumber;
            ackStr += removeAckRequiredBit(ControlBitmap);
            ackStr += HeaderAccount;
            ackStr += "000000";
            return encoding.GetBytes(ackStr);
        }

        /// <summary>
        /// Parses the two hex digits and masks them with 0x7F (0x80 ^ 0xFF), e.g. "A2" becomes
        /// "22"; text that does not parse gives "00".
        /// </summary>
        private string removeAckRequiredBit(string a_BitMap)
        {
            int iBitMap = 0;
            if (int.TryParse(a_BitMap, NumberStyles.HexNumber, new CultureInfo("en-US"), out iBitMap))
            {
                iBitMap &= (MtgprsVAckReqMask ^ 0xff);
            }
            return iBitMap.ToString("X").PadLeft(2, '0');
        }

        /// <summary>
        /// Every byte is appended before dispatch, so each state handler works on the newest byte
        /// at the end of m_MessageBytes.
        /// </summary>
        private bool handleByte(byte b)
        {
            bool handled = false;
            m_MessageBytes.Add(b);
            switch (m_State)
            {
                case MessageState.SearchForSOM:
                    {
                        handled = searchForSom();
                        break;
                    }
                case MessageState.ReadHeader:
                    {
                        handled = readHeader();
                        break;
                    }
                case MessageState.ReadData:
                    {
                        handled = readData();
                        break;
                    }
                // A finished frame accepts no more bytes; AddPacket stops at the first refused
                // byte.
                case MessageState.MessageHandled:
                    {
                        handled = false;
                        break;
                    }
            }
            return handled;
        }

        private void checkMessageTimeouts()
        {
            if (DateTime.Now > m_MessageStartTime.AddMinutes(2.0))
            {
                m_StateByteCount = 0;
                changeState(MessageState.SearchForSOM);
                m_MessageBytes.Clear();
            }
        }

        // Adds The MSG to the message buffer, Return Number of Handled Bytes
        public int AddPacket(byte[] bMSG, int offset, int count)
        {
            try
            {
                // Starts at count and subtracts one per accepted byte, so the value returned is
                // the number of bytes left unconsumed; it is 0 if an exception is caught.
                int iRetVal = count;
                for (int i = 0; i < count; i++)
                {
                    byte b = bMSG[offset + i];

                    if (handleByte(b))
                    {
                        iRetVal--;
                    }
                    else
                    {
                        break;
                    }
                    // Runs after each accepted byte in any state. When a full marker is seen, the
                    // buffer is reset to exactly the marker bytes and parsing continues in
                    // ReadHeader, dropping any partial frame.
                    if (searchForSomOntheFly(b) == false)
                        continue;
                    else
                    {
                        m_MessageBytes.Clear();
                        foreach (byte bb in SOM)
                        {
                            m_MessageBytes.Add(bb);
                        }
                    }
                }
                return iRetVal;
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in AddPacket MTGPRSV: \n" + e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Dispatches on the header type and queues the matching event on m_Receiver. It returns
        /// false only when an exception is caught; unknown types and "80", "81" and "FE" create no
        /// event but still return true, so they are acked if asked.
        /// </summary>
        private bool CreateEvent()
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            System.Text.StringBuilder SuperSB = new System.Text.StringBuilder();
            try
            {
                switch (MSGtype)
                {
                    case "01":
                       {
                            TDB DB = new TDB(conf);
                            string s = encoding.GetString(Data, 0, Data.Length);

                            // The payload text is split into its first four characters, everything
                            // after them, and its last character; a payload shorter than four
                            // characters throws, so no event is queued and no ack is sent.
                            CidEvent newEvent = new CidEvent(s.Substring(0, 4), s.Substring(4, s.Length - 4), s.Substring(s.Length - 1, 1), HeaderAccount,conf );
                            Boolean res;
                            lock (m_Locker_IsNew)
                            {
                                // Only when this returns true is the event queued and
                                // time-stamped; the key passed is the header text plus the payload
                                // without its last four characters.
                                res = DB.CheckAndUpdateLastAccountAndEvent(newEvent.Account, headerString + s.Substring(0, s.Length - 4));
                            }
                            if (res)// Unhandled Event
                            {
                                m_Receiver.addEvent(newEvent);
                                // When the timestamp is written and BlockPeriodicTest is on, a
                                // second CID event is built from the account, "18", the restore
                                // code and "0000120", and is queued through AddItemCommQ rather
                                // than addEvent.
                                if (DB.WriteTimeStamp(newEvent.Account, DateTime.Now, headerString + s.Substring(0, s.Length - 4), "U", otherIP.ToString()))
                                    if (conf.BlockPeriodicTest)
                                    {
                                        SuperSB.Append(newEvent.Account);
                                        SuperSB.Append("18");
                                        SuperSB.Append(SuperCIDRestore);
                                        SuperSB.Append("0000120");
                                        CidEvent SuperEvent = new CidEvent(SuperCIDRestore, SuperSB.ToString(), "0", HeaderAccount,conf);
                                        m_Receiver.AddItemCommQ(SuperEvent);
                                        SuperSB.Remove(0, SuperSB.Length);
                                    }
                            }
                            break;
                        }
                    case "80":
                        break;
                    case "81":
                        break;
                    case "82":
                        {
                            RemoteCommandReply commandReply = new RemoteCommandReply(HeaderAccount, 
                                Data, conf);
                            m_Receiver.addEvent(commandReply);
                            break;
                        }
                    //Callback
                    case "FE":
                        break;
                    
                    //2 way Ack
                    case "F1":
                        {
                            // Both ack types carry the header account and sequence number; "F2"
                            // differs only by the extra true argument.
                            TwoWayAckPanelEvent ackEvent = new TwoWayAckPanelEvent(HeaderAccount, SequenceNumber);
                            m_Receiver.addEvent(ackEvent);
                            break;
                        }
                    case "F2":
                        {
                            TwoWayAckPanelEvent negativeAckEvent = new TwoWayAckPanelEvent(HeaderAccount, SequenceNumber, true);
                            m_Receiver.addEvent(negativeAckEvent);
                            break;
                        }
                    
                    //Pre-Event Image
                    case "50":
                        {
                            // no extra byte as header
                            PicEvent picEvent = new PicEvent(Data, "Pre", HeaderAccount,conf);
                            // Image frames "50", "51" and "52" build the same event type and
                            // differ only in the label passed: "Pre", empty or "Post".
                            m_Receiver.addEvent(picEvent);
                            break;
                        }
                    //Event Image
                    case "51":
                        {
                            PicEvent picEvent = new PicEvent(Data, string.Empty, HeaderAccount, conf);
                            m_Receiver.addEvent(picEvent);
                            break;
                        }
                    //Post-Event Image
                    case "52":
                        {
                            PicEvent picEvent = new PicEvent(Data, "Post", HeaderAccount,conf);
                            m_Receiver.addEvent(picEvent);
                            break;
                        }
                    
                    //Remote Lookin
                    case "53":
                        {
                            PicRemoteLookIn remoteLookin = new PicRemoteLookIn(HeaderAccount, Data, conf);
                            m_Receiver.addEvent(remoteLookin);
                            break;
                        }
                    //Supervision
                    case "60":
                        {
                            // SequenceNumber is overwritten with the last succeeded supervision
                            // id, which getAck then echoes.
                            SupervisiorEvent SuperE = new SupervisiorEvent(conf, SequenceNumber);
                            m_Receiver.addEvent(SuperE);
                            SequenceNumber = SupervisiorEvent.LastSucceededSupervisionID;
                            break;
                        }
                    //Connect
                    case "70":
                        {
                            ConnectEvent cnctEvent = new ConnectEvent(conf, Data);
                            // Raised before the event is queued and without a null check; with no
                            // subscriber the call throws, CreateEvent returns false, and neither
                            // the connect event nor an ack follows.
                            PanelTypeReceived(HeaderAccount, cnctEvent.PanelType);
                            m_Receiver.addEvent(cnctEvent);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in CreateEvent MTGPRSV: " + e.Message);
                return false;
            }
            return true;
        }

        private string RemovePreZero(string str)
        {
            try
            {
                if (str[0] == '0')
                {
                    return RemovePreZero(str.Substring(1));
                }
                else
                {
                    return (str);
                }
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in RemovePreZero MTGPRSV: " + e.Message);
            }
            return "1";
        }


        private bool searchForSomOntheFly(byte b)
        {
            bool retValue = false;
            try
            {
                if (SOM[ByteCounterOnTheFly] == b)
                {
                    ByteCounterOnTheFly++;
                    if (ByteCounterOnTheFly == SOM.Length)
                    {
                        changeState(MessageState.ReadHeader);
                        ByteCounterOnTheFly = 0;
                        retValue = true;
                    }
                }
                else
                {
                    ByteCounterOnTheFly = 0;
                }
            }
            catch (Exception e)
            {
                ByteCounterOnTheFly = 0;
                conf.DebugWriteText("Exeption in searchForSomOnTheFly: " + e.Message);
            }

            return retValue;
        }

        //properties
        public KeepSocketOpenEnum KeepSocketOpen
        {
            get
            {
                KeepSocketOpenEnum retValue;
                try
                {
                    // ANDs the control bitmap with 0x1C, e.g. "A6" gives 0xA6 & 0x1C = 0x04, which
                    // is Ping30Sec. A combination such as 0x14 casts to an unnamed enum value, and
                    // missing or non-hex text gives Disable.
                    retValue = (KeepSocketOpenEnum)(int.Parse(ControlBitmap, NumberStyles.HexNumber) & KeepSocketOpenMask);
                }
                catch
                {
                    retValue = KeepSocketOpenEnum.Disable;
                }
                return retValue;
            }
        }

        public bool Support2WayCommands
        {
            get
            {
                // Tests bit 0x20; unlike KeepSocketOpen, it throws when ControlBitmap is null or
                // not hex, as it is before any header has been read.
                return !((int.Parse(ControlBitmap, NumberStyles.HexNumber) & MtgprsV2WayMask) == 0);
            }
        }
    }
}
