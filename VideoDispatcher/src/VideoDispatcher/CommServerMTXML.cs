/*
 * Queues outbound XML messages for one remote TCP endpoint and sends them one at a time, waiting
 * for a matching acknowledgement and retrying as configured. AddToQ and addToQ turn events,
 * command replies and keep-alives into QueuedMessage objects and append them to CommQueue under
 * thisLock. The ScanForItems thread takes the head item, stores its MsgID in MsgIdWaiting4Ack and
 * writes it; the ReaderSocket thread clears that field when a matching acknowledgement arrives and
 * also dispatches inbound commands. Events still waiting for their picture sit in TempQueue until
 * the picture arrives or GarbageCollector releases them after five minutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using IpReceiver.CMSServers;
using System.Threading;
using System.Xml;
using System.Net.Sockets;

namespace VideoDispatcher
{
    /// <summary>
    /// Wraps one encoded outbound message with the ID used to match its acknowledgement;
    /// construction parses the bytes, so input that is not well-formed XML makes the constructor
    /// throw.
    /// </summary>
    internal class QueuedMessage
    {
        public byte[] XML;
        public string MsgID;
        /// <summary>
        /// When true, ScanForItems waits up to Wait4AckTimeout for an acknowledgement naming MsgID
        /// and retries without one; when false, the first attempt that finds the socket connected
        /// ends the send.
        /// </summary>
        public bool RequiresAck = true;

        public QueuedMessage(byte[] xml)
        {
            this.Init(xml);
        }

        public QueuedMessage(byte[] xml, bool a_RequiresAck)
        {
            this.Init(xml);
            RequiresAck = a_RequiresAck;
        }

        private void Init(byte[] xml)
        {
            this.XML = xml;
            // Bytes are decoded as ASCII for parsing only; the same bytes are written to the
            // socket unchanged.
            string strXml = System.Text.Encoding.ASCII.GetString(xml);
            XmlDocument xmld = new XmlDocument();
            xmld.LoadXml(strXml);
            // The XPath is case-sensitive, so the root must be spelled Message; a missing root or
            // MsgNum attribute yields null here and throws NullReferenceException.
            MsgID = xmld.SelectNodes("/Message")[0].Attributes["MsgNum"].Value;
        }
    }

    internal class CommServerMTXML : BaseCmsServer
    {
        /// <summary>
        /// Inbound frame terminator; it is compared against lower-cased received text, so a closing
        /// Message tag in any letter case ends a frame.
        /// </summary>
        private const string m_EndXml = "</message>";
        /// <summary>
        /// FIFO of QueuedMessage shared by the enqueue methods, GarbageCollector and ScanForItems;
        /// every access in this class except getQueue happens under thisLock.
        /// </summary>
        private ArrayList CommQueue = new ArrayList();
        private const int ScanDelay = 20;
        private const int Wait4DataAvailable = 20;
        private const int Wait4AckTimeout = 2000;
        private readonly object thisLock = new object();
        private CmsServer CMS2 = null;
        /// <summary>
        /// Capacity checked by AddToQ(BaseEvent) and addToQ; a configured value below 1 becomes 1
        /// and an unparsable one becomes 1000.
        /// </summary>
        private int CommQueueLength = 1000;
        /// <summary>
        /// Number of send attempts per message, counted by the retry loop in ScanForItems; defaults
        /// to ushort.MaxValue when not configured.
        /// </summary>
        private ushort RetryCount = ushort.MaxValue;
        /// <summary>
        /// Pause between attempts, in milliseconds once the constructor has converted the
        /// configured seconds.
        /// </summary>
        private int RetryDelay = 0;
        /// <summary>
        /// When true the connection is reused across messages; when false each send opens and
        /// closes its own connection.
        /// </summary>
        private bool LeaveSocketOpen = false;
        /// <summary>
        /// Handshake between ScanForItems, which sets it before writing, and ReaderSocket, which
        /// clears it on a matching acknowledgement; empty means nothing is awaited.
        /// </summary>
        private string MsgIdWaiting4Ack = string.Empty;
        private TcpClient tcpClient;
        private Thread Scan;
        private Thread Reader;
        private Thread GCollector;
        private Thread KeepAliver;
        private ConfigDB conf;
        private string MTXMLip;
        private int MTXMLport;
        private string ProtName;
        private DateTime m_LastKeepAlive;
        private TimeSpan m_KeepAliveTimeout;
        private object StreamWriteLocker = new object();
        private bool SendSeperate = false;

        /// <summary>
        /// An event held in TempQueue together with the time it was held, which GarbageCollector
        /// compares against a five-minute limit.
        /// </summary>
        private struct QItem
        {
            public CidEvent cid;
            public DateTime Time;
        }

        /// <summary>
        /// Held events keyed by BaseEvent.Key; entries leave when a matching Post picture is
        /// processed or when they time out.
        /// </summary>
        private Dictionary<string, QItem> TempQueue;
        private iPanelsHolder m_PanelsHolder;

        /// <summary>
        /// Reads all settings, then starts the four background threads; being background threads,
        /// they do not keep the process alive.
        /// </summary>
        public CommServerMTXML(ConfigDB _conf, iPanelsHolder a_PanelsHolder)
        {
            conf = _conf;
            m_PanelsHolder = a_PanelsHolder;
            TempQueue = new Dictionary<string, QItem>();
            tcpClient = new TcpClient();
            MTXMLip = conf.Query("Config", "VarName", "MTXMLip", "VarValue");
            // int.Parse throws on a missing or malformed port, so construction fails here before
            // any thread starts.
            MTXMLport = int.Parse(conf.Query("Config", "VarName", "MTXMLport", "VarValue"));
            ProtName = conf.Query("Config", "VarName", "ProtocolName", "VarValue");
            if (!int.TryParse(conf.Query("Config", "VarName", "MTXMLBufferLength", "VarValue"), out this.CommQueueLength))
            {
                this.CommQueueLength = 1000;
            }
            this.CommQueueLength = this.CommQueueLength < 1 ? 1 : this.CommQueueLength;

            if (!ushort.TryParse(conf.Query("Config", "VarName", "MTXMLRetryCount", "VarValue"), out RetryCount))
            {
                RetryCount = ushort.MaxValue;
            }
            if (!int.TryParse(conf.Query("Config", "VarName", "MTXMLRetryDelay", "VarValue"), out RetryDelay))
            {
                RetryDelay = 0;
            }
            // Clamped to 0–60 seconds and then converted to milliseconds, e.g. a configured 90
            // becomes 60 and then 60000.
            RetryDelay = RetryDelay < 0 ? 0 : RetryDelay > 60 ? 60 : RetryDelay;  //0-60 sec
            RetryDelay = RetryDelay * 1000;

            if (!bool.TryParse(conf.Query("Config", "VarName", "MTXMLLeaveSocketOpen", "VarValue"), out LeaveSocketOpen))
            {
                LeaveSocketOpen = false;
            }
            // Equals is case-sensitive, so only exactly True enables separate-picture mode.
            if (conf.Query("Config", "VarName", "MTXMLSeperatePics", "VarValue").Equals("True"))
                SendSeperate = true;

            Scan = new Thread(new ThreadStart(this.ScanForItems));
            Scan.IsBackground = true;
            Scan.Start();

            // double.Parse throws on a malformed value, and by this point the scanning thread is
            // already running.
            m_KeepAliveTimeout = TimeSpan.FromSeconds(double.Parse(conf.getMtxmlKeepAliveTimeout()));
            // Backdating the last keep-alive by one timeout makes the first trySendKeepAlive call
            // enqueue a hello at once; this must be set before KeepAliver starts.
            m_LastKeepAlive = DateTime.Now - m_KeepAliveTimeout;

            Reader = new Thread(new ThreadStart(this.ReaderSocket));
            Reader.IsBackground = true;
            Reader.Start();

            GCollector = new Thread(new ThreadStart(this.GarbageCollector));
            GCollector.IsBackground = true;
            GCollector.Start();

            KeepAliver = new Thread(new ThreadStart(this.KeepAliveThreadFunction));
            KeepAliver.IsBackground = true;
            KeepAliver.Start();

            // Optional second server that receives every event passed to AddToQ(BaseEvent); any
            // other setting leaves CMS2 null.
            switch (conf.MTXMLExtraProtocol)
            {
                case "Surgard": CMS2 = new CommServerSurgard(conf); break;
                case "Ademco685": CMS2 = new CommServerAdemco685(conf); break;
            }
        }

        /// <summary>
        /// Chooses how an event becomes an outbound message by its runtime type; the checks run in
        /// order and the first match returns, so an event matching none is not queued here.
        /// </summary>
        public override void AddToQ(BaseEvent BE)
        {
            // Forwarded before the capacity check, so the second server still receives events that
            // a full queue drops.
            if (CMS2 != null) CMS2.AddToQ(BE);
            lock (thisLock)
            {
                // A full queue drops the event; only CidEvent drops are logged.
                if (CommQueue.Count >= CommQueueLength)
                {
                    if (BE is CidEvent)
                    {
                        // drop all the extra... log.
                        conf.DebugWriteText("MTXML QUEUE IS FULL!");
                    }
                    return;
                }
                // Outside VideoAndEvents mode, a CidEvent falls through to the later type checks
                // instead of being held or sent here.
                if ((BE is CidEvent) && (conf.MTXMLvideo == "VideoAndEvents"))
                {
                    // hold event untill recieve the corresponding image
                    if (((CidEvent)BE).MediaType == "0" || SendSeperate)
                    {
                        // MediaType "0" or separate-picture mode sends the event at once rather
                        // than waiting for its picture.
                        MTXMLclass msg =
                        new MTXMLclass((CidEvent)BE, conf,
                            getSeqNum(9999, conf).ToString());
                        QueuedMessage mItem = new QueuedMessage(msg.XML);
                        CommQueue.Add(mItem);
                        System.Console.Write("CommQueue.Add(mItem)\n");
                    }
                    else
                    {
                        QItem q;
                        q.cid = (CidEvent)BE;
                        q.Time = DateTime.Now;
                        // Dictionary.Add throws ArgumentException if an event with the same Key is
                        // already held, and the exception propagates to the caller.
                        TempQueue.Add(BE.Key, q);
                    }
                    return;
                }
                // In separate-picture mode every PicEvent is sent on its own; otherwise only a
                // Post picture is used, to release the held event with the same Key, and other
                // prefixes are ignored.
                if (BE is PicEvent)
                {
                    // check if i'm waiting for this PIX that arrived
                    if (SendSeperate)
                    {
                        MTXMLclass msg =
                        new MTXMLclass((PicEvent)BE, conf,
                            getSeqNum(9999, conf).ToString(), SendSeperate);
                        QueuedMessage mItem = new QueuedMessage(msg.XML);
                        CommQueue.Add(mItem);
                    }
                    else if (((PicEvent)BE).Prefix == "Post")
                    {
                        TDB DB = new TDB(conf);
                        string processed = DB.Query("tblIN", "Key", BE.Key, "Proccesed");
                        // The Proccesed column of tblIN lets only the first Post picture per Key
                        // produce a message, so a real picture arriving after GarbageCollector has
                        // already released the event produces nothing.
                        if (processed != "Yes") // only the 1st picEvent proccesed
                        {
                            MTXMLclass msg =
                                new MTXMLclass((PicEvent)BE, conf,
                                    getSeqNum(9999, conf).ToString());

                            QueuedMessage mItem = new QueuedMessage(msg.XML);
                            
                            CommQueue.Add(mItem);
                            // Removing the held event stops GarbageCollector from releasing it a
                            // second time.
                            TempQueue.Remove(BE.Key);
                            DB.UpdateRecord("tblIN", BE.Key, "Proccesed", "Yes");
                        }
                    }
                    return;
                }
                if (BE is TwoWayCmsAckEvent)
                {
                    MTXMLclass msg =
                        new MTXMLclass((TwoWayCmsAckEvent)BE, conf);

                    // Acknowledgement messages take no sequence number and set RequiresAck to
                    // false, so ScanForItems does not wait for a reply to them.
                    QueuedMessage mItem = new QueuedMessage(msg.XML, false);

                    CommQueue.Add(mItem);
                    System.Console.Write("CommQueue.Add(AckEvent)\n");
                    return;
                }
                if (BE is RemoteCommandReply)
                {
                    MTXMLclass msg =
                        new MTXMLclass((RemoteCommandReply)BE, conf, 
                            getSeqNum(9999, conf).ToString());

                    QueuedMessage mItem = new QueuedMessage(msg.XML);

                    CommQueue.Add(mItem);
                    System.Console.Write("CommQueue.Add(MtxmlRemoteCommandReply)\n");

                    return;
                }
                if (BE is PicRemoteLookIn)
                {
                    MTXMLclass msg =
                        new MTXMLclass((PicRemoteLookIn)BE, conf, 
                            getSeqNum(9999, conf).ToString());

                    QueuedMessage mItem = new QueuedMessage(msg.XML);

                    CommQueue.Add(mItem);
                    System.Console.Write("CommQueue.Add(MtxmlRemoteCommandReply)\n");
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike the other enqueue paths this does not check the queue length.
        /// </summary>
        public override void AddToQ(PanelStateStruct panelState)
        {
            lock (thisLock)
            {
                QueuedMessage mItem = getPanelStateReply(panelState, conf);

                CommQueue.Add(mItem);
                System.Console.Write("CommQueue.Add(AckEvent)\n");
            }
        }

        /// <summary>
        /// Queues a protocol command such as the keep-alive hello; like AddToQ(BaseEvent), it drops
        /// the command when the queue is full, and the message requires an acknowledgement.
        /// </summary>
        public void addToQ(TMtxmlCmd a_cmdCode)
        {
            lock (thisLock)
            {
                if (CommQueue.Count >= CommQueueLength)
                {
                    return;
                }
                MTXMLclass msg =
                    new MTXMLclass(a_cmdCode, conf,
                        getSeqNum(9999, conf).ToString());
                QueuedMessage mItem = new QueuedMessage(msg.XML, true);
                
                CommQueue.Add(mItem);
                System.Console.Write("CommQueue.Add(SayHello)\n");
            }
        }

        /// <summary>
        /// Sender loop: each pass takes at most one message from the head of CommQueue and sends it
        /// outside the lock, so enqueuers are not blocked during network waits.
        /// </summary>
        private void ScanForItems()
        {
            bool MsgToSend = false;
            byte[] Msg = new byte[1];
            ASCIIEncoding ascii = new ASCIIEncoding();

            while (true)
            {
                try
                {
                    lock (thisLock)
                    {
                        if (CommQueue.Count > 0)
                        {
                            Console.WriteLine("CommQueue.Count > 0");
     
                            Msg = ((QueuedMessage)CommQueue[0]).XML;
                            if (((QueuedMessage)CommQueue[0]).RequiresAck)
                            {
                                MsgIdWaiting4Ack = ((QueuedMessage)CommQueue[0]).MsgID;
                            }
                            else
                            {
                                MsgIdWaiting4Ack = string.Empty;
                            }
                            MsgToSend = true;
                            // The item is removed before sending, so once its attempts are used up
                            // it is not requeued.
                            CommQueue.RemoveAt(0);
                        }
                    }
                    if (MsgToSend)
                    {
                        Console.WriteLine("ItemInQ");
                        MsgToSend = false;
                        // Attempt counter: with RetryCount 3 and no acknowledgement, attempts run
                        // with retry 1, 2 and 3, and the third fails the retry++ < RetryCount
                        // test, so three sends are made; RetryCount 0 or 1 gives a single attempt.
                        int retry = 1;
                        bool TryAgain = true;
                        while(TryAgain)
                        {
                            try
                            {
                                // OpenSocket swallows connect failures, so a failed connect shows
                                // up only as IsConnected returning false, and the attempt is
                                // counted without writing.
                                OpenSocket();
                                if (IsConnected())
                                {
                                    NetworkStream serverStream = tcpClient.GetStream();
                                    lock (StreamWriteLocker)
                                    {
                                        if (serverStream.CanWrite)
                                        {
                                            serverStream.Write(Msg, 0, Msg.Length);
                                            serverStream.Flush();
                                        }
                                    }

                                    Console.WriteLine("0");
                                    DateTime startTime = DateTime.Now;
                                    // Polls MsgIdWaiting4Ack every millisecond for up to
                                    // Wait4AckTimeout; a message without RequiresAck has an empty
                                    // ID and leaves at once.
                                    while ((DateTime.Now - startTime).TotalMilliseconds < Wait4AckTimeout)
                                    {
                                        if (MsgIdWaiting4Ack.Equals(string.Empty))
                                        {
                                            // Setting retry to RetryCount makes the check below
                                            // end the loop after this attempt.
                                            retry = RetryCount;
                                            break;
                                        }
                                        else
                                        {
                                            Thread.Sleep(1);
                                        }
                                    }
                                }
                            }
                            catch (Exception Exc)
                            {
                                // The failed attempt still counts toward RetryCount.
                                conf.DebugWriteText("Exception while send XML to remote server  " + Exc.Message);
                                tcpClient.Close();
                            }
                            finally
                            {
                                // In LeaveSocketOpen mode the connection survives the attempt and
                                // is reused by the next OpenSocket.
                                CloseSocket();
                            }
                            
                            if (retry++ < RetryCount)
                            {
                                Thread.Sleep(RetryDelay);
                            }
                            else
                            {
                                TryAgain = false;
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(ScanDelay);
                    }
                }
                catch (Exception Exc)
                {
                    conf.DebugWriteText("MTXML " + Exc.Message);
                }
            }
        }

        /// <summary>
        /// Once a minute, releases events held longer than five minutes by passing a synthetic Post
        /// picture for each through AddToQ, so an event whose picture never arrives is still sent.
        /// </summary>
        private void GarbageCollector()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(60000); // every 1 minute
                    ArrayList toRemove = new ArrayList();
                    List<KeyValuePair<string, QItem>> held;
                    lock (thisLock)
                    {
                        // The snapshot is taken under the lock, so TempQueue can be enumerated
                        // while other threads add and remove entries.
                        held = new List<KeyValuePair<string, QItem>>(TempQueue);
                    }
                    foreach (KeyValuePair<string, QItem> kVal in held)
                    {
                        TimeSpan tDiff = DateTime.Now - kVal.Value.Time;
                        // Because of the one-minute sleep, an event is released between five and
                        // about six minutes after it was held.
                        if (tDiff.TotalSeconds >= 300) // if event is more than 5 minutes old
                        {
                            // The synthetic picture carries only the event's Key, Prefix and
                            // Account.
                            PicEvent pe = new PicEvent(kVal.Value.cid.Key);
                            pe.Prefix = "Post";
                            pe.Account = kVal.Value.cid.Account;
                            lock (thisLock)
                            {
                                // Monitor locks are reentrant, so AddToQ taking thisLock again on
                                // this thread does not deadlock; AddToQ also forwards the
                                // synthetic picture to CMS2.
                                this.AddToQ(pe);
                            }
                            toRemove.Add(pe.Key);
                        }
                    }
                    // Released keys are removed even when AddToQ skipped them because tblIN
                    // already marked them processed or the queue was full.
                    lock (thisLock)
                    {
                        foreach (string key in toRemove)
                        {
                            TempQueue.Remove(key);
                        }
                    }
                    toRemove.Clear();
                }
                catch (Exception Exc)
                {
                    this.conf.DebugWriteText("Exception in MTXML Garbage Collector: " + Exc.Message);
                }
            }
        }

        /// <summary>
        /// Calls trySendKeepAlive once a minute, so hellos come at the configured timeout rounded
        /// up to whole checks; e.g. a 90-second timeout sends one about every 120 seconds.
        /// </summary>
        private void KeepAliveThreadFunction()
        {
            while (true)
            {
                try
                {
                    this.trySendKeepAlive();
                    Thread.Sleep(60000);
                }
                catch (Exception Exc)
                {
                    this.conf.DebugWriteText("Exception in MTXML Keep Alive: " + Exc.Message);
                }
            }
        }

        private void trySendKeepAlive()
        {
            DateTime now = DateTime.Now;
            if (m_KeepAliveTimeout > TimeSpan.FromSeconds(0)   // while m_KeepAliveTimeout == 0 then do not sent. 
                && (now - m_LastKeepAlive) >= m_KeepAliveTimeout )
            {
                // The timestamp is updated even if addToQ drops the hello because the queue is
                // full.
                m_LastKeepAlive = now;
                this.addToQ(TMtxmlCmd.Say_Hello);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public override ArrayList getQueue()
        {
            return CommQueue;
        }

        /// <summary>
        /// Reuses the current connection only in LeaveSocketOpen mode; otherwise it replaces
        /// tcpClient, which ReaderSocket picks up on its next GetStream call.
        /// </summary>
        private void OpenSocket()
        {
            if (LeaveSocketOpen && IsConnected())
            {
            }
            else
            {
                tcpClient.Close();
                tcpClient = new TcpClient();
                IAsyncResult ar = tcpClient.BeginConnect(MTXMLip, MTXMLport, null, null);
                WaitHandle wh = ar.AsyncWaitHandle;
                try
                {
                    // Waits at most two seconds for the connect; the TimeoutException and any
                    // EndConnect error are swallowed by the empty catch below.
                    if (!(ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2), false)))
                    {
                        tcpClient.Close();
                        throw new TimeoutException();
                    }
                    tcpClient.EndConnect(ar);
                }
                catch { }
                finally
                {
                    // The wait handle is closed whether or not the connect succeeded.
                    wh.Close();
                }
            }
        }

        /// <summary>
        /// With LeaveSocketOpen, the connection stays up for the next message and for ReaderSocket
        /// to keep reading replies.
        /// </summary>
        private void CloseSocket()
        {
            if (!LeaveSocketOpen && IsConnected())
            {
                tcpClient.GetStream().Close();
                tcpClient.Close();
            }
        }

        /// <summary>
        /// Poll with a 10-microsecond wait and SelectRead reports readable both when data is
        /// waiting and when the peer has closed; zero Available bytes marks the closed case, and
        /// any exception counts as disconnected.
        /// </summary>
        private bool IsConnected()
        {
            bool connected = true;
            try
            {
                Socket socket = tcpClient.Client;
                if (socket.Poll(10, SelectMode.SelectRead))
                {
                    if (socket.Available > 0)
                    {
                        connected = true;
                    }
                    else
                    {
                        connected = false;
                    }
                }
                // Also covers a client that never connected.
                if (!tcpClient.Connected)
                {
                    connected = false;
                }
            }
            catch
            {
                return false;
            }
            return connected;
        }

        /// <summary>
        /// Receiver loop: reads text from the current connection, splits it into messages at each
        /// closing Message tag, and handles each one as an acknowledgement, a command or a remote
        /// command.
        /// </summary>
        private void ReaderSocket()
        {
            byte[] bytes = new byte[50000];
            int bytesRead = 0;
            int index = 0;
            // Kept across passes, so an incomplete trailing frame is completed by a later read.
            string Xml = string.Empty;
            string aXML;
            int readBytes;
            bool Dataend;
            bool ItemHandled;
            string lastRemoteMsgNum = string.Empty;
            NetworkStream serverStream;
            XmlDocument xmld = new XmlDocument();
            // A null resolver stops LoadXml from fetching external resources named in received
            // documents.
            xmld.XmlResolver = null;

            while (true)
            {
                try
                {
                    // GetStream throws when tcpClient is not connected; the catch at the bottom
                    // then sleeps 1 ms and tries again, so between connections this loop spins at
                    // that rate.
                    serverStream = tcpClient.GetStream();
                    if (IsConnected() && serverStream.CanRead && serverStream.DataAvailable)
                    {
                        // A read that waits more than 500 ms throws IOException into the same
                        // catch; text already appended to Xml is kept.
                        serverStream.ReadTimeout = 500;
                        bytesRead = 0;
                        readBytes = 0;
                        Dataend = false;
                        while (!Dataend)
                        {
                            // Reading stops when a closing tag has been seen or when Read returns
                            // 0, meaning the peer closed the connection.
                            readBytes = serverStream.Read(bytes, 0, Math.Min(1024, bytes.Length));

                            bytesRead += readBytes;
                            if (readBytes == 0)
                                Dataend = true;
                            else
                            {
                                Xml = Xml + Encoding.ASCII.GetString(bytes, 0, readBytes);
                                if (Xml.ToLower().Contains(m_EndXml))
                                {
                                    Dataend = true;
                                }
                            }
                        }
                        // Splits off every complete frame; e.g. "<Message ...>A</Message><Message"
                        // yields one frame and leaves "<Message" for the next read. Lower-casing
                        // ASCII keeps lengths equal, so indexes found in the lowered copy apply to
                        // Xml.
                        while (Xml.ToLower().Contains(m_EndXml))
                        {
                            aXML = Xml.Substring(0, Xml.ToLower().IndexOf(m_EndXml) + m_EndXml.Length);
                            Xml = Xml.Remove(0, aXML.Length);
                            // A malformed frame throws into the outer catch after it has been
                            // removed from Xml; any complete frames still in Xml then wait until
                            // new data arrives.
                            xmld.LoadXml(aXML);
                            ItemHandled = false;
                            // Acknowledgements are matched only while ScanForItems awaits one: the
                            // frame needs a Misc element with MiscCode 1001 and the MsgNum of the
                            // message that was sent.
                            if (!MsgIdWaiting4Ack.Equals(string.Empty)) // handle ack
                            {
                                XmlNodeList xnl = xmld.SelectNodes("/Message/Misc");
                                if (xnl.Count > 0)
                                {
                                    if (xnl[0].Attributes["MiscCode"].Value.Equals("1001")
                                        && xmld.SelectNodes("/Message")[0].Attributes["MsgNum"].Value.Equals(MsgIdWaiting4Ack))
                                    {
                                        lock (this)
                                        {
                                            MsgIdWaiting4Ack = string.Empty;
                                        }
                                        ItemHandled = true;
                                    }
                                }
                            }
                            // Frames that are not the awaited acknowledgement, including late
                            // acknowledgements, are tried as commands; a frame matching neither is
                            // ignored.
                            if (!ItemHandled) // try to handle as command
                            {
                                XmlNodeList xnl = xmld.SelectNodes("/Message/Command");
                                if (xnl.Count > 0)  // standard command
                                {
                                    MtxmlCommand commandMsg = new MtxmlCommand(xmld, conf);
                                    // The command's acknowledgement is queued like any outbound
                                    // event and sent by ScanForItems.
                                    AddToQ(commandMsg.getAck());
                                }
                                else if ((xnl = xmld.SelectNodes("/Message/RemoteCommand")).Count > 0)  // remote command
                                {
                                    MtxmlRemoteCommand remoteCommand = new MtxmlRemoteCommand(xmld);
                                    // Only the immediately preceding message number is remembered,
                                    // so a repeat is dropped only if it arrives right after the
                                    // original.
                                    if (lastRemoteMsgNum.Equals(remoteCommand.MessageNumber))
                                    {
                                        // duplicate
                                    }
                                    else
                                    {
                                        lastRemoteMsgNum = remoteCommand.MessageNumber;
                                        // Panel state requests go to OnServiceMsgReceived with the
                                        // account and both sequence numbers; every other remote
                                        // command goes to OnCommandReceived.
                                        if (remoteCommand.MtxmlCommandCode == TMtxmlRemoteCmd.Panel_State_Request)
                                        {
                                            Cms2WayServiceArgs serviceArgs = new Cms2WayServiceArgs();
                                            serviceArgs.AccountId = remoteCommand.AccountId;
                                            serviceArgs.CmsSeqNum = remoteCommand.MessageNumber;
                                            serviceArgs.CmdSeqNum = remoteCommand.CommandNumber;
                                            OnServiceMsgReceived(serviceArgs);
                                        }
                                        else
                                        {
                                            Cms2WayEventArgs e = new Cms2WayEventArgs();
                                            e.Gprs2WayCommand = remoteCommand.get2WayCommand(conf);
                                            OnCommandReceived(e);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(ScanDelay);
                    }
                }
                catch
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Builds the reply to a panel state request: a state message with error code "0000" when
        /// the panel exists, otherwise an operation-failed reply for the same account and command
        /// number; either way it is sent without waiting for an acknowledgement.
        /// </summary>
        private QueuedMessage getPanelStateReply(PanelStateStruct panelState, ConfigDB conf)
        {
            string err = "0000";  // no error

            MTXMLclass msg;
            if (panelState.PanelExists)
            {
                msg = new MTXMLclass(panelState, conf, getSeqNum(9999, conf).ToString(), err);
            }
            else
            {
                msg = new MTXMLclass(RemoteCommandReply.generateOperationFailed(panelState.AccountId, panelState.CommandNumber, conf), conf, getSeqNum(9999, conf).ToString());
            }
            return new QueuedMessage(msg.XML, false);
        }
    }
}
