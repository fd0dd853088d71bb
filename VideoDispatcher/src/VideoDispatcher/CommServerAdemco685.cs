/*
 * Sends alarm events as fixed-format text lines out of a serial port and answers incoming polls.
 * The constructor reads port settings from ConfigDB, starts a background scan thread and then
 * opens the port. AddToQ turns each CidEvent into its line and appends it to CommQueue under
 * thisLock. The scan thread takes the head item under the same lock, writes it outside the lock
 * and re-queues it if the write throws. After a 50 ms pause it reads incoming bytes and writes a
 * fixed OKAY line when the first byte is 'S'.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using IpReceiver.CMSServers;
using System.IO.Ports;


namespace VideoDispatcher
{
    class CommServerAdemco685 : BaseCmsServer
    {
        /// <summary>
        /// Runs ScanForItems in an endless loop; as a background thread it ends with the process.
        /// </summary>
        private Thread Scan;
        private ConfigDB conf;
        private string ReceiverID;
        private string LineID;
        private string Baud;
        private SerialPort port;
        /// <summary>
        /// Guards CommQueue between callers of AddToQ and the scan thread.
        /// </summary>
        private object thisLock = new object();
        private Char Blank = ' ';
        /// <summary>
        /// LF opens every outgoing line and CR closes it, for both events and the OKAY reply.
        /// </summary>
        private Char LF = (char)10;
        private Char CR = (char)13;

        /// <summary>
        /// Holds MyQItem values in send order; index 0 is the next to be written.
        /// </summary>
        public System.Collections.ArrayList CommQueue = new System.Collections.ArrayList();

        public CommServerAdemco685(ConfigDB _conf)
        {
            try
            {

                conf = _conf;
                ReceiverID = conf.Query("Config", "VarName", "AdemcoRecID", "VarValue");
                LineID = conf.Query("Config", "VarName", "AdemcoLineID", "VarValue");

                Baud = conf.Query("Config", "VarName", "AdemcoBaud", "VarValue");

                string pName = conf.Query("Config", "VarName", "AdemcoComPort", "VarValue");

                // The setting holds only the port number, so a stored 3 gives "COM3".
                pName = "COM" + pName;
                port = new SerialPort(pName);

                string setting = conf.Query("Config", "VarName", "AdemcoParity", "VarValue");

                // Code 2 and any missing or unknown value fall through to no parity.
                switch (setting)
                {
                    case "3":
                        port.Parity = Parity.Mark;
                        break;
                    case "4":
                        port.Parity = Parity.Space;
                        break;
                    case "0":
                        port.Parity = Parity.Even;
                        break;
                    case "1":
                        port.Parity = Parity.Odd;
                        break;
                    default:
                        port.Parity = Parity.None;
                        break;
                }

                setting = conf.Query("Config", "VarName", "AdemcoStop", "VarValue");

                switch (setting)
                {
                    case "0": port.StopBits = StopBits.One; break;
                    case "1": port.StopBits = StopBits.OnePointFive; break;
                    case "2": port.StopBits = StopBits.Two; break;
                    default: port.StopBits = StopBits.One; break;
                }

                setting = conf.Query("Config", "VarName", "AdemcoFlow", "VarValue");

                switch (setting)
                {
                    case "0": port.Handshake = Handshake.None; break;
                    case "1": port.Handshake = Handshake.XOnXOff; break;
                    case "2": port.Handshake = Handshake.RequestToSend; break;
                    default: port.Handshake = Handshake.None; break;
                }
                // Reads happen only when BytesToRead is above zero, so this 60 ms timeout rarely
                // applies.
                port.ReadTimeout = 60;
                // A non-numeric or non-positive baud setting throws here and skips the thread
                // start below, so nothing queued is ever written.
                port.BaudRate = Convert.ToInt32(Baud);

                // Any failure in setup, including opening the port, is only logged. The scan thread
                // is started first, so a port that fails to open here is opened again when a write
                // fails.
                Scan = new Thread(new ThreadStart(ScanForItems));
                Scan.IsBackground = true;
                Scan.Start();
                port.Open();
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception Open Com Port in Ademco685: " + e.Message);
            }
        }

        //Have to convert to string before putting into Q
        //Might loose some of the read timing that we
        //have because of this
        public override void AddToQ(BaseEvent BE)
        {
            MyQItem qi;
            lock (thisLock)
            {
                // Only CidEvents are queued; the text is built here, on the caller's thread, so
                // the Owner lookup in GetString runs once per event.
                if (BE is CidEvent)
                {
                    qi = new MyQItem();
                    qi.EventString = GetString((CidEvent)BE);
                    qi.be = BE;

                    CommQueue.Add(qi);
                }
                else if (BE is PicEvent)
                {
                }
            }
        }

        private void ScanForItems()
        {
            bool SendEvent = false;
            string EventStr = "";

            System.Text.StringBuilder sb = new StringBuilder();

            while (true)
            {
                // This placeholder is replaced whenever the queue has an item; it is only used
                // when SendEvent is true.
                MyQItem myqitem = new MyQItem();
                CidEvent cid;

                lock (thisLock)
                {
                    if (CommQueue.Count > 0)
                    {
                        myqitem = (MyQItem)(CommQueue[0]);
                        cid = (CidEvent)myqitem.be;

                        // sb is rebuilt for each item only to log its fields if the write fails;
                        // it is never sent.
                        sb.Remove(0, sb.Length);

                        sb.Append(cid.Account + "\t");
                        sb.Append(cid.EventIDDesc + "\t");
                        sb.Append(cid.Source + "\t");
                        sb.Append(cid.Zone + "\t");


                        EventStr = myqitem.EventString;

                        SendEvent = true;
                        // An event whose write fails is put back at the head of the queue.
                        CommQueue.RemoveRange(0, 1);
                    }
                }

                // The write is done outside the lock so a slow serial write does not block AddToQ.
                if (SendEvent)
                {
                    SendEvent = false;
                    try
                    {
                        port.Write(EventStr);
                    }
                    catch
                    {
                        conf.DebugWriteText("Exception while send Ademco to remote server: ");
                        conf.DebugWriteText(sb.ToString());
                        lock (thisLock)
                        {
                            // Putting it back at index 0 keeps it ahead of newer events, so it is
                            // retried on the next pass about 50 ms later.
                            CommQueue.Insert(0, myqitem);
                        }
                        // The port may not be open (it failed to open at startup): open it for
                        // the next pass.
                        try
                        {
                            port.Open();
                        }
                        catch
                        {
                        }
                    }
                }


                // At most one event is written per pass, so this pause caps sending at roughly 20
                // events per second.
                Thread.Sleep(50);
                // The reply is LF, "00 OKAY @", CR; EventStr can be reused because SendEvent was
                // already reset.
                if (ReadFromPort())
                {
                    //LF
                    EventStr = "";
                    EventStr += LF;
                    EventStr += "00";
                    EventStr += Blank;
                    EventStr += "OKAY";
                    EventStr += Blank;
                    EventStr += "@";
                    //CR
                    EventStr += CR;

                    try
                    {
                        port.Write(EventStr);
                    }
                    catch (Exception e)
                    {
                        conf.DebugWriteText(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// With ReceiverID "1", LineID "2", Account "1234", EventID "130", Source "005" and no
        /// "User" owner, this gives LF "12 1234 18 E30 00 C005 " CR.
        /// </summary>
        private string GetString(CidEvent cid)
        {
            string tmp = "";
            tmp += LF;
            tmp += ReceiverID;
            tmp += LineID;
            tmp += Blank;
            tmp += cid.Account;
            tmp += Blank;
            tmp += "18";
            tmp += Blank;
            // A leading '1' gives E and any other first character gives R; the rest of the code
            // follows.
            if (cid.EventID[0] == '1') tmp += "E"; else tmp += "R";
            tmp += cid.EventID.Substring(1);
            tmp += Blank;
            tmp += "00";
            tmp += Blank;
            string Owner = conf.Query("DevOrUser", "Code", cid.EventID, "Owner");
            // A missing row compares unequal to "User", so it gives C.
            if (Owner == "User") tmp += "U"; else tmp += "C";
            tmp += cid.Source;
            tmp += Blank;
            tmp += CR;

            return tmp;
        }

        /// <summary>
        /// Returns true only when bytes are waiting and the first one is 'S'; any exception gives
        /// false.
        /// </summary>
        private bool ReadFromPort()
        {
            try
            {
                byte[] b = new byte[256];
                if (port.BytesToRead > 0)
                {
                    // Only the first byte is tested, and everything else that was read is
                    // discarded. At most 256 bytes are read; the rest is read on the next pass.
                    port.Read(b, 0, Math.Min(b.Length, port.BytesToRead));
                    if (b[0] == 'S')
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the live queue itself, not a copy.
        /// </summary>
        public override System.Collections.ArrayList getQueue()
        {
            return CommQueue;
        }

        /// <summary>
        /// Keeps the event beside its prebuilt text so a failed write can log the event's fields.
        /// </summary>
        struct MyQItem
        {
            public BaseEvent be;
            public string EventString;
        }
    }
}
