/*
 * Holds the event types a receiver builds from panel data, and how each reaches the screen, the
 * database and outgoing XML. CidEvent parses a Contact ID string into account, event code and
 * source, adds a GUI row keyed by account plus event code, and writes a database record. PicEvent
 * later saves an attached JPEG under the same key and appends its path to that row. XMLclass
 * serializes either kind into an ASCII XML packet, embedding picture files as Base64. The file
 * also has a two-way picture reply parser, a raw ICMP packet helper and a column sorter for the
 * event ListView.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace VideoDispatcher
{
    //Picture received from remote panel, to be sent as two way reply
    public class PicRemoteLookIn : BaseEvent
    {
        public byte[] PicData;
        public string CmdSeqNum = null;
        public string ZoneID = null;
        public string BinType = null;

        /// <summary>
        /// Expects at least 8 bytes of ASCII header before the picture; shorter input makes
        /// GetString or the array sizing throw. For example, a 1008-byte reply gives a 1000-byte
        /// PicData.
        /// </summary>
        public PicRemoteLookIn(string a_AccountID, byte[] a_TwoWayReplyData, ConfigDB a_Conf)
        {
            // Left-pads to 8 characters, so "123" becomes "00000123".
            Account = a_AccountID.PadLeft(8, '0');
            conf = a_Conf;
            //Data - starts with command SN(4 bytes), Zone (2 bytes), Bin type (2 bytes), and then picture data
            string CmdHeader = System.Text.Encoding.ASCII.GetString(a_TwoWayReplyData, 0, 8);
            CmdSeqNum = CmdHeader.Substring(0, 4);
            ZoneID = CmdHeader.Substring(4, 2);
            BinType = CmdHeader.Substring(6, 2);
            sTime = string.Format("{0:dd/MM/yyyy HH:mm:ss}", DateTime.Now);
            //In case of 12 format in date => change it to 24 Format
            string[] sSplitTime = sTime.Split(' ');
            // When splitting on spaces gives more than two parts, all parts but the last are
            // rejoined with "/" and the last follows a single space. So "a b c d" becomes "a/b/c
            // d", and a later Split(' ') yields exactly a date part and a time part.
            if (sSplitTime.Length > 2)
            {
                sTime = string.Empty;
                for (int i = 0; i < sSplitTime.Length - 1; i++)
                    sTime += sSplitTime[i] + "/";
                sTime = sTime.Remove(sTime.Length - 1);
                sTime = sTime + " " + sSplitTime[sSplitTime.Length - 1];
            }

            PicData = new byte[a_TwoWayReplyData.Length - 8];
            Array.Copy(a_TwoWayReplyData, 8, PicData, 0, PicData.Length);
        }

        public override void AddToDBRec(ConfigDB conf)
        {
            TDB dbConn = new TDB(conf);
            // Stores only the account, command sequence number and zone; the picture bytes are not
            // passed to the database here.
            dbConn.InsertTwoWayReply(Account, CmdSeqNum, ZoneID);
        }
    }

    class XMLclass
    {
        /// <summary>
        /// Holds the finished document bytes, set at the end of whichever constructor ran.
        /// </summary>
        public byte[] XML;
        /// <summary>
        /// Each constructor writes into this stream and then closes it. ToArray still works on a
        /// closed MemoryStream, so XML is read afterwards.
        /// </summary>
        MemoryStream ms = new MemoryStream();
        public XMLclass(CidEvent cidevent, ConfigDB conf)
        {
            string owner = "Zone";
            // The Owner lookup for the event code picks the element name; any answer other than
            // "User" gives "Zone".
            if (conf.Query("DevOrUser", "Code", cidevent.EventID, "Owner") == "User")
            {
                owner = "User";
            }
            System.Xml.XmlWriterSettings xmlsettings = new System.Xml.XmlWriterSettings();
            xmlsettings.Encoding = System.Text.Encoding.ASCII;
            System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(ms, xmlsettings);
            //Write start of XML document.
            xw.WriteStartDocument();
            //Write Level 1 "Packet" with Account as attribute.
            xw.WriteStartElement("Packet");
            xw.WriteAttributeString("ID", cidevent.Account);
            //Write Level 2 "Signal" with EventCode as attribute and Zone/User as element.
            xw.WriteStartElement("Signal");
            xw.WriteAttributeString("EvType", "CID");
            string eventCode = cidevent.EventID;
            // Replaces a leading '1' with 'E' and a leading '3' with 'R', so "1130" becomes
            // "E130". Other codes pass unchanged, and an empty code throws on eventCode[0].
            if (eventCode[0] == '1')
            {
                eventCode = 'E' + eventCode.Substring(1);
            }
            else if (eventCode[0] == '3')
            {
                eventCode = 'R' + eventCode.Substring(1);
            }
            xw.WriteAttributeString("Event", eventCode);
            xw.WriteElementString(owner, cidevent.Source);
            xw.WriteEndElement();										 //Closing "Signal"
            xw.WriteEndElement();										//End "Packet"
            xw.WriteEndDocument();
            xw.Flush();
            ms.Close();
            XML = ms.ToArray();
        }
        
        /// <summary>
        /// Builds the packet from the stored tblIN row for Pic.Key rather than from the event
        /// object. It uses columns 2 (account), 3 (event code), 4 (source) and 6 (comma-separated
        /// picture paths).
        /// </summary>
        public XMLclass(PicEvent Pic, ConfigDB conf)
        {
            TDB dbconn = new TDB(conf);
            ArrayList record = dbconn.GetRecord("tblIN", Pic.Key);

            string Filenames = record[6].ToString();
            string owner = "Zone";
            if (conf.Query("DevOrUser", "Code", Pic.EventID, "Owner") == "User")
            {
                owner = "User";
            }
            System.Xml.XmlWriterSettings xmlsettings = new System.Xml.XmlWriterSettings();
            xmlsettings.Encoding = System.Text.Encoding.ASCII;
            System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(ms, xmlsettings);
            //Write start of XML document.
            xw.WriteStartDocument();
            //Write Level 1 "Packet" with Account as attribute.
            xw.WriteStartElement("Packet");
            xw.WriteAttributeString("ID", record[2].ToString());
            //Write Level 2 "Signal" with EventCode as attribute and Zone/User as element.
            xw.WriteStartElement("Signal");
            xw.WriteAttributeString("EvType", "CID");
            string eventCode = record[3].ToString();
            if (eventCode[0] == '1')
            {
                eventCode = 'E' + eventCode.Substring(1);
            }
            else if (eventCode[0] == '3')
            {
                eventCode = 'R' + eventCode.Substring(1);
            }
            xw.WriteAttributeString("Event", eventCode);
            xw.WriteElementString(owner, record[4].ToString());
            xw.WriteEndElement();										 //Closing "Signal"
            string[] Files = Filenames.Split(',');

            foreach (string onefile in Files)
            {
                // Skips fragments of two characters or fewer, such as the empty piece after a
                // trailing comma.
                if (onefile.Length > 2)
                {
                    byte[] FileData = ReadFile(onefile);
                    // Sized to the Base64 length: 10 bytes give ((10+2)/3)*4 = 16 chars. This
                    // array only measures the length; WriteBase64 below writes the encoded data
                    // itself.
                    char[] base64CharArray = new char[((FileData.Length + 2) / 3) * 4];
                    int l_Base64Length = Convert.ToBase64CharArray(FileData, 0, FileData.Length,
                                       base64CharArray, 0);

                    xw.WriteStartElement("Binary");
                    xw.WriteAttributeString("Type", "1008");
                    xw.WriteAttributeString("Ext", "JPG");
                    // The outer Length is the raw byte count, while the inner Data Length is the
                    // Base64 character count.
                    xw.WriteAttributeString("Length", FileData.Length.ToString());
                    xw.WriteStartElement("Data");
                    xw.WriteAttributeString("Length", l_Base64Length.ToString());
                    xw.WriteBase64(FileData, 0, FileData.Length);
                    xw.WriteEndElement();
                    xw.WriteEndElement();
                }
            }
            xw.WriteEndElement();										//End "Packet"
            xw.WriteEndDocument();
            xw.Flush();
            ms.Close();
            XML = ms.ToArray();
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than requested, and stops when Read returns 0.
        /// A missing file throws from the FileStream constructor before the try; once the stream is
        /// open, it is closed in finally.
        /// </summary>
        private static byte[] ReadFile(string filePath)
        {
            byte[] buffer;
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int length = (int)fileStream.Length;  // get file length
                buffer = new byte[length];            // create buffer
                int count;                            // actual number of bytes read
                int sum = 0;                          // total number of bytes read

                // read until Read method returns 0 (end of the stream has been reached)
                while ((count = fileStream.Read(buffer, sum, length - sum)) > 0)
                    sum += count;  // sum is a buffer offset for next reading
            }
            finally
            {
                fileStream.Close();
            }
            return buffer;
        }
    }

    //Alarm picture event received from a panel
    public class PicEvent : BaseEvent
    {
        /// <summary>
        /// Picture bytes that follow the 4-byte event ID in the received data.
        /// </summary>
        byte[] JPG;
        public string FullName;
        public string Prefix = "";

        //For edit only
        public PicEvent(string KEY)
        {
            Key = KEY;
        }

        //For create pictures
        public PicEvent(Byte[] Data, string sPrefix, string sAccount, ConfigDB _conf)
        {
            conf = _conf;
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            // The first 4 ASCII bytes are the event ID. Key is account plus event ID, so the
            // picture can be matched to an existing row stored under that key.
            EventID = encoding.GetString(Data, 0, 4);
            Account = sAccount;
            Key = Account + EventID;
            Prefix = sPrefix;
            // Data shorter than 4 bytes makes this length negative, and the allocation throws.
            JPG = new Byte[Data.Length - 4];
            Array.Copy(Data, 4, JPG, 0, JPG.Length);
        }

        /// <summary>
        /// Writes JPG to DBPath\yyyyMMdd\&lt;Prefix&gt;Alarm&lt;Key&gt;_&lt;ticks&gt;.JPG, creating
        /// the day folder when missing; the tick count keeps repeated saves for the same key apart.
        /// Errors are only logged, so afterwards FullName may be null or may name a file that was
        /// not fully written.
        /// </summary>
        void SaveJPG()
        {
            // Pictures are saved in one directory per day.
            Key = Account + EventID;
            string sPath = conf.DBPath + "\\" + string.Format("{0:yyyyMMdd}", DateTime.Now);
            FileStream fs = null;
            try
            {
                if (!System.IO.Directory.Exists(sPath))
                {
                    System.IO.Directory.CreateDirectory(sPath);
                }

                FullName = sPath + "\\" + Prefix + "Alarm" + Key + "_" + Convert.ToString(System.DateTime.Now.Ticks) + ".JPG";

                fs = new FileStream(FullName, FileMode.Create);

                foreach (byte b in JPG)
                {
                    fs.WriteByte(b);
                }
                fs.Close();
            }
            catch (Exception e)
            {
                if (fs != null) fs.Close();
                conf.DebugWriteText("Exception - Save JPG \n" + e.Message);
            }
        }

        /// <summary>
        /// Needs a row for Key already in eventRows, as CidEvent.addToGuiRec adds. Otherwise the
        /// indexer throws and the exception is only logged. Always returns false.
        /// </summary>
        public override bool addToGuiRec(ReceiverMainClass.EventDictionary eventRows, ConfigDB conf)
        {
            try
            {
                base.addToGuiRec(eventRows, conf);
                Console.Write("Calling Save jpg\n");
                SaveJPG();
                Console.Write("Edit record \n");

                // A "pre" prefix, in any letter case, replaces the row's picture list instead of
                // adding to it.
                if (Prefix.ToLower().Equals("pre"))
                {
                    eventRows[Key].Pics.Clear();
                }
                eventRows[Key].Pics.Add(FullName);

                return false;
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in PicEvent.AddToGuiRec: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the row for Key and appends the saved path plus a comma to SubItems[8], the empty
        /// column that CidEvent.addToGuiRec adds as its eighth sub-item. If no row is found,
        /// IndexOf returns -1, the indexer throws and the exception is logged. Returns whether the
        /// row is selected.
        /// </summary>
        public override bool addToGuiRec(ListView LV1, ConfigDB conf)
        {
            try
            {
                base.addToGuiRec(LV1, conf);
                ListViewItem FoundItem = LV1.FindItemWithText(Key);
                Console.Write("Calling Save jpg\n");
                SaveJPG();
                Console.Write("Edit record \n");
                ListViewItem.ListViewSubItem FoundSubItem = LV1.Items[LV1.Items.IndexOf(FoundItem)].SubItems[8];
                FoundSubItem.Text = FoundSubItem.Text + FullName + ",";
                // Image 0 marks the row as having a picture, the same image CidEvent uses for
                // MediaType "1".
                LV1.Items[LV1.Items.IndexOf(FoundItem)].ImageIndex = 0;
                return LV1.Items[LV1.Items.IndexOf(FoundItem)].Selected;

            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in AddToGuiRec: " + e.Message);
                return false;
            }
        }

        public override void AddToDBRec(ConfigDB conf)
        {
            TDB dbconn = new TDB(conf);
            // The final flag is true only when Prefix is exactly "Pre", since Equals here is
            // case-sensitive.
            dbconn.UpdateRecord("tblIN", Key, FullName, Prefix.Equals("Pre"));
        }


    }

    //Ping (ICMP protocol)
    class ICMP
    {
        public byte Type;
        public byte Code;
        public UInt16 Checksum;
        public int MessageSize;
        public byte[] Message = new byte[1024];

        public ICMP()
        {
        }
        /// <summary>
        /// Reads from a raw IPv4 packet with a 20-byte header: type at 20, code at 21, checksum at
        /// 22–23 and message from 24. For example, size 60 with a 1500-byte buffer gives
        /// MessageSize 36. The count is clamped to 0..1024, so a short packet or a large size
        /// cannot overrun Message.
        /// </summary>
        public ICMP(Byte[] data, int size)
        {
            Type = data[20];
            Code = data[21];
            // BitConverter reads in machine byte order; getChecksum reads the same way, so the two
            // stay consistent.
            Checksum = BitConverter.ToUInt16(data, 22);
            int available = Math.Min(size, data.Length) - 24;
            MessageSize = Math.Max(0, Math.Min(available, Message.Length));
            Buffer.BlockCopy(data, 24, Message, 0, MessageSize);
        }
        /// <summary>
        /// Lays out type, code, checksum and then the message. The buffer is 9 bytes longer than
        /// the message, and the unused trailing bytes stay zero.
        /// </summary>
        public Byte[] getBytes()
        {
            Byte[] data = new Byte[MessageSize + 9];
            Buffer.BlockCopy(BitConverter.GetBytes(Type), 0, data, 0, 1);
            Buffer.BlockCopy(BitConverter.GetBytes(Code), 0, data, 1, 1);
            Buffer.BlockCopy(BitConverter.GetBytes(((short)Checksum)), 0, data, 2, 2);
            Buffer.BlockCopy(Message, 0, data, 4, MessageSize);
            return data;
        }

        /// <summary>
        /// Sums the getBytes output as 16-bit words, including whatever Checksum currently holds,
        /// then folds the carries and complements. For example, a sum of 0x12345 folds to 0x1 +
        /// 0x2345 = 0x2346, whose complement is 0xDCB9. The zero bytes after the message add
        /// nothing, and they let the last two-byte read cover an odd-length message.
        /// </summary>
        public UInt16 getChecksum()
        {
            UInt32 chcksm = 0;
            Byte[] data = getBytes();
            int packetsize = MessageSize + 8;
            int index = 0;

            while (index < packetsize)
            {
                chcksm += Convert.ToUInt32(BitConverter.ToUInt16(data, index));
                index += 2;
            }
            chcksm = (chcksm >> 16) + (chcksm & 0xffff);
            chcksm += (chcksm >> 16);
            return (UInt16)(~chcksm);
        }
    }


    //Alarm event received in Contact ID format
    public class CidEvent : BaseEvent
    {
        public string CidCode;
        public string EventIDDesc;
        public string MediaType;
        /// <summary>
        /// Source and Zone stay "0" until they are parsed or looked up.
        /// </summary>
        public string Source = "0";
        public string Zone = "0";

        /// <summary>
        /// Used when rebuilding an event from a stored row; only the time is set here.
        /// </summary>
        public CidEvent(ConfigDB _conf)
        {
            conf = _conf;
            fillTime();
        }

        /// <summary>
        /// Parses sCidCode by finding the stripped account followed by the literal "18". The event
        /// code is the 4 chars after that marker, and the source is the 3 chars after 2 more. For
        /// example, header "0012" with code "001218113000003" gives offset 2, EventID "1130",
        /// Source "003" and Account "0012". Any exception is logged, and fields set before it are
        /// kept.
        /// </summary>
        public CidEvent(string sEventID, string sCidCode, string sMediaType, string HeaderAccount, ConfigDB conf)
            : base(sEventID, conf)
        {
            try
            {
                CidCode = sCidCode;
                MediaType = sMediaType;
                Account = RemovePreZero(HeaderAccount);
                fillTime();
                //Look for code - in case of bizarre combination of remove zero
                int accNumberOffset = sCidCode.IndexOf(Account + "18");
                EventID = sCidCode.Substring(accNumberOffset + Account.Length + 2, 4);
                // Key uses the header account as received and the sEventID argument, not the
                // parsed values.
                Key = HeaderAccount + sEventID;
                Source = sCidCode.Substring(accNumberOffset + (Account.Length + 2 + 4 + 2), 3);
                Account = sCidCode.Substring(0, accNumberOffset + Account.Length);
            }
            catch
            {
                conf.DebugWriteText("Exception in CidEvent");
            }
        }
        /// <summary>
        /// Stamps the current time as "date time", using the same space-rejoining as
        /// PicRemoteLookIn. The format has a literal space, so splitting sTime on a space always
        /// gives two parts.
        /// </summary>
        public void fillTime()
        {
            sTime = string.Format("{0:dd/MM/yyyy HH:mm:ss}", DateTime.Now);
            //In case of 12 format in date => change it to 24 Format
            string[] sSplitTime = sTime.Split(' ');
            if (sSplitTime.Length > 2)
            {
                sTime = string.Empty;
                for (int i = 0; i < sSplitTime.Length - 1; i++)
                    sTime += sSplitTime[i] + "/";
                sTime = sTime.Remove(sTime.Length - 1);
                sTime = sTime + " " + sSplitTime[sSplitTime.Length - 1];
            }
        }

        /// <summary>
        /// Builds one row from the current event. If the key is already in eventRows, the first row
        /// stays and this one is dropped. Always returns false.
        /// </summary>
        public override bool addToGuiRec(ReceiverMainClass.EventDictionary eventRows, ConfigDB Conf)
        {
            try
            {
                string[] sDateTime = sTime.Split(' ');
                base.addToGuiRec(eventRows, Conf);
                ReceiverMainClass.EventRow eventRow = new ReceiverMainClass.EventRow();
                eventRow.MediaType = MediaType;
                eventRow.Date = sDateTime[0];
                eventRow.Time = sDateTime[1];
                eventRow.Account = Account;
                eventRow.EventId = Strings.GetFromText("DB", Conf.Query("CidCodes", "Code", EventID, "Desc"));
                eventRow.Desc = GetSourceDesc(Source, "Desc");
                Zone = GetSourceDesc(Source, "DescID");
                eventRow.DescId = Zone;
                eventRow.Key = Key;
                // Color.ToString gives text like "Color [Red]"; stripping the wrapper leaves
                // "Red".
                eventRow.BackColor = BackColor.ToString().Replace("Color [", "").Replace("]", "");
                eventRow.FontColor = FontColor.ToString().Replace("Color [", "").Replace("]", "");
                eventRow.PicsEvent = (MediaType == "1") ? true : false;

                if (!eventRows.ContainsKey(Key))
                {
                    eventRows.AddRow(Key, eventRow);
                }
                return false;
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in CIDevent.AddToGui(Dic):" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Inserts at the top of the list, numbered Count + 1, with image 1 unless MediaType is
        /// "1". It adds eight sub-items; the last one is empty and holds the picture paths that
        /// PicEvent appends.
        /// </summary>
        public override bool addToGuiRec(ListView LV1, ConfigDB Conf)
        {
            try
            {
                string[] sDateTime = sTime.Split(' ');
                base.addToGuiRec(LV1, Conf);
                ListViewItem Item = LV1.Items.Insert(0, ((LV1.Items.Count + 1).ToString()), "", 1);
                if (MediaType == "1")
                    Item.ImageIndex = 0;
                Item.SubItems.Add(sDateTime[0]);
                Item.SubItems.Add(sDateTime[1]);
                Item.SubItems.Add(Account);
                Item.SubItems.Add(Strings.GetFromText("DB", Conf.Query("CidCodes", "Code", EventID, "Desc")));
                Item.SubItems.Add(GetSourceDesc(Source, "Desc"));
                Zone = GetSourceDesc(Source, "DescID");
                Item.SubItems.Add(Zone);
                Item.SubItems.Add(Key);
                Item.SubItems.Add("");
                Item.BackColor = BackColor;
                Item.ForeColor = FontColor;
                return false;
            }
            catch
            {
                conf.DebugWriteText("Exception in CIDevent AddToGui");
                return false;
            }
        }
        public override void AddToDBRec(ConfigDB conf)
        {
            try
            {
                string PicsEvent = "No";// In case of SIA...
                if (MediaType == "0")//"CID"
                {
                    PicsEvent = "Yes";
                }
                // The record is handed to the TDB constructor; the instance itself is not kept.
                TDB R = new TDB(sTime, Account, EventID, Source, Key, "", PicsEvent, conf);
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in CidEvent.AddToDBRec: " + e.Message);
            }
        }

        /// <summary>
        /// Chooses the lookup table by the Owner of the current EventID, so EventID must be set
        /// first. Device and User read DevNumber or UserNumber by source, Swap is decoded below,
        /// and other owners return Source. An empty result falls back to Source.
        /// </summary>
        public string GetSourceDesc(string Source, string ReturnField)
        {
            string returnedStr;
            switch (conf.Query("DevOrUser", "Code", EventID, "Owner"))
            {
                case "Device":
                    returnedStr = Strings.GetFromText("DB", conf.Query("DevNumber", "No", Source, ReturnField));
                    break;
                case "User":
                    returnedStr = Strings.GetFromText("DB", conf.Query("UserNumber", "No", Source, ReturnField));
                    break;
                case "Swap":
                    if (ReturnField.Equals("Desc"))
                    {
                        SwapReason parsedReason = parseSwapReasonNumber(Source);
                        returnedStr = Strings.GetFromText("DB", conf.Query("SwapNumber", "No", parsedReason.Range_Remark, ReturnField));
                        // The channel part is added in parentheses unless the event code starts
                        // with '3' or the remainder is "010".
                        if (!(this.EventID[0].Equals('3') || parsedReason.Range_Remark.Equals("010")))
                        {
                            returnedStr += " (" + Strings.GetFromText("DB", conf.Query("SwapNumber", "No", parsedReason.ChannelId, ReturnField)) + ")";
                        }
                    }
                    else if (ReturnField.Equals("DescID"))
                    {
                        // For example, "045" gives "45", while "000" gives "", which the empty
                        // check below turns back into "000".
                        returnedStr = Source.TrimStart('0');
                    }
                    else
                    {
                        returnedStr = Strings.GetFromText("DB", conf.Query("SwapNumber", "No", Source, ReturnField));
                    }
                    break;
                default:
                    returnedStr = Source;
                    break;
            }
            if (returnedStr.Equals(""))
            {
                returnedStr = Source;
            }
            return returnedStr;
        }

        /// <summary>
        /// Splits the number into a multiple of 20 and the remainder, both padded to 3 digits:
        /// "045" gives ChannelId "040" and Range_Remark "005". A non-numeric source leaves the
        /// SwapReason as constructed.
        /// </summary>
        private SwapReason parseSwapReasonNumber(string a_Source)
        {
            SwapReason myReason;
            myReason = new SwapReason();
            int SwapNumber = 0;

            bool succeeded = int.TryParse(a_Source, out SwapNumber);
            if (succeeded)
            {
                myReason.ChannelId = ((SwapNumber / 20) * 20).ToString().PadLeft(3, '0');
                myReason.Range_Remark = (SwapNumber % 20).ToString().PadLeft(3, '0');
            }

            return myReason;
        }

        /// <summary>
        /// Strips leading zeros one per recursion: "0012" gives "12", and "0000" gives "".
        /// </summary>
        private string RemovePreZero(string str)
        {
            if (str.Length < 1) return "";
            if (str[0] == '0')
            {
                return RemovePreZero(str.Substring(1));
            }

            return str;
        }

        /// <summary>
        /// Fills a CidEvent and the caller's EventRow from a stored row, matching columns by name
        /// and ignoring unknown ones. Source descriptions read cidEvent.EventID, so they fit the
        /// event only when the EventID column comes before Source.
        /// </summary>
        public static CidEvent CreateFromDataRow(ConfigDB conf, System.Data.DataRow DR, ref ReceiverMainClass.EventRow er)
        {
            CidEvent cidEvent = new CidEvent(conf);
            string[] sTime;
            for (int i = 0; i < DR.Table.Columns.Count; i++)
            {
                switch (DR.Table.Columns[i].ColumnName)
                {
                    case "Key":
                        er.Key = DR[i].ToString();
                        cidEvent.Key = er.Key;
                        break;
                    case "Account":
                        er.Account = DR[i].ToString();
                        cidEvent.Account = er.Account;
                        break;
                    case "Time":
                        // Stored times are split on a space, so they need the "date time" shape
                        // that fillTime produces.
                        sTime = DR[i].ToString().Split(' ');
                        er.Date = sTime[0];
                        er.Time = sTime[1];
                        break;
                    case "EventID":
                        cidEvent.EventID = DR[i].ToString();
                        cidEvent.CidCode = cidEvent.EventID;
                        er.BackColor = cidEvent.BackColor.ToString().Replace("Color [", "").Replace("]", "");
                        er.FontColor = cidEvent.FontColor.ToString().Replace("Color [", "").Replace("]", "");
                        er.EventId = conf.Query("CidCodes", "Code", DR[i].ToString(), "Desc");
                        cidEvent.EventIDDesc = er.EventId;
                        break;
                    case "Source":
                        string sSource = DR[i].ToString();
                        er.Desc = cidEvent.GetSourceDesc(sSource, "Desc");
                        er.DescId = cidEvent.GetSourceDesc(sSource, "DescID");
                        cidEvent.Source = sSource;
                        cidEvent.Zone = er.DescId;
                        break;
                    // Empty entries in the comma list are skipped. Any non-empty value marks the
                    // row as a picture event and sets MediaType "1".
                    case "JPG":
                        if (DR[i].ToString() != "")
                        {
                            foreach (String strPic in DR[i].ToString().Split(','))
                            {
                                if (strPic == "") continue;
                                er.Pics.Add(strPic);
                            }
                            er.PicsEvent = true;
                            cidEvent.MediaType = "1";
                        }
                        break;
                }
            }
            return cidEvent;
        }
    }
    /// <summary>
    /// Carries an account, a command sequence number and an acknowledgement code; only the
    /// constructor sets them.
    /// </summary>
    class TwoWayCmsAckEvent : BaseEvent
    {
        public string AccountID;
        public string SequenceNumber;
        public TTwoWayAck AckCode;

        public TwoWayCmsAckEvent(string a_AccountID, string a_SequenceNumber, TTwoWayAck a_AckCode, ConfigDB a_Conf)
        {
            AccountID = a_AccountID;
            SequenceNumber = a_SequenceNumber;
            AckCode = a_AckCode;
            conf = a_Conf;
        }
    }
    // Implements the manual sorting of items by columns.
    public class ListViewColumnSorter : System.Collections.IComparer
    {
        private int ColumnToSort;
        private System.Windows.Forms.SortOrder OrderOfSort;
        private System.Collections.CaseInsensitiveComparer ObjectCompare;
        public ListViewColumnSorter()
        {
            // Starts unsorted on the first column, so Compare returns 0 until Order is set.
            ColumnToSort = 0;
            OrderOfSort = System.Windows.Forms.SortOrder.None;
            ObjectCompare = new System.Collections.CaseInsensitiveComparer();
        }

        /// <summary>
        /// Compares the SortColumn sub-item texts ignoring case, and flips the sign for Descending:
        /// "a" against "B" compares negative and is returned positive. With SortOrder.None every
        /// pair is equal. Both items need a sub-item at SortColumn, or the indexer throws.
        /// </summary>
        public int Compare(object x, object y)
        {
            int compareResult;
            System.Windows.Forms.ListViewItem listviewX, listviewY;
            listviewX = (System.Windows.Forms.ListViewItem)x;
            listviewY = (System.Windows.Forms.ListViewItem)y;
            compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);

            // Calculate correct return value based on object comparison
            if (OrderOfSort == System.Windows.Forms.SortOrder.Ascending)
            {
                return compareResult;
            }
            else if (OrderOfSort == System.Windows.Forms.SortOrder.Descending)
            {
                return (-compareResult);
            }
            else //No ordering
            {
                return 0;
            }
        }


        public int SortColumn
        {
            set
            {
                ColumnToSort = value;
            }
            get
            {
                return ColumnToSort;
            }
        }
        public System.Windows.Forms.SortOrder Order
        {
            set
            {
                OrderOfSort = value;
            }
            get
            {
                return OrderOfSort;
            }
        }
    }
}
