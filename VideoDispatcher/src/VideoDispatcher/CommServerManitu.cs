/*
 * Forwards alarm events to a remote XML server over TCP. AddToQ turns alarms without media
 * straight into XML bytes on CommQueue. Alarms with media are parked in TempQueue and later become
 * a "Post" picture event, whose XML is queued only if the tblIN record is not yet marked
 * processed. A background thread, started by the constructor, drains CommQueue one message per
 * pass and opens a fresh connection for each message. That thread also adds a heartbeat about
 * every minute, and both queues are shared with it under thisLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using IpReceiver.CMSServers;

namespace VideoDispatcher
{
    class CommServerManitu : BaseCmsServer
    {
        /// <summary>
        /// An alarm waiting for its pictures, with the time it was parked so the scan thread can
        /// release it after 300 seconds.
        /// </summary>
        private struct QItem {
            internal CidEvent cid;
            internal DateTime Time; 
        }
        private Thread Scan = null;
        private ConfigDB conf;
        private object thisLock = new object();
        private string XMLip;
        private int XMLport;
        private string ProtName;

        public ArrayList CommQueue = new ArrayList();
        private Dictionary<string, QItem> TempQueue = new Dictionary<string, QItem>();

        public CommServerManitu(ConfigDB _conf)
        {
            conf = _conf;
            XMLip = conf.Query("Config", "VarName", "XMLserverIP", "VarValue");
            XMLport = int.Parse(conf.Query("Config", "VarName", "XMLserverPort", "VarValue"));
            ProtName = conf.Query("Config", "VarName", "ProtocolName", "VarValue");
            // The thread starts only after the server address and port are read, since its first
            // send uses them; a non-numeric port makes int.Parse throw before the thread exists.
            Scan = new Thread(ScanForItems);
            Scan.IsBackground = true;
            Scan.Start();
        }

        public override void AddToQ(BaseEvent BE)
        {
            lock (thisLock)
            {
                if (BE is CidEvent)
                {
                    if (((CidEvent)BE).MediaType == "0") //alarm without picture
                    {
                        XMLclass xcl = new XMLclass((CidEvent)BE, conf);
                        CommQueue.Add(xcl.XML);
                    }
                    else //alarm image will be sent after 5 minutes
                    {
                        QItem q = new QItem();
                        q.cid = (CidEvent)BE;
                        q.Time = System.DateTime.Now;
                        // Dictionary.Add throws ArgumentException if an alarm with the same Key is
                        // parked twice.
                        TempQueue.Add(BE.Key, q);
                    }
                }
                else //is pic -  send image (picture is in the queue)
                {
                    if (BE is PicEvent)
                    {
                        if (((PicEvent)BE).Prefix == "Post")
                        {
                            TDB db = new TDB(conf);
                            // The "Proccesed" flag in tblIN stops a second Post event for the same
                            // key from queuing another message, whichever path produced it first.
                            if ("Yes" != db.Query("tblIN", "Key", BE.Key, "Proccesed"))
                            {
                                XMLclass xcl = new XMLclass((PicEvent)BE, conf);
                                CommQueue.Add(xcl.XML);
                                TempQueue.Remove(BE.Key);
                                db.UpdateRecord("tblIN", BE.Key, "Proccesed", "Yes");
                            }
                        }
                    }
                }
            }
        }

        private void ScanForItems()
        {
            bool item = false;
            byte[] currMessage = {0};
            // Byte 2 (STX) is written before each message and byte 3 (ETX) after it to frame it on
            // the wire.
            byte[] hexStxEtx = {2, 3};
            int cycCounter = 0;

            string heartbeat = "<?xml version=\"1.0\"?><Heartbeat/>";
            DateTime heartbeatDT = DateTime.Now;
            ASCIIEncoding encoding = new ASCIIEncoding();

            while (true)
            {
                
                cycCounter++;
                // The heartbeat is timed by the clock, not by cycCounter, so slow sends do not
                // delay it beyond the next pass.
                if ((DateTime.Now - heartbeatDT).TotalSeconds >= 60)
                {
                    lock (thisLock)
                    {
                        CommQueue.Add(encoding.GetBytes(heartbeat));
                    }
                    heartbeatDT = DateTime.Now;
                }

                // Only one message is taken per pass, and the send happens outside the lock so
                // AddToQ callers are not blocked during network I/O.
                lock (thisLock)
                {
                    if (CommQueue.Count > 0)
                    {
                        currMessage = (byte[])CommQueue[0];
                        item = true;
                        CommQueue.RemoveRange(0, 1);
                    }
                }

                if (item)
                {
                    item = false;

                    
                    try
                    {
                        // Each message gets its own connection; on any failure the message is
                        // logged and dropped, not put back on the queue.
                        using (TcpClient socket = new TcpClient(XMLip, XMLport))
                        {
                            NetworkStream stream = socket.GetStream();
                            stream.Write(hexStxEtx, 0, 1);
                            stream.Write(currMessage,0,currMessage.Length);
                            stream.Write(hexStxEtx, 1, 1);
                            socket.Close();
                        }
                    }
                    catch
                    {
                        conf.DebugWriteText("Exception while send XML to remote server");
                    }
                }

                Thread.Sleep(80);
                // With an 80 ms sleep per pass, 750 passes take at least 60 seconds, so a parked
                // alarm goes out between 300 and roughly 360 seconds after it arrived.
                if (cycCounter >= 750)
                {
                    cycCounter = 0;
                    ArrayList rem = new ArrayList();

                    List<KeyValuePair<string, QItem>> parked;
                    lock (thisLock)
                    {
                        // The snapshot is taken under lock because AddToQ removes entries from
                        // TempQueue during the loop, and enumerating the dictionary itself would
                        // then throw.
                        parked = new List<KeyValuePair<string, QItem>>(TempQueue);
                    }
                    foreach (KeyValuePair<string, QItem> pair in parked)
                    {
                        TimeSpan ts = DateTime.Now - pair.Value.Time;
                        if (ts.TotalSeconds >= 300)
                        {
                            PicEvent p = new PicEvent(pair.Value.cid.Key);
                            p.Prefix = "Post";
                            p.Account = pair.Value.cid.Account;
                            lock (thisLock)
                            {
                                // Entering thisLock again inside AddToQ works because C# locks are
                                // reentrant for the same thread.
                                AddToQ(p);
                            }
                            rem.Add(p.Key);
                        }
                    }
                    lock (thisLock)
                    {
                        foreach (string key in rem)
                        {
                            // Keys that AddToQ already removed cause no error here, since
                            // Dictionary.Remove returns false for a missing key.
                            TempQueue.Remove(key);
                        }
                    }
                    rem.Clear();
                }
            }
        }

        /// <summary>
        /// Returns the live list that the scan thread drains, not a copy.
        /// </summary>
        public override ArrayList getQueue()
        {
            return CommQueue;
        }
    }
}
