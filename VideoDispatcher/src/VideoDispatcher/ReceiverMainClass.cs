/*
 * Runs the receiver's core: it creates the panel TCP server, the event server, the central-station
 * sender chosen by the configured protocol name, the e-mail sender and the two-way command server,
 * and then answers every HTTP request made to the built-in web server. Events reach the in-memory
 * EventRows list through addGuiRec, and FillLVList preloads that list from the database at
 * start-up. GetStream is the single HTTP entry point and routes on the request path. Start must
 * run first, because it creates conf and, through MyInit, every server that the later methods use.
 * DebugLines collects status text that the main web pages display.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using HTTPServer;
using IpReceiver;
using IpReceiver.CMSServers;

namespace VideoDispatcher
{
    public class ReceiverMainClass : interForm, Receiver, HTTPServer.IStreamProvider
    {
        /// <summary>
        /// Configuration and database access shared by every server created in MyInit. Several
        /// entry points create it on demand when it is still null.
        /// </summary>
        public ConfigDB conf;
        EventServer ES;
        CmsServer CMS;
        TCPServerTutorial.Server PanelServer;
        TwoWayServer server2WayCmd;
        CmsServer EmailServer;
        /// <summary>
        /// Status text shown on the main and units pages, where each CRLF becomes a br tag. It only
        /// ever grows.
        /// </summary>
        private StringBuilder DebugLines = new StringBuilder();
        /// <summary>
        /// Recent events, in arrival order, served to the web views. addGuiRec and FillLVList keep
        /// it at most conf.MaxLVLength rows long.
        /// </summary>
        private EventDictionary EventRows = new EventDictionary();
        private delegate void addGuiRecCallback(BaseEvent BE);
        /// <summary>
        /// Lets the event build its own row in EventRows and then trims the oldest rows until the
        /// count is back within conf.MaxLVLength. For example, with a limit of 100 and 101 rows,
        /// the loop runs once.
        /// </summary>
        public void addGuiRec(BaseEvent BE)
        {
            Console.Write("BE.addToGuiRec(LV1);\n");
            BE.addToGuiRec(EventRows, conf);

            while (EventRows.Count > conf.MaxLVLength)
            {
                EventRows.RemoveOldest();
            }
        }

        private delegate void AddDBRecCallback(BaseEvent BE);
        /// <summary>
        /// Hands the event to its own database write, using the current configuration.
        /// </summary>
        public void AddDBRec(BaseEvent BE)
        {

            BE.AddToDBRec(conf);
        }

        private delegate void AddItemCommQCallback(BaseEvent BE);
        /// <summary>
        /// Queues the event on the central-station sender and on the e-mail sender. Each one is
        /// skipped when it is null, for example before MyInit has run or after Shutdown.
        /// </summary>
        public void AddItem2ComQ(BaseEvent BE)
        {
            if (CMS != null)
            {
                CMS.AddToQ(BE);

            }
            if (EmailServer != null)
                EmailServer.AddToQ(BE);
        }

        public ReceiverMainClass()
        {
        }

        /// <summary>
        /// Drops the first character and the last ']' and then splits the rest on spaces. For
        /// example, "[A B C]" gives {"A","B","C"}. The input must contain a ']', because
        /// LastIndexOf returns -1 otherwise and Remove then throws.
        /// </summary>
        private string[] ZendavexString(string TXT)
        {
            string trimmed = TXT.Remove(0, 1);
            trimmed = trimmed.Remove(trimmed.LastIndexOf(']'), 1);
            return trimmed.Split(' ');
        }

        /// <summary>
        /// Connection and two-way state of a panel. Each value maps to a status icon in
        /// PanelRow.getPictureHtml.
        /// </summary>
        public enum TFeatureStatus
        {
            Connected,
            Disconnected,
            Supported,
            NotSupported
        }
        /// <summary>
        /// Keeps event rows two ways: a list in insertion order (oldest first) for trimming and
        /// incremental reads, and a dictionary keyed by Key+Date+Time for direct lookup. The two
        /// must be changed together, or RemoveOldest and GetLatestValues disagree with GetEvent.
        /// </summary>
        public class EventDictionary
        {
            private List<EventRow> m_OrderedEvents;
            private Dictionary<string, EventRow> m_Dictionary;

            public EventDictionary()
            {
                m_OrderedEvents = new List<EventRow>();
                m_Dictionary = new Dictionary<string, EventRow>();
            }

            /// <summary>
            /// The dictionary key joins the given key with the row's Date and Time. A row whose
            /// composite key already exists is ignored, so a duplicate never enters either
            /// collection. RemoveOldest rebuilds the key from eventRow.Key, so callers pass the
            /// row's own Key here.
            /// </summary>
            public void AddRow(string key, EventRow eventRow)
            {
                if (m_Dictionary.ContainsKey(key + eventRow.Date + eventRow.Time) == false)
                {
                    m_Dictionary.Add(key + eventRow.Date + eventRow.Time, eventRow);
                    m_OrderedEvents.Add(eventRow);
                }
            }

            /// <summary>
            /// Removes the row at index 0 of the list, the oldest one, and removes its dictionary
            /// entry only if that entry still points to the same row object. Does nothing when the
            /// list is empty.
            /// </summary>
            public void RemoveOldest()
            {
                if (Count > 0)
                {
                    EventRow toRemove = m_OrderedEvents[0];
                    m_OrderedEvents.RemoveAt(0);

                    string key = toRemove.Key + toRemove.Date + toRemove.Time;

                    if (m_Dictionary.ContainsKey(key) && m_Dictionary[key] == toRemove)
                    {
                        m_Dictionary.Remove(key);
                    }
                    else
                    {
                        //Bug.
                    }
                }
            }

            /// <summary>
            /// Walks from the newest row backwards and collects rows until one whose composite key
            /// equals fromItem. Each row is inserted at the front, so the result stays oldest
            /// first. For example, with rows k1,k2,k3 and fromItem k1, it returns [k2,k3]. An
            /// unknown or empty fromItem returns every row.
            /// </summary>
            public List<EventRow> GetLatestValues(string fromItem)
            {
                List<EventRow> returnValue = new List<EventRow>();

                for (int i = m_OrderedEvents.Count; i > 0; --i)
                {
                    EventRow toAdd = m_OrderedEvents[i - 1];
                    string key = toAdd.Key + toAdd.Date + toAdd.Time;
                    if (key != fromItem)
                        returnValue.Insert(0, toAdd);
                    else
                        break;
                }

                return returnValue;
            }

            public int Count
            {
                get { return m_OrderedEvents.Count; }
            }

            public bool ContainsKey(string key)
            {
                return m_Dictionary.ContainsKey(key);
            }

            public EventRow GetEvent(string key)
            {
                if (m_Dictionary.ContainsKey(key))
                    return m_Dictionary[key];
                else return null;
            }

            /// <summary>
            /// Looks up by Key alone, without Date and Time, and returns the newest matching row,
            /// or null when none matches.
            /// </summary>
            public EventRow this[string partialKey]
            {
                get
                {
                    for (int i = m_OrderedEvents.Count; i > 0; --i)
                    {
                        EventRow toTest = m_OrderedEvents[i - 1];

                        if (toTest.Key == partialKey)
                            return toTest;
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// One event as shown in the web event table. Date and Time are part of its identity in
        /// EventDictionary.
        /// </summary>
        public class EventRow
        {
            public bool PicsEvent;
            public List<string> Pics = new List<string>();
            public string Key;
            public string Date;
            public string Time;
            public string Account;
            public string EventId;
            public string Desc;
            public string DescId;
            public string MediaType;
            public string BackColor;
            public string FontColor;

            /// <summary>
            /// Builds an HTML link to the picture. The executable's folder is stripped from the
            /// path so the href is relative to the web root.
            /// </summary>
            public string GetPicLink(string picPath)
            {
                string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return " <a target=picsFrame href=\"" + picPath.Replace(assemblyPath, "") + "\">Pic</a> ";
            }

            /// <summary>
            /// Same path stripping as GetPicLink, but it returns a fixed-size 320x240 img tag.
            /// </summary>
            public string GetPic(string picPath)
            {
                string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return " <img width=320 height=240 src=\"" + picPath.Replace(assemblyPath, "") + "\"> ";
            }

            /// <summary>
            /// Strips the database file's folder from the picture path. This is the root from which
            /// GetStream serves plain .jpg requests. For example, with the database in D:\Data and
            /// a picture at D:\Data\p\a.jpg, it returns \p\a.jpg.
            /// </summary>
            public string GetRelativePicPath(string fullPicPath, string a_DbPath)
            {
                string dbPath = Path.GetDirectoryName(a_DbPath);
                return fullPicPath.Replace(dbPath, "");
            }

            /// <summary>
            /// Appends one row element with ten cells in a fixed order: Key, BackColor, FontColor,
            /// picture marker, Date, Time, Account, EventId, Desc, DescId. The page script that
            /// reads them depends on this order. Returns the composite key, which GetStream sends
            /// back as LastId. An empty Key writes nothing and returns an empty string.
            /// </summary>
            internal string GetAsXML(XmlNode parent)
            {
                if (string.Empty != Key)
                {
                    XmlNode eventrow = parent.AppendChild(parent.OwnerDocument.CreateElement("row"));
                    XmlNode eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    eventcell.InnerText = Key;
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    eventcell.InnerText = BackColor;
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    eventcell.InnerText = FontColor;
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    // The marker is stored as text, so the XML writer escapes the tag characters.
                    eventcell.InnerText = (PicsEvent != false) ? "<img src=\"/camera.bmp\">" : "&nbsp;";
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    eventcell.InnerText = Date;
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    eventcell.InnerText = Time;
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    eventcell.InnerText = Account;
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    eventcell.InnerText = EventId;
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    // An empty Desc or DescId is shown as "unknown" so the cell is never blank.
                    if (string.Empty != Desc)
                        eventcell.InnerText = Desc;
                    else
                        eventcell.InnerText = "unknown";                    
                    eventcell = eventrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    if (string.Empty != DescId)
                        eventcell.InnerText = DescId;
                    else
                        eventcell.InnerText = "unknown";
                    return this.Key + this.Date + this.Time;
                }
                else return string.Empty;
            }

        }

        private delegate void addEventCallback(BaseEvent BE);
        /// <summary>
        /// Queues the event on the event server. Any exception, including one from ES being null
        /// before MyInit or after Shutdown, is only logged.
        /// </summary>
        public void addEvent(BaseEvent ev)
        {
            try
            {
                ES.AddToQueue(ev);
            }
            catch (Exception e)
            {
                conf.DebugWriteText(e.Message);
            }
        }

        private delegate void addDebugLineCallback(String text);
        public void addDebugLine(String text)
        {
            DebugLines.AppendLine(text);
        }

        /// <summary>
        /// Checks reachability by sending one ICMP echo request to the SuperIPtarget address from
        /// the configuration and waiting up to 3 seconds for a reply. It returns true for any reply
        /// except a destination-unreachable one. It returns false on timeout or on any exception,
        /// for example a target address that does not parse.
        /// </summary>
        public bool checkInternetConnection()
        {
            if (null == conf)
            {
                conf = new ConfigDB(false);
            }

            String targetIp = conf.Query("Config", "VarName", "SuperIPtarget", "VarValue");
            bool returnValue = false;
            Socket host = null;

            try
            {
                int PacketSize = 1024;

                byte[] data = new byte[PacketSize];
                int nBytes;

                // A raw ICMP socket; Windows usually needs administrator rights to open one, and
                // the failure lands in the outer catch.
                host = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
                IPEndPoint IPep = new IPEndPoint(IPAddress.Parse(targetIp), 0);
                EndPoint Endep = IPep;

                ICMP packet = new ICMP();
                // Type 8 with code 0 is an ICMP echo request.
                packet.Type = 0x08;
                packet.Code = 0x00;
                // The checksum field is zeroed before getChecksum, because the checksum is
                // computed over the whole message including that field.
                packet.Checksum = 0;
                // The first four message bytes hold the echo identifier and sequence number, both
                // 1. The payload text follows at offset 4.
                Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, packet.Message, 0, 2);
                Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, packet.Message, 2, 2);
                data = Encoding.ASCII.GetBytes("Stupid ICMP message");
                Buffer.BlockCopy(data, 0, packet.Message, 4, data.Length);
                packet.MessageSize = data.Length + 4;
                // MessageSize counts the identifier, sequence and payload. The extra 4 bytes cover
                // the type, code and checksum fields at the front of the packet.
                int pingPacketSize = packet.MessageSize + 4;
                packet.Checksum = packet.getChecksum();

                host.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);

                host.SendTo(packet.getBytes(), pingPacketSize, SocketFlags.None, IPep);

                try
                {
                    data = new byte[PacketSize];
                    nBytes = host.ReceiveFrom(data, ref Endep);
                    // The reply starts with a 20-byte IPv4 header, so byte 20 is the ICMP type,
                    // and type 3 means destination unreachable.
                    if (data[20] == 3)
                    {
                        returnValue = false;
                    }
                    else
                    {
                        returnValue = true;
                    }
                }
                catch (SocketException)
                {
                    System.Console.WriteLine("No response from remote host");
                }
                host.Close();
            }
            catch (Exception ex)
            {
                conf.DebugWriteText(ex.Message);
                if (host != null) host.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// The entry point for a running receiver. It always replaces conf with a fresh
        /// configuration, and it starts the servers only if VidDisp.mdb exists in conf.DBPath.
        /// Otherwise it only records a status line, and every server field stays null.
        /// </summary>
        public void Start()
        {
            conf = new ConfigDB(false);

            try
            {
                FileInfo DbFI = new FileInfo(conf.DBPath + "\\VidDisp.mdb");
                if (!DbFI.Exists)
                {
                    DebugLines.AppendLine("Can not find Database in the folder");
                }
                else
                {
                    MyInit();
                }
            }
            catch (Exception ex)
            {
                DebugLines.AppendLine("Exception in Form Load Procedure");
                conf.DebugWriteText("Exeption during Start Receiver: " + ex.Message);
            }
        }

        /// <summary>
        /// Preloads EventRows from up to conf.MaxLVLength rows of tblIN. Columns are matched by
        /// lowercase name, so their order in the table does not matter. Rows are added from the
        /// last index down to 0, so the row at index 0 of the result ends up newest in EventRows.
        /// </summary>
        private void FillLVList()
        {
            string[] TimeSplited;
            TDB DB = new TDB(conf);
            int i;

            try
            {
                // A failure in the size check is only logged, and loading still goes on.
                DB.checkDbSize();
            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in FillLVList(): " + ex.Message);
            }

            System.Data.DataRowCollection TableRows = DB.FillLVFromDb("tblIN", conf.MaxLVLength);

            System.Data.DataRow TableRow;

            // A single CidEvent is reused only to look up colours and source descriptions for each
            // row's EventID and source.
            CidEvent TempEvent = new CidEvent(conf);

            for (int RowIndex = TableRows.Count - 1; RowIndex >= 0; RowIndex--)
            {
                TableRow = TableRows[RowIndex];
                EventRow currentRow = new EventRow();

                for (i = 0; i < TableRow.Table.Columns.Count; i++)
                {
                    switch (TableRow.Table.Columns[i].ColumnName.ToLower())
                    {
                        case "key":
                            currentRow.Key = TableRow[i].ToString();
                            break;
                        case "account":
                            currentRow.Account = TableRow[i].ToString();
                            break;
                        case "time":
                            // A time value with more than two space-separated parts joins all but
                            // the last part with '/' as Date and keeps the last part as Time. For
                            // example, "a b c t" gives Date "a/b/c" and Time "t". Two parts give
                            // Date and Time directly. The '/' here is why GetStream turns '\' back
                            // into '/' in the ids it receives.
                            TimeSplited = TableRow[i].ToString().Split(' ');
                            if (TimeSplited.Length > 2)
                            {
                                currentRow.Date = String.Empty;
                                for (int j = 0; j < TimeSplited.Length - 1; j++)
                                {
                                    currentRow.Date += TimeSplited[j] + "/";
                                }
                                currentRow.Date = currentRow.Date.Remove(currentRow.Date.Length - 1);

                                currentRow.Time = TimeSplited[TimeSplited.Length - 1];
                            }
                            else
                            {
                                currentRow.Date = TimeSplited[0];
                                currentRow.Time = TimeSplited[1];
                            }
                            break;
                        case "eventid":
                            TempEvent.EventID = TableRow[i].ToString();
                            // The colour text has its "Color [" prefix and its "]" removed. For
                            // example, "Color [Red]" becomes "Red".
                            currentRow.BackColor = TempEvent.BackColor.ToString().Replace("Color [", "").Replace("]", "");
                            currentRow.FontColor = TempEvent.FontColor.ToString().Replace("Color [", "").Replace("]", "");

                            currentRow.EventId = Strings.GetFromText("DB", conf.Query("CidCodes", "Code", TableRow[i].ToString(), "Desc"));
                            break;
                        case "source":
                            string source = TableRow[i].ToString();
                            currentRow.Desc = TempEvent.GetSourceDesc(source, "Desc");
                            currentRow.DescId = TempEvent.GetSourceDesc(source, "DescID");
                            break;
                        case "jpg":
                            // Picture paths are comma separated, and empty entries are skipped.
                            // PicsEvent is set whenever the column is non-empty, even if every
                            // entry is empty, as in ",".
                            if (TableRow[i].ToString() != "")
                            {
                                string[] pix = TableRow[i].ToString().Split(',');
                                for (int j = 0; j < pix.Length; j++)
                                {
                                    String currentPic = pix[j];
                                    if (currentPic == "")
                                        continue;
                                    currentRow.Pics.Add(currentPic);
                                }
                                currentRow.PicsEvent = true;
                            }
                            break;
                        default:
                            break;
                    }
                }
                EventRows.AddRow(currentRow.Key, currentRow);
            }
        }

        /// <summary>
        /// Builds the servers in dependency order: the panel server first, because the event
        /// server, one central-station sender and the two-way server take it. The central-station
        /// sender must exist before the two-way server, which takes it. Then the server address is
        /// written to the status text, the event list is preloaded, and the database tables are
        /// adjusted.
        /// </summary>
        private void MyInit()
        {
            conf.DebugWriteText("######## App Started ########");
            PanelServer = new TCPServerTutorial.Server(this, conf);
            ES = new EventServer(this, PanelServer, conf);
            EmailServer = new CommServerEmailSender(conf);

            String prot = conf.Query("Config", "VarName", "ProtocolName", "VarValue");
            // Picks the central-station sender class from the configured protocol name. Some names
            // share a class. A name that matches no case leaves CMS null, and the two-way server
            // then receives null.
            switch (prot)
            {
                case "Bold Manitu":
                case "ENAI":
                    CMS = new CommServerManitu(conf);
                    break;
                case "IBS":
                    CMS = new CommServerIBS(conf);
                    break;
                case "Ademco 685":
                    CMS = new CommServerAdemco685(conf);
                    break;
                case "MTXML": // yes, they are the same
                case "Softguard":
                    CMS = new CommServerMTXML(conf, PanelServer);
                    break;
                case "Surgard":
                    CMS = new CommServerSurgard(conf);
                    break;
                case "Sentinel":
                    CMS = new CommServerSentinel(conf);
                    break;
            }

            server2WayCmd = new TwoWayServer(CMS, PanelServer, conf);
            DebugLines.AppendLine(Strings.Get("Web", "Server_IP_address") +": " + GetIp() + "  " + Strings.Get("Web", "Port") + ": " + conf.PortNo);

            FillLVList();

            TDB MyDB = new TDB(conf);
            MyDB.AlterTimeLength();
            MyDB.addTwoWayCmdTable();
        }


        /// <summary>
        /// Like AddItem2ComQ, but it calls CMS without a null check. Any failure there, including a
        /// null CMS, is logged, and the e-mail sender is still queued.
        /// </summary>
        public void AddItemCommQ(BaseEvent BE)
        {
            try
            {
                CMS.AddToQ(BE);
            }
            catch (Exception ex) { conf.DebugWriteText("AddItemCommQ: " + ex.Message); }
            if (EmailServer != null)
                EmailServer.AddToQ(BE);
        }

        delegate void AddItemToCommQCallBack(BaseEvent BE);

        /// <summary>
        /// Passes the command to the central-station sender when one exists. Exceptions are logged,
        /// not rethrown.
        /// </summary>
        public void CustomCmsCommand(CustomCommandEnum Command)
        {
            try
            {
                if (null != CMS)
                {
                    CMS.CustomCommand(Command, conf);
                }
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in Receiver.CustomCmsCommand: " + e.Message);
            }
        }

        /// <summary>
        /// Shows the settings dialog modally. On OK it reloads conf so the new settings are read.
        /// Servers already built in MyInit keep the configuration object they were given.
        /// </summary>
        public DialogResult ShowConfig()
        {
            if (null == conf)
            {
                conf = new ConfigDB(false);
            }

            Init frmInit = new Init(conf, true);
            DialogResult r = frmInit.ShowDialog();
            if (r == DialogResult.OK) conf = new ConfigDB(false);
            return r;
        }

        /// <summary>
        /// Shows the e-mail settings dialog modally, and creates conf first if none exists yet.
        /// </summary>
        public void ShowEmailSettings()
        {
            if (null == conf)
            {
                conf = new ConfigDB(false);
            }

            EmailForm frmEmail = new EmailForm(conf);
            frmEmail.ShowDialog();
        }

        string GetIp()
        {
            string strIpAddress = "127.0.0.1";
            try
            {
                string strHostString = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry ipEntry = System.Net.Dns.GetHostEntry(strHostString);
                System.Net.IPAddress[] addr = ipEntry.AddressList;

                foreach (System.Net.IPAddress ip in addr)
                {
                    Debug.Write(ip.AddressFamily);
                    if (ip.ToString() != "0.0.0.0" && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        strIpAddress = ip.ToString();
                }

            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in GetIp : " + ex.Message);
            }

            return strIpAddress;
        }

        /// <summary>
        /// Only drops the references to the servers; it calls nothing on them. Later queueing calls
        /// then skip the null servers or log the failure.
        /// </summary>
        public void Shutdown()
        {
            PanelServer = null;
            ES = null;
            CMS = null;
            EmailServer = null;
        }


        /// <summary>
        /// Encodes with ASCII, so characters outside ASCII become '?' before Base64.
        /// </summary>
        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes
                  = System.Text.Encoding.ASCII.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Throws FormatException on text that is not Base64. GetStream catches this and treats the
        /// request as not logged in.
        /// </summary>
        public static string DecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes
                = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
        }

        /// <summary>
        /// Answers one HTTP request. identifier is the request path with '\' as the separator. It
        /// writes the response into a MemoryStream and rewinds it before returning. The branch
        /// order matters: favicon first, then video files for admin, then a 401 for every other
        /// request without admin credentials. Every later branch therefore serves admin only.
        /// Branches that set SupressHeaders write their own status line and headers; the others
        /// write only a body.
        /// </summary>
        public Stream GetStream(HttpProcessor processor, string identifier)
        {
            String virtualdir = conf.Query("Config", "VarName", "IBSVirtualDir", "VarValue");

            MemoryStream ms = new MemoryStream();
            // The encoding is UTF-8 without a byte-order mark. Content-Length values below are
            // computed with Encoding.UTF8.GetByteCount, which counts no BOM, so a BOM would make
            // the body longer than declared.
            StreamWriter bw = new StreamWriter(ms, new UTF8Encoding(false));

            bool isAdmin = false;

            // Basic credentials are decoded as ASCII "user:password". Only the user name "admin",
            // in any case, with the stored Admin password sets isAdmin. A header without a colon
            // throws on up[1], and the catch leaves isAdmin false.
            if (processor.headers.ContainsKey("Authorization"))
            {
                try
                {
                    string credentials = DecodeFrom64(((string)processor.headers["Authorization"]).Replace("Basic", "").Trim());
                    string[] up = credentials.Split(':');

                    if (up[0].ToLower() == "admin" && up[1] == conf.GetLoginPassword("Admin"))
                    {
                        isAdmin = true;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.Print(ex.Message);
                }
            }

            if (identifier == "\\favicon.ico")
            {
                processor.writeError(404, "Page not found!");
            }

            else if (isAdmin && identifier.StartsWith("\\" + virtualdir + "\\"))
            {
                // Strips the virtual folder prefix, so "\dir\clip.avi" becomes "clip.avi".
                // GetPathInside then rejects any name that resolves outside the configured video
                // folder, and that exception lands in the catch below.
                string file = identifier.Replace("\\" + virtualdir + "\\", "");
                string ibsvideopath = conf.Query("Config", "VarName", "IBSfolder", "VarValue");

                try
                {
                    FileStream fs = System.IO.File.Open(GetPathInside(ibsvideopath, ibsvideopath + "\\" + file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    processor.SupressHeaders = true;
                    bw.Write("HTTP/1.0 200 OK\r\n");
                    string MimeType = "video/x-msvideo";

                    bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + fs.Length + "\r\n");

                    if (processor.keepAlive)
                    {
                        bw.Write("Connection: Keep-Alive\r\n");
                    }
                    else
                    {
                        bw.Write("Connection: close\r\n");
                    }

                    bw.Write("Cache-Control: no-cache\r\n");

                    // blank line
                    bw.Write("\r\n");
                    // The writer is flushed before raw bytes go straight into ms. Otherwise the
                    // buffered header text would reach the stream after the file bytes.
                    bw.Flush();

                    byte[] dBytes = new byte[10000];

                    int iBytesRead = 0;

                    // Copies the file in 10000-byte blocks until Read returns 0. The whole file
                    // ends up in memory before the response is sent.
                    do
                    {
                        iBytesRead = fs.Read(dBytes, 0, dBytes.Length);
                        ms.Write(dBytes, 0, iBytesRead);
                        ms.Flush();
                    }
                    while (iBytesRead > 0);

                    fs.Close();

                }
                catch { bw.Write("Can't open: " + ibsvideopath + "\\" + file); bw.Flush(); }
            }

            else if (!isAdmin)
            {
                processor.SupressHeaders = true;

                // Any request without admin credentials ends here. The WWW-Authenticate header
                // makes the browser ask for a user name and password.
                bw.WriteLine("HTTP/1.1 401 Authorization Required");
                bw.WriteLine("Server: HTTPd/1.0");
                bw.WriteLine("Date: Sat, 27 Nov 2004 10:18:15 GMT");
                bw.WriteLine("WWW-Authenticate: Basic realm=\"" + Strings.Get("Web", "AppName") + "\"");
                bw.WriteLine("Content-Type: text/html");
                bw.WriteLine("Content-Length: 315");
                bw.WriteLine("");
                bw.WriteLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\"");
                bw.WriteLine(" \"http://www.w3.org/TR/1999/REC-html401-19991224/loose.dtd\">");
                bw.WriteLine("<HTML>");
                bw.WriteLine("  <HEAD>");
                bw.WriteLine("      <TITLE>" + Strings.Get("Web", "Error") + "</TITLE>");
                bw.WriteLine("      <META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=ISO-8859-1\">");
                bw.WriteLine("  </HEAD>");
                bw.WriteLine("  <BODY><H1>" + Strings.Get("Web", "Unauthorized") + "</H1></BODY>");
                bw.WriteLine("</HTML>");
                bw.Flush();
            }

            else if (identifier == "\\" + virtualdir)
            {
                // Lists the video folder as an HTML table, with each name linked under the virtual
                // folder and sizes formatted by GetFileSize. A folder that cannot be read produces
                // a one-line error text instead.
                string ibsvideopath = conf.Query("Config", "VarName", "IBSfolder", "VarValue");

                try
                {
                    string[] files = System.IO.Directory.GetFiles(ibsvideopath);
                    bw.WriteLine("<html><head><title>" + Strings.Get("Web", "IBS_Videos") + "</title></head><body style=\"font-family:arial\"><table cellpadding=\"4\">");
                    bw.WriteLine("<tr><th>" + Strings.Get("Web", "Name") + "</th><th>" + Strings.Get("Web", "Size") + "</th><th>" + Strings.Get("Web", "Date_Created") + "</th></tr>");

                    foreach (string file in files)
                    {
                        FileInfo info = new FileInfo(file);
                        bw.WriteLine("<tr><td><a href=\"/" + virtualdir + "/" + Path.GetFileName(file) + "\">" + Path.GetFileName(file) + "</a></td><td align=\"right\">" + GetFileSize(info.Length) + "</td><td>" + info.CreationTime + "</td></tr>");

                    }
                    bw.WriteLine("</table></body></html>");

                }
                catch { bw.Write(Strings.Get("Web", "Invalid_path") + ": " + ibsvideopath); }

                bw.Flush();
            }

            else if (identifier.ToLower().EndsWith(".thumb.jpg"))
            {
                // Maps "name.thumb.jpg" to "name.JPG". For example, "\p\a.thumb.jpg" becomes
                // "\p\a.JPG". It then loads that file from the executable's folder and scales it
                // to 160x120. The thumbnail is encoded in memory first so its length is known
                // before the Content-Length header is written.
                identifier = identifier.Remove(identifier.Length - ".THUMB.JPG".Length) + ".JPG";
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                String assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);


                String MimeType = "image/jpg";

                Image bmp = Image.FromFile(GetPathInside(assemblyPath, assemblyPath + identifier));
                Bitmap toSend = new Bitmap(bmp, new Size(160, 120));

                MemoryStream thumbStream = new MemoryStream();
                toSend.Save(thumbStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                toSend.Dispose();
                bmp.Dispose();


                bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + thumbStream.Length + "\r\n");

                if (processor.keepAlive)
                {
                    bw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    bw.Write("Connection: close\r\n");
                }

                bw.Write("Cache-Control: no-cache\r\n");
                // blank line
                bw.Write("\r\n");
                bw.Flush();

                ms.Write(thumbStream.ToArray(), 0, (int)thumbStream.Length);
                ms.Flush();
            }
            else if (identifier == "\\Logo2.gif")
            {
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                String assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // A fixed file name next to the executable, sent with the same header-then-bytes
                // pattern as the video branch.
                FileStream fs = System.IO.File.Open(assemblyPath + identifier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                String MimeType = "image/gif";

                bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + fs.Length + "\r\n");

                if (processor.keepAlive)
                {
                    bw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    bw.Write("Connection: close\r\n");
                }

                bw.Write("Cache-Control: no-cache\r\n");
                // blank line
                bw.Write("\r\n");
                bw.Flush();

                byte[] dBytes = new byte[10000];

                int iBytesRead = 0;

                do
                {
                    iBytesRead = fs.Read(dBytes, 0, dBytes.Length);
                    ms.Write(dBytes, 0, iBytesRead);
                    ms.Flush();
                }
                while (iBytesRead > 0);

                fs.Close();
            }

            else if (identifier == "\\camera.bmp" || identifier.EndsWith(".png"))
            {
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                String assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The bitmap and the .png status icons used by the page scripts are served from
                // the executable's folder, limited to it by GetPathInside.
                FileStream fs = System.IO.File.Open(GetPathInside(assemblyPath, assemblyPath + identifier), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                String MimeType = identifier.EndsWith(".png") ? "image/png" : "image/bmp";

                bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + fs.Length + "\r\n");

                if (processor.keepAlive)
                {
                    bw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    bw.Write("Connection: close\r\n");
                }

                bw.Write("Cache-Control: no-cache\r\n");
                // blank line
                bw.Write("\r\n");
                bw.Flush();

                byte[] dBytes = new byte[10000];

                int iBytesRead = 0;

                do
                {
                    iBytesRead = fs.Read(dBytes, 0, dBytes.Length);
                    ms.Write(dBytes, 0, iBytesRead);
                    ms.Flush();
                }
                while (iBytesRead > 0);

                fs.Close();
            }

            else if (identifier.ToLower().EndsWith(".jpg"))
            {
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                // Full-size .jpg files are served relative to the database file's folder, not the
                // executable's. This matches the paths GetRelativePicPath produces.
                String assemblyPath = Path.GetDirectoryName(this.conf.DBPath);
                FileStream fs = System.IO.File.Open(GetPathInside(assemblyPath, assemblyPath + identifier), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                String MimeType = "image/jpg";

                bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + fs.Length + "\r\n");

                if (processor.keepAlive)
                {
                    bw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    bw.Write("Connection: close\r\n");
                }

                bw.Write("Cache-Control: no-cache\r\n");
                // blank line
                bw.Write("\r\n");
                bw.Flush();

                byte[] dBytes = new byte[10000];

                int iBytesRead = 0;

                do
                {
                    iBytesRead = fs.Read(dBytes, 0, dBytes.Length);
                    ms.Write(dBytes, 0, iBytesRead);
                    ms.Flush();
                }
                while (iBytesRead > 0);

                fs.Close();
            }

            else if (identifier.StartsWith("\\GetData"))
            {
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                String MimeType = "text/xml";

                String lastId = "";
                try
                {
                    // Reads the value after the first '=' of the query. For example,
                    // "\GetData?id=k" gives "k". A request without a query throws, which leaves
                    // lastId empty so every buffered row is sent. Backslashes are turned back into
                    // the '/' used in Date.
                    lastId = identifier.Split('?')[1].Split('=')[1];
                    lastId = lastId.Replace("\\", "/");
                }
                catch { /*No Id.*/ }

                List<EventRow> RowsToSend = EventRows.GetLatestValues(lastId);

                // LastId stays equal to the incoming id when no new row is written, so the client
                // asks again from the same point.
                string newlyAddedLastRow = lastId;

                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xmlNode = xmlDoc.AppendChild(xmlDoc.CreateElement("root"));
                XmlNode childNode = xmlNode.AppendChild(xmlDoc.CreateElement("data"));

                foreach(EventRow item in RowsToSend)
                {
                    string row = item.GetAsXML(childNode);

                    if (string.Empty != row)
                        newlyAddedLastRow = row;
                }

                XmlAttribute attribute = xmlNode.Attributes.Append(xmlDoc.CreateAttribute("LastId"));
                attribute.Value = newlyAddedLastRow;

                bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(xmlDoc.OuterXml) + "\r\n");

                if (processor.keepAlive)
                {
                    bw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    bw.Write("Connection: close\r\n");
                }

                bw.Write("Cache-Control: no-cache\r\n");
                bw.Write("Expires: Fri, 30 Oct 1998 14:19:41 GMT\r\n");

                // blank line
                bw.Write("\r\n");

                bw.Flush();
                // The body goes through the same UTF-8 writer whose byte count was declared in
                // Content-Length above.
                bw.Write(xmlDoc.OuterXml);
                bw.Flush();
            }
            else if (identifier == "\\AjaxView")
            {
                // The event table page comes from an embedded template with its placeholders
                // filled in. Its row limit is the same MaxLVLength that bounds EventRows.
                bw.Write(IpReceiver.Properties.Resources.eventTable.Replace("_Connection_Lost_", Strings.Get("Web", "Connection_Lost")).Replace("_MAX_ROW_COUNT_", conf.MaxLVLength.ToString()));
                bw.Flush();
            }
            else if (identifier.StartsWith("\\PicsPage"))
            {
                string lastId = "";
                try
                {
                    // Same id parsing as GetData. The id is the composite Key+Date+Time key, so
                    // GetEvent can find the row directly.
                    lastId = identifier.Split('?')[1].Split('=')[1];
                    lastId = lastId.Replace("\\", "/");
                }
                catch { /*No Id.*/ }

                string toWrite = string.Empty;
                if (EventRows.ContainsKey(lastId))
                {
                    EventRow row = EventRows.GetEvent(lastId);
                    if (row.PicsEvent)
                    {
                        toWrite = IpReceiver.Properties.Resources.picsPage;

                        // With fewer than 3 pictures, a 10-second refresh is inserted into the
                        // template's meta tag, so the page reloads until the remaining pictures
                        // arrive.
                        if (row.Pics.Count < 3)
                        {
                            toWrite = toWrite.Replace("meta ", "meta http-equiv=\"refresh\" content=\"10\"");
                        }

                        // Each picture fills one template slot, chosen by the prefix of its file
                        // name. A slot with no matching picture keeps its placeholder text. An
                        // unknown id, or a row without pictures, gives an empty body.
                        foreach (string s in row.Pics)
                        {
                            string picPath = row.GetRelativePicPath(s, conf.DBPath);
                            string fileName = Path.GetFileName(picPath).ToLower();
                            if (fileName.StartsWith("prealarm"))
                                toWrite = toWrite.Replace("PreAlarmImgPath", picPath);
                            else if (fileName.ToLower().StartsWith("postalarm"))
                                toWrite = toWrite.Replace("PostAlarmImgPath", picPath);
                            else if (fileName.ToLower().StartsWith("alarm"))
                                toWrite = toWrite.Replace("TheAlarmImgPath", picPath);
                        }
                    }
                }

                bw.Write(toWrite);
                bw.Flush();
            }
            else if (identifier == "\\")
            {
                // Fills the main page template with the status text, with each CRLF turned into a
                // br tag, and with localized labels.
                string toWrite = IpReceiver.Properties.Resources.mainScreen.Replace("SET_SERVER_STATUS_MESSAGE_HERE",
                    DebugLines.ToString().Replace("\r\n", "<br>")).Replace("_App_Name_", Strings.Get("Web", "AppName")).Replace("_Company_Name_", Strings.Get("Web", "Company_Name")).Replace("_Events_", Strings.Get("Web", "Events")).Replace("_Copyright_", Strings.Get("Web", "Copyright")).Replace("_Date_", Strings.Get("Web", "Date")).Replace("_Time_", Strings.Get("Web", "Time")).Replace("_Account_", Strings.Get("Web", "Account")).Replace("_Type_", Strings.Get("Web", "Type")).Replace("_Source_", Strings.Get("Web", "Source")).Replace("_Logo_", "Logo2.gif").Replace("_ID_", Strings.Get("Web", "ID"));
                toWrite = toWrite.Replace("__VERSION__", string.Format(Strings.Get("Web", "Version") + " {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));

                bw.Write(toWrite);
                bw.Flush();
            }
            else if (identifier.ToLower().Equals("\\units"))
            {
                // Placeholders are replaced in sequence, so the longer names must come first.
                // "_NOT_SUPPORTED_" is replaced before "_SUPPORTED_", and "_DISCONNECTED_" before
                // "_CONNECTED_". Reversed, the shorter pattern would consume part of the longer
                // placeholder.
                string toWrite = IpReceiver.Properties.Resources.panelsTabMainScreen.Replace("SET_SERVER_STATUS_MESSAGE_HERE",
                    DebugLines.ToString().Replace("\r\n", "<br>"))
                                          .Replace("_Company_Name_", Strings.Get("Web", "Company_Name"))
                                          .Replace("_App_Name_", Strings.Get("Web", "AppName"))
                                          .Replace("_Units_", Strings.Get("Web", "Units"))
                                          .Replace("_Copyright_", Strings.Get("Web", "Copyright"))
                                          .Replace("_Type_", Strings.Get("Web", "SystemType"))
                                          .Replace("_Account_", Strings.Get("Web", "Account"))
                                          .Replace("_Last_IP_Address_", Strings.Get("Web", "Last_IP_Address"))
                                          .Replace("_Session_Open_", Strings.Get("Web", "Session_Open"))
                                          .Replace("_2_Way_", Strings.Get("Web", "Two_Way"))
                                          .Replace("_Date_Time_", Strings.Get("Web", "Date_Time"))
                                          .Replace("_Command_", Strings.Get("Web", "Command"))
                                          .Replace("_Status_", Strings.Get("Web", "Status"))
                                          .Replace("_Logo_", "Logo2.gif")
                                          .Replace("_ID_", Strings.Get("Web", "ID"))
                                          .Replace("_LEGEND_", Strings.Get("Web", "Legend"))
                                          .Replace("_NOT_SUPPORTED_", Strings.Get("Web", "Not_Supported"))
                                          .Replace("_SUPPORTED_", Strings.Get("Web", "Supported"))
                                          .Replace("_CONNECTED_", Strings.Get("Web", "Connected"))
                                          .Replace("_DISCONNECTED_", Strings.Get("Web", "Disconnected"))
                                          .Replace("_ALARMVIEW_", Strings.Get("Web", "AlarmView"))
                                          .Replace("_GUARDIAN_", Strings.Get("Web", "Guardian"))
                                          .Replace("_AVR_", Strings.Get("Web", "AVR"))
                                          .Replace("_Remote_Connection_", Strings.Get("Web", "Remote_Connection"))
                                          .Replace("_IP_", Strings.Get("Web", "IP_"))
                                          .Replace("_Port_", Strings.Get("Web", "Port_"))
                                          .Replace("_Send_", Strings.Get("Web", "Send"))
                                          .Replace("DEFAULT_IP", conf.RemoteConnection_IpAddress)
                                          .Replace("DEFAULT_PORT", conf.RemoteConnection_Port);
                toWrite = toWrite.Replace("__VERSION__", string.Format(Strings.Get("Web", "Version") + " {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));

                bw.Write(toWrite);
                bw.Flush();
            }
            else if (identifier == "\\panelsView")
            {
                bw.Write(IpReceiver.Properties.Resources.unitsTable.Replace("_Connection_Lost_", Strings.Get("Web", "Connection_Lost")));
                bw.Flush();
            }
            else if (identifier.StartsWith("\\commandsView"))
            {
                bw.Write(IpReceiver.Properties.Resources.commandsTable.Replace("_Connection_Lost_", Strings.Get("Web", "Connection_Lost")));
                bw.Flush();
            }
            else if (identifier == "\\GetUnits")
            {
                // supress this web server do not adding any headers to sending data
				// Required in Response
				// HTTP/1.0 200 OK
				// Content-Type: text/xml
				// Content-Length:  n 		where n - is length of outer html of xml document
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                String MimeType = "text/xml";

                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xmlNode = xmlDoc.AppendChild(xmlDoc.CreateElement("root"));
                XmlNode childNode = xmlNode.AppendChild(xmlDoc.CreateElement("data"));

                // One XML row per unit. GetPanelRows combines the stored unit data with the live
                // sessions on the panel server.
                foreach (PanelRow row in GetPanelRows())
                {
                    row.AddToXML(childNode);
                }

                bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(xmlDoc.OuterXml) + "\r\n");

                if (processor.keepAlive)
                {
                    bw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    bw.Write("Connection: close\r\n");
                }

                bw.Write("Cache-Control: no-cache\r\n");
                bw.Write("Expires: Fri, 30 Oct 1998 14:19:41 GMT\r\n");

                // blank line
                bw.Write("\r\n");

                bw.Flush();
                bw.Write(xmlDoc.OuterXml);
                bw.Flush();
            }
            else if (identifier.StartsWith("\\GetCommands"))
            {
                // supress this web server do not adding any headers to sending data
                // Required in Response
                // HTTP/1.0 200 OK
                // Content-Type: text/xml
                // Content-Length:  n 		where n - is length of outer html of xml document
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                String MimeType = "text/xml";

                // get account Id
                string accountId = "";
                try
                {
                    // The account id is the value after the first '=' of the query.
                    accountId = identifier.Split('?')[1].Split('=')[1];
                }
                catch { /*No Id.*/ }

                if (string.IsNullOrEmpty(accountId))
                {
                    // Without an account id this returns early. The status line is still in the
                    // writer's buffer and was never flushed, so nothing has reached ms.
                    return ms;
                }

                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xmlNode = xmlDoc.AppendChild(xmlDoc.CreateElement("root"));
                XmlNode childNode = xmlNode.AppendChild(xmlDoc.CreateElement("data"));

                List<CommandRow> commands = GetCommandRows(accountId);
                foreach (CommandRow row in commands)
                {
                    row.AddToXML(childNode);
                }

                bw.Write("Content-Type: " + MimeType + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(xmlDoc.OuterXml) + "\r\n");

                if (processor.keepAlive)
                {
                    bw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    bw.Write("Connection: close\r\n");
                }

                bw.Write("Cache-Control: no-cache\r\n");
                bw.Write("Expires: Fri, 30 Oct 1998 14:19:41 GMT\r\n");

                // blank line
                bw.Write("\r\n");

                bw.Flush();
                bw.Write(xmlDoc.OuterXml);
                bw.Flush();
            }
            else if (identifier.StartsWith("\\RemConnect"))
            {
                processor.SupressHeaders = true;
                bw.Write("HTTP/1.0 200 OK\r\n");

                // Expects a query such as "AccountId=123&Ip=...&Port=80". A request without '?'
                // throws here and is not caught in this method. The account is padded to 8 digits,
                // so "123" becomes "00000123", and the port to 5 digits, so "80" becomes "00080".
                // The resulting remote-connection command is then queued on the two-way server.
                string getLine = identifier.Split('?')[1];
                string[] vars = getLine.Split('&');

                string accountId = getParamValue(vars, "AccountId");
                accountId = accountId.PadLeft(8, '0');

                string ipAddress = getParamValue(vars, "Ip");

                ipAddress = Gprs2WayCommand.NormalizeIpAddressForPanel(ipAddress);

                string port = getParamValue(vars, "Port");
                port = port.PadLeft(5, '0');

                Gprs2WayCommand cmd = new Gprs2WayCmdRemoteConnection(accountId, ipAddress, port);

                server2WayCmd.AddCommandToQ(cmd);
            }
            else
            {
                processor.writeError(404, Strings.Get("Web", "Page_not_found"));
            }
            ms.Position = 0;

            return ms;
            
        }

        private string getParamValue(string[] a_Params, string a_ParamName)
        {
            string value = string.Empty;

            foreach (string param in a_Params)
            {
                if (param.Contains(a_ParamName + "="))
                {
                    value = param.Substring(a_ParamName.Length + 1);
                    break;
                }
            }

            return value;
        }

        /// <summary>
        /// Resolves both paths and accepts the request only if it lies under the base folder,
        /// ignoring case. Otherwise it throws UnauthorizedAccessException. The trailing '\' added
        /// to the base keeps a sibling folder from passing: with base C:\a, the path C:\ab\x fails
        /// because it does not start with C:\a\. Any ".." segments are resolved before the
        /// comparison.
        /// </summary>
        private static string GetPathInside(string a_BaseFolder, string a_Path)
        {
            string root = Path.GetFullPath(a_BaseFolder + "\\");
            string full = Path.GetFullPath(a_Path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Requested path is outside the base folder.");
            }
            return full;
        }

        #region panel Row 

        /// <summary>
        /// One unit as shown in the units view: the account, the last known address, and session
        /// and two-way state used to pick status icons.
        /// </summary>
        public class PanelRow
        {
            public string Account;
            public string IpAddress;
            public TFeatureStatus SessionOpen; // 1. Session open  2.Supported (2-way) 3. Not supported
            public TFeatureStatus TwoWay;// supported, notSupported, Connected, Disconnected
            public TPanelType PanelType;

            /// <summary>
            /// Writes five cells in the order type, account, IP, session icon, two-way icon. A row
            /// without an account writes nothing.
            /// </summary>
            internal void AddToXML(XmlNode parent)
            {
                if (!string.IsNullOrEmpty(this.Account))
                {
                    XmlNode panelrow = parent.AppendChild(parent.OwnerDocument.CreateElement("row"));
                    XmlNode panelcell = panelrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    panelcell.InnerText = getSystemTypePictureHtml(this.PanelType);
                    panelcell = panelrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    panelcell.InnerText = this.Account;
                    panelcell = panelrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    panelcell.InnerText = this.IpAddress;
                    panelcell = panelrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    // session open picture
                    panelcell.InnerText = getPictureHtml(this.SessionOpen);
                    panelcell = panelrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                    panelcell.InnerText = getPictureHtml(this.TwoWay);
                }
            }

            /// <summary>
            /// An empty system type name becomes an empty div, so the cell still holds markup.
            /// </summary>
            private string getSystemTypePictureHtml(TPanelType a_panelType)
            {
                string panelName = SystemType.getName(a_panelType);
                if (panelName.Equals(string.Empty))
                {
                    panelName += "<div />";
                }

                return panelName;
            }

            /// <summary>
            /// Maps each state to one of the .png icons served from the executable's folder.
            /// Disconnected and any undefined value share the same icon.
            /// </summary>
            private string getPictureHtml( TFeatureStatus a_Status)
            {
                switch (a_Status)
                {
                    case TFeatureStatus.Connected:
                        return  "<img src=\"/v.png\">";
                    case TFeatureStatus.Supported:
                        return "<img src=\"/p.png\">";
                    case TFeatureStatus.NotSupported:
                        return "<img src=\"/m.png\">";
                    case TFeatureStatus.Disconnected:
                    default:
                        return "<img src=\"/x.png\">";
                }
            }
        }

        /// <summary>
        /// One two-way command as shown in the commands view.
        /// </summary>
        public class CommandRow
        {
            public string DateTime;
            public string Command;
            public string Status;

            /// <summary>
            /// Writes three cells in the order date-time, command, status. A null Status becomes an
            /// empty cell.
            /// </summary>
            internal void AddToXML(XmlNode parent)
            {
                XmlNode cmdrow = parent.AppendChild(parent.OwnerDocument.CreateElement("row"));
                XmlNode cmdcell = cmdrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                cmdcell.InnerText = this.DateTime;
                cmdcell = cmdrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                cmdcell.InnerText = this.Command;
                cmdcell = cmdrow.AppendChild(parent.OwnerDocument.CreateElement("cell"));
                cmdcell.InnerText = this.Status;
            }
        }
#endregion

        /// <summary>
        /// Builds one row per stored unit. Character positions 11 and 12 of LastEvent are read as a
        /// hex byte and tested against the two masks. For example, "3C" gives 60: 60 &amp; 0x20 is
        /// non-zero, so TwoWay is Supported, and 60 &amp; 0x1C is non-zero, so SessionOpen starts
        /// as Disconnected. A LastEvent shorter than 13 characters, or not hex there, throws.
        /// </summary>
        private List<PanelRow> GetPanelRows()
        {
            List<PanelRow> tobeReturned = new List<PanelRow>();

            // read panels from data base
            PanelRow row;
            TDB myDB = new TDB(conf);
            System.Data.DataSet ds = myDB.getAllUnits();
            if (ds.Tables != null &&
                ds.Tables.Count > 0)
            {
                System.Data.DataRowCollection unitsData = ds.Tables[0].Rows;
                if (unitsData != null &&
                    unitsData.Count > 0)
                {
                    foreach (System.Data.DataRow unit in unitsData)
                    {
                        row = new PanelRow();
                        row.Account = (string)unit["UnitID"];
                        row.IpAddress = (string)unit["LastIp"];
                        int backDoorMask = int.Parse( ( (string)unit["LastEvent"]).Substring(11, 2), System.Globalization.NumberStyles.HexNumber);
                        row.TwoWay = (backDoorMask & Mtgprsv2WayMask) > 0 ? TFeatureStatus.Supported : TFeatureStatus.NotSupported;
                        row.SessionOpen = (backDoorMask & MtgprsvSessionOpenMask) > 0 ? TFeatureStatus.Disconnected : TFeatureStatus.NotSupported;
                        row.PanelType = TPanelType.NotDefined;
                        tobeReturned.Add(row);
                    }
                }
            }

            // get panels open on the server
            TCPServerTutorial.PanelData tcpPanel;
            // Only units whose session bits were set are checked against the panel server. A live
            // session marks the unit Connected and replaces its stored type and IP with those of
            // the open socket.
            foreach (PanelRow panel in tobeReturned)
            {
                if (panel.SessionOpen == TFeatureStatus.Disconnected)
                {
                    tcpPanel = PanelServer.getPanel(panel.Account);
                    if (tcpPanel != null)
                    {
                        panel.SessionOpen = TFeatureStatus.Connected;
                        panel.PanelType = tcpPanel.PanelType;
                        panel.IpAddress = ((System.Net.IPEndPoint)tcpPanel.tcpClient.Client.RemoteEndPoint).Address.ToString();
                    }
                }
            }

            return tobeReturned;
        }

        /// <summary>
        /// Inserts before the first row whose account does not sort before the new one. This keeps
        /// a list that is already in ascending order sorted. For example, inserting "B" into [A, C]
        /// puts it at index 1. CompareTo is culture-sensitive.
        /// </summary>
        private void insertPanelrowByAccountId(ref List<PanelRow> panelList, PanelRow item)
        {
            int i = 0;
            foreach (PanelRow row in panelList)
            {
                if( row.Account.CompareTo(item.Account) < 0)
                {
                    i++;
                }
                else
                {
                    break;
                }
            }

            panelList.Insert(i, item);
        }

        /// <summary>
        /// Shared state for CompareAccountId: its Account must be set before that predicate is
        /// used.
        /// </summary>
        PanelRow panelRowToCompare = new PanelRow();
        /// <summary>
        /// A predicate that matches a panel whose Account equals panelRowToCompare.Account, the
        /// shared field set beforehand.
        /// </summary>
        private bool CompareAccountId(PanelRow panel)
        {
            if (panel.Account.Equals(panelRowToCompare.Account))
                return true;
            else
                return false;
        }

        private int Mtgprsv2WayMask = 0x20;
        private int MtgprsvSessionOpenMask = 0x1C;

        /// <summary>
        /// Returns up to conf.MaxCmdCount commands for the account. A non-empty Reply marks a
        /// command Completed. Otherwise a non-empty Ack shows that acknowledgement's description.
        /// With neither, Status stays null.
        /// </summary>
        private List<CommandRow> GetCommandRows( string a_Account)
        {
            List<CommandRow> tobeReturned = new List<CommandRow>();

            // read panels from data base
            CommandRow row;
            TDB myDB = new TDB(conf);
            System.Data.DataSet ds = myDB.getCommands( a_Account, conf.MaxCmdCount);
            if (ds.Tables != null &&
                ds.Tables.Count > 0)
            {
                System.Data.DataRowCollection cmdList = ds.Tables[0].Rows;
                if (cmdList != null &&
                    cmdList.Count > 0)
                {
                    foreach (System.Data.DataRow cmd in cmdList)
                    {
                        row = new CommandRow();
                        row.Command = Strings.GetFromText( "DB", conf.Query("TwoWayCommands", "Code", (string)cmd["CmdCode"], "Desc"));
                        // Shown as the short date followed by the long time of TimeSent, in the
                        // current culture.
                        DateTime timeSent = (DateTime)cmd["TimeSent"];
                        row.DateTime = timeSent.ToShortDateString() + " " + timeSent.ToLongTimeString();
                        if( ! (cmd["Reply"] is DBNull) &&
                            ! string.IsNullOrEmpty( (string)cmd["Reply"]))
                        {
                            row.Status = Strings.Get("DB", "Completed");
                        }
                        else if (!(cmd["Ack"] is DBNull) &&
                            !string.IsNullOrEmpty((string)cmd["Ack"]))
                        {
                            row.Status = Strings.GetFromText("DB", conf.Query("TwoWayAck", "Code", (string)cmd["Ack"], "Desc"));
                        }
                        tobeReturned.Add(row);
                    }
                }
            }

            return tobeReturned;
        }

        /// <summary>
        /// Divides with integers, so sizes are rounded down. For example, 1536 gives "1 KB" and
        /// 5,000,000 gives "4 MB". The GB limit, 1024*1024*1024, still fits in an int.
        /// </summary>
        string GetFileSize(long size)
        {
            if (size < 1024)
            {
                return size.ToString() + " B";
            }
            else if (size < 1024 * 1024)
            {
                return (size / 1024).ToString() + " KB";
            }
            else if (size < 1024 * 1024 * 1024)
            {
                return (size / 1024 / 1024).ToString() + " MB";
            }
            else
            {
                return (size / 1024 / 1024 / 1024).ToString() + " GB";
            }
        }
    }

}
