/*
 * Feeds each queued event through a single background consumer loop. Two-way ACKs are matched to
 * the panel's waiting command, the event's sound is played, and the event is handed to the form
 * for the GUI, the database and the comm queue. Each 120 seconds the loop starts a connectivity
 * check that raises TCP loss and restore CID events. When periodic tests are blocked, it also
 * starts a scan that reports units that have gone silent. AddToQueue restarts the consumer thread
 * whenever it has died.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Media;
using HTTPServer;

namespace VideoDispatcher {
    class EventServer {
        /// <summary>
        /// Milliseconds the loop sleeps when the queue is empty.
        /// </summary>
        const int LOOP_DELAY = 25;
        Thread Scan;
        
        // interface to comm queue
        interForm m_Activator;
        ConfigDB conf;
        // lock
        object thisLock = new object();
        /// <summary>
        /// Start of the current 120-second housekeeping cycle; reset by the loop and again by
        /// TryToPingFunc.
        /// </summary>
        DateTime StartTimer = DateTime.Now;
        /// <summary>
        /// Time of the last successful connection check, the base for the 10-minute loss rule.
        /// </summary>
        DateTime Lastreply = DateTime.Now;

        string SuperForward;
        string SuperCidCode;
        string SuperCidRestore;

        string TCPCommLoss;
        string TCPCommRestore;

        ArrayList EventQueue = new ArrayList();

        /// <summary>
        /// Starts true; it turns false after a TCP loss event and back to true on restore. While
        /// false, no loss event repeats and ScanUnitsFunc is not started.
        /// </summary>
        bool ServerCommunication = true;

        iPanelsHolder m_PanelsHolder;
        /// <summary>
        /// The consumer starts before the CID codes are read; those fields are first used only by
        /// the ping and scan threads after 120 seconds.
        /// </summary>
        public EventServer(interForm mForm, iPanelsHolder a_PanelsHolder, ConfigDB _conf) {
            conf = _conf;
            m_Activator = mForm;
            m_PanelsHolder = a_PanelsHolder;
            Scan = new Thread(ScanForItems);
            Scan.IsBackground = true;
            Scan.Start();

            //Timers
            SuperForward = conf.Query("Config", "VarName", "SuperForward", "VarValue");   //is AutoDispatch
            SuperCidCode = conf.Query("CidCodes", "Desc", "System Communication Loss", "CODE");
            SuperCidRestore = conf.Query("CidCodes", "Desc", "System Communication Restore", "CODE");

            TCPCommLoss = conf.Query("CidCodes", "Desc", "TCP Communication Loss", "CODE");
            TCPCommRestore = conf.Query("CidCodes", "Desc", "TCP Communication Restore", "CODE");

        }
        /// <summary>
        /// Add event to process queue
        /// </summary>
        /// <param name="ev"></param>
        public void AddToQueue(BaseEvent ev) {
            try
            {
                Console.Write("EventServer AddToQueue");
                // Any exception reaching ScanForItems' outer catch ends that thread. The next call
                // then starts a new one, and items already queued stay in the list for it.
                lock (thisLock) {
                    // Check if thread is alive
                    if (Scan.IsAlive)
                        EventQueue.Add(ev);
                    else
                    {
                        // Thread stopped - Recreate from beggining
                        Scan = null;
                        Scan = new Thread(ScanForItems);
                        Scan.IsBackground = true;
                        Scan.Start();
                        EventQueue.Add(ev);
                    }
                }
            }
            catch (Exception ex)
            {
                conf.DebugWriteText(ex.Message);
            }
        }

        /// <summary>
        /// Single consumer loop. Every stage has its own try, so a GUI failure does not stop the
        /// database or comm queue steps for the same event.
        /// </summary>
        void ScanForItems() {
            try
            {
                BaseEvent be = new BaseEvent();
                bool found = false;

                // endless loop
                while (true) {
                    // Get item from queue
                    lock (thisLock)
                    {
                        if (EventQueue.Count > 0)
                        {
                            be = (BaseEvent)EventQueue[0];
                            found = true;
                            EventQueue.RemoveRange(0, 1); // remove must be called here to prevent dup !!! Dont add in the And !!!
                        }
                    }

                    // Check if something found in queue
                    if ((found) && (be != null))
                    {
                        Console.Write("\nItem in Queue \n");

                        if (be is TwoWayAckPanelEvent) {
                            TwoWayAckPanelEvent AckPanelEvent = (be as TwoWayAckPanelEvent);
                            TCPServerTutorial.PanelData Panel = m_PanelsHolder.getPanel(AckPanelEvent.Account);
                            
                            // run over commands that waiting for an ACK that maybe this negative ACK

                            if (AckPanelEvent.isNegative == true)
                            {
                                // A negative ACK whose sequence number equals the one the panel is
                                // waiting for produces an operation-failed reply. That reply goes
                                // through AddToQueue and is processed by this same loop later.
                                if ((Panel != null) && (Panel.MsgNumWaiting4Ack != null) && (AckPanelEvent.SequenceNumber.Equals(Panel.MsgNumWaiting4Ack)))
                                {
                                    // Ack belongs to a command that failed
                                    // Create answer for command
                                    RemoteCommandReply cr = RemoteCommandReply.generateOperationFailed(Panel.AccountID, Panel.CmdSeqNumWaiting4Ack, conf);
                                    AddToQueue(cr);
                                }
                            }
                            if (Panel != null)
                            {
                                // Positive and negative ACKs both clear the panel's wait for that
                                // sequence number.
                                Panel.AckReceived(AckPanelEvent.SequenceNumber);
                            }
                        }

                        play(be.EventSound);

                        try
                        {
                            Console.Write("addGuiRec \n");
                            m_Activator.addGuiRec(be);
                        }
                        catch (Exception ex)
                        {
                            conf.DebugWriteText("Exeption in Event Server loop during addGuiRec: " + ex.Message);
                        }
                            try
                        {
                            Console.Write("Item in AddDBRec \n");
                            m_Activator.AddDBRec(be);
                        }
                        catch (Exception ex)
                        {
                            conf.DebugWriteText("Exeption in Event Server loop during AddDBRec: " + ex.Message);
                        }
                        try
                        {
                            // With BlockPeriodicTest on, events with ID "1602" still reach the GUI
                            // and the database but are not passed to the comm queue.
                            if (!(conf.BlockPeriodicTest && be.EventID != null && be.EventID.Equals("1602")))
                            {
                                Console.Write("Item in AddItem2ComQ \n");
                                bool sendToCmsServer = true;
                                // Replies meant for the IP receiver itself are kept off the comm
                                // queue.
                                if (be is RemoteCommandReply) {
                                    if (((RemoteCommandReply)be).isReplyForIpReceiver) {
                                        sendToCmsServer = false;
                                    }
                                }
                                if (sendToCmsServer)
                                {
                                    m_Activator.AddItem2ComQ(be);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            conf.DebugWriteText("Exeption in Event Server loop during AddItem2ComQ: " + ex.Message);
                        }
                    }
                    else
                    {
                        // queue is empty - sleep thread
                        // Wait for event in Queue
                        Thread.Sleep(LOOP_DELAY);
                    }
                    // Reset for each pass; be keeps the last event, so a false flag is what marks
                    // the queue as empty.
                    found = false;

                    // Try to ping for TCP Server internet connection
                    TimeSpan span = DateTime.Now.Subtract(StartTimer);
                    // Checked after each item or sleep, so the cycle can start a little after 120
                    // seconds when events take long to process.
                    if (span.TotalSeconds >= 120)
                    {
                        Thread tryToPingThread = new Thread(TryToPingFunc);
                        tryToPingThread.IsBackground = true;
                        tryToPingThread.Start();


                        //Is BlockPeriodicTest = 1601 Report test - Scan for each unit if we not getting periodic test for a period of time (2 hours tcp, 24 hor 2 way)
                        if (conf.BlockPeriodicTest && ServerCommunication)
                        {
                            Thread scanUnitsThread = new Thread(ScanUnitsFunc);
                            scanUnitsThread.IsBackground = true;
                            scanUnitsThread.Start();
                        }



                        // Reset here as well as inside TryToPingFunc, so the next cycle starts 120
                        // seconds from now.
                        StartTimer = DateTime.Now;
                    }
                }
            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exeption in Event Server loop: " + ex.Message);
            }
        }

        /// <summary>
        /// An empty string means no sound. A non-string value makes the cast throw, which is caught
        /// and logged. SoundPlayer.Play returns without waiting for the sound to end.
        /// </summary>
        void play(Object BEsound) {
            try {
                string soundFile = (string)BEsound;
                if (soundFile != "") {
                    SoundPlayer sp = new SoundPlayer(soundFile);
                    sp.Play();
                }
            }
            catch (Exception ex) {
                conf.DebugWriteText(ex.Message);
            }
        }

        private void TryToPingFunc()
        {
            StartTimer = DateTime.Now;

            // For CmsArray string concatenation
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // For CidEvents
            CidEvent ce;

            // A success stores its start time as Lastreply and, only after a loss was reported,
            // sends one restore event and resets all unit timers.
            if (m_Activator.checkInternetConnection())
            {
                Lastreply = StartTimer;

                if (!ServerCommunication)
                {
                    //if it was false to true, need to send a restore
                    ServerCommunication = true;

                    // The message is the account, then "18", the CID code and the fixed tail
                    // "0000120"; the loss branch below builds the same layout.
                    sb.Append(conf.sAccountIdForTcpLoss); //Account
                    sb.Append("18"); //act-Reply(18) mt-
                    sb.Append(TCPCommRestore); //cid code
                    sb.Append("0000120");

                    ce = new CidEvent(TCPCommRestore, sb.ToString(), "0", conf.sAccountIdForTcpLoss, conf);

                    m_Activator.AddItem2ComQ(ce);
                    sb.Remove(0, sb.Length);

                    TDB data = new TDB(conf);
                    // Reset all communication Timers
                    data.ResetAllTimes(Lastreply);
                    conf.DebugWriteText("Server Internet connection restore");
                }
            }
            else
            {
                //server stopped communicate
                if (ServerCommunication)
                {
                    TimeSpan sinceLastReply = DateTime.Now.Subtract(Lastreply);

                    // Checks run every 120 seconds. After a success at T, the first failing check
                    // at or past T plus 10 minutes raises a single loss event.
                    if (sinceLastReply.TotalMinutes >= 10)
                    {
                        // 10 minutes without TCP communication -> send CommFail
                        Lastreply = DateTime.Now;

                        sb.Append(conf.sAccountIdForTcpLoss); //Account
                        sb.Append("18"); //act-Reply(18) mt-
                        sb.Append(TCPCommLoss); //cid code
                        sb.Append("0000120");

                        ce = new CidEvent(TCPCommLoss, sb.ToString(), "0", conf.sAccountIdForTcpLoss, conf);

                        m_Activator.AddItem2ComQ(ce);
                        sb.Remove(0, sb.Length);


                        ServerCommunication = false;
                    }
                }
            }
        }
        /// <summary>
        /// Raises a System Communication Loss event for each account that TDB.OutDatedUnits
        /// returns, using the tail "000000", and writes a debug line for each one.
        /// </summary>
        private void ScanUnitsFunc()
        {
            ArrayList res = new ArrayList();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            TDB data = new TDB(conf);
            res = data.OutDatedUnits();

            CidEvent ce;
            foreach (string AccountId in res)
            {
                sb.Append(AccountId);
                sb.Append("18");
                sb.Append(SuperCidCode); //System not Communicating
                sb.Append("000000");

                ce = new CidEvent(SuperCidCode, sb.ToString(), "0", AccountId, conf);

                m_Activator.AddItem2ComQ(ce);
                // The builder is cleared so each account's message starts empty.
                sb.Remove(0, sb.Length);

                conf.DebugWriteText("No response from Unit (Account): " + AccountId);
            }
        }
    }
}
