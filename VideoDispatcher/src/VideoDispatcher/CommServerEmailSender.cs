/*
 * Emails event reports to each account's contacts, along two paths. AddToQ queues events with
 * media type "0" at once in CommQueue; others are parked in TempQueue under their key until a
 * "Post" PicEvent for that key arrives. That event is then reloaded from tblIN and queued, and
 * CollectGarbage posts any item still parked after 300 seconds. The ScanForItems background thread
 * dequeues in FIFO order, checks the account's settings and sends a video mail with attachments
 * and/or a plain event mail through SendAsync. Smtp_SendCompleted logs the result, resends on
 * error and disposes each message.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;
using System.Threading;
using System.Data;
using System.IO;

namespace VideoDispatcher {
    /// <summary>
    /// getting recordings that stuck in the emailing queue and send it again if necessary
    /// </summary>
    class CommServerEmailSender : IpReceiver.CMSServers.BaseCmsServer{
        // delay before check QUEUE after fault
        private const int ScanDelay = 20;
        ConfigDB conf;
        TDB rec;
        EmailConfigDb emailDb;
        /// <summary>
        /// Static, so one lock is shared by every instance; it guards CommQueue between AddToQ, the
        /// scan thread and the garbage thread.
        /// </summary>
        static object thisLock = new object();
        SmtpClient Smtp;
        String SourceEmail;
        /// <summary>
        /// FIFO of QItem values that ScanForItems sends from index 0; AddToQ stops adding once
        /// CommQueueLength entries are waiting.
        /// </summary>
        ArrayList CommQueue = new ArrayList();

        /// <summary>
        /// Value type, so each copy taken from a queue is independent; Time is when the item was
        /// queued and drives the 300-second timeout in CollectGarbage.
        /// </summary>
        struct QItem {
            public CidEvent cid;
            public DateTime Time;
        }
        /// <summary>
        /// Events waiting for their "Post" PicEvent, keyed by BaseEvent.Key and locked on the
        /// dictionary itself rather than on thisLock.
        /// </summary>
        Dictionary<string, QItem> TempQueue = new Dictionary<string, QItem>();

        int CommQueueLength = 1000;

        /// <summary>
        /// Stays null when the constructor could not build the SMTP client, which AddToQ reads as
        /// "not running".
        /// </summary>
        Thread Scan = null;

        public CommServerEmailSender(ConfigDB _conf) {
            conf = _conf;
            rec = new TDB(conf);
            emailDb = new EmailConfigDb(conf);

            try {
                Smtp = generateSmtpClient();
            }
            catch (Exception e) {
                conf.DebugWriteText("Failed to create SMTP Server instance. Emails will not be sent. Error: " + e.Message);
                conf.EmailLogWrite("Failed to create SMTP Server instance. Emails will not be sent. Error: " + e.Message);
                // Returning here leaves Scan null and starts neither thread, so every later AddToQ
                // call is ignored.
                return;
            }

            // Email Queue Thread
            Scan = new Thread(ScanForItems);
            // Background threads do not keep the process alive, so both loops end with the
            // application.
            Scan.IsBackground = true;
            Scan.Start();

            // Garbage Check Thread
            new Thread(CollectGarbage) {IsBackground = true}.Start();
        }
        /// <summary>
        /// Sorts incoming events: CidEvents are queued or parked by media type, and a PicEvent with
        /// Prefix "Post" releases the parked entry for its key. Other event types are ignored, and
        /// any exception is only logged.
        /// </summary>
        public override void AddToQ(BaseEvent BE)
        {
            // check if not initiated or paused
            if (Scan == null) {
                return;
            }

            // With 1000 items waiting the event is dropped with only a debug line; parked
            // TempQueue items do not count towards this limit.
            if (CommQueue.Count >= CommQueueLength) {
                    conf.DebugWriteText("Email Sender QUEUE IS FULL!");
                    return;
            }
            try
            {
                if (BE is CidEvent)
                {
                    // first rec don't add
                    QItem qi = new QItem();
                    qi.cid = (CidEvent)BE;
                    qi.Time = System.DateTime.Now;
                    // Any media type other than "0" waits for its media: it is parked until a Post
                    // event or the garbage timeout.
                    if (((CidEvent)BE).MediaType != "0")
                    {
                        lock (TempQueue)
                        {
                            // A second CidEvent with a key already parked makes Dictionary.Add
                            // throw; the catch below logs it and that event is dropped.
                            TempQueue.Add(BE.Key, qi);
                        }
                    }
                    else
                    {
                        lock (thisLock)
                        {
                            CommQueue.Add(qi);
                        }
                    }
                }
                else if (BE is PicEvent)
                {
                    if (((PicEvent)BE).Prefix == "Post")
                    {
                        //move cid2 to Smtp Queue
                        ReceiverMainClass.EventRow PanelEvent = new ReceiverMainClass.EventRow();
                        DataRow pdr = null;
                        // Polls every ScanDelay milliseconds until the tblIN row for this key
                        // exists, blocking the caller, which may be CollectGarbage, until then.
                        while (pdr == null)
                        {
                            pdr = rec.GetRow("tblIN", BE.Key);
                            if (pdr == null)
                            {
                                Thread.Sleep(ScanDelay);
                            }
                        }
                        // The event is rebuilt from the stored row rather than taken from the
                        // parked QItem, so it carries what the database now holds for that key.
                        CidEvent cid2 = CidEvent.CreateFromDataRow(conf, pdr, ref PanelEvent);
                        QItem qi = new QItem();
                        qi.cid = cid2;
                        qi.Time = System.DateTime.Now;
                        lock (thisLock)
                        {
                            CommQueue.Add(qi);
                        }

                        // Removal comes after queuing; Dictionary.Remove on a key that was never
                        // parked, or is already gone, just returns false.
                        lock (TempQueue)
                        {
                            TempQueue.Remove(BE.Key);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                conf.DebugWriteText("Exception in CommServerEmailSender :: AddToQ : " + e.Message);
            }
        }     
        /// <summary>
        /// Runs forever on the Scan thread. It takes the oldest item, checks that the account
        /// exists and wants this event group, builds the body once and sends up to two mails.
        /// </summary>
        private void ScanForItems() {

            // Load Sender Email config
            QItem qitem = new QItem();
            CidEvent cidevent = null;
            bool found = false;

            EmailAccountData AccountEmailData;
            StringBuilder sb;
            MailMessage mailBuilder;
            string destinationList;
            string[] attachmentArray;
            char[] stringSeperator = { ',' };

            ASCIIEncoding encoding = new ASCIIEncoding();

            // Endless loop
            while (true) {
                try
                {
                    // The lock covers only the dequeue, so AddToQ is not held up while mail is
                    // built and sent.
                    lock (thisLock)
                    {
                        if (CommQueue.Count > 0)
                        {
                            Console.WriteLine("CommQueue.Count > 0");
                            qitem = (QItem)CommQueue[0];
                            CommQueue.RemoveAt(0);
                            found = true;
                        }
                        else {
                            found = false;
                        }
                    }
                    if (found)
                    {
                        cidevent = qitem.cid;
                        // Parse Account data for Email settings
                        AccountEmailData = emailDb.getAccountData(cidevent.Account);
                        // The account record must exist and match the event's account; otherwise
                        // the item is dropped without sending.
                        if (AccountEmailData.AccountId != null && AccountEmailData.AccountId.Equals(cidevent.Account))
                        {
                            if (AccountEmailData.sendEmails && isSendEventToAccount(cidevent, AccountEmailData))
                            {
                                sb = new StringBuilder();
                                // Set default subject and email content
                                sb.Append(Strings.Get("Email", "Date_Time") + ": ");
                                sb.AppendLine(cidevent.sTime);
                                sb.Append(Strings.Get("Email", "Event") + ": ");
                                sb.AppendLine(Strings.GetFromText("DB",cidevent.conf.GetEventDescription(cidevent.EventID)));
                                sb.Append(Strings.Get("Email", "Source") + ": ");
                                sb.AppendLine(cidevent.GetSourceDesc(cidevent.Source, "Desc"));
                                sb.Append(Strings.Get("Email", "ID") + ": ");
                                sb.AppendLine(cidevent.GetSourceDesc(cidevent.Source, "DescId"));

                                // Only media type "1" gets the video mail, and only contacts with
                                // sendVisualReport receive it.
                                if (cidevent.MediaType.Equals("1")) {
                                    // Video participants
                                    destinationList = string.Empty;
                                    foreach (EmailContactData item in AccountEmailData.Contacts)
                                    {
                                        // Check recipient settings
                                        if (item.sendVisualReport)
                                        {
                                            // The trailing comma leaves an empty last entry, which
                                            // the Split with RemoveEmptyEntries below discards.
                                            destinationList += item.Email + ",";
                                        }
                                    }
                                    if (destinationList.Length > 0)
                                    {
                                        // The subject is the account ID. SourceEmail comes from
                                        // the most recent generateSmtpClient call, which runs
                                        // after this message is built.
                                        mailBuilder = generateMailMessage(SourceEmail, destinationList.Split(stringSeperator,StringSplitOptions.RemoveEmptyEntries), cidevent.Account, sb.ToString());

                                        // Add Attachment
                                        string attachmentList = rec.Query("tblIN", "Key", cidevent.Key, "Jpg");

                                        // A stored Jpg value of three characters or fewer is
                                        // treated as no attachments, and then no video mail is
                                        // sent at all.
                                        if (attachmentList != null && attachmentList.Length > 3)
                                        {
                                            attachmentArray = attachmentList.Split(stringSeperator, StringSplitOptions.RemoveEmptyEntries);
                                            try
                                            {
                                                foreach (string attachmentFile in attachmentArray)
                                                {
                                                    // Each stream stays open as part of the message
                                                    // until Smtp_SendCompleted disposes the attachments.
                                                    FileStream AttachmentStream = new FileStream(attachmentFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                                                    mailBuilder.Attachments.Add(new System.Net.Mail.Attachment(AttachmentStream, attachmentFile));
                                                }
                                            }
                                            catch
                                            {
                                                // closes the files opened before the one that failed
                                                mailBuilder.Attachments.Dispose();
                                                mailBuilder.Dispose();
                                                // Rethrown to the loop's catch, which logs it; this
                                                // item's mails, including the plain event mail
                                                // below, are not sent.
                                                throw;
                                            }

                                            // Regenerate SMTP Client
                                            Smtp = generateSmtpClient();
                                            // Complete E-mail Structure
                                            Smtp.SendAsync(mailBuilder, new object[] {
                                                    cidevent.Account,
                                                    destinationList,
                                                    cidevent.EventID,
                                                    1,
                                                    mailBuilder
                                                }
                                            );
                                        }
                                    }
                                }

                                // Event participants
                                destinationList = string.Empty;
                                foreach (EmailContactData item in AccountEmailData.Contacts)
                                {
                                    // Check recipient settings
                                    if (item.sendEventReport && (cidevent.MediaType.Equals("0") || !item.sendVisualReport))
                                    {
                                        destinationList += item.Email + ",";
                                    }
                                }
                                if (destinationList.Length > 0)
                                {
                                    // The user state sent with each mail is positional: account,
                                    // recipient list, event ID, attempt counter starting at 1,
                                    // then the message. Smtp_SendCompleted reads it by index in
                                    // that order.
                                    mailBuilder = generateMailMessage(SourceEmail, destinationList.Split(stringSeperator, StringSplitOptions.RemoveEmptyEntries), cidevent.Account, sb.ToString());

                                    // Regenerate SMTP Client
                                    Smtp = generateSmtpClient();
                                    // Complete E-mail Structure
                                    Smtp.SendAsync(mailBuilder, new object[] {
                                        cidevent.Account,
                                        destinationList,
                                        cidevent.EventID,
                                        1,
                                        mailBuilder
                                    }
                                );
                                 }
                            }
                        }
                    }
                    else
                    {
                        //sleep thread
                        Thread.Sleep(ScanDelay);
                    }
                }
                catch (Exception ex)
                {
                    // The dequeued item is not put back, so an exception loses that event after it
                    // is logged.
                    conf.DebugWriteText("Exception in Email sender: "+ex.Message);
                }
            }
        }

        /// <summary>
        /// Generates a EMailMessage datastructure
        /// </summary>
        /// <param name="a_sourceEmail">Source Email address</param>
        /// <param name="a_destinationList">Destination Email addresses list</param>
        /// <param name="a_subject">EMail message subject</param>
        /// <param name="a_body">Email message body</param>
        /// <returns></returns>
        private MailMessage generateMailMessage(string a_sourceEmail, string[] a_destinationList, string a_subject, string a_body) {
            // MailAddress and To.Add throw on an address they cannot parse, which aborts sending
            // for the whole item.
            MailMessage mail = new MailMessage();
            mail.From = new MailAddress(a_sourceEmail);
            mail.Subject = a_subject;
            mail.Body = a_body;

            foreach (string recipient in a_destinationList) {
                mail.To.Add(recipient);
            }
            return mail;
        }

        /// <summary>
        /// Maps the event's group from emailDb to the matching account flag; groups that are not
        /// listed give false.
        /// </summary>
        private bool isSendEventToAccount(CidEvent ce, EmailAccountData AccountEmailData) {
            bool result = false;
            string GroupType = emailDb.getEventGroup(ce.EventID);

            switch (GroupType)
            {
                case "Alarm":
                    result = AccountEmailData.sendAlarmReport;
                    break;
                case "Restore":
                    result = AccountEmailData.sendAlarmRestoreReport;
                    break;
                case "Arm/Disarm":
                    result = AccountEmailData.sendArmDisarmReport;
                    break;
                case "Power":
                    result = AccountEmailData.sendPowerReport;
                    break;
                case "Service":
                    result = AccountEmailData.sendServiceReport;
                    break;
                // Codes with no known group are still mailed as service reports when they equal
                // the configured unit supervision loss or restore CID codes.
                default:
                    result = false;
                    // if event didn't find in db, check for com failure
                    if (ce.EventID.Equals(conf.UnitSupervisionLossCidCode) || ce.EventID.Equals(conf.UnitSupervisionRestoreCidCode))
                    {
                        result = AccountEmailData.sendServiceReport;
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Reads the SMTP settings again on every call, so changes apply to the next mail. It also
        /// sets SourceEmail as a side effect and sets a 10000 ms timeout.
        /// </summary>
        private SmtpClient generateSmtpClient() {
            SmtpHostData loadedData = conf.getSmtpHostData();

            SmtpClient Smtp = new SmtpClient();
            Smtp.Host = loadedData.HostAddress;
            Smtp.Credentials = new NetworkCredential(loadedData.Login, loadedData.Password);
            Smtp.EnableSsl = loadedData.EnableSSL;
            Smtp.Port = loadedData.Port;
            Smtp.Timeout = 10000;
            // Each new client gets its own handler, so every completion, including a retry, is
            // reported to Smtp_SendCompleted.
            Smtp.SendCompleted += new SendCompletedEventHandler(Smtp_SendCompleted);
            SourceEmail = loadedData.EmailAddress;

            return Smtp;
        }

        /// <summary>
        /// Returns the list itself rather than a copy, so callers see the live queue that thisLock
        /// guards here.
        /// </summary>
        public override ArrayList getQueue()
        {
            return CommQueue;
        }

        /// <summary>
        /// Completion handler for every send. Success is logged and the message disposed. On error
        /// it resends through a fresh client with the counter raised by one, and gives up once the
        /// counter is above 3.
        /// </summary>
        private void Smtp_SendCompleted(Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            string account = (e.UserState as object[])[0] as String;
            string email = (e.UserState as object[])[1] as String;
            string eventId = (e.UserState as object[])[2] as String;
            // Attempt counter example: sends 1, 2 and 3 fail and are retried as 2, 3 and 4; a
            // failure of attempt 4 exceeds 3, so the message is disposed, giving four attempts in
            // all.
            int errorCounter = Convert.ToInt32((e.UserState as object[])[3]);
            MailMessage mailBuilder = (e.UserState as object[])[4] as MailMessage;

            if (e.Error != null)
            {
                if (errorCounter <= 3)
                {
                    try
                    {
                        // a new client: Mono's is still busy with this send while it raises SendCompleted
                        generateSmtpClient().SendAsync(mailBuilder, new object[] {
                            account,
                            email,
                            eventId,
                            (errorCounter + 1),
                            mailBuilder
                        });
                    }
                    catch (Exception ex)
                    {
                        conf.DebugWriteText("Exception in Smtp_SendCompleted: "+ex.Message);
                        // If the resend throws before it starts, no further completion will come,
                        // so the message and its attachment streams are released here.
                        mailBuilder.Attachments.Dispose();
                        mailBuilder.Dispose();
                    }

                    // Logged after the retry is started, so the log shows each failed attempt with
                    // the recipients it was meant for.
                    conf.EmailLogWrite("Failed to send an Email. Error: " + e.Error.Message + ". Account ID: " + account + ", event ID: " + eventId + ", email: " + email);
                }
                else
                {
                    // Final give-up: the attachments are disposed as well as the message, so the
                    // files are closed.
                    mailBuilder.Attachments.Dispose();
                    mailBuilder.Dispose();
                }
            }
            else
            {
                conf.EmailLogWrite("Email sended successfully. Account ID: " + account + ", " + "event ID: " + eventId + " to e-mail: " + email);
                // The message, and with it its attachment streams, is disposed once it is sent or
                // given up.
                mailBuilder.Attachments.Dispose(); // Mono's MailMessage.Dispose leaves them open
                mailBuilder.Dispose();
                sender = null;
            }
        }

        /// <summary>
        /// Remove items that was not sent for same reason
        /// </summary>
        private void CollectGarbage() {
            // Wakes every 60 seconds, so a parked item is posted between 300 and about 360 seconds
            // after it was parked.
            while (true) {
                Thread.Sleep(60 * 1000);
                List<KeyValuePair<string, QItem>> parked;
                lock (TempQueue) {
                    // A snapshot is iterated so AddToQ can remove entries meanwhile, and the lock
                    // is not held while AddToQ waits on the database.
                    parked = new List<KeyValuePair<string, QItem>>(TempQueue);
                }
                foreach (KeyValuePair<string, QItem> p in parked) {
                    TimeSpan ts = System.DateTime.Now - p.Value.Time;
                    if (ts.TotalSeconds >= 300) {
                        // timeot due, post it
                        PicEvent pe = new PicEvent(p.Value.cid.Key);
                        pe.Prefix = "Post";
                        pe.Account = p.Value.cid.Account;
                        // Goes through the normal Post path in AddToQ, which reloads the row from
                        // tblIN and removes the key from TempQueue.
                        AddToQ(pe);
                    }
                }
            }  
        }
    }
}
