/*
 * Maps a numeric event ID string to display colours and, for some IDs, to a sound file path. It
 * also defines the base event type whose GUI and database hooks subclasses override. Setting
 * EventID drives the mapping: the setter picks colours by ID, and for IDs that carry a sound it
 * reads boolean flags from the ConfigDB in conf, so conf must be assigned before EventID. A
 * two-way acknowledgement subclass holds an account and a sequence number and writes them through
 * TDB.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace VideoDispatcher
{
    public class BaseEvent
    {
        public string Key = "";
        private string _EventID;
        public string Account;
        public string sTime;
        public Color FontColor;
        /// <summary>
        /// Stays "" unless a sound case runs with both of its flags true. The setter only ever
        /// assigns it and never clears it, so it keeps any path set by an earlier ID.
        /// </summary>
        public string EventSound = "";
        public Color BackColor;
        public ConfigDB conf;

        /// <summary>
        /// conf is assigned first because the EventID setter reads it in its sound cases.
        /// </summary>
        public BaseEvent(string sEventId, ConfigDB _conf)
        {
            conf = _conf;
            EventID = sEventId;
        }
        /// <summary>
        /// Sets black on white and leaves conf and EventID unset. TwoWayAckPanelEvent is built
        /// through this constructor.
        /// </summary>
        public BaseEvent()
        {
            FontColor = System.Drawing.Color.Black;
            BackColor = System.Drawing.Color.White;
        }

        public string EventID
        {
            get { return _EventID; }
            set
            {
                // Matching is by exact string. Any ID not listed, including null, falls to the
                // default of black on white. For example, "3401" gives blue on white with no
                // sound.
                switch (value)
                {
                    case "1110":
                    case "1151":
                        BackColor = Color.Gray;
                        FontColor = Color.OrangeRed;

                        // Convert.ToBoolean accepts "True" or "False" in any letter case. A value
                        // such as "1" throws FormatException, which is logged and leaves
                        // EventSound as it was.
                        try { if (Convert.ToBoolean(conf.sFire) && Convert.ToBoolean(conf.sMasterSound)) EventSound = Application.StartupPath + @"\Resources\ding.wav"; }
                        catch (Exception e) { conf.DebugWriteText(e.Message); }
                        break;
                    case "3401":
                    case "3441":
                    case "3456":
                    case "1401":
                    case "1458":
                        BackColor = System.Drawing.Color.White; FontColor = System.Drawing.Color.Blue; break;
                    case "1302":
                    case "3302":
                    case "1301":
                    case "1384":
                    case "3384":
                        BackColor = System.Drawing.Color.White; FontColor = System.Drawing.Color.Black; break;
                    case "1100":
                        BackColor = Color.Gray;
                        FontColor = Color.Maroon;
                        // Unlike the alarm and fire cases, this sound depends on the medical flag.
                        try { if (Convert.ToBoolean(conf.sMedical) && Convert.ToBoolean(conf.sMasterSound)) EventSound = Application.StartupPath + @"\Resources\notify.wav"; }
                        catch (Exception e) { conf.DebugWriteText(e.Message); }
                        break;
                    case "1130"://Burglar
                    case "1570":
                    case "3570":
                    case "1120":
                        BackColor = Color.White;
                        FontColor = Color.Red;
                        try { if (Convert.ToBoolean(conf.sAlarm) && Convert.ToBoolean(conf.sMasterSound)) EventSound = Application.StartupPath + @"\Resources\chord.wav"; }
                        catch (Exception e) { conf.DebugWriteText(e.Message); }
                        break;
                    // This restore case uses the alarm flag with chimes, and the fire restore
                    // below uses the fire flag with the same file.
                    case "3130"://Burglar restore
                        FontColor = Color.Green;
                        BackColor = Color.White;
                        try { if (Convert.ToBoolean(conf.sAlarm) && Convert.ToBoolean(conf.sMasterSound)) EventSound = Application.StartupPath + @"\Resources\chimes.wav"; }
                        catch (Exception e) { conf.DebugWriteText(e.Message); }
                        break;
                    case "3110"://Fire restore
                        BackColor = Color.White;
                        FontColor = Color.Green;
                        try { if (Convert.ToBoolean(conf.sFire) && Convert.ToBoolean(conf.sMasterSound)) EventSound = Application.StartupPath + @"\Resources\chimes.wav"; }
                        catch (Exception e) { conf.DebugWriteText(e.Message); }
                        break;
                    // These IDs only recolour to green on white and never set a sound.
                    case "3137":
                    case "3154":
                    case "3151":
                    case "3301":
                    case "3381":
                    case "3380":
                    case "3100"://Medical restore
                    case "3120":
                        BackColor = Color.White;
                        FontColor = Color.Green;
                        break;
                    default:
                        FontColor = Color.Black;
                        BackColor = Color.White;
                        break;
                }

                // The value is stored after the colours are chosen, so the getter returns it
                // exactly as given, even when it matched no case.
                _EventID = value;

            }
        }

        /// <summary>
        /// AddToGuiRec
        /// </summary>
        public virtual bool addToGuiRec(ListView LV1, ConfigDB Conf)
        {
            // The base returns false so that only overrides report an added row.
            return false;
        }

        /// <summary>
        /// Add to GUI event by EventDictionary
        /// </summary>
        public virtual bool addToGuiRec(ReceiverMainClass.EventDictionary eventRows, ConfigDB Conf)
        {
            return false;
        }

        /// <summary>
        /// Add the event record to the database
        /// </summary>
        public virtual void AddToDBRec(ConfigDB conf)
        {
        }
    }
    /// <summary>
    /// Since the parameterless base constructor is used, EventID and conf stay unset and the
    /// colours stay black on white.
    /// </summary>
    class TwoWayAckPanelEvent : BaseEvent
    {
        protected string m_SequenceNumber;
        protected bool m_IsNegative;
        public string SequenceNumber { get { return m_SequenceNumber; } }
        public bool isNegative { get { return m_IsNegative; } }

        public TwoWayAckPanelEvent(string a_AccountID, string a_SequenceNumber)
        {
            this.Account = a_AccountID;
            m_SequenceNumber = a_SequenceNumber;
            // Equivalent to the three-argument form with a_IsNegative false.
            this.m_IsNegative = false;
        }
        public TwoWayAckPanelEvent(string a_AccountID, string a_SequenceNumber, bool a_IsNegative)
        {
            this.Account = a_AccountID;
            m_SequenceNumber = a_SequenceNumber;
            m_IsNegative = a_IsNegative;
        }
        public override void AddToDBRec(ConfigDB conf)
        {
            // TDB is built on each call from the conf argument, not from the conf field, which
            // this type never sets. A negative result is written as four uppercase hex digits,
            // while a positive one is the two characters 01.
            TDB db = new TDB(conf);
            // Records the panel's acknowledgement as "01", a negative one as Nack.
            db.AddTwoWayAck(this.Account, this.SequenceNumber, m_IsNegative ? ((int)TTwoWayAck.Nack).ToString("X4") : "01");
        }
    }


}
