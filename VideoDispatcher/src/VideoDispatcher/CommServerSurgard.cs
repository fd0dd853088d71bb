using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;
using IpReceiver.CMSServers;

namespace VideoDispatcher
{
    /// <summary>
    /// Emulates a receiver feeding central-station automation: CID events are formatted into
    /// receiver strings, queued, and sent one at a time over serial or a TCP listener, each resent
    /// until a single ACK byte (6) comes back.
    /// </summary>
    class CommServerSurgard:BaseCmsServer
    {
        /// <summary>
        /// Queue cap; once exceeded, the oldest entry is dropped so a silent link cannot grow
        /// memory without bound.
        /// </summary>
        const int MAX_EVENTS = 256;

        ConfigDB conf;

        string RR;
        string LLL;
        string sBaud;
        string sCom;
        string sParity;
        string sFlow;
        string sPort;
        string sIP;
        string sIpSerial;

        System.Threading.Thread Scan;
        SerialPort port;
        string HeartbeatMessage;
        bool Header = false;
        bool Heartbeat = false;
        char EndChar = (char)20;

        public ArrayList CommQueue = new ArrayList();       // Events to Export
        private object thisLock = new Object();

        private bool MLR2Checked = false;

        public CommServerSurgard(ConfigDB _conf)
        {
            try
            {
                this.conf = _conf;

                // Receiver number is padded to two digits, e.g. "3" becomes "03", since both
                // message formats and the heartbeat place it at a fixed position.
                RR      = conf.Query("Config", "VarName", "SurReceiver", "VarValue").PadLeft(2 ,'0');
                LLL     = conf.Query("Config", "VarName", "SurLine", "VarValue");
                sBaud   = conf.Query("Config", "VarName", "SurBuad", "VarValue");
                sCom    = conf.Query("Config", "VarName", "SurCom", "VarValue");
                sCom = "COM" + sCom; //append "COM" to specify comm number
                sParity = conf.Query("Config", "VarName", "SurParity", "VarValue");
                sFlow   = conf.Query("Config", "VarName", "SurFlow", "VarValue");
                sPort   = conf.Query("Config", "VarName", "SurPort", "VarValue");
                sIP     = conf.Query("Config", "VarName", "SurIp", "VarValue");
                sIpSerial = conf.Query("Config", "VarName", "SurIpSerial", "VarValue");

                // Only the exact string "True" enables an option; any other value, including
                // "true", leaves it off.
                if (conf.Query("Config", "VarName", "SurHeader", "VarValue") == "True") Header = true;
                if (conf.Query("Config", "VarName", "SurHeartbeat", "VarValue") == "True") Heartbeat = true;

                if (conf.Query("Config", "VarName", "MLR2", "VarValue") == "True") MLR2Checked = true;

                // Heartbeat uses the same receiver number and end character as event messages,
                // e.g. RR "03" gives "103" followed by the fixed padding and char 20.
                HeartbeatMessage = "1" + RR + "1           @    " + EndChar;

                // Any transport value other than the serial name selects the TCP listener.
                if (sIpSerial.Equals(SurgardType.Serial.ToString()))
                {
                    port = new SerialPort(sCom);

                    switch (sParity)
                    {
                        case "0":
                            port.Parity = Parity.None;
                            break;
                        case "1":
                            port.Parity = Parity.Even;
                            break;
                        case "2":
                            port.Parity = Parity.Odd;
                            break;
                        default:
                            port.Parity = Parity.None;
                            break;
                    }

                    // Short read timeout; the ACK loops poll BytesToRead before reading, so a read
                    // normally finds a byte already waiting.
                    port.ReadTimeout = 60;
                    port.StopBits = System.IO.Ports.StopBits.One;

                    // A non-numeric baud value throws here, before Open and before the thread
                    // starts, so the catch below leaves no sender thread running.
                    port.BaudRate = Convert.ToInt32(sBaud);
                    port.Open();

                    //Surgard receiver using serial comunications
                    Scan = new System.Threading.Thread(ScanForItemsSerial);
                }
                else
                {
                    //Surgard receiver using internet connection
                    Scan = new System.Threading.Thread(ScanForItemsTcp);
                }

                // Background thread so the endless send loop does not keep the process alive on
                // exit.
                Scan.IsBackground = true;
                Scan.Start();
            }
            catch
            {
                // Any failure in configuration or opening the port lands here; the thread may then
                // never have been started and queued events are not sent.
                conf.DebugWriteText("Exception Open Com Port Surgard");
            }
        }

        /// <summary>
        /// Adds a CID event to the Comms Queue
        /// </summary>
        /// <param name="BE">Event to be added</param>
        public override void AddToQ(BaseEvent BE)
        {
            lock (thisLock)
            {

                // Formatting happens at enqueue time, so the queue holds finished strings and the
                // config flag in force when the event arrived.
                if (BE is CidEvent)
                {
                    if (MLR2Checked)
                    {
                        CommQueue.Add(GetStringMLR2((CidEvent)BE));
                    }
                    else
                    {
                        CommQueue.Add(GetStringMLR2E((CidEvent)BE));
                    }

                    // Adding first and trimming after keeps at most MAX_EVENTS entries; the newest
                    // event always survives.
                    if (CommQueue.Count > MAX_EVENTS)
                    {
                        CommQueue.RemoveRange(0, 1);        // remove the first item
                    }
                }

                else if (BE is PicEvent)
                {
                }

            }
        }


        /// <summary>
        /// Gets queue item through a thread lock.  If no event then sends back an empty string.
        /// </summary>
        /// <returns></returns>
        private string getNextItemFromQ()
        {
            // Empty string is the "nothing queued" marker, so a formatted message must never be
            // empty.
            string rVal = string.Empty;

            lock (thisLock)
            {

                if (CommQueue.Count > 0)
                {
                    rVal = (string)CommQueue[0];        // Take the first item in the list

                    CommQueue.RemoveRange(0, 1);        // remove the first item
                }
            }

            return rVal;
        }

        /// <summary>
        /// individual thread to send the events from the Queue to the Surgard receiver
        /// Supports serial communications.
        /// </summary>
        private void ScanForItemsSerial()
        {
            // Counts only idle time; while messages are flowing the heartbeat timer does not
            // advance.
            int sendHeartbeatMilisecond = 0;//keep track of how much time has passed since we sent a heartbeat message
            while (true)		// Loop forever
            {
                string currentMessage = getNextItemFromQ();

                if (String.Empty != currentMessage)	// String is not empty
                {
                    try
                    {
                        // Up to five sends of the same message; after the fifth without ACK the
                        // message is dropped and the loop moves on.
                        int retries = 5; //initial value is retry count
                        while (retries > 0)
                        {
                            retries--;

                            port.Write(currentMessage);

                            bool bAck = false;

                            //check for ack for four seconds
                            for (int i = 0; i < 20; i++)
                            {
                                // 20 polls of 200 ms give about four seconds per attempt for the
                                // ACK.
                                Thread.Sleep(200);

                                if (port.BytesToRead > 0)
                                {
                                    int received = port.ReadByte();

                                    // Any byte other than ACK is consumed and discarded while
                                    // waiting.
                                    if (received == 6)  // ack came back
                                    {
                                        bAck = true;
                                        break;
                                    }

                                }
                            }

                            //ack came back, no need to resend message
                            if (bAck)
                                break;
                        }
                    }
                    catch
                    {
                        conf.DebugWriteText("Exception while send Surgard (serial): " + currentMessage);
                    }
                }
                else
                {
                    //pause for 50mili to rest the CPU
                    System.Threading.Thread.Sleep(50); 

                    //update how long we waited for an incoming event
                    sendHeartbeatMilisecond += 50;

                    //if we did not get an incoming event and we're playing a periodic heartbeat and 30 seconds has passed
                    if (Heartbeat && sendHeartbeatMilisecond >= 30000)
                    {
                        // Reset before sending so the next heartbeat is measured from now, not
                        // from when its ACK arrives.
                        sendHeartbeatMilisecond = 0;

                        bool bAck = false;
                        // Unlike events, the heartbeat is resent until acknowledged with no retry
                        // limit, so the sender blocks here while the receiver is silent.
                        do
                        {
                            // Stale bytes are dropped so an earlier leftover cannot be taken as
                            // this heartbeat's ACK.
                            port.DiscardInBuffer();

                            port.Write(HeartbeatMessage);

                            for (int i = 0; i < 20; i++)
                            {
                                Thread.Sleep(200);

                                if (port.BytesToRead > 0)
                                {
                                    int received = port.ReadByte();

                                    if (received == 6)  // ack came back
                                    {
                                        bAck = true;
                                        break;
                                    }

                                }
                            }
                        }
                        while (!bAck);
                    }
                }
            }
        }


        /// <summary>
        /// Waits up to four seconds for one read and treats it as an ACK only when its size matches
        /// the framing: one byte plain, or five bytes with header where the fifth is the ACK.
        /// </summary>
        private bool waitForAckTcp(NetworkStream stream)
        {
            bool bAck = false;
            byte[] bytResp = new byte[10];

            // A timeout surfaces as an exception that is logged and reported as no ACK.
            stream.ReadTimeout = 4000;

            try
            {
                int numBytesRead = stream.Read(bytResp, 0, 10);
                byte ackByte = 0;
                // A read of any other length, such as split or merged packets, yields ackByte 0
                // and counts as no ACK.
                if (!Header && numBytesRead == 1)
                {
                    ackByte = bytResp[0];
                }
                else if (Header && numBytesRead == 5)
                {
                    ackByte = bytResp[4];
                }

                if (ackByte == 6)
                {
                    bAck = true;
                }
            }
            catch (Exception exception)
            {
                conf.DebugWriteText(exception.Message);
            }

            return bAck;
        }

        /// <summary>
        /// Listens on all interfaces and serves one automation client at a time; when a connection
        /// fails the loop accepts the next client.
        /// </summary>
        private void ScanForItemsTcp()
        {
            TcpListener server = null;

            int sendHeartbeatMilisecond = 0;//keep track of how much time has passed since we sent a heartbeat message
            try
            {
                // Set the TcpListener on port configured for the Surgard.
                Int32 port = Int32.Parse(sPort);
                IPAddress localIpAddress = IPAddress.Any;

                server = new TcpListener(localIpAddress, port);

                server.Start();

                // Declared outside the accept loop so a message taken from the queue but not yet
                // sent survives a dropped connection and is resent to the next client.
                string currentMessage = string.Empty;

                //dispatch to Surgard
                while (true)
                {
                    TcpClient client = server.AcceptTcpClient();
                    // Linger off makes Close drop the socket at once rather than wait for unsent
                    // data.
                    client.LingerState = new LingerOption(false, 0);
                    NetworkStream stream = client.GetStream();

                    try
                    {
                        //dispatch to Surgard
                        while (true)
                        {
                            // Only pull a new item once the previous one has been sent or given
                            // up.
                            if (String.Empty == currentMessage)
                            {
                                currentMessage = getNextItemFromQ();
                            }

                            if (String.Empty != currentMessage)	// String is not empty
                            {
                                try
                                {
                                    int retries = 5; //initial value is retry count
                                    while (retries > 0)
                                    {
                                        retries--;

                                        byte[] bytMessage = SurGetBytes(currentMessage);
                                        stream.Write(bytMessage, 0, bytMessage.Length);

                                        if (waitForAckTcp(stream))
                                            break;
                                    }

                                    // Cleared after five attempts whether or not an ACK came, so
                                    // an unacknowledged message is dropped.
                                    currentMessage = String.Empty;
                                }
                                catch
                                {
                                    conf.DebugWriteText("Exception while send Surgard to remote sutomation software (tcp)");
                                    // A write failure leaves currentMessage set and ends this
                                    // connection, so the message is retried on the next client.
                                    break;
                                }
                            }
                            else
                            {
                                //pause for 50mili to rest the CPU
                                System.Threading.Thread.Sleep(50);

                                //update how long we waited for an incoming event
                                sendHeartbeatMilisecond += 50;

                                //if we did not get an incoming event and we're playing a periodic heartbeat and 30 seconds has passed
                                if (Heartbeat && sendHeartbeatMilisecond >= 30000)
                                {
                                    // Heartbeat is sent without the IP header even when Header is
                                    // on.
                                    byte[] bytMessage = Encoding.ASCII.GetBytes(HeartbeatMessage);

                                    bool bAck = false;
                                    // Endless until ACK; a socket error breaks out through the
                                    // outer catch and closes the client.
                                    do
                                    {
                                        stream.Write(bytMessage, 0, bytMessage.Length);
                                        bAck = waitForAckTcp(stream);
                                    }
                                    while (!bAck);

                                    sendHeartbeatMilisecond = 0;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        conf.DebugWriteText(e.Message);
                    }

                    // Reached only after the inner loop exits through an error.
                    client.Close();
                }
            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Surgard Tcp Socket Exception:" + ex.ToString());
            }
            finally
            {
                // Reached only if an error escapes the accept loop, or the port setting is not a
                // valid port; server is still null if the port parse threw first.
                if (server != null) server.Stop();
            }
        }


        /// <summary>
        /// create string to send to MLR-2
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>
        private string GetStringMLR2(CidEvent cid)
        {
            // MLR-2 format: "5", receiver, last line digit, space, "18", four account digits, E/R,
            // three event digits, "00", three zone digits, char 20.
            string rVal = "";

            rVal = rVal + ("5");										// Standard for all Communications
            rVal = rVal + (RR);											// Receiver number		
            // Only the final digit of the line number fits this format; an empty line value throws
            // here.
            rVal = rVal + (LLL.Substring(LLL.Length - 1));				// Line number
            rVal = rVal + (" ");										// Standard for all Communications
            rVal = rVal + ("18");										// Always 18
            // Pads to ten then keeps from index 6, e.g. "1234" gives "0000001234" and then "1234";
            // longer accounts keep their last four digits.
            rVal = rVal + (cid.Account.PadLeft(10, '0').Substring(6));	// The last four digits
            // EventID's first digit picks the qualifier: '1' is an event, anything else a restore;
            // the rest is the event code, e.g. "1130" gives "E130".
            if (cid.EventID[0] == '1') rVal = rVal + ("E"); else rVal = rVal + ("R"); // Event or Restore
            rVal = rVal + (cid.EventID.Substring(1));					// Event
            rVal = rVal + ("00");										// Always 00
            rVal = rVal + (cid.Zone.PadLeft(3, '0'));					// Zone code (3 Digits)
            rVal = rVal + (EndChar);											// <END> Character

            return rVal;
        }

        /// <summary>
        ///  create string to send to MLR-2E
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>

        private string GetStringMLR2E(CidEvent cid)
        {
            // "Q" "03" "002" " " "58" "225" "E" "132" "00" "001" char(20)
            string rVal = "";

            rVal = rVal + ("Q");										// Standard for all Communications
            rVal = rVal + (RR);											// Receiver number		
            // Unlike MLR-2, the full line value is used here.
            rVal = rVal + (LLL);										// Line number
            rVal = rVal + (" ");										// Standard for all Communications
            rVal = rVal + ("58");										// Always 58
            // Account keeps ten digits here; longer accounts are not truncated.
            rVal = rVal + (cid.Account.PadLeft(10, '0')); 				// Account for MLR-2E
            if (cid.EventID[0] == '1') rVal = rVal + ("E"); else rVal = rVal + ("R"); // Event or Restore
            rVal = rVal + (cid.EventID.Substring(1));					// Event
            rVal = rVal + ("00");										// Always 00
            rVal = rVal + (cid.Zone.PadLeft(3, '0'));					// Zone code (3 Digits)
            rVal = rVal + (EndChar);											// <END> Character

            return rVal;
        }


        /// <summary>
        /// With Header on, the ASCII message is copied into a 32-byte frame, longer when the
        /// message needs it, after a four-byte prefix whose last byte is the frame's length (0x20).
        /// </summary>
        private byte[] SurGetBytes(string Text)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] bytMessage = encoding.GetBytes(Text);

            if (!Header)
            {
                return bytMessage;

            }
            else  //if we need to add header
            {
                //Leaving the first 3 bytes as 0x00 (on i PC too)

                //Surgard IP Header for Receiver IP - Data 32 bytes, more for a longer message

                byte[] bytFrame = new byte[Math.Max(32, 4 + bytMessage.Length)];
                bytFrame[0] = 0x00;
                bytFrame[1] = 0x00;
                bytFrame[2] = 0x00;
                bytFrame[3] = (byte)bytFrame.Length;

                // Messages up to 28 bytes leave trailing zero bytes; longer ones, such as MLR-2E
                // with a three-digit line, make the frame longer.
                bytMessage.CopyTo(bytFrame, 4);

                return bytFrame;
            }
 
        }

        /// <summary>
        /// returns the event queue
        /// </summary>
        /// <returns></returns>
        public override ArrayList getQueue()
        {
            return CommQueue;
        }
    }
}
