/*
 * Forwards alarm events to a Sentinel web service as SentinelEvent objects. AddToQ builds an event
 * at once for alarms without media and parks alarms with media in TempQueue. For a "Post" picture
 * event whose tblIN record is not yet marked processed, it first renders the stored pictures into
 * an AVI file and passes that file's path to SentinelXmlClass. A background thread, started by the
 * constructor, sends one queued event per pass through EventProcessorClient with up to three
 * attempts. About once a minute it releases parked alarms older than 300 seconds by feeding a
 * "Post" PicEvent back into AddToQ, and thisLock guards both queues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IpReceiver.CMSServers;
using HTTPServer;
using System.Data.SqlClient;
using System.Windows.Forms;
using www.alrelin.com._2010.schemas;

namespace VideoDispatcher
{
    class CommServerSentinel : BaseCmsServer
    {
        /// <summary>
        /// A parked alarm and the time it was parked, compared against the 300-second wait.
        /// </summary>
        private struct QItem {
            internal CidEvent cid;
            internal DateTime Time; 
        }
        private Thread Scan = null;
        private ConfigDB conf;
        private object thisLock = new object();
        private string SentinelIP;
        private string SentinelPort;
        private string SentinelParameters;
        
        /// <summary>
        /// Holds SentinelEvent objects, which the scan thread casts back when it removes them.
        /// </summary>
        public ArrayList CommQueue = new ArrayList();
        /// <summary>
        /// Folder the AVI files are written to: the application's start-up folder.
        /// </summary>
        private String SentinelFolder = Application.StartupPath;
        private Dictionary<string, QItem> TempQueue = new Dictionary<string, QItem>();

        public CommServerSentinel(ConfigDB _conf)
        {
            conf = _conf;
            SentinelIP = conf.Query("Config", "VarName", "SentinelIP", "VarValue");
            // The check looks for "http:" anywhere in the value, so an address that already
            // carries that scheme is left as it is.
            if(!SentinelIP.Contains("http:"))
                SentinelIP = "http://" + SentinelIP;
            SentinelPort = conf.Query("Config", "VarName", "SentinelPort", "VarValue");
            SentinelParameters = conf.Query("Config", "VarName", "SentinelParameters", "VarValue");
            if (!SentinelParameters.StartsWith("/"))
                SentinelParameters = "/" + SentinelParameters;
            
            // Started last so every part of the endpoint is set before the first send.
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
                    if (((CidEvent)BE).MediaType == "0")
                    {
                        SentinelXmlClass ss = new SentinelXmlClass((CidEvent)BE, conf);
                        CommQueue.Add(ss.sentinelEvent);
                    }
                    else //alarm image will be sent after 5 minutes
                    {
                        QItem q = new QItem();
                        q.cid = (CidEvent)BE;
                        q.Time = System.DateTime.Now;
                        // Parking an alarm whose Key is already in TempQueue throws
                        // ArgumentException.
                        TempQueue.Add(BE.Key, q);
                    }
                }
                else
                {
                    if (BE is PicEvent)
                    {
                        if (((PicEvent)BE).Prefix == "Post")
                        {
                            TDB db = new TDB(conf);
                            // The "Proccesed" flag in tblIN stops a later Post event for the same
                            // key from building and queuing another video.
                            if ("Yes" != db.Query("tblIN", "Key", BE.Key, "Proccesed"))
                            {
                                // BuildAVIfile runs inside the lock, so other AddToQ callers wait
                                // while the frames are read and the file is written.
                                SentinelXmlClass ss = new SentinelXmlClass((PicEvent)BE, conf, BuildAVIfile((PicEvent)BE));
                                CommQueue.Add(ss.sentinelEvent);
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
            SentinelEvent currevent = new SentinelEvent();
            int cycCounter = 0;

            DateTime heartbeatDT = DateTime.Now;

            while (true)
            {
                // This try around the whole pass keeps the thread running after any failure,
                // including a queued item that is not a SentinelEvent.
                try
                {
                    cycCounter++;

                    lock (thisLock)
                    {
                        if (CommQueue.Count > 0)
                        {
                            Console.WriteLine("CommQueue.Count > 0");
                            currevent = (SentinelEvent)CommQueue[0];
                            item = true;
                            // Only one event is taken per pass, and the service call is made
                            // outside the lock.
                            CommQueue.RemoveAt(0);
                        }
                    }

                    if (item && (currevent != null))
                    {
                        Console.WriteLine("ItemInQ");
                        item = false;

                        EventProcessorClient client = null;
                        try
                        {
                            int attempt = 1;
                            // attempt counts tries from 1 to 3; on success it is set to -1, and
                            // the increment below leaves 0, which ends the loop. For example, a
                            // failure then a success goes 1 to 2, then -1 to 0. Three error
                            // replies leave 4, so the check after the loop logs the missing
                            // acknowledge.
                            while (attempt > 0 && attempt <= 3)
                            {
                                // A new client is created for each attempt and closed after each
                                // reply.
                                client = new EventProcessorClient("BasicHttpBinding_IEventProcessor", SentinelIP +":"+ SentinelPort + SentinelParameters);
                                SentinelEventResponse result = client.SendEvent(currevent);
                                client.Close();
                                Console.WriteLine("Item was sent");
                                if (result.Success)
                                {
                                    attempt = -1;
                                    Console.WriteLine("Acknowledge received");
                                }
                                else
                                {
                                    conf.DebugWriteText("Received an error reply from Sentinel server: " + result.Message);
                                }
                                attempt++;
                            }
                            if (attempt > 0)
                                conf.DebugWriteText("An acknowledge from Sentinel server wasn't received");
                        }
                        catch (Exception e)
                        {
                            // An exception ends all retries for this event, and Abort drops the
                            // client's channel instead of closing it gracefully.
                            if (client != null) client.Abort();
                            conf.DebugWriteText("Exception while send XML to remote Sentinel server  "+e.Message);
                        }
                        currevent = null;
                    }

                    Thread.Sleep(80);
                    // 750 passes of at least 80 ms each mean a parked alarm is released between
                    // 300 and about 360 seconds after parking, or later while sends are slow.
                    if (cycCounter >= 750)
                    {
                        cycCounter = 0;

                        List<KeyValuePair<string, QItem>> parked;
                        lock (thisLock)
                        {
                            // A copy is taken under lock because AddToQ removes entries from
                            // TempQueue while this loop runs.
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
                                    // The nested lock is reentrant, and AddToQ removes the key
                                    // from TempQueue when it queues the event.
                                    AddToQ(p);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    conf.DebugWriteText("Sentinel "+e.Message);
                }
                finally
                {
                    // Ensures the next pass starts with no event left over from this one.
                    currevent = null;
                }
            }
        }

        /// <summary>
        /// Build video file from pics that arrive
        /// </summary>
        /// <param name="Pic">PicEvent</param>
        /// <returns></returns>
        private string BuildAVIfile(PicEvent Pic)
        {
            try
            {
                AviWriterDotNet.AviWriter aviWriter = new AviWriterDotNet.AviWriter();
                // Each frame is shown for 15 ms.
                int milisecPerFrame = 15;
                aviWriter.create();
                TDB db = new TDB(conf); 
                // rec[6], the seventh field of the tblIN record, holds the picture paths as a
                // comma-separated list.
                ArrayList rec = db.GetRecord("tblIN", Pic.Key);
                string allPics;

                    allPics = rec[6].ToString();
                    string[] pics = allPics.Split(',');
                    bool aviPicsFound = false;

                        // The returned path depends only on whether some entry ends in ".JPG"; the
                        // comparison is case-sensitive, so ".jpg" does not count.
                        for (int i = 0; (i < pics.Length) && !aviPicsFound; i++)
                    {
                        if(pics[i].EndsWith(".JPG"))
                            aviPicsFound = true;
                    }

                    if (aviWriter != null)
                    {
                        // Frames are added from index 1 onward, and blank entries are skipped;
                        // each path is opened as a file, so a missing file sends the whole build
                        // to the catch.
                        for (int i = 1; i < pics.Length; i++)
                        {
                            if(pics[i].Trim().Length > 0)
                            {
                                using (FileStream stream = new FileStream(pics[i], FileMode.Open))
                                {
                                    aviWriter.addFrame(stream, milisecPerFrame);
                                }
                            }
                        }
                        // The file is named after the event key, for example StartupPath\K1.avi
                        // for key K1, and it is saved even when no ".JPG" entry was found.
                        aviWriter.save(SentinelFolder + "\\" + Pic.Key + ".avi");
                    }
                        // Without a ".JPG" entry the string "AviException" is returned in place of
                        // a path and passed on to SentinelXmlClass unchanged.
                        if (aviPicsFound)
                            return SentinelFolder + "\\" + Pic.Key + ".avi";
                        else
                            return "AviException";
            }
            catch (Exception e)
            {
                // Any failure, such as a short record, an unreadable picture or a writer error, is
                // logged and reported as "AviException" in place of a path.
                conf.DebugWriteText(".Avi Exception " + e.Message);
                return "AviException";
            }

        }

        /// <summary>
        /// Returns the live list shared with the scan thread, not a copy.
        /// </summary>
        public override ArrayList getQueue()
        {
            return CommQueue;
        }
    }
}
