using System.Windows.Forms;
using System.Text;

namespace VideoDispatcher {
    /// <summary>
    /// This represents what is sent from a CM2 panel when it connects via Ethernet or GPRS.
    /// </summary>
    public class ConnectEvent : BaseEvent {

        string m_SystemVersion;

        TPanelType m_PanelType;

        ASCIIEncoding encoder = new ASCIIEncoding();

        public ConnectEvent(ConfigDB _conf, byte[] a_Data) {
            conf = _conf;
            m_PanelType = getPanelTypeFromData(a_Data);
            m_SystemVersion = getSysVersionFromData(a_Data);
        }

        /// <summary>
        /// Get SystemVersion
        /// </summary>
        public string SystemVersion {
            get { return m_SystemVersion; }
        }

        /// <summary>
        /// Get PanelType
        /// </summary>
        public TPanelType PanelType {
            get { return m_PanelType; }
        }

        /// <summary>
        /// parse panel type for connect event
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        private TPanelType getPanelTypeFromData(byte[] Data) {
            int iPanelType = 0;
            // The first two bytes are the panel type as ASCII digits, e.g. "05" gives 5. Anything
            // non-numeric gives 0, and data shorter than two bytes throws.
            if (!int.TryParse(encoder.GetString(Data, 0, 2), out iPanelType)) {
                iPanelType = 0;
            }
            return (TPanelType)iPanelType;
        }

        private string getSysVersionFromData(byte[] Data) {
            // Everything after the two type bytes is the version text.
            return encoder.GetString(Data, 2, Data.Length - 2);
        }

        public override bool addToGuiRec(ListView LV1, ConfigDB Conf) {
            // Connect events are neither shown nor stored.
            return false;
        }

        public override bool addToGuiRec(ReceiverMainClass.EventDictionary eventRows, ConfigDB Conf)
        {
            return false;
        }

        public override void AddToDBRec(ConfigDB conf) {
        }
    }
}
