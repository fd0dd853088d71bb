/*
 * Formats alarm and picture events into bracketed text lines and sends each one to a configured
 * IBS host over a new TCP connection. AddToQ turns events into strings on CommQueue. It also holds
 * each alarm in TempQueue until its "Post" picture event arrives, and picture events trigger
 * building an AVI clip from the stored picture files. A background thread started by the
 * constructor sends one queued string per pass. When idle it queues line-test messages, and after
 * five minutes it queues a picture message for alarms still waiting. Both threads share CommQueue
 * and TempQueue under thisLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections;
using System.Net.Sockets;

namespace VideoDispatcher
{
    /// <summary>
    /// Gets the host, port, output folder and receiver and line numbers from the Config table once,
    /// in the constructor, and uses them for every message it builds.
    /// </summary>
    class CommServerIBS:IpReceiver.CMSServers.BaseCmsServer 
    {        
        Thread Scan;
        ConfigDB conf;
        string IBSip;
        int IBSport;
        string IBSfolder;
        string Receiver;
        string LineID;

        /// <summary>
        /// Guards CommQueue and TempQueue, which are shared by AddToQ callers and the ScanForItems
        /// thread.
        /// </summary>
        object thisLock = new object();
        /// <summary>
        /// Holds the formatted strings waiting to be sent, oldest at index 0; getQueue also returns
        /// this same list.
        /// </summary>
        public ArrayList CommQueue = new ArrayList();

        /// <summary>
        /// Contains items that should be send later when picture item arrived
        /// </summary>
        Dictionary<string, QItem> TempQueue = new Dictionary<string, QItem>();

        /// <summary>
        /// Pairs an alarm with the time it was queued so the scan loop can tell how long it has
        /// waited for its picture.
        /// </summary>
        struct QItem
        {
           public CidEvent cid;
           public DateTime Time;
        }

        /// <summary>
        /// The config values must be read before the thread starts, since the loop uses them;
        /// int.Parse throws if the port entry isn't numeric.
        /// </summary>
        public CommServerIBS(ConfigDB _conf)
        {
            
            conf = _conf;

            IBSip = conf.Query("Config", "VarName", "IBSserverIP", "VarValue");
            IBSport = int.Parse(conf.Query("Config", "VarName", "IBSserverPort", "VarValue"));
            IBSfolder = conf.Query("Config", "VarName", "IBSfolder", "VarValue");
            if (IBSfolder == "") IBSfolder = System.Windows.Forms.Application.StartupPath;


            // Pads to fixed widths, e.g. "1" becomes "01" and "5" becomes "005", so every message
            // header has the same length.
            this.Receiver = conf.Query("Config", "VARName", "IBSrecnum", "VARValue").PadLeft(2, '0');
            LineID = conf.Query("Config", "VARName", "IBSlinenum", "VARValue").PadLeft(3, '0');
            Scan = new Thread(this.ScanForItems);
            Scan.IsBackground = true;
            Scan.Start();
        }

        /// <summary>
        /// Alarms are formatted and sent right away, while a "Post" picture event adds a second
        /// message carrying the AVI name and then clears the waiting alarm.
        /// </summary>
        public override void AddToQ(BaseEvent BE)
        {
            lock (thisLock)
            {
                if (BE is CidEvent)
                {
                    // Event 1602 is queued only when conf.BlockPeriodicTest is false, but it still
                    // goes into TempQueue below.
                    if (BE.EventID == "1602")
                    {
                        if (!conf.BlockPeriodicTest)
                        {
                            CommQueue.Add(GetString(BE));
                        }
                    }
                    else
                    {
                        CommQueue.Add(GetString(BE));
                    }

                    QItem qitem = new QItem();
                    qitem.cid = (CidEvent) BE;
                    qitem.Time = DateTime.Now;
                    // Dictionary.Add throws if an event with the same Key is already waiting.
                    TempQueue.Add(BE.Key, qitem);
                }
                else if (BE is PicEvent)
                {
                    if (((PicEvent)BE).Prefix == "Post")
                    {
                        TDB DB = new TDB(conf);
                        // The "Proccesed" flag in tblIN makes sure each key gets only one picture
                        // message, even if the event is repeated.
                        if ("Yes" != DB.Query("tblIN", "Key", BE.Key, "Proccesed"))
                        {
                            CommQueue.Add(GetPicString(BE, BuildAVIfile((PicEvent)BE)));
                            TempQueue.Remove(BE.Key);
                            DB.UpdateRecord("tblIN", BE.Key, "Proccesed", "Yes");
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Runs forever on the background thread, looping about every 80 ms. Each pass sends at
        /// most one message, so the queue drains in FIFO order.
        /// </summary>
        void ScanForItems()
        {

            bool send = false;
            int NoDataCounter = 0;
            int ClearTempQueueCounter = 0;
            byte[] buffer = new byte[] { };
            byte[] trail = new byte[] { 20 };
            string message = "";
            
            while (true)
            {

                NoDataCounter++;
                ClearTempQueueCounter++;
                lock (thisLock)
                {
                    // The string is taken off the queue under the lock, but the network send
                    // happens after the lock is released, so AddToQ is not blocked during TCP I/O.
                    if (CommQueue.Count > 0)
                    {
                        buffer = Encoding.ASCII.GetBytes((string)CommQueue[0]);
                        message = (string)CommQueue[0];
                        send = true;                        
                        CommQueue.RemoveRange(0, 1);
                    }
                }
                if (send)
                {
                    send = false;
                    NoDataCounter = 0;
                    
                    try
                    {
                        // An empty string, which GetPicString returns when the AVI failed, is
                        // dropped without being sent.
                        if (buffer.Length > 0)
                        {
                            // Opens a new connection for each message and writes the ASCII bytes
                            // followed by the single byte held in trail.
                            using (TcpClient tcp =
                            new TcpClient(IBSip, IBSport))
                            {
                                NetworkStream NS = tcp.GetStream();

                                NS.Write(buffer, 0, buffer.Length);
                                NS.Write(trail,0,1);
                                tcp.Close();
                            }
                        }
                    }
                    catch
                    {
                        // A failed send is logged and the message goes back to the head of the
                        // queue for the next pass.
                        conf.DebugWriteText("Exception while send IBS to remote server: " + message);
                        lock (thisLock)
                        {
                            CommQueue.Insert(0, message);
                        }
                    }                    
                }
                Thread.Sleep(80);
                // 375 idle passes of 80 ms is about 30 s without a send. The counter is not reset
                // here; the queued test message resets it when it is sent on a later pass.
                if (NoDataCounter >= 375)
                {
                    // Line Test
                    lock (thisLock)
                    {
                        // With Receiver "01" and LineID "005" this gives "101005" plus 11 spaces,
                        // "@" and 4 spaces, so the padded part is 16 characters.
                        CommQueue.Add("1" + this.Receiver + LineID + "@".PadLeft(12, ' ').PadRight(16, ' '));
                    }
                }

                // 750 passes of 80 ms is about one minute, so this check runs roughly once a
                // minute.
                if (ClearTempQueueCounter >= 750) // 1 Min
                {
                    ClearTempQueueCounter = 0;
                    // TempQueue is walked and pruned under the lock AddToQ takes to change it.
                    lock (thisLock)
                    {
                        ArrayList removed = new ArrayList();
                        foreach (KeyValuePair<string, QItem> p in TempQueue)
                        {
                            Console.WriteLine("key " + p.Key);
                            Console.WriteLine("Value " + p.Value);
                            TimeSpan time = DateTime.Now - p.Value.Time;
                            // Alarms with no picture after 300 s get a picture message built from
                            // a synthetic "Post" PicEvent with the same key and account.
                            if (time.TotalSeconds >= 300) // more than 5 Min
                            {
                                PicEvent Pic = new PicEvent(p.Value.cid.Key); 
                                Pic.Prefix = "Post";
                                Pic.Account = p.Value.cid.Account;
                                lock (thisLock)
                                {
                                    CommQueue.Add(GetPicString(Pic,BuildAVIfile(Pic)));
                                }
                                removed.Add(Pic.Key);
                            }

                        }

                        // Keys are gathered first and removed afterwards, because a Dictionary
                        // cannot be changed while it is being enumerated.
                        foreach (string key in removed)
                        {
                            TempQueue.Remove(key);
                        }
                        removed.Clear();
                    }
                }
            }

        }

        /// <summary>
        /// Builds "S" + receiver + line + "[#" + account + "|" + SIA code + zone + "]". For
        /// example, zone "7" becomes "0007". On any exception only "S" is returned.
        /// </summary>
        string GetString(BaseEvent BE)
        {
            string S = "S";
            try
            {
                S += this.Receiver;
                S += LineID;
                S += "[#";
                S += ((CidEvent)BE).Account;
                S += "|";
                // Maps the event ID to its SIA code through the CidCodes table.
                S += conf.Query("CidCodes", "Code", ((CidEvent)BE).EventID, "SIA");
                S += ((CidEvent)BE).Zone.PadLeft(4, '0');
                S += "]";
                Console.WriteLine(S);
                return S;
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in IBSstring: \n" + e.Message);
                S = "S";
                return S;
            }
        }

        /// <summary>
        /// Same frame as GetString, but uses the fixed code "NVD", the zone taken from field 4 of
        /// the tblIN record, and the AVI file name.
        /// </summary>
        string GetPicString(BaseEvent BE, string AviFileName)
        {
            // Returns "", so the scan loop sends nothing for this event.
            if (AviFileName == "AviException") return "";
            string S = "S";
            try
            {
                TDB DB = new TDB(conf);
                ArrayList SiteRecord = DB.GetRecord("tblIN", BE.Key);


                S += this.Receiver;

                S += LineID;
                S += "[#";
                S += RemovePreZero(BE.Account);
                S += "|";
                S += "NVD";
                S += ((string)SiteRecord[4]).PadLeft(4, '0');
                S += AviFileName;
                S += "]";
                Console.WriteLine(S);
                return S;
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in IBSstring: \n" + e.Message);
                S = "S";
                return S;
            }
        }

        /// <summary>
        /// Reads the comma-separated picture paths from field 6 of the tblIN record and adds each
        /// non-blank entry after the first as a 30 ms frame. It saves the file as
        /// IBSfolder\&lt;Key&gt;.avi and returns "&lt;Key&gt;.Avi".
        /// </summary>
        string BuildAVIfile(PicEvent Pic)
        {
            try
            {
                
                AviWriterDotNet.AviWriter aviWriter = new AviWriterDotNet.AviWriter();
                int msPerFrame = 30;
                aviWriter.create();

                TDB DB = new TDB(conf);
                ArrayList SiteRecord = DB.GetRecord("tblIN", Pic.Key);
                string PicList = SiteRecord[6].ToString();
                string[] pics = PicList.Split(',');
                bool CreatedOK = false;
                // CreatedOK becomes true only if some entry, the first included, ends with ".JPG"
                // in upper case.
                for (int p = 0; p < pics.Length && !CreatedOK; p++)
                {
                    if (pics[p].EndsWith(".JPG"))
                        CreatedOK = true;

                }
                if (null != aviWriter)                
                {                    
                    // Starts at index 1, so the first entry in the list never becomes a frame.
                    for (int i = 1; i < pics.Length; i++)
                    {
                        if (pics[i].Trim().Length > 0)
                        {
                            using (FileStream fs = new FileStream(pics[i], FileMode.Open))
                            {
                                aviWriter.addFrame(fs, msPerFrame);
                            }
                        }
                    }
                    Directory.CreateDirectory(IBSfolder);
                    aviWriter.save(IBSfolder + "\\" + Pic.Key + ".avi");
                }
                // The AVI has already been saved by this point; only the returned name shows that
                // no ".JPG" entry was found.
                if (!CreatedOK) return "AviException";
                return Pic.Key + ".Avi";
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in BuildAVIfile: \n" + e.Message);
                return "AviException";
            }
        }

        /// <summary>
        /// Strips leading zeros one character at a time, e.g. "00123" → "123"; an all-zero or empty
        /// string returns "".
        /// </summary>
        string RemovePreZero(string str)
        {
            if (str.Length < 1) return "";

            if (str[0] == '0')
            {
                return RemovePreZero(str.Substring(1));
            }
            else
            {
                return str;
            }
        }

        public override ArrayList getQueue()
        {
            return CommQueue;
        }

    }
}
