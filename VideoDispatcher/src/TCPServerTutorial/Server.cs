/*
 * Accepts panel TCP connections on conf.PortNo, giving each connection its own background thread
 * that feeds the bytes read into MTGPRSVMessage objects, which split the stream into messages.
 * Messages report back through events. When one reaches the ReadData state, the connection is
 * registered in PanelsDict under its header account, and socket keep-alive is enabled if the panel
 * asked for it. A panel-type event updates the stored PanelData. PanelsDict is the shared,
 * lock-guarded map from normalized account ID to the current connection, read through getPanel,
 * getPanelsList and sendBytes. PanelData holds each panel's two-way command state: the message
 * awaiting acknowledgement, its timing and retries, and a rolling sequence number.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using HTTPServer;
using System.Data.SqlClient;
using VideoDispatcher;
using IpReceiver;

namespace TCPServerTutorial
{
    class Server :iPanelsHolder
    {
        /// <summary>
        /// 0x40000 bytes is 256 KiB, the stack size given to each client thread.
        /// </summary>
        private const Int32 m_ThreadMaxStackSize = 0x40000;
        CustomTcpListener tcpListener;
        Thread listenThread;
        VideoDispatcher.ConfigDB conf;
        private VideoDispatcher.Receiver m_Receiver;
        private PanelsDict m_PanelStreams;

        // Since we can't control the number of connection tries, divide the interval by 3
        private int KeepAliveRetriesDivider = 3;

        public Server(VideoDispatcher.Receiver receiver, VideoDispatcher.ConfigDB _conf)
        {
            m_Receiver = receiver;
            conf = _conf;
            m_PanelStreams = new PanelsDict(conf);
            
            try
            {
                // If the listener can't be created, for example because PortNo is not a number,
                // the process exits with code -1.
                tcpListener = new CustomTcpListener(IPAddress.Any, Convert.ToInt32(conf.PortNo));
                listenThread = new Thread(new ThreadStart(ListenForClients));
                // As a background thread, the listener does not keep the process alive once the
                // foreground threads end.
                listenThread.IsBackground = true;
                listenThread.Start();
            }
            catch
            {
                conf.DebugWriteText("Fail TCP Listner");
                System.Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Being a struct, each client thread gets its own copy. HandleClientComm passes it by ref
        /// to handlePacket, so the AccountID and current message set there are still seen by the
        /// finally block.
        /// </summary>
        private struct TcpClientParameters
        {
            public string AccountID;
            public TcpClient client;
            public VideoDispatcher.MTGPRSVMessage gprsv;
        }

        private void ListenForClients()
        {
            try
            {
                // Start runs on the listening thread, so a port already in use ends the process
                // here rather than in the constructor.
                tcpListener.Start();
            }
            catch
            {
                conf.DebugWriteText("Unable to listen to port");
                System.Environment.Exit(-1);
            }

            while (true)
            {
                TcpClientParameters parameters = new TcpClientParameters();
                // Blocks until a panel connects; the loop never exits, so this thread lives as
                // long as the process.
                parameters.client = tcpListener.AcceptTcpClient();
                parameters.gprsv = null;
                // Every accepted client gets its own thread with the reduced stack from
                // m_ThreadMaxStackSize.
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm), m_ThreadMaxStackSize);
                try
                {
                    if (parameters.client != null)
                    {
                        clientThread.IsBackground = true;
                        clientThread.Start(parameters);
                    }
                }
                catch
                {
                    // A failure to start one client's thread ends the whole process, not just that
                    // connection.
                    conf.DebugWriteText("TCP Listner main loop exception");
                    System.Environment.Exit(-1);
                }
            }
        }

        private void handlePacket(ref TcpClientParameters clientParams, byte[] message, int offset, int bytesRead, NetworkStream Stream)
        {
            // AddPacket consumes bytes and returns how many were left over after a message
            // completed. The leftover bytes are fed recursively to a fresh message. For example,
            // with offset 0, bytesRead 100 and remainder 30, the next call starts at offset 70
            // with 30 bytes. Each call ends with a 200 ms pause, so n messages in one read add n
            // pauses.
            int remainder = clientParams.gprsv.AddPacket(message, offset, bytesRead);
            // The account comes from the first message whose header carries one and is kept for
            // the connection's life. It is the key used to unregister the panel when the
            // connection ends.
            if (string.IsNullOrEmpty(clientParams.AccountID)
                && (clientParams.gprsv.HeaderAccount != null))
            {
                clientParams.AccountID = clientParams.gprsv.HeaderAccount;
            }

            if (remainder > 0)
            {
                // this message has been complete, process it and start a new one.
                clientParams.gprsv = new VideoDispatcher.MTGPRSVMessage(m_Receiver, conf, clientParams.client, clientParams.gprsv.otherIP);
                handlePacket(ref clientParams, message, (offset + bytesRead - remainder), remainder, Stream);
            }
            System.Threading.Thread.Sleep(200);
        }

        private void HandleClientComm(object client)
        {
            TcpClientParameters clientParams = (TcpClientParameters)client;
            TcpClient tcpClient = clientParams.client;
            Console.Write( ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address);

            // Sends time out after 15 s and reads after 5 minutes (300000 ms). A read that sees no
            // data for 5 minutes throws, the empty catch ends the loop, and finally unregisters
            // the panel. SetKeepAlive later sets the read timeout to 0 for panels that keep the
            // socket open.
            tcpClient.SendTimeout = 15000;
            tcpClient.ReceiveTimeout = 300000;
            tcpClient.ReceiveBufferSize = 2048;

            // Applies the same 15 s send timeout directly on the socket.
            tcpClient.Client.SetSocketOption(
                SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 15000);

            NetworkStream clientStream = tcpClient.GetStream();

            try
            {
                clientParams.gprsv = new VideoDispatcher.MTGPRSVMessage(m_Receiver, conf, tcpClient, ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address);
                // The handlers are attached before any bytes are fed, so a ReadData state raised
                // while parsing the first message reaches gprsv_StateChanged.
                clientParams.gprsv.StateChanged += new VideoDispatcher.MTGPRSVMessage.StateChangedHandler(gprsv_StateChanged);
                clientParams.gprsv.PanelTypeReceived += new VideoDispatcher.MTGPRSVMessage.PanelTypeReceivedHandler(gprsv_PanelTypeReceived);
                while (true)
                {
                    byte[] message = new byte[2048];
                    int bytesRead;
                    bytesRead = clientStream.Read (message, 0, message.Length);

                    // A read of 0 bytes means the peer closed its side; the loop ends and finally
                    // cleans up.
                    if (bytesRead == 0)
                    {
                        // Weird, but this means that the panel was probably disconnected
                        if (clientParams.gprsv.Data.Length < 7)
                            clientParams.gprsv = null;
                        break;
                    }
                    handlePacket(ref clientParams, message, 0, bytesRead, clientStream);
                }
            }
            catch { }
            finally
            { 
                // remove this panel from m_PanelStreams whithout regards to the stream
                m_PanelStreams.Remove(clientParams.AccountID, tcpClient);

                // The socket is closed first; TcpClient.Close is then called only while Connected
                // still reports true.
                if (null != tcpClient) {
                    if (tcpClient.Client != null) {
                        tcpClient.Client.Close();
                    }
                    if (tcpClient.Connected){
                        tcpClient.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Updates the panel type
        /// </summary>
        /// <param name="a_AccountId"></param>
        /// <param name="a_PanelType"></param>
        private void gprsv_PanelTypeReceived(string a_AccountId, TPanelType a_PanelType)
        {
            // Nothing happens when the account has no registered connection yet.
            PanelData panelData = m_PanelStreams.getPanel(a_AccountId);
            if (panelData != null)
            {
                panelData.PanelType = a_PanelType;
            } 
        }

        /// <summary>
        /// This is the handler that will be called when an on the server side GPRSV message changes it's state.
        /// </summary>
        /// <param name="a_Sender">The thread calling this handler</param>
        /// <param name="a_CurrentState">The state currently on the sender</param>
        private void gprsv_StateChanged(VideoDispatcher.MTGPRSVMessage a_Sender, VideoDispatcher.MTGPRSVMessage.MessageState a_CurrentState, TcpClient a_PanelClient)
        {
            uint keepAliveMiliSeconds;
            switch (a_CurrentState)
            {
                // Only ReadData is acted on. By then the header is parsed, so HeaderAccount,
                // Support2WayCommands and KeepSocketOpen are known.
                case VideoDispatcher.MTGPRSVMessage.MessageState.ReadData:
                    // Registering may replace an existing entry for this account (see
                    // PanelsDict.Add). isKeepSessionOpen is true for every KeepSocketOpen value
                    // except Disable.
                    m_PanelStreams.Add(a_Sender.HeaderAccount, new PanelData(a_Sender.HeaderAccount, a_PanelClient, a_Sender.Support2WayCommands, a_Sender.KeepSocketOpen != VideoDispatcher.MTGPRSVMessage.KeepSocketOpenEnum.Disable));
                    keepAliveMiliSeconds = 0;
                    switch (a_Sender.KeepSocketOpen)
                    {
                        case VideoDispatcher.MTGPRSVMessage.KeepSocketOpenEnum.Ping30Sec:
                            keepAliveMiliSeconds = 30;
                            break;

                        case VideoDispatcher.MTGPRSVMessage.KeepSocketOpenEnum.Ping45Sec:
                            keepAliveMiliSeconds = 45;
                            break;

                        case VideoDispatcher.MTGPRSVMessage.KeepSocketOpenEnum.Ping60Sec:
                            keepAliveMiliSeconds = 60;
                            break;

                        case VideoDispatcher.MTGPRSVMessage.KeepSocketOpenEnum.Ping90Sec:
                            keepAliveMiliSeconds = 90;
                            break;

                        case VideoDispatcher.MTGPRSVMessage.KeepSocketOpenEnum.Disable:
                        default:
                            keepAliveMiliSeconds = 0;
                            break;
                    }
                    // The cases above set seconds, converted here. For example, Ping30Sec gives
                    // 30000 ms of idle time before probing and 30000 / 3 = 10000 ms between
                    // probes.
                    keepAliveMiliSeconds *= 1000; // Convert to milliseconds;

                    // With Disable or an unlisted value, the socket keeps its default settings and
                    // the 5-minute read timeout.
                    if (keepAliveMiliSeconds != 0)
                    {
                        SetKeepAlive(
                            a_PanelClient,
                            true,
                            keepAliveMiliSeconds,
                            (uint)(keepAliveMiliSeconds / KeepAliveRetriesDivider));
                    }

                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Fills the three 32-bit values that the Windows SIO_KEEPALIVE_VALS control expects: an
        /// on/off flag, the idle time before the first probe, and the interval between probes, both
        /// in milliseconds. It turns on SO_KEEPALIVE and sets the read timeout to 0 (none). A quiet
        /// kept-open session is therefore ended by unanswered keep-alive probes rather than by the
        /// read timeout from HandleClientComm.
        /// </summary>
        public static void SetKeepAlive(System.Net.Sockets.TcpClient a_PanelClient, bool a_SendKeepAlive, uint a_Time, uint a_Interval)
        {
            uint dummy = 0;
            //.Net doesn't implement KeepAlive - so we need a work around
            byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3];
            // Offsets 0, 4 and 8 of the 12-byte buffer hold flag, time and interval, in the
            // machine byte order that BitConverter produces.
            BitConverter.GetBytes((uint)(a_SendKeepAlive ? 1 : 0)).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes(a_Time).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy));
            BitConverter.GetBytes(a_Interval).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 2);
            a_PanelClient.ReceiveTimeout = 0;
            a_PanelClient.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, true);
            a_PanelClient.Client.IOControl(System.Net.Sockets.IOControlCode.KeepAliveValues, inOptionValues, null);
        }

        /// <summary>
        /// Thread safe data sending on client connection 
        /// </summary>
        /// <param name="a_Panel"></param>
        /// <param name="a_Data"></param>
        public static void sendData(TcpClient a_Panel, byte[] a_Data)
        {
            if (a_Panel != null)
            {
                // Locking on the TcpClient object serializes writers to the same connection so two
                // messages' bytes can't interleave. Write errors are swallowed and the caller gets
                // no signal of them.
                lock (a_Panel)
                {
                    try
                    {
                        a_Panel.GetStream().Write(a_Data, 0, a_Data.Length);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Get panel with specific account number
        /// </summary>
        /// <param name="a_AccountId"></param>
        /// <returns></returns>
        public PanelData getPanel(String a_AccountId)
        {
            return m_PanelStreams.getPanel(a_AccountId);
        }

        /// <summary>
        /// Get panels list
        /// </summary>
        /// <returns></returns>
        public List<PanelData> getPanelsList()
        {
            return m_PanelStreams.getPanelsList();
        }

        public void sendBytes(TcpClient a_Panel, byte[] a_Data)
        {
            sendData(a_Panel, a_Data);
        }
    }

    /// <summary>
    /// Maps a normalized account ID to the panel's current connection. Locker is static, so every
    /// PanelsDict instance shares one lock.
    /// </summary>
    class PanelsDict
    {
        Dictionary<string, PanelData> m_ConnectedPanels;
        VideoDispatcher.ConfigDB conf;
        
        public PanelsDict(VideoDispatcher.ConfigDB a_conf)
        {
            conf = a_conf;
            m_ConnectedPanels = new Dictionary<string, PanelData>();
        }

        static readonly object Locker = new object();

        public void Add(string a_AccountID, PanelData a_PanelStruct)
        {
            // Messages without an account are never registered.
            if (String.IsNullOrEmpty(a_AccountID))
                return;

            PanelData existingPanelData;
            string panelIDStr = castAccountID(a_AccountID);

            lock (Locker)
            {
                // PanelData does not override Equals, so this comparison is by reference. When the
                // objects differ, the stored entry's client is closed and the entry is replaced.
                if (!m_ConnectedPanels.TryGetValue(panelIDStr, out existingPanelData))
                {
                    // If it's a new panel, add it
                    m_ConnectedPanels.Add(panelIDStr, a_PanelStruct);
                }
                else if (!existingPanelData.Equals(a_PanelStruct))
                {
                    // TCP/IP Connection are exclusive! so if the new panel and the existing
                    // panel doesn't have the same connection, it means that one of them is
                    // outdated and we should remove it.
                    if (null != existingPanelData.tcpClient)
                        existingPanelData.tcpClient.Close();
                    try
                    {
                        // If the replacement throws, the exception is logged and the old entry
                        // stays.
                        m_ConnectedPanels[panelIDStr] = a_PanelStruct;
                    }
                    catch (Exception e)
                    {
                        conf.DebugWriteText("Exception in Panels.Add: " + e.Message);
                    }
                }
            }
        }

        public void Remove(string a_AccountID, TcpClient a_PanelStream)
        {
            if (String.IsNullOrEmpty(a_AccountID))
                return;

            string panelIDStr = castAccountID(a_AccountID);
            PanelData panelData;

            lock (Locker)
            {
                // getPanel takes Locker again. C# lock is reentrant on the same thread, so this
                // nested call does not deadlock, and re-normalizing an ID that is already
                // normalized leaves it unchanged.
                panelData = getPanel(panelIDStr);
                // Removes the entry only if it still holds this connection. When a newer
                // connection has replaced it, closing the older one leaves the newer entry in
                // place.
                if ((panelData != null) && (panelData.tcpClient == a_PanelStream))
                {
                    m_ConnectedPanels.Remove(panelIDStr);
                }
            }
        }

        public PanelData getPanel(String a_AccountID)
        {
            if (String.IsNullOrEmpty(a_AccountID))
                return null;


            string panelIDStr = castAccountID(a_AccountID);

            PanelData panel = null;
            lock (Locker)
            {
                if (m_ConnectedPanels.TryGetValue(panelIDStr, out panel))
                {
                    return panel;
                }
            }
            return null;
        }

        public List<PanelData> getPanelsList()
        {
            List<PanelData> outList = null;

            lock (Locker)
            {
                // Returns a copy taken under the lock, so callers can iterate it while connections
                // come and go.
                outList = new List<PanelData>(m_ConnectedPanels.Values);
            }

            return outList;
        }

        /// <summary>
        /// Common casting of account IDs - because 123 is the same as 00000123
        /// </summary>
        /// <param name="a_AccountID"></param>
        /// <returns></returns>
        private string castAccountID(string a_AccountID)
        {
            // For example, "123" becomes "00000123" and "ab12" becomes "0000AB12"; IDs of 8 or
            // more characters are only upper-cased.
            return a_AccountID.PadLeft(8, '0').ToUpper();
        }
    }

    class PanelData
    {
        private TcpClient m_PanelClient;
        private bool m_Support2WayCommands;
        private bool m_IsKeepSessionOpen;
        private string m_AccountID;
        private TPanelType m_PanelType;
        private int m_SequenceNumber = 0;
        private string m_LastMtxmlSeqNum = string.Empty;


        // 2-way communications attributes
        private byte[] m_MsgWaiting4Ack = null;
        private string m_MsgNumWaiting4Ack = null;
        private string m_CmdSeqNumWaiting4Ack = null;
        private DateTime m_StartWaiting4Ack = System.DateTime.Now;
        private int m_RetryCount = 0;
        private bool m_isCmsWaitingForReply;
        
        public TcpClient tcpClient
        {
            get { return m_PanelClient; }
        }

        public bool Support2WayCommands
        {
            get { return m_Support2WayCommands; }
        }

        public bool isKeepSessionOpen
        {
            get { return m_IsKeepSessionOpen; }
        }

        public PanelData(string a_AccountID, TcpClient a_PanelClient, bool a_Support2WayCommands, bool a_isKeepSessionOpen)
        {
            m_AccountID = a_AccountID;
            m_PanelClient = a_PanelClient;
            m_Support2WayCommands = a_Support2WayCommands;
            m_IsKeepSessionOpen = a_isKeepSessionOpen;
            m_PanelType = TPanelType.NotDefined;
        }

        public void setMessageWaiting4Ack(byte[] m_MsgBytes, string a_MsgNum, string a_CmdSeqNum, bool a_isCmsWaitingForReply)
        {
            // Starts a wait: records the message, its number and the start time, and counts this
            // first send as try 1.
            m_MsgWaiting4Ack = m_MsgBytes;
            m_MsgNumWaiting4Ack = a_MsgNum;
            m_CmdSeqNumWaiting4Ack = a_CmdSeqNum;
            m_isCmsWaitingForReply = a_isCmsWaitingForReply;
            m_StartWaiting4Ack = System.DateTime.Now;
            m_RetryCount = 1;
        }

        public void clearMessageWaiting4Ack()
        {
            m_MsgWaiting4Ack = null;
            m_MsgNumWaiting4Ack = null;
            m_CmdSeqNumWaiting4Ack = null;
            // Clearing sets the count back to 1, the same starting value setMessageWaiting4Ack
            // uses.
            m_RetryCount = 1;
        }

        public void AckReceived(string a_MsgNum)
        {
            if (m_MsgNumWaiting4Ack != null)
            {
                // An ack for any other message number is ignored and the wait continues.
                if (m_MsgNumWaiting4Ack.Equals(a_MsgNum))
                {
                    clearMessageWaiting4Ack();
                }
            }
        }

        public bool IsWaiting4Ack()
        {
            // Waiting depends only on the message number, so a message stored with a null or empty
            // number counts as not waiting.
            return (!String.IsNullOrEmpty(m_MsgNumWaiting4Ack));
        }

        public bool IsAckTimeoutExpired(int a_Timeout)
        {
            bool isExpired = false;
            if (IsWaiting4Ack())
            {
                // A wait that started at time t with a_Timeout 30 counts as expired once now is
                // later than t + 30 s. It is always false when nothing awaits an ack.
                isExpired = (m_StartWaiting4Ack + TimeSpan.FromSeconds(a_Timeout) < System.DateTime.Now);
            }
            return isExpired;
        }

        public bool IsExceededRetryCount(int a_TotalRetries)
        {
            bool isExceeded = false;
            if (IsWaiting4Ack())
            {
                // With a_TotalRetries 3, the set gives a count of 1, two IncrementRetryCount calls
                // bring it to 3, and this check then returns true.
                isExceeded = (m_RetryCount >= a_TotalRetries);
            }
            return isExceeded;
        }

        public byte[] MsgWaiting4Ack
        {
            get { return m_MsgWaiting4Ack;}
        }

        public string MsgNumWaiting4Ack
        {
            get { return m_MsgNumWaiting4Ack; }
        }

        public string CmdSeqNumWaiting4Ack
        {
            get { return m_CmdSeqNumWaiting4Ack; }
        }

        public bool isCmsWaitingForReply
        {
            get {return m_isCmsWaitingForReply;}
        }

        public int IncrementRetryCount()
        {
            // Each resend restarts the timeout window as well as raising the count.
            m_StartWaiting4Ack = System.DateTime.Now;
            return ++m_RetryCount;
        }

        /// <summary>
        /// Sequence number in the range 1..99
        /// </summary>
        public string getNextSeqNum()
        {
            // The first call returns "1". After "99" the counter passes 99 and resets, so the
            // sequence runs 1, 2, …, 99, 1.
            m_SequenceNumber ++;
            if (m_SequenceNumber > 99)
            {
                m_SequenceNumber = 1;
            }
            return m_SequenceNumber.ToString();
        }

        public string LastMtxmlSequenceNumber
        {
            get { return m_LastMtxmlSeqNum; }
            set
            {
                m_LastMtxmlSeqNum = value;
            }
        }

        public String AccountID
        {
            get { return m_AccountID; }
        }
        
        public TPanelType PanelType
        {
            get { return m_PanelType; }
            set { m_PanelType = value; }
        }
    }    
}
