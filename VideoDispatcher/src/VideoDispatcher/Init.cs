/*
 * Builds the receiver settings dialog entirely in code. AddSetting places a label and a field for
 * each setting on a running row counter, which fills columns of 24 rows. Text and check fields are
 * kept in dictionaries by key, so the OK handler can read them back. Starting values come from
 * ConfigDB properties or from queries on the Config and CidCodes tables. OK passes everything to
 * ConfigUpdate, writes the CID/SIA codes and the SMTP data, and applies the loss timeout to every
 * unit through TDB only when it changed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VideoDispatcher
{
    /// <summary>
    /// The receiver settings dialog: a label and a field for each setting, each field starting
    /// from the stored value. OK saves them all and closes with DialogResult.OK; Cancel saves
    /// nothing.
    /// </summary>
    public class Init : System.Windows.Forms.Form
    {
        /// <summary>
        /// The protocols the receiver's start chooses its CMS server by.
        /// </summary>
        private static readonly string[] ProtocolNames = { "Bold Manitu", "ENAI", "IBS", "Ademco 685", "MTXML", "Softguard", "Surgard", "Sentinel" };

        /// <summary>
        /// One column is LabelWidth + FieldWidth + 20 = 330 pixels wide and each row is 25 pixels
        /// high.
        /// </summary>
        private const int RowHeight = 25;
        private const int RowsPerColumn = 24;
        private const int LabelWidth = 160;
        private const int FieldWidth = 150;

        private System.Windows.Forms.ComboBox cmbProtocolName;
        private System.Windows.Forms.ComboBox cmbLanguage;
        private System.Windows.Forms.ComboBox cmbSuperLossTimeout;
        private System.Windows.Forms.ComboBox cmbMtxmlKeepAliveTimeout;
        private System.Windows.Forms.CheckBox cbDebug;
        private System.Windows.Forms.NumericUpDown nudAdemcoStop;
        private System.Windows.Forms.NumericUpDown nudSmtpPort;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// The text and check box fields, by the name of their setting.
        /// </summary>
        private Dictionary<string, TextBox> m_Texts = new Dictionary<string, TextBox>();
        /// <summary>
        /// Field and Flag index these directly, so a key never added throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, CheckBox> m_Checks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Counts the settings placed so far; its final value sets the column count and so where
        /// the buttons go.
        /// </summary>
        private int m_Row = 0;

        private ConfigDB m_conf;
        /// <summary>
        /// Kept so OK rewrites every unit only when the loss timeout choice differs from this
        /// value.
        /// </summary>
        private string m_OldLossTimeout;

        // The flag's use can't be told from the one caller, which passes true; it changes nothing.
        public Init(ConfigDB a_conf, bool a_Flag)
        {
            // m_conf must be set first, because InitializeComponent reads every starting value
            // from it.
            m_conf = a_conf;
            InitializeComponent();
        }

        /// <summary>
        /// The order of the Add calls is the on-screen order. With 70 settings, for example,
        /// columns = (70 + 23) / 24 = 3 and OK sits at x = 3 * 330 - 170 = 820.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // general
            cmbProtocolName = new ComboBox();
            cmbProtocolName.Name = "cmbProtocolName";
            cmbProtocolName.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbProtocolName.Items.AddRange(ProtocolNames);
            cmbProtocolName.SelectedItem = Config("ProtocolName");
            AddSetting("ProtocolName", cmbProtocolName);
            AddText("PortNo", m_conf.PortNo);
            AddText("dbPath", m_conf.DBPath);
            cmbLanguage = new ComboBox();
            cmbLanguage.Name = "cmbLanguage";
            string[] languages = Languages.getAvailableLanguages();
            if (languages != null)
            {
                cmbLanguage.Items.AddRange(languages);
            }
            cmbLanguage.Text = m_conf.Language;
            AddSetting("Language", cmbLanguage);
            cbDebug = new CheckBox();
            cbDebug.Name = "cbDebug";
            cbDebug.Checked = m_conf.sDebug == "1";
            AddSetting("Debug", cbDebug);
            AddText("AdminPassword", m_conf.GetLoginPassword("Admin")).UseSystemPasswordChar = true;
            AddCheck("soundFire", m_conf.sFire);
            AddCheck("soundAlarm", m_conf.sAlarm);
            AddCheck("soundMedical", m_conf.sMedical);

            // supervision
            AddCheck("SuperBlockForward", Config("SuperBlockForward"));
            cmbSuperLossTimeout = new ComboBox();
            cmbSuperLossTimeout.Name = "cmbSuperLossTimeout";
            cmbSuperLossTimeout.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (string name in LossTimeouts.Names)
            {
                cmbSuperLossTimeout.Items.Add(Strings.Get("Init", name));
            }
            // stored as minutes; units get the first value until it is set here
            m_OldLossTimeout = Config("SuperLossTimeout");
            cmbSuperLossTimeout.SelectedIndex = Math.Max(0, Array.IndexOf(LossTimeouts.Values, m_OldLossTimeout));
            AddSetting("SuperLossTimeout", cmbSuperLossTimeout);
            AddText("SuperIPtarget", Config("SuperIPtarget"));
            AddText("TcpLossAccId", Config("TcpLossAccId"));
            AddText("Unit_Loss_CID", CidCode("System Communication Loss", "Code"));
            AddText("Unit_Loss_SIA", CidCode("System Communication Loss", "SIA"));
            AddText("Unit_Restore_CID", CidCode("System Communication Restore", "Code"));
            AddText("Unit_Restore_SIA", CidCode("System Communication Restore", "SIA"));
            AddText("TCP_Loss_CID", CidCode("TCP Communication Loss", "Code"));
            AddText("TCP_Loss_SIA", CidCode("TCP Communication Loss", "SIA"));
            AddText("TCP_Restore_CID", CidCode("TCP Communication Restore", "Code"));
            AddText("TCP_Restore_SIA", CidCode("TCP Communication Restore", "SIA"));
            AddConfigTexts("RemConnIpAddress", "RemConnPort", "SVip", "SVport", "SVs_num");

            // e-mail server
            SmtpHostData smtp = m_conf.getSmtpHostData();
            AddText("SmtpHost", smtp.HostAddress);
            nudSmtpPort = new NumericUpDown();
            nudSmtpPort.Name = "nudSmtpPort";
            nudSmtpPort.Maximum = 65535;
            nudSmtpPort.Value = smtp.Port;
            AddSetting("SmtpPort", nudSmtpPort);
            AddCheck("EnableSsl", smtp.EnableSSL.ToString());
            AddText("Login", smtp.Login);
            AddText("Password", smtp.Password).UseSystemPasswordChar = true;
            AddText("Email", smtp.EmailAddress);

            // protocols
            AddConfigTexts("XMLserverIP", "XMLserverPort", "IBSrecnum", "IBSlinenum", "IBSserverIP", "IBSserverPort", "IBSfolder",
                "AdemcoRecID", "AdemcoLineID", "AdemcoBaud", "AdemcoComPort", "AdemcoParity");
            nudAdemcoStop = new NumericUpDown();
            nudAdemcoStop.Name = "nudAdemcoStop";
            nudAdemcoStop.Maximum = 2;
            nudAdemcoStop.Value = int.Parse(Config("AdemcoStop"));
            AddSetting("AdemcoStop", nudAdemcoStop);
            AddConfigTexts("AdemcoFlow", "MTXMLip", "MTXMLport");
            AddCheck("MTXMLSeperatePics", Config("MTXMLSeperatePics"));
            AddConfigTexts("MTXMLRetryCount", "MTXMLRetryDelay");
            AddCheck("MTXMLLeaveSocketOpen", Config("MTXMLLeaveSocketOpen"));
            cmbMtxmlKeepAliveTimeout = new ComboBox();
            cmbMtxmlKeepAliveTimeout.Name = "cmbMtxmlKeepAliveTimeout";
            cmbMtxmlKeepAliveTimeout.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (string name in MtxmlKeepAliveTimeouts.Names)
            {
                cmbMtxmlKeepAliveTimeout.Items.Add(Strings.Get("Init", name));
            }
            // stored as its index, the way getMtxmlKeepAliveTimeout reads it, with its default
            try
            {
                cmbMtxmlKeepAliveTimeout.SelectedIndex = Int32.Parse(Config("MtxmlKeepAliveTimeout"));
            }
            catch
            {
                cmbMtxmlKeepAliveTimeout.SelectedIndex = 1;
            }
            AddSetting("MtxmlKeepAliveTimeout", cmbMtxmlKeepAliveTimeout);
            AddText("MTXMLvideo", m_conf.MTXMLvideo);
            AddText("MTXMLExtraProtocol", m_conf.MTXMLExtraProtocol);
            AddConfigTexts("SentinelIP", "SentinelPort", "SentinelParameters",
                "SurReceiver", "SurLine", "SurBuad", "SurCom", "SurParity", "SurFlow", "SurPort", "SurIP", "SurIpSerial");
            AddCheck("SurHeader", Config("SurHeader"));
            AddCheck("SurHeartbeat", Config("SurHeartbeat"));
            AddCheck("MLR2", Config("MLR2"));

            int columns = (m_Row + RowsPerColumn - 1) / RowsPerColumn;
            // 
            // btnOK
            // 
            btnOK = new Button();
            btnOK.Name = "btnOK";
            btnOK.Text = Strings.Get("Init", "OK");
            btnOK.Location = new System.Drawing.Point(columns * (LabelWidth + FieldWidth + 20) - 170, RowsPerColumn * RowHeight + 20);
            btnOK.Size = new System.Drawing.Size(75, 23);
            btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            btnCancel = new Button();
            btnCancel.Name = "btnCancel";
            btnCancel.Text = Strings.Get("Init", "Cancel");
            btnCancel.Location = new System.Drawing.Point(btnOK.Left + 85, btnOK.Top);
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            // 
            // Init
            // 
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
            this.ClientSize = new System.Drawing.Size(btnCancel.Right + 10, btnOK.Bottom + 10);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Init";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Strings.Get("Init", "Receiver_Settings");
            this.ResumeLayout(false);
        }

        private string Config(string a_VarName)
        {
            // Returns the VarValue of the Config row whose VarName matches.
            return m_conf.Query("Config", "VarName", a_VarName, "VarValue");
        }

        private string CidCode(string a_Desc, string a_Field)
        {
            // Returns the given column of the CidCodes row whose Desc matches.
            return m_conf.Query("CidCodes", "Desc", a_Desc, a_Field);
        }

        /// <summary>
        /// Puts a setting's label and field on the next row; a full column goes on to the next.
        /// </summary>
        private void AddSetting(string a_Key, Control a_Field)
        {
            // Worked example for m_Row = 30: column 1 gives left = 330 + 10 = 340, and row 6 gives
            // top = 6 * 25 + 10 = 160.
            int left = (m_Row / RowsPerColumn) * (LabelWidth + FieldWidth + 20) + 10;
            int top = (m_Row % RowsPerColumn) * RowHeight + 10;
            Label label = new Label();
            label.Name = "lbl" + a_Key;
            label.Text = Strings.Get("Init", a_Key);
            // The label is dropped 3 pixels so its text lines up with the field's text.
            label.Location = new System.Drawing.Point(left, top + 3);
            label.Size = new System.Drawing.Size(LabelWidth, 20);
            a_Field.Location = new System.Drawing.Point(left + LabelWidth, top);
            a_Field.Size = new System.Drawing.Size(FieldWidth, 20);
            this.Controls.Add(label);
            this.Controls.Add(a_Field);
            m_Row++;
        }

        private TextBox AddText(string a_Key, string a_Value)
        {
            TextBox tb = new TextBox();
            tb.Name = "tb" + a_Key;
            tb.Text = a_Value;
            // A repeated key replaces the stored field, although both stay on the form.
            m_Texts[a_Key] = tb;
            AddSetting(a_Key, tb);
            return tb;
        }

        private void AddConfigTexts(params string[] a_VarNames)
        {
            foreach (string name in a_VarNames)
            {
                AddText(name, Config(name));
            }
        }

        private void AddCheck(string a_Key, string a_Value)
        {
            bool value;
            CheckBox cb = new CheckBox();
            cb.Name = "cb" + a_Key;
            // Only text that parses as true checks the box; "1", an empty string or null leave it
            // unchecked.
            cb.Checked = bool.TryParse(a_Value, out value) && value;
            m_Checks[a_Key] = cb;
            AddSetting(a_Key, cb);
        }

        private string Field(string a_Key)
        {
            return m_Texts[a_Key].Text;
        }

        private string Flag(string a_Key)
        {
            // Gives "True" or "False", the form that AddCheck parses back.
            return m_Checks[a_Key].Checked.ToString();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // ConfigUpdate takes the sounds from the ConfigDB; the running receiver reads the extra protocol there
            m_conf.sFire = Flag("soundFire");
            m_conf.sAlarm = Flag("soundAlarm");
            m_conf.sMedical = Flag("soundMedical");
            m_conf.MTXMLExtraProtocol = Field("MTXMLExtraProtocol");
            // The combo was filled from LossTimeouts.Names in order, and its index was clamped to
            // at least 0, so the index picks the matching entry of Values.
            string lossTimeout = LossTimeouts.Values[cmbSuperLossTimeout.SelectedIndex];

            // The arguments are positional and must keep ConfigUpdate's parameter order; the
            // keep-alive choice is stored as its index string.
            m_conf.ConfigUpdate(Field("PortNo"), Field("dbPath"), cbDebug.Checked,
                Field("XMLserverIP"), Field("XMLserverPort"), cmbProtocolName.Text,
                Field("IBSrecnum"), Field("IBSlinenum"), Field("IBSserverIP"), Field("IBSserverPort"), Field("IBSfolder"),
                Field("AdemcoRecID"), Field("AdemcoLineID"), Field("AdemcoBaud"), Field("AdemcoComPort"),
                Field("MTXMLport"), Field("MTXMLip"), Flag("MTXMLSeperatePics"), Field("MTXMLRetryCount"), Field("MTXMLRetryDelay"),
                Flag("MTXMLLeaveSocketOpen"), cmbMtxmlKeepAliveTimeout.SelectedIndex.ToString(),
                Field("SentinelPort"), Field("SentinelIP"), Field("SentinelParameters"),
                Field("SurReceiver"), Field("SurLine"), Field("SurBuad"), Field("SurCom"), Field("SurParity"), Field("SurFlow"),
                Field("SurPort"), Field("SurIP"), Field("SurIpSerial"), Flag("SurHeader"), Flag("SurHeartbeat"),
                Field("AdminPassword"), Flag("MLR2"), Field("AdemcoParity"), (int)nudAdemcoStop.Value, Field("AdemcoFlow"),
                Field("MTXMLvideo"), Field("MTXMLExtraProtocol"), Field("SVip"), Field("SVport"), Field("SVs_num"),
                Flag("SuperBlockForward"), lossTimeout, Field("SuperIPtarget"),
                Field("Unit_Loss_CID"), Field("Unit_Loss_SIA"), Field("Unit_Restore_CID"), Field("Unit_Restore_SIA"),
                cmbLanguage.Text, Field("TcpLossAccId"), Field("RemConnIpAddress"), Field("RemConnPort"));

            // The unit codes are passed as both CIDs and then both SIAs, while the TCP codes
            // alternate CID and SIA.
            m_conf.WriteCID2SiaCodes(Field("Unit_Loss_CID"), Field("Unit_Restore_CID"), Field("Unit_Loss_SIA"), Field("Unit_Restore_SIA"),
                Field("TCP_Loss_CID"), Field("TCP_Loss_SIA"), Field("TCP_Restore_CID"), Field("TCP_Restore_SIA"));

            // A new SmtpHostData is filled only from the dialog's fields.
            SmtpHostData smtp = new SmtpHostData();
            smtp.HostAddress = Field("SmtpHost");
            smtp.Port = (int)nudSmtpPort.Value;
            smtp.EnableSSL = m_Checks["EnableSsl"].Checked;
            smtp.Login = Field("Login");
            smtp.Password = Field("Password");
            smtp.EmailAddress = Field("Email");
            m_conf.saveSmtpHostData(smtp);

            // If the stored timeout was not among Values, the combo showed the first choice and
            // m_OldLossTimeout keeps the unknown value. OK then always writes the first value to
            // every unit.
            if (lossTimeout != m_OldLossTimeout)
            {
                TDB db = new TDB(m_conf);
                db.SetAllSecurityLevels(lossTimeout);
            }

            // Setting DialogResult on a modal form closes it; Cancel closes through its button's
            // own DialogResult without saving.
            this.DialogResult = DialogResult.OK;
        }
    }
}
