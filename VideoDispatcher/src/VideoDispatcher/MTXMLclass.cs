/*
 * Builds ASCII-encoded XML messages from alarm, picture, acknowledgement, command, reply, look-in
 * and panel-state inputs, and exposes the finished bytes through the public XML field. Every
 * constructor writes a complete document rooted at a Message element carrying AccountID and
 * MsgNum. Each one works the same way: it writes through an XmlWriter into a memory stream, then
 * flushes, closes the stream and copies it out with ToArray. The picture constructors also read a
 * tblIN row through TDB and embed picture files from disk as Base64 Binary/Data elements. The
 * private helpers map acknowledgement codes and look-in image types to the values written, and
 * ReadFile loads whole files. One instance holds one message.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using IpReceiver.CMSServers;

namespace VideoDispatcher
{
    class MTXMLclass
    {
        /// <summary>
        /// Assigned as the last step of every constructor, after the writer has been flushed, so it
        /// always holds a complete document.
        /// </summary>
        public Byte[] XML;
        /// <summary>
        /// Only the first three constructors write into this stream. The others create their own
        /// local stream, so for them this one stays empty.
        /// </summary>
        private MemoryStream ms = new MemoryStream();

        /// <summary>
        /// Builds an Event message for a CID alarm. MsgNum comes from the first column of the tblIN
        /// row stored under the event key, and the caller's a_MsgNum is used only when no row is
        /// found.
        /// </summary>
        public MTXMLclass(CidEvent cidevent, ConfigDB conf, string a_MsgNum)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.ASCII;

            XmlWriter writer = XmlWriter.Create(ms, settings);

            writer.WriteStartDocument();
            writer.WriteStartElement("Message");
            writer.WriteAttributeString("AccountID", cidevent.Account);

            TDB db = new TDB(conf);

            // An empty list means no row matched the key. The Count check keeps value[0] from
            // being indexed on an empty list.
            ArrayList value = db.GetRecord("tblIN", cidevent.Key);
            if (value.Count > 0)
            {
                writer.WriteAttributeString("MsgNum", value[0].ToString());
            }
            else
            {
                writer.WriteAttributeString("MsgNum", a_MsgNum);
            }

            writer.WriteStartElement("Event");
            // EventKey carries the CID code and EventCode carries the event ID.
            writer.WriteAttributeString("EventKey", cidevent.CidCode);
            writer.WriteAttributeString("EventCode", cidevent.EventID);

            ///<Device DeviceID="8004"/>
            writer.WriteStartElement("Device");
            writer.WriteAttributeString("DeviceID", cidevent.Source);
            writer.WriteEndElement();

            ///	<DateTime>2006-11-27 12:10:09</DateTime>
            writer.WriteStartElement("DateTime");
            // The string is written as escaped element text exactly as CidEvent formatted it; no
            // date parsing happens here.
            writer.WriteValue(cidevent.sTime);		// This should look like 2006-11-27 12:10:09
            writer.WriteEndElement();

            // Closes Event and then Message, so Device and DateTime sit inside Event.
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndDocument();
            writer.Flush();

            // A MemoryStream still allows ToArray after Close, so closing first does not lose the
            // buffered bytes.
            ms.Close();

            XML = ms.ToArray();
        }

        /// <summary>
        /// Builds an Event message that embeds every picture listed in the tblIN row for the event
        /// key. The row supplies MsgNum at 0, DateTime at 1, AccountID at 2, EventCode at 3 and
        /// DeviceID at 4. Column 6 holds the comma-separated picture paths, so the row must have at
        /// least seven entries or indexing throws.
        /// </summary>
        public MTXMLclass(PicEvent Pic, ConfigDB conf, string a_MsgNum)
        {
            // Create an array containing all the JPG Pic files
            TDB db = new TDB(conf);
            ArrayList TableData = db.GetRecord("tblIN", Pic.Key);
            string PicFiles = TableData[6].ToString();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.ASCII;

            XmlWriter writer = XmlWriter.Create(ms, settings);

            writer.WriteStartDocument();

            writer.WriteStartElement("Message");
            writer.WriteAttributeString("AccountID", TableData[2].ToString());
            writer.WriteAttributeString("MsgNum", TableData[0].ToString());

            writer.WriteStartElement("Event");
            writer.WriteAttributeString("EventKey", Pic.Key);
            writer.WriteAttributeString("EventCode", TableData[3].ToString());

            ///<Device DeviceID="8004"/>
            writer.WriteStartElement("Device");
            writer.WriteAttributeString("DeviceID", TableData[4].ToString());
            writer.WriteEndElement();

            ///	<DateTime>2006-11-27 12:10:09</DateTime>
            writer.WriteStartElement("DateTime");
            writer.WriteValue(TableData[1].ToString());		// This should look like 2006-11-27 12:10:09
            writer.WriteEndElement();

            // Example: "C:\p\PreAlarm1.jpg,,C:\p\Alarm2.jpg" splits into three entries. The empty
            // middle entry fails the length test below, so two Binary elements are written.
            string[] pics = PicFiles.Split(',');

            // binIndex is not reset per file. A file whose name matches none of the prefixes
            // reuses the previous file's index, or "0" if it comes first.
            string binIndex = "0";
            string fileName = "";

            foreach (string value in pics)
            {

                // Entries of two characters or fewer are skipped. This covers empty entries left
                // by doubled or trailing commas.
                if (value.Length > 2)
                {
                    // LastIndexOf returns -1 when there is no backslash, so the +1 starts at 0 and
                    // the whole entry becomes the file name.
                    fileName = value.Substring(value.LastIndexOf('\\') + 1);

                    // The prefix tests are case-sensitive and use the file name only, not the
                    // folder.
                    if (fileName.StartsWith("PreAlarm"))
                    {
                        binIndex = "1";
                    }
                    else if (fileName.StartsWith("PostAlarm"))
                    {
                        binIndex = "3";
                    }
                    else if (fileName.StartsWith("Alarm"))
                    {
                        binIndex = "2";
                    }


                    // The file path is used as given. A missing or unreadable file throws out of
                    // the constructor, and no message is produced.
                    byte[] bytes = ReadFile(value);

                    // Base64 needs 4 characters per 3 input bytes, rounded up. For 10 bytes, (10 +
                    // 2) / 3 * 4 = 16, so dataLength is 16 while BinSize below is 10.
                    char[] outChars = new char[((bytes.Length + 2) / 3) * 4];
                    int dataLength = Convert.ToBase64CharArray(bytes, 0, bytes.Length, outChars, 0);

                    // Base64 encoding 
                    writer.WriteStartElement("Binary");
                    writer.WriteAttributeString("BinIndex", binIndex);
                    writer.WriteAttributeString("BinType", "2051");
                    writer.WriteAttributeString("BinSize", bytes.Length.ToString());

                    writer.WriteStartElement("Data");
                    writer.WriteAttributeString("DataLength", dataLength.ToString());
                    // WriteBase64 encodes the same bytes again straight into the element text.
                    // DataLength therefore matches the length of that text.
                    writer.WriteBase64(bytes, 0, bytes.Length);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }

            // Event is still open here, so every Binary element ends up inside Event, after
            // DateTime.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Flush();
            ms.Close();

            XML = ms.ToArray();
        }


        /// <summary>
        /// Builds an Event message for a single picture at Pic.FullName. AccountID and EventKey
        /// come from the PicEvent itself, while MsgNum, EventCode, DeviceID and DateTime still come
        /// from the tblIN row. That row must therefore have at least seven entries.
        /// </summary>
        public MTXMLclass(PicEvent Pic, ConfigDB conf, string a_MsgNum, bool SendSeperate)
        {

            // Create an array containing all the JPG Pic files
            TDB db = new TDB(conf);
            ArrayList TableData = db.GetRecord("tblIN", Pic.Key);
            string PicFiles = TableData[6].ToString();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.ASCII;

            XmlWriter writer = XmlWriter.Create(ms, settings);

            writer.WriteStartDocument();

            writer.WriteStartElement("Message");
            writer.WriteAttributeString("AccountID", Pic.Account);
            writer.WriteAttributeString("MsgNum", TableData[0].ToString());

            writer.WriteStartElement("Event");
            writer.WriteAttributeString("EventKey", Pic.EventID);
            writer.WriteAttributeString("EventCode", TableData[3].ToString());

            ///<Device DeviceID="8004"/>
            writer.WriteStartElement("Device");
            writer.WriteAttributeString("DeviceID", TableData[4].ToString());
            writer.WriteEndElement();

            ///	<DateTime>2006-11-27 12:10:09</DateTime>
            writer.WriteStartElement("DateTime");
            writer.WriteValue(TableData[1].ToString());		// This should look like 2006-11-27 12:10:09
            writer.WriteEndElement();

            string PicFile = Pic.FullName;

            string binIndex = "0";
            string fileName = "";

            // A path of two characters or fewer produces a message with no Binary element.
            if (PicFile.Length > 2)
            {
                // Get the filename
                fileName = PicFile.Substring(PicFile.LastIndexOf('\\') + 1);

                // Without a matching prefix, binIndex keeps its initial "0".
                if (fileName.StartsWith("PreAlarm"))
                {
                    binIndex = "1";
                }
                else if (fileName.StartsWith("PostAlarm"))
                {
                    binIndex = "3";
                }
                else if (fileName.StartsWith("Alarm"))
                {
                    binIndex = "2";
                }


                // Reads the whole file into memory before encoding. An empty file gives BinSize 0,
                // DataLength 0 and empty Data text.
                byte[] bytes = ReadFile(PicFile);

                char[] outChars = new char[((bytes.Length + 2) / 3) * 4];
                int dataLength = Convert.ToBase64CharArray(bytes, 0, bytes.Length, outChars, 0);

                // Base64 encoding 
                writer.WriteStartElement("Binary");
                writer.WriteAttributeString("BinIndex", binIndex);
                writer.WriteAttributeString("BinType", "2051");
                writer.WriteAttributeString("BinSize", bytes.Length.ToString());

                writer.WriteStartElement("Data");
                writer.WriteAttributeString("DataLength", dataLength.ToString());
                writer.WriteBase64(bytes, 0, bytes.Length);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Flush();
            ms.Close();

            XML = ms.ToArray();
        }


        /// <summary>
        /// Builds an acknowledgement message with a single Misc element, using the account and
        /// sequence number carried by the ack event.
        /// </summary>
        public MTXMLclass(TwoWayCmsAckEvent ackEvent, ConfigDB conf)
        {
            MemoryStream msAck = new MemoryStream();
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = System.Text.Encoding.ASCII;

                XmlWriter writer = XmlWriter.Create(msAck, settings);

                writer.WriteStartDocument();

                /*
                * <Message AccountID="12345678" MsgNum="0000">
                *   <Misc MiscCode"0304"/>
                * </Message>
                */

                writer.WriteStartElement("Message");
                writer.WriteAttributeString("AccountID", ackEvent.AccountID);
                writer.WriteAttributeString("MsgNum", ackEvent.SequenceNumber);

                writer.WriteStartElement("Misc");
                // The ack code is cast through TMtxmlMisc to int and written as four uppercase hex
                // digits. For example, 26 becomes "001A" and 0x0304 becomes "0304".
                writer.WriteAttributeString("MiscCode", ((int)getMtxmlMiscCode(ackEvent.AckCode)).ToString("X4"));
                writer.WriteEndElement();

                writer.WriteEndDocument();

                writer.Flush();
                msAck.Close();

                XML = msAck.ToArray();
            }
        }

        /// <summary>
        /// Builds a Command message. The account comes from the configuration value
        /// sAccountIdForTcpLoss, not from an event.
        /// </summary>
        public MTXMLclass(TMtxmlCmd cmdCode, ConfigDB conf, string a_MsgNum)
        {
            MemoryStream msCmd = new MemoryStream();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.ASCII;
            XmlWriter writer = XmlWriter.Create(msCmd, settings);
            writer.WriteStartDocument();

            writer.WriteStartElement("Message");
            writer.WriteAttributeString("AccountID", conf.sAccountIdForTcpLoss);
            writer.WriteAttributeString("MsgNum", a_MsgNum);

            writer.WriteStartElement("Command");
            // The command value is written as four uppercase hex digits, for example 10 becomes
            // "000A".
            writer.WriteAttributeString("CmdCode", ((int)cmdCode).ToString("X4"));
            writer.WriteEndElement();

            writer.WriteEndDocument();

            writer.Flush();
            msCmd.Close();

            XML = msCmd.ToArray();
        }

        /// <summary>
        /// Builds a RemoteCommandReply from a panel reply. The reply code in EventID is translated
        /// to the matching TMtxmlRemoteCmdReply value.
        /// </summary>
        public MTXMLclass(RemoteCommandReply replyEvent, ConfigDB conf, string a_MsgNum)
        {
            MemoryStream msReply = new MemoryStream();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.ASCII;
            XmlWriter writer = XmlWriter.Create(msReply, settings);
            writer.WriteStartDocument();

            writer.WriteStartElement("Message");
            writer.WriteAttributeString("AccountID", replyEvent.Account);
            writer.WriteAttributeString("MsgNum", a_MsgNum);

            writer.WriteStartElement("RemoteCommandReply");
            writer.WriteAttributeString("ReplyCmdSeqNum", replyEvent.CmdSeqNum);
            TMtxmlRemoteCmdReply replyCmdCode = TMtxmlRemoteCmdReply.Operation_failed;

            int cmdReply = 0;
            TGprsv2WayCmdReply gprsReplyCmdCode = 0;
            // EventID is parsed as hex, so "0A" gives 10. If parsing fails, gprsReplyCmdCode keeps
            // its initial 0 and goes through the switch like any other value.
            if (Int32.TryParse(replyEvent.EventID, System.Globalization.NumberStyles.HexNumber, null, out cmdReply))
            {
                gprsReplyCmdCode = (TGprsv2WayCmdReply)cmdReply;
            }

            switch (gprsReplyCmdCode)
            {
                case TGprsv2WayCmdReply.OperationSucceeded: replyCmdCode = TMtxmlRemoteCmdReply.Operation_succeed; break;
                case TGprsv2WayCmdReply.OperationFailed: replyCmdCode = TMtxmlRemoteCmdReply.Operation_failed; break;
                case TGprsv2WayCmdReply.OperationTimeout: replyCmdCode = TMtxmlRemoteCmdReply.Operation_timeout; break;
                case TGprsv2WayCmdReply.SystemNotReady: replyCmdCode = TMtxmlRemoteCmdReply.System_not_ready; break;
                case TGprsv2WayCmdReply.ActionNotAllowed: replyCmdCode = TMtxmlRemoteCmdReply.Action_not_allowed; break;
                case TGprsv2WayCmdReply.ArmedAway: replyCmdCode = TMtxmlRemoteCmdReply.Armed_Away; break;
                case TGprsv2WayCmdReply.ArmedHome: replyCmdCode = TMtxmlRemoteCmdReply.Armed_Home; break;
                case TGprsv2WayCmdReply.ArmedPartial: replyCmdCode = TMtxmlRemoteCmdReply.Armed_Partial; break;
                case TGprsv2WayCmdReply.Disarmed: replyCmdCode = TMtxmlRemoteCmdReply.Disarmed; break;
                case TGprsv2WayCmdReply.ArmAwayFailed: replyCmdCode = TMtxmlRemoteCmdReply.Arm_away_failed; break;
                case TGprsv2WayCmdReply.ArmHomeFailed: replyCmdCode = TMtxmlRemoteCmdReply.Arm_home_failed; break;
                case TGprsv2WayCmdReply.ArmPartFailed: replyCmdCode = TMtxmlRemoteCmdReply.Arm_part_failed; break;
                // Any reply code with no case of its own is reported as Operation_failed.
                default: replyCmdCode = TMtxmlRemoteCmdReply.Operation_failed; break;
            }
            writer.WriteStartElement("ReplyCmdCode");
            // This code is written in decimal padded to four digits, unlike the hex codes in Misc
            // and Command. For example, 5 becomes "0005" and 12 becomes "0012".
            writer.WriteValue(((int)replyCmdCode).ToString().PadLeft(4, '0'));
            writer.WriteEndElement();

            writer.WriteStartElement("ReplyReason");
            writer.WriteValue(replyEvent.ReplyReason);
            writer.WriteEndElement();

            writer.WriteStartElement("DateTime");
            writer.WriteValue(replyEvent.sTime);
            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.WriteEndDocument();

            writer.Flush();
            msReply.Close();

            XML = msReply.ToArray();
        }

        /// <summary>
        /// Builds a RemoteCommandReply that carries a picture taken for a zone. The image sits in a
        /// Binary element inside RemoteCommandReply, followed by DateTime.
        /// </summary>
        public MTXMLclass(PicRemoteLookIn picRemLookIn, ConfigDB conf, string a_MsgNum)
        {
            MemoryStream msReply = new MemoryStream();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.ASCII;
            XmlWriter writer = XmlWriter.Create(msReply, settings);
            writer.WriteStartDocument();

            writer.WriteStartElement("Message");
            writer.WriteAttributeString("AccountID", picRemLookIn.Account);
            writer.WriteAttributeString("MsgNum", a_MsgNum);

            writer.WriteStartElement("RemoteCommandReply");
            writer.WriteAttributeString("ReplyCmdSeqNum", picRemLookIn.CmdSeqNum);
            TMtxmlRemoteCmdReply replyCmdCode = TMtxmlRemoteCmdReply.Picture_from_zone;

            writer.WriteStartElement("ReplyCmdCode");
            writer.WriteValue(((int)replyCmdCode).ToString().PadLeft(4, '0'));
            writer.WriteEndElement();

            writer.WriteStartElement("ReplyCmdData");
            writer.WriteAttributeString("ZoneID", picRemLookIn.ZoneID);
            writer.WriteEndElement();

            // The look-in bytes are copied into a new array, and only the copy is measured and
            // encoded.
            byte[] bytes = new byte[picRemLookIn.PicData.Length];
            Array.Copy(picRemLookIn.PicData, 0, bytes, 0, picRemLookIn.PicData.Length);

            char[] outChars = new char[((bytes.Length + 2) / 3) * 4];
            int dataLength = Convert.ToBase64CharArray(bytes, 0, bytes.Length, outChars, 0);

            writer.WriteStartElement("Binary");
            writer.WriteAttributeString("BinIndex", "50");
            // An unrecognised look-in type gives an empty string, so BinType is written with an
            // empty value.
            String binType = getBinType(picRemLookIn.BinType);
            writer.WriteAttributeString("BinType", binType);
            writer.WriteAttributeString("BinSize", bytes.Length.ToString());

            writer.WriteStartElement("Data");
            writer.WriteAttributeString("DataLength", dataLength.ToString());
            writer.WriteBase64(bytes, 0, bytes.Length);
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("DateTime");
            writer.WriteValue(picRemLookIn.sTime);
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Flush();
            msReply.Close();

            XML = msReply.ToArray();
        }

        /// <summary>
        /// Builds a RemoteCommandReply describing a panel's state. The reply reason comes from the
        /// caller, and the time comes from a newly built CidEvent.
        /// </summary>
        public MTXMLclass(PanelStateStruct panelState, ConfigDB conf, string a_MsgNum, string a_ReplyReason)
        {
            MemoryStream msReply = new MemoryStream();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.ASCII;
            XmlWriter writer = XmlWriter.Create(msReply, settings);
            writer.WriteStartDocument();

            writer.WriteStartElement("Message");
            writer.WriteAttributeString("AccountID", panelState.AccountId);
            writer.WriteAttributeString("MsgNum", a_MsgNum);

            writer.WriteStartElement("RemoteCommandReply");
            writer.WriteAttributeString("ReplyCmdSeqNum", panelState.CommandNumber);
            TMtxmlRemoteCmdReply replyCmdCode = TMtxmlRemoteCmdReply.Panel_State_Reply;

            writer.WriteStartElement("ReplyCmdCode");
            writer.WriteValue(((int)replyCmdCode).ToString().PadLeft(4, '0'));
            writer.WriteEndElement();

            writer.WriteStartElement("ReplyCmdData");
            writer.WriteAttributeString("Connected", panelState.Connected.ToString());
            writer.WriteAttributeString("SupportsTwoWay", panelState.Support2Way.ToString());
            // The panel type is written as its numeric enum value, not its name.
            writer.WriteAttributeString("PanelType", ((int)panelState.panelType).ToString());
            writer.WriteEndElement();

            //ReplyReason
            writer.WriteStartElement("ReplyReason");
            writer.WriteValue(a_ReplyReason);
            writer.WriteEndElement();

            writer.WriteStartElement("DateTime");
            // The CidEvent is built only to borrow the time string its constructor sets; nothing
            // else from it is used.
            CidEvent cidEvent = new CidEvent(conf);
            writer.WriteValue(cidEvent.sTime);
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Flush();
            msReply.Close();

            XML = msReply.ToArray();
        }

        /// <summary>
        /// A plain numeric cast with no lookup. Each ack value is written under the same number in
        /// TMtxmlMisc, whether or not TMtxmlMisc defines a member for it.
        /// </summary>
        private TMtxmlMisc getMtxmlMiscCode(TTwoWayAck a_TwoWayAck)
        {
            return (TMtxmlMisc)a_TwoWayAck;
        }

        /// <summary>
        /// Maps the look-in type from the panel, "01" or "02", to the BinType written in the
        /// message. Any other input returns an empty string.
        /// </summary>
        private string getBinType(string a_MtGprsV_BinType)
        {
            string rVal = string.Empty;

            switch (a_MtGprsV_BinType)
            {
                case "01": rVal = "2051"; break;
                case "02": rVal = "2001"; break;
                default: rVal = string.Empty; break;
            }

            return rVal;

        }

        /// <summary>
        /// Reads a whole file into a buffer sized from the file's length. The loop is needed
        /// because FileStream.Read may return fewer bytes than requested. It stops when Read
        /// returns 0, and a zero-length file returns an empty array.
        /// </summary>
        private static Byte[] ReadFile(String filePath)
        {
            byte[] buffer;

            FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int length = (int)file.Length;  // get file length
                buffer = new byte[length];      // create buffer

                int count;          // actual number of bytes read
                int sum = 0;        // total number of bytes read

                // read until Read method returns 0 (end of the stream has been reached)
                while ((count = file.Read(buffer, sum, length - sum)) > 0)
                    sum += count;

            }
            finally
            {
                // Closing in finally releases the file handle even when a read throws.
                file.Close();
            }

            return buffer;
        }
    }

}
