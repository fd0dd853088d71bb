/*
 * Queues two-way requests from the CMS server and delivers them to connected panels, sending the
 * CMS acknowledgements, panel state and timeout replies. The event handlers and the public
 * AddCommandToQ put items into a bounded list under a static lock and signal an AutoResetEvent. A
 * background scan thread drains that list in order, validates each command, sends it to the panel
 * on its own thread and records it as waiting for an acknowledgement. A second background thread
 * polls every panel once a second and resends pending bytes until the retry limit, then sends an
 * OperationTimeout reply. RemoteCommandReply parses reply bytes into an event id, a command number
 * and a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;

using System.Threading;
using System.Data;
using System.Globalization;
using Microsoft.Win32.SafeHandles;
using TCPServerTutorial;
using IpReceiver.CMSServers;

namespace VideoDispatcher
{
    /// <summary>
    /// The constructor starts two background threads that loop forever; as background threads they
    /// end only with the process.
    /// </summary>
    class TwoWayServer
    {
        /// <summary>
        /// Acks, panel state structs and replies go to the CMS through AddToQ; its two events are
        /// subscribed only when it is non-null.
        /// </summary>
        IpReceiver.CMSServers.CmsServer m_CmsServer;
        iPanelsHolder m_PanelsHolder;
        ConfigDB conf;
        
        private Thread Scan;
        private Thread m_RetryThread;
        /// <summary>
        /// FIFO of pending items, with index 0 the oldest; adds and removes are done under
        /// thisLock.
        /// </summary>
        private List<TwoWayItem> CommQueue = new List<TwoWayItem>();

        /// <summary>
        /// Maximum number of queued items; an item that arrives while 1000 are queued is logged and
        /// dropped, and the CMS gets no ack for it.
        /// </summary>
        private int CommQueueLength = 1000;
        /// <summary>
        /// Sleep in milliseconds between retry scans over all panels.
        /// </summary>
        private int m_RetryThreadTimeout = 1000;

        /// <summary>
        /// Both values are copied from conf once, in the constructor, and passed to the panel
        /// timeout and retry-count checks, so later changes to conf have no effect here.
        /// </summary>
        private int m_RetryTimeout = 0;
        private int m_TotalRetries = 0;

        /// <summary>
        /// Set on each enqueue; the scan thread waits on it before draining, so an item queued
        /// before that thread starts still wakes it.
        /// </summary>
        private AutoResetEvent SyncObject = new AutoResetEvent(false);

        /// <summary>
        /// Static, so every TwoWayServer instance shares this one lock.
        /// </summary>
        private static object thisLock = new object();

        //========================================================================================

        public TwoWayServer(CmsServer a_CmsServer, iPanelsHolder a_PanelsHolder, ConfigDB _conf)
        {
            // conf is dereferenced unconditionally below and must not be null, while a null CMS
            // server only skips the event subscription.
            m_CmsServer = a_CmsServer;
            if (m_CmsServer != null)
            {
                m_CmsServer.TwoWayCmdReceived += new EventHandler<Cms2WayEventArgs>(CommandReceived);
                m_CmsServer.TwoWayServiceReceived += new EventHandler<Cms2WayServiceArgs>(TwoWayServiceReceived);
            }
            m_PanelsHolder = a_PanelsHolder;

            conf = _conf;
            m_RetryTimeout = conf.TwoWayRetryTimeout;
            m_TotalRetries = conf.TwoWayTotalRetries;

            // The threads start last, so both run with the server, the panels holder and the retry
            // settings already assigned.
            Scan = new Thread(this.ScanForItems);
            Scan.IsBackground = true;
            Scan.Start();

            m_RetryThread = new Thread(this.RetryThreadFunc);
            m_RetryThread.IsBackground = true;
            m_RetryThread.Start();
        }

        //---------------------------------------------------------------------------
        
        void TwoWayServiceReceived(Object sender, Cms2WayServiceArgs e)
        {
            // A panel-info request carries no command, so a command object is built only to carry
            // the account and both sequence numbers through the queue.
            Gprs2WayCommand remCmd = new Gprs2WayCommand();
            remCmd.Account = e.AccountId;
            remCmd.CmsSequenceNumber = e.CmsSeqNum;
            remCmd.CmdSeqNum = e.CmdSeqNum;
            AddCommandToQ(new TwoWayItem(TItemType.GetPanelInfo, remCmd));                        
        }

        void CommandReceived(Object sender, Cms2WayEventArgs e)               
        {
            AddCommandToQ(new TwoWayItem(TItemType.CommandToPanel, e.Gprs2WayCommand));
        }

        /// <summary>
        /// Entry point for commands raised outside the CMS events; they are queued the same way as
        /// CMS commands.
        /// </summary>
        public void AddCommandToQ(Gprs2WayCommand a_Command)
        {
            AddCommandToQ(new TwoWayItem(TItemType.CommandToPanel, a_Command));
        }

        private void AddCommandToQ(TwoWayItem a_CommandItem)
        {
            lock (thisLock)
            {
                // The check and the add happen under the same lock, so two producers cannot both
                // pass the check at 999 items and exceed the limit.
                if (CommQueue.Count >= CommQueueLength)
                {
                    conf.DebugWriteText("2-Way Commands Queue IS FULL ! ! !");
                    return;
                }

                CommQueue.Add(a_CommandItem);
                // Signalled inside the lock, so the scan thread's reset, which also runs under the
                // lock, cannot clear the signal for this item.
                SyncObject.Set();                
            }
        }

        //=================================================
        
        private void ScanForItems()
        {
            TwoWayItem item;
            Gprs2WayCommand remCmd;
            PanelData panel;
            TwoWayCmsAckEvent cmsAck;
            byte[] bytesToSend;
            bool duplicateCmsCommand;

            string account = string.Empty;
            
            while (true)
            {                
                try
                {                    
                   // Blocks until at least one enqueue has signalled since the last reset.
                   SyncObject.WaitOne();
                    
                    while ((CommQueue.Count) > 0)   // still something to do
                    {
                        // get one item from queue                        
                        duplicateCmsCommand = false;
                        PanelStateStruct panelState;
                        lock (thisLock)
                        {
                            // Items are taken one at a time under the lock and processed outside
                            // it, so producers are not blocked while a command is sent or written
                            // to the database.
                            item = CommQueue[0];
                            CommQueue.RemoveAt(0);
                        }
                        
                        remCmd = item.Command;

                        //-----------------------------

                        if (item.ItemType == TItemType.GetPanelInfo)
                        {                            
                            // send ACK
                            cmsAck = new TwoWayCmsAckEvent(remCmd.Account, remCmd.CmsSequenceNumber, TTwoWayAck.Ack, conf);
                            // For a panel-info request the ack is queued before the state reply,
                            // and the request is not validated.
                            m_CmsServer.AddToQ(cmsAck);

                            // send panel info to CMS
                            panelState = getPanelStateReply(remCmd,conf);
                            m_CmsServer.AddToQ(panelState);
                        }
                        else  // send command to panel
                        {
                            //validate Command code
                            if (!item.Command.isCommandCodeValid())
                            {
                                // The checks run in order and the first failure sets Ack: bad
                                // command code, bad parameter, unknown panel, disconnected socket,
                                // no two-way support or no kept-open session, then a panel still
                                // waiting for an earlier ack (Busy).
                                remCmd.Ack = TTwoWayAck.CommandCodeNotValid;
                            }
                            else if (!remCmd.isParameterValid())
                            {
                                remCmd.Ack = TTwoWayAck.WrongParameter;
                            }
                            else 
                            {
                                // get panel object from m_PanelsHolder
                                panel = m_PanelsHolder.getPanel(remCmd.Account);

                                if (panel == null)
                                {
                                    remCmd.Ack = TTwoWayAck.Nack;
                                }
                                else
                                {
                                    if (!panel.tcpClient.Connected)
                                    {
                                        remCmd.Ack = TTwoWayAck.Nack;
                                    }
                                    else
                                    {
                                            if (!panel.Support2WayCommands || !panel.isKeepSessionOpen)  // panel does not support 2-way
                                            {
                                                remCmd.Ack = TTwoWayAck.ActionNotSupported;
                                            }
                                            else
                                            {
                                                if (panel.IsWaiting4Ack())
                                                {
                                                    remCmd.Ack = TTwoWayAck.Busy;
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        // A CMS command whose sequence number equals the
                                                        // last one sent to this panel counts as a repeat:
                                                        // nothing is sent and it is not stored, yet it is
                                                        // still acked as Ack. Commands generated by the IP
                                                        // receiver skip this check and never update the last
                                                        // number.
                                                        if (remCmd.CmsSequenceNumber.Equals(panel.LastMtxmlSequenceNumber) && !remCmd.IsGeneratedByIpReceiver)
                                                        {
                                                            duplicateCmsCommand = true;
                                                        }
                                                        else
                                                        {
                                                            // A new panel sequence number is taken before the
                                                            // bytes are built, and those same bytes are stored
                                                            // as pending, so every retry resends exactly what
                                                            // was first sent.
                                                            remCmd.GprsSequenceNumber = panel.getNextSeqNum();
                                                            bytesToSend = remCmd.getBytes();
                                                            // The send runs on another thread, so a socket error
                                                            // there is not caught by the catch below; only
                                                            // failures while numbering, encoding or storing the
                                                            // message give Nack.
                                                            sendDataToPanelAsync(panel, bytesToSend);
                                                            panel.setMessageWaiting4Ack(bytesToSend, remCmd.GprsSequenceNumber.PadLeft(2, '0'), remCmd.CmdSeqNum, !remCmd.IsGeneratedByIpReceiver);  // we don't get Reply if IsGeneratedByIpReceiver == true

                                                            if (!remCmd.IsGeneratedByIpReceiver)
                                                            {
                                                                panel.LastMtxmlSequenceNumber = remCmd.CmsSequenceNumber;
                                                            }
                                                        }
                                                        remCmd.Ack = TTwoWayAck.Ack;
                                                    }
                                                    catch
                                                    {
                                                        remCmd.Ack = TTwoWayAck.Nack;
                                                    }
                                                }
                                            }
                                    }
                                }
                            }

                            if (!duplicateCmsCommand)
                            {
                                // Every outcome except a repeat is stored, including rejected
                                // commands with their Nack or error ack.
                                item.Command.AddToDBRec(conf);
                            }

                            // The command itself decides whether the CMS gets an ack, and the ack
                            // carries whichever outcome was set above.
                            if (remCmd.isCmsAckRequired)
                            {
                                cmsAck = new TwoWayCmsAckEvent(remCmd.Account, remCmd.CmsSequenceNumber, remCmd.Ack, conf);
                                m_CmsServer.AddToQ(cmsAck);
                            }
                        }
                    }                    
                    // Reset only while the queue is empty under the lock: an item added after the
                    // inner loop drained the queue keeps its signal.
                    lock (thisLock)
                    {
                        if (CommQueue.Count == 0) SyncObject.Reset();
                    }
                }
                catch (Exception ex)
                {
                    // Logging keeps the thread alive; if an exception cuts a pass short, the
                    // remaining queued items may wait until the next enqueue signals the event.
                    conf.DebugWriteText("2-Way Commands Server threw an exception: " + ex.Message);
                }                
            }
        }

        private void sendDataToPanelAsync(TCPServerTutorial.PanelData a_Panel, byte[] a_Data)
        {
            // Each send gets a new background thread, so a slow or blocked socket write does not
            // hold up the scan or retry loops.
            new Thread(() => m_PanelsHolder.sendBytes(a_Panel.tcpClient, a_Data))
                {
                    IsBackground = true
                }.Start();
        }

        private void RetryThreadFunc()
        {
            TDB db = new TDB(conf);            
            while (true)
            {
                // Each panel is checked inside its own try, so an exception for one panel does not
                // skip the others.
                List<PanelData> panels = m_PanelsHolder.getPanelsList();                
                foreach (PanelData panel in panels)
                {
                    try
                    {
                        // An expired timeout means the panel has a pending message older than
                        // m_RetryTimeout; the stored bytes are resent and the count is raised
                        // until the m_TotalRetries check fails.
                        if (panel != null && panel.IsAckTimeoutExpired(m_RetryTimeout))
                        {
                            if (!panel.IsExceededRetryCount(m_TotalRetries))
                            {
                                sendDataToPanelAsync(panel,panel.MsgWaiting4Ack);
                                panel.IncrementRetryCount();
                            }
                            else
                            {
                                // The pending command number is read before the pending state is
                                // cleared, and it is padded to four digits to fit the reply
                                // layout; for example, "7" becomes "0007".
                                string replyCmdNum = panel.CmdSeqNumWaiting4Ack.PadLeft(4, '0');
                                panel.clearMessageWaiting4Ack();
                                // After the last retry the pending message is dropped; the CMS
                                // hears of it only when the panel records that the CMS is waiting
                                // for a reply.
                                if (panel.isCmsWaitingForReply)
                                {
                                    RemoteCommandReply rep = getRemCmdReplyOperationTimeout(panel.AccountID, replyCmdNum, conf);
                                    m_CmsServer.AddToQ(rep);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        conf.DebugWriteText("Exception in 2-Way RetryThreadFunc: " + ex.Message);
                    }                    
                }
                Thread.Sleep(m_RetryThreadTimeout);
            }
        }

        RemoteCommandReply getRemCmdReplyOperationTimeout(string a_AccountId, string a_CmdSeqNum, ConfigDB a_conf)
        {
            byte[] data;
            string eventMsg = string.Empty;                       
            // Builds the reply text as upper-case hex digits of the reply code, padded to two,
            // followed by the command number. For example, code 5 and "0007" give "050007", six
            // bytes, which the RemoteCommandReply constructor reads back as EventID "05" and
            // CmdSeqNum "0007".
            TGprsv2WayCmdReply eventId = TGprsv2WayCmdReply.OperationTimeout; eventMsg += ((int)eventId).ToString("X").PadLeft(2, '0');                       
            eventMsg += a_CmdSeqNum;
            data = Encoding.ASCII.GetBytes(eventMsg);
            return new RemoteCommandReply(a_AccountId, data, a_conf);
        }

        PanelStateStruct getPanelStateReply(Gprs2WayCommand remCmd, ConfigDB conf)
        {
            PanelStateStruct retVal;
            retVal = new PanelStateStruct();
            // Starts as not existing with an undefined panel type; each of the two branches below
            // fills in what it can find.
            retVal.AccountId = remCmd.Account;
            retVal.CommandNumber = remCmd.CmdSeqNum;
            retVal.panelType = TPanelType.NotDefined;
            retVal.PanelExists = false;

            //get panel object
            PanelData panel = m_PanelsHolder.getPanel(remCmd.Account);
            if (panel != null)
            {
                // A panel known to the holder is reported as connected without checking its
                // socket.
                retVal.Connected = true;
                retVal.Support2Way = panel.Support2WayCommands;
                retVal.panelType = panel.PanelType;
                retVal.PanelExists = true;
            }
            else
            {
                retVal.Connected = false;
                // Normalises the account to at least four digits: "00001234" becomes "1234" and
                // "000012" becomes "0012", while a longer account such as "123456" keeps all six.
                string searchStringToCheck = remCmd.Account.TrimStart('0');
                searchStringToCheck = searchStringToCheck.PadLeft(4, '0');

                TDB db = new TDB(conf);
                DataSet ds1 = db.getUnitInfo(searchStringToCheck);
                if (ds1.Tables != null && ds1.Tables.Count > 0)
                {
                    DataRowCollection rows = ds1.Tables[0].Rows;
                    if (rows != null && rows.Count > 0)
                    {
                        // found the account in the Database
                        for (int i = 0; i < rows.Count; i++)
                        {
                            // search for panels with the same '9' for the last digit in account (returned from GetUnitInfo ignoring the 9 for last account) 
                            if (searchStringToCheck.Contains((string)rows[i]["UnitID"]))
                            {
                                // Reads two hex characters at offset 11 of the stored last event
                                // and takes bit 5 as the two-way flag. For example, "2A" is 42 and
                                // 42 >> 5 is 1, so Support2Way is true, while "1F" gives 0. A
                                // shorter string or non-hex text throws here.
                                int lastEventVal = int.Parse(((string)rows[i]["LastEvent"]).Substring(11, 2), NumberStyles.HexNumber);
                                retVal.Support2Way = (lastEventVal >> 5 & 1) > 0;
                                retVal.PanelExists = true;
                            }
                        }
                    }
                }
            }          
            return retVal;
        }
    }

    /// <summary>
    /// Pairs a command with what to do with it: return panel state to the CMS or deliver the
    /// command to a panel.
    /// </summary>
    class TwoWayItem
    {
        public TItemType ItemType;
        public Gprs2WayCommand Command;

        public TwoWayItem(TItemType a_ItemType, Gprs2WayCommand a_Command) 
        {
            ItemType = a_ItemType;
            Command = a_Command;
        }
    }

    //==========================================================

    class RemoteCommandReply : BaseEvent
    {
        /// <summary>
        /// Set from reply bytes 2 to 5 by the constructor, or directly by generateOperationFailed.
        /// </summary>
        public string CmdSeqNum
        {
            get
            {
                return m_CmdSeqNum;
            }
            set
            {
                m_CmdSeqNum = value;
            }
        }

        /// <summary>
        /// Holds reply bytes 6 to 9 when the data is at least ten bytes long; otherwise it stays
        /// empty.
        /// </summary>
        public string ReplyReason
        {
            get
            {
                return m_ReplyReason;
            }
            set
            {
                m_ReplyReason = value;
            }
        }

        public byte[] TwoWayReplyData
        {
            get
            {
                return m_TwoWayReplyData;
            }
            set
            {
                m_TwoWayReplyData = value;
            }
        }

        public bool isReplyForIpReceiver
        {
            get
            {
                // True only for a four-character number that starts with '9': "9012" gives true,
                // while "0912" or "901" give false.
                return ((CmdSeqNum != null) && (CmdSeqNum.Length == 4) && (CmdSeqNum[0].Equals('9')));
            }
        }

        //--------------------------------

        private string m_CmdSeqNum = string.Empty;
        private string m_ReplyReason = string.Empty;
        private byte[] m_TwoWayReplyData;

        /// <summary>
        /// Reply data that is null or shorter than six bytes leaves EventID and the command number
        /// unset. From six bytes the event id and command number are read, and from ten bytes the
        /// reason as well.
        /// </summary>
        public RemoteCommandReply(string a_AccountID, 
                                    byte[] a_TwoWayReplyData,
                                    ConfigDB a_Conf)
        {
            // Pads to eight digits, so "123" becomes "00000123"; a null account throws here.
            Account = a_AccountID.PadLeft(8,'0');
            TwoWayReplyData = a_TwoWayReplyData;            

            string replyCodeStr = string.Empty;

            if (TwoWayReplyData != null)
            {
                if (TwoWayReplyData.Length >= 6)
                {

                    EventID = Encoding.ASCII.GetString(TwoWayReplyData, 0, 2);
                    m_CmdSeqNum = Encoding.ASCII.GetString(TwoWayReplyData, 2, 4);

                    if (TwoWayReplyData.Length >= 10)
                    {
                        m_ReplyReason = Encoding.ASCII.GetString(TwoWayReplyData, 6, 4);
                    }
                }
            }            

            conf = a_Conf;            
            // In a custom format, '/' is replaced by the culture's date separator. If that
            // separator puts extra spaces into the text, all parts but the last are joined with
            // '/' and the time is appended after one space; for example, parts "a", "b", "c",
            // "12:00:00" give "a/b/c 12:00:00".
            sTime = string.Format("{0:dd/MM/yyyy HH:mm:ss}", DateTime.Now);
            string[] sTimeStringArray = sTime.Split(' ');
            if (sTimeStringArray.Length > 2)
            {
                sTime = string.Empty;
                for (int i = 0; i < sTimeStringArray.Length - 1; i++)
                    sTime += sTimeStringArray[i] + "/";

                sTime = sTime.Remove(sTime.Length - 1);
                sTime = sTime + " " + sTimeStringArray[sTimeStringArray.Length - 1];
            }
        }        

        public static RemoteCommandReply generateOperationFailed(string a_AccountID, string a_CmdSeqNum, ConfigDB a_Conf)
        {
            // Null data makes the constructor skip all parsing, so the event id and command number
            // are set afterwards.
            RemoteCommandReply cmdReply = new RemoteCommandReply(a_AccountID, null, a_Conf);
            // The reply code is written as at least two upper-case hex digits, the same layout as
            // the timeout reply.
            cmdReply.EventID = ((int)TGprsv2WayCmdReply.OperationFailed).ToString("X").PadLeft(2, '0');            
            cmdReply.CmdSeqNum = a_CmdSeqNum;
            return cmdReply;
        }

        /// <summary>
        /// Stores the padded account, the command number and the event id as a two-way reply
        /// record.
        /// </summary>
        public override void AddToDBRec(ConfigDB conf)
        {
            TDB db = new TDB(conf);
            db.InsertTwoWayReply(Account, CmdSeqNum, EventID);
        }
    }


}
