/*
 * Tracks whether a supervision event was shown in the GUI and stored in the database, and records
 * the ID of the last event to pass both. Each add method sets one of two private statuses; Status
 * combines them, and the setter that completes the second success writes SupervisionID into the
 * shared static LastSucceededSupervisionID.
 */
using System;
using System.Windows.Forms;

namespace VideoDispatcher
{
    public class SupervisiorEvent : BaseEvent
    {
        public enum MessageStatus { Testing, Success, Failed };
        /// <summary>
        /// Static, so it is shared by all instances and threads; it stays "00" until some instance
        /// succeeds.
        /// </summary>
        public static string LastSucceededSupervisionID = "00";
        public string SupervisionID;
        public string CidCode;
        public string EventIDDesc;
        public string MediaType;
        public string Source;
        public string Zone;
        private MessageStatus m_StatGui;
        private MessageStatus m_StatDb;

        public SupervisiorEvent(ConfigDB _conf, string supervisionID)
        {
            conf = _conf;
            // Both start as Testing, which never triggers the success update.
            StatGui = MessageStatus.Testing;
            StatDb = MessageStatus.Testing;
            SupervisionID = supervisionID;
        }

        public MessageStatus Status
        {
            get
            {
                // Failed on either side wins; Success needs both sides; any other mix, e.g. GUI
                // Success with DB still Testing, gives Testing.
                if (StatDb == MessageStatus.Failed || StatGui == MessageStatus.Failed)
                {
                    return MessageStatus.Failed;
                }
                else if (StatDb == MessageStatus.Success && StatGui == MessageStatus.Success)
                {
                    return MessageStatus.Success;
                }
                else
                {
                    return MessageStatus.Testing;
                }
            }
        }

        private MessageStatus StatGui
        {
            get
            {
                return m_StatGui;
            }
            set
            {
                m_StatGui = value;
                
                if (Status == MessageStatus.Success)
                {
                    // Only the GUI path sleeps 1.5 s before publishing, which blocks whichever
                    // thread called addToGuiRec.
                    System.Threading.Thread.Sleep(1500);
                    LastSucceededSupervisionID = SupervisionID;
                }
            }
        }

        private MessageStatus StatDb
        {
            get
            {
                return m_StatDb;
            }
            set
            {
                m_StatDb = value;

                if (Status == MessageStatus.Success)
                {
                    LastSucceededSupervisionID = SupervisionID;
                }
            }
        }

        public override bool addToGuiRec(ListView LV1, ConfigDB Conf)
        {
            try
            {
                // Success depends only on whether the list view is visible; nothing is added to
                // it.
                if (LV1.Visible)
                {
                    StatGui = MessageStatus.Success;
                    return true;
                }
                StatGui = MessageStatus.Failed;
                return false;
            }
            catch
            {
                StatGui = MessageStatus.Failed;
                conf.DebugWriteText("Exception in CIDevent AddToGui");
                return false;
            }
        }
        /// <summary>
        /// This overload always records GUI success.
        /// </summary>
        public override bool addToGuiRec(ReceiverMainClass.EventDictionary eventRows, ConfigDB Conf)
        {
            try
            {
                StatGui = MessageStatus.Success;
                return true;
            }
            catch
            {
                StatGui = MessageStatus.Failed;
                conf.DebugWriteText("Exception in CIDevent AddToGui");
                return false;
            }
        }

        /// <summary>
        /// Always records database success; nothing is written to the database here.
        /// </summary>
        public override void AddToDBRec(ConfigDB conf)
        {
            try
            {
                StatDb = MessageStatus.Success;
            }
            catch
            {
                StatDb = MessageStatus.Failed;
            }
        }

    }
}
