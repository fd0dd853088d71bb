/*
 * Provides a settings dialog for editing the email forwarding options of one monitored account at
 * a time, and for sending a test message to any contact address. The constructor fills the account
 * list from the unit table; each account selection loads that account's stored record into the
 * controls, and Save rebuilds the record from the controls and writes it back. Contact controls
 * follow the numbered naming scheme tbEmailN, cbEmailEventsN, cbEmailVisualN and btnEmailTestN,
 * and are located by name at run time. Test emails reuse one SMTP client, created on first use
 * from the stored SMTP host settings.
 */
namespace VideoDispatcher
{
    public class EmailForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnContactSave;
        private System.Windows.Forms.ComboBox cmbAccountId;
        private System.Windows.Forms.Label lblAccountId;
        private System.Windows.Forms.GroupBox gbEventReport;
        private System.Windows.Forms.CheckBox cbReportAlarm;
        private System.Windows.Forms.CheckBox cbReportService;
        private System.Windows.Forms.CheckBox cbReportArmDisarm;
        private System.Windows.Forms.CheckBox cbReportPower;
        private System.Windows.Forms.GroupBox gbEmail4;
        private System.Windows.Forms.TextBox tbEmail4;
        private System.Windows.Forms.Label lblEmail4;
        private System.Windows.Forms.CheckBox cbEmailVisual4;
        private System.Windows.Forms.CheckBox cbEmailEvents4;
        private System.Windows.Forms.GroupBox gbEmail3;
        private System.Windows.Forms.TextBox tbEmail3;
        private System.Windows.Forms.Label lblEmail3;
        private System.Windows.Forms.CheckBox cbEmailVisual3;
        private System.Windows.Forms.CheckBox cbEmailEvents3;
        private System.Windows.Forms.GroupBox gbEmail2;
        private System.Windows.Forms.TextBox tbEmail2;
        private System.Windows.Forms.Label lblEmail2;
        private System.Windows.Forms.CheckBox cbEmailVisual2;
        private System.Windows.Forms.CheckBox cbEmailEvents2;
        private System.Windows.Forms.GroupBox gbEmail1;
        private System.Windows.Forms.TextBox tbEmail1;
        private System.Windows.Forms.Label lblEmail1;
        private System.Windows.Forms.CheckBox cbEmailVisual1;
        private System.Windows.Forms.CheckBox cbEmailEvents1;
        private System.Windows.Forms.CheckBox cbEnableEmails;
        private System.Windows.Forms.GroupBox gbEmail5;
        private System.Windows.Forms.TextBox tbEmail5;
        private System.Windows.Forms.Label lblEmail5;
        private System.Windows.Forms.CheckBox cbEmailVisual5;
        private System.Windows.Forms.CheckBox cbEmailEvents5;
        private System.Windows.Forms.GroupBox gbEmail6;
        private System.Windows.Forms.TextBox tbEmail6;
        private System.Windows.Forms.Label lblEmail6;
        private System.Windows.Forms.CheckBox cbEmailVisual6;
        private System.Windows.Forms.CheckBox cbEmailEvents6;
        private System.Windows.Forms.Button btnEmailTest1;
        private System.Windows.Forms.Button btnEmailTest2;
        private System.Windows.Forms.Button btnEmailTest4;
        private System.Windows.Forms.Button btnEmailTest3;
        private System.Windows.Forms.Button btnEmailTest5;
        private System.Windows.Forms.Button btnEmailTest6;
        private System.Windows.Forms.CheckBox cbReportAlarmRestore;

        /// <summary>
        /// Reads and writes the per-account email records. Created once in the constructor and used
        /// by both load and save.
        /// </summary>
        private EmailConfigDb m_emailDb;
        private ConfigDB m_conf;
        /// <summary>
        /// Sender address for test mails. It is set only inside generateSmtpClient, so it stays
        /// null until the first client has been built.
        /// </summary>
        private string m_sourceEmail;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The cached SMTP client belongs to this form, so it is released together with the
            // designer components.
            if (disposing && m_smtpClient != null)
            {
                m_smtpClient.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnContactSave = new System.Windows.Forms.Button();
            this.cmbAccountId = new System.Windows.Forms.ComboBox();
            this.lblAccountId = new System.Windows.Forms.Label();
            this.gbEventReport = new System.Windows.Forms.GroupBox();
            this.cbReportAlarmRestore = new System.Windows.Forms.CheckBox();
            this.cbReportAlarm = new System.Windows.Forms.CheckBox();
            this.cbReportService = new System.Windows.Forms.CheckBox();
            this.cbReportArmDisarm = new System.Windows.Forms.CheckBox();
            this.cbReportPower = new System.Windows.Forms.CheckBox();
            this.gbEmail4 = new System.Windows.Forms.GroupBox();
            this.btnEmailTest4 = new System.Windows.Forms.Button();
            this.tbEmail4 = new System.Windows.Forms.TextBox();
            this.lblEmail4 = new System.Windows.Forms.Label();
            this.cbEmailVisual4 = new System.Windows.Forms.CheckBox();
            this.cbEmailEvents4 = new System.Windows.Forms.CheckBox();
            this.gbEmail3 = new System.Windows.Forms.GroupBox();
            this.btnEmailTest3 = new System.Windows.Forms.Button();
            this.tbEmail3 = new System.Windows.Forms.TextBox();
            this.lblEmail3 = new System.Windows.Forms.Label();
            this.cbEmailVisual3 = new System.Windows.Forms.CheckBox();
            this.cbEmailEvents3 = new System.Windows.Forms.CheckBox();
            this.gbEmail2 = new System.Windows.Forms.GroupBox();
            this.btnEmailTest2 = new System.Windows.Forms.Button();
            this.tbEmail2 = new System.Windows.Forms.TextBox();
            this.lblEmail2 = new System.Windows.Forms.Label();
            this.cbEmailVisual2 = new System.Windows.Forms.CheckBox();
            this.cbEmailEvents2 = new System.Windows.Forms.CheckBox();
            this.gbEmail1 = new System.Windows.Forms.GroupBox();
            this.btnEmailTest1 = new System.Windows.Forms.Button();
            this.tbEmail1 = new System.Windows.Forms.TextBox();
            this.lblEmail1 = new System.Windows.Forms.Label();
            this.cbEmailVisual1 = new System.Windows.Forms.CheckBox();
            this.cbEmailEvents1 = new System.Windows.Forms.CheckBox();
            this.cbEnableEmails = new System.Windows.Forms.CheckBox();
            this.gbEmail5 = new System.Windows.Forms.GroupBox();
            this.btnEmailTest5 = new System.Windows.Forms.Button();
            this.tbEmail5 = new System.Windows.Forms.TextBox();
            this.lblEmail5 = new System.Windows.Forms.Label();
            this.cbEmailVisual5 = new System.Windows.Forms.CheckBox();
            this.cbEmailEvents5 = new System.Windows.Forms.CheckBox();
            this.gbEmail6 = new System.Windows.Forms.GroupBox();
            this.btnEmailTest6 = new System.Windows.Forms.Button();
            this.tbEmail6 = new System.Windows.Forms.TextBox();
            this.lblEmail6 = new System.Windows.Forms.Label();
            this.cbEmailVisual6 = new System.Windows.Forms.CheckBox();
            this.cbEmailEvents6 = new System.Windows.Forms.CheckBox();
            this.gbEventReport.SuspendLayout();
            this.gbEmail4.SuspendLayout();
            this.gbEmail3.SuspendLayout();
            this.gbEmail2.SuspendLayout();
            this.gbEmail1.SuspendLayout();
            this.gbEmail5.SuspendLayout();
            this.gbEmail6.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnContactSave
            // 
            this.btnContactSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnContactSave.Location = new System.Drawing.Point(334, 653);
            this.btnContactSave.Name = "btnContactSave";
            this.btnContactSave.Size = new System.Drawing.Size(75, 23);
            this.btnContactSave.TabIndex = 13;
            this.btnContactSave.Text = "[Save]";
            this.btnContactSave.UseVisualStyleBackColor = true;
            this.btnContactSave.Click += new System.EventHandler(this.btnContactSave_Click);
            // 
            // cmbAccountId
            // 
            this.cmbAccountId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAccountId.FormattingEnabled = true;
            this.cmbAccountId.Location = new System.Drawing.Point(189, 16);
            this.cmbAccountId.Name = "cmbAccountId";
            this.cmbAccountId.Size = new System.Drawing.Size(166, 21);
            this.cmbAccountId.TabIndex = 12;
            this.cmbAccountId.SelectedIndexChanged += new System.EventHandler(this.cmbAccountId_SelectedIndexChanged);
            // 
            // lblAccountId
            // 
            this.lblAccountId.AutoSize = true;
            this.lblAccountId.Location = new System.Drawing.Point(44, 19);
            this.lblAccountId.Name = "lblAccountId";
            this.lblAccountId.Size = new System.Drawing.Size(67, 13);
            this.lblAccountId.TabIndex = 11;
            this.lblAccountId.Text = "[Account ID]";
            // 
            // gbEventReport
            // 
            this.gbEventReport.Controls.Add(this.cbReportAlarmRestore);
            this.gbEventReport.Controls.Add(this.cbReportAlarm);
            this.gbEventReport.Controls.Add(this.cbReportService);
            this.gbEventReport.Controls.Add(this.cbReportArmDisarm);
            this.gbEventReport.Controls.Add(this.cbReportPower);
            this.gbEventReport.Location = new System.Drawing.Point(19, 89);
            this.gbEventReport.Name = "gbEventReport";
            this.gbEventReport.Size = new System.Drawing.Size(397, 93);
            this.gbEventReport.TabIndex = 10;
            this.gbEventReport.TabStop = false;
            this.gbEventReport.Text = "[Event Report Group Filter]";
            // 
            // cbReportAlarm
            // 
            this.cbReportAlarm.AutoSize = true;
            this.cbReportAlarm.Location = new System.Drawing.Point(20, 22);
            this.cbReportAlarm.Name = "cbReportAlarm";
            this.cbReportAlarm.Size = new System.Drawing.Size(94, 17);
            this.cbReportAlarm.TabIndex = 1;
            this.cbReportAlarm.Text = "[Alarm Events]";
            this.cbReportAlarm.UseVisualStyleBackColor = true;
            // 
            // cbReportService
            // 
            this.cbReportService.AutoSize = true;
            this.cbReportService.Location = new System.Drawing.Point(204, 45);
            this.cbReportService.Name = "cbReportService";
            this.cbReportService.Size = new System.Drawing.Size(108, 17);
            this.cbReportService.TabIndex = 1;
            this.cbReportService.Text = "[Service Reports]";
            this.cbReportService.UseVisualStyleBackColor = true;
            // 
            // cbReportArmDisarm
            // 
            this.cbReportArmDisarm.AutoSize = true;
            this.cbReportArmDisarm.Location = new System.Drawing.Point(20, 68);
            this.cbReportArmDisarm.Name = "cbReportArmDisarm";
            this.cbReportArmDisarm.Size = new System.Drawing.Size(127, 17);
            this.cbReportArmDisarm.TabIndex = 1;
            this.cbReportArmDisarm.Text = "[Arm/Disarm Reports]";
            this.cbReportArmDisarm.UseVisualStyleBackColor = true;
            // 
            // cbReportPower
            // 
            this.cbReportPower.AutoSize = true;
            this.cbReportPower.Location = new System.Drawing.Point(204, 22);
            this.cbReportPower.Name = "cbReportPower";
            this.cbReportPower.Size = new System.Drawing.Size(102, 17);
            this.cbReportPower.TabIndex = 1;
            this.cbReportPower.Text = "[Power Reports]";
            this.cbReportPower.UseVisualStyleBackColor = true;
            // 
            // gbEmail4
            // 
            this.gbEmail4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbEmail4.Controls.Add(this.btnEmailTest4);
            this.gbEmail4.Controls.Add(this.tbEmail4);
            this.gbEmail4.Controls.Add(this.lblEmail4);
            this.gbEmail4.Controls.Add(this.cbEmailVisual4);
            this.gbEmail4.Controls.Add(this.cbEmailEvents4);
            this.gbEmail4.Location = new System.Drawing.Point(19, 416);
            this.gbEmail4.Name = "gbEmail4";
            this.gbEmail4.Size = new System.Drawing.Size(397, 70);
            this.gbEmail4.TabIndex = 7;
            this.gbEmail4.TabStop = false;
            this.gbEmail4.Text = "[Contact 4]";
            // 
            // btnEmailTest4
            // 
            this.btnEmailTest4.Location = new System.Drawing.Point(307, 15);
            this.btnEmailTest4.Name = "btnEmailTest4";
            this.btnEmailTest4.Size = new System.Drawing.Size(84, 23);
            this.btnEmailTest4.TabIndex = 5;
            this.btnEmailTest4.Text = "[Test email]";
            this.btnEmailTest4.UseVisualStyleBackColor = true;
            this.btnEmailTest4.Click += new System.EventHandler(this.btnEmailTest_Click);
            // 
            // tbEmail4
            // 
            this.tbEmail4.Location = new System.Drawing.Point(128, 17);
            this.tbEmail4.Name = "tbEmail4";
            this.tbEmail4.Size = new System.Drawing.Size(166, 20);
            this.tbEmail4.TabIndex = 2;
            // 
            // lblEmail4
            // 
            this.lblEmail4.AutoSize = true;
            this.lblEmail4.Location = new System.Drawing.Point(17, 20);
            this.lblEmail4.Name = "lblEmail4";
            this.lblEmail4.Size = new System.Drawing.Size(79, 13);
            this.lblEmail4.TabIndex = 1;
            this.lblEmail4.Text = "[Email Address]";
            // 
            // cbEmailVisual4
            // 
            this.cbEmailVisual4.AutoSize = true;
            this.cbEmailVisual4.Location = new System.Drawing.Point(234, 43);
            this.cbEmailVisual4.Name = "cbEmailVisual4";
            this.cbEmailVisual4.Size = new System.Drawing.Size(60, 17);
            this.cbEmailVisual4.TabIndex = 0;
            this.cbEmailVisual4.Text = "[Visual]";
            this.cbEmailVisual4.UseVisualStyleBackColor = true;
            // 
            // cbEmailEvents4
            // 
            this.cbEmailEvents4.AutoSize = true;
            this.cbEmailEvents4.Location = new System.Drawing.Point(128, 43);
            this.cbEmailEvents4.Name = "cbEmailEvents4";
            this.cbEmailEvents4.Size = new System.Drawing.Size(65, 17);
            this.cbEmailEvents4.TabIndex = 0;
            this.cbEmailEvents4.Text = "[Events]";
            this.cbEmailEvents4.UseVisualStyleBackColor = true;
            // 
            // gbEmail3
            // 
            this.gbEmail3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbEmail3.Controls.Add(this.btnEmailTest3);
            this.gbEmail3.Controls.Add(this.tbEmail3);
            this.gbEmail3.Controls.Add(this.lblEmail3);
            this.gbEmail3.Controls.Add(this.cbEmailVisual3);
            this.gbEmail3.Controls.Add(this.cbEmailEvents3);
            this.gbEmail3.Location = new System.Drawing.Point(19, 340);
            this.gbEmail3.Name = "gbEmail3";
            this.gbEmail3.Size = new System.Drawing.Size(397, 70);
            this.gbEmail3.TabIndex = 6;
            this.gbEmail3.TabStop = false;
            this.gbEmail3.Text = "[Contact 3]";
            // 
            // btnEmailTest3
            // 
            this.btnEmailTest3.Location = new System.Drawing.Point(307, 15);
            this.btnEmailTest3.Name = "btnEmailTest3";
            this.btnEmailTest3.Size = new System.Drawing.Size(84, 23);
            this.btnEmailTest3.TabIndex = 5;
            this.btnEmailTest3.Text = "[Test email]";
            this.btnEmailTest3.UseVisualStyleBackColor = true;
            this.btnEmailTest3.Click += new System.EventHandler(this.btnEmailTest_Click);
            // 
            // tbEmail3
            // 
            this.tbEmail3.Location = new System.Drawing.Point(128, 17);
            this.tbEmail3.Name = "tbEmail3";
            this.tbEmail3.Size = new System.Drawing.Size(166, 20);
            this.tbEmail3.TabIndex = 2;
            // 
            // lblEmail3
            // 
            this.lblEmail3.AutoSize = true;
            this.lblEmail3.Location = new System.Drawing.Point(17, 20);
            this.lblEmail3.Name = "lblEmail3";
            this.lblEmail3.Size = new System.Drawing.Size(79, 13);
            this.lblEmail3.TabIndex = 1;
            this.lblEmail3.Text = "[Email Address]";
            // 
            // cbEmailVisual3
            // 
            this.cbEmailVisual3.AutoSize = true;
            this.cbEmailVisual3.Location = new System.Drawing.Point(234, 43);
            this.cbEmailVisual3.Name = "cbEmailVisual3";
            this.cbEmailVisual3.Size = new System.Drawing.Size(60, 17);
            this.cbEmailVisual3.TabIndex = 0;
            this.cbEmailVisual3.Text = "[Visual]";
            this.cbEmailVisual3.UseVisualStyleBackColor = true;
            // 
            // cbEmailEvents3
            // 
            this.cbEmailEvents3.AutoSize = true;
            this.cbEmailEvents3.Location = new System.Drawing.Point(128, 43);
            this.cbEmailEvents3.Name = "cbEmailEvents3";
            this.cbEmailEvents3.Size = new System.Drawing.Size(65, 17);
            this.cbEmailEvents3.TabIndex = 0;
            this.cbEmailEvents3.Text = "[Events]";
            this.cbEmailEvents3.UseVisualStyleBackColor = true;
            // 
            // gbEmail2
            // 
            this.gbEmail2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbEmail2.Controls.Add(this.btnEmailTest2);
            this.gbEmail2.Controls.Add(this.tbEmail2);
            this.gbEmail2.Controls.Add(this.lblEmail2);
            this.gbEmail2.Controls.Add(this.cbEmailVisual2);
            this.gbEmail2.Controls.Add(this.cbEmailEvents2);
            this.gbEmail2.Location = new System.Drawing.Point(19, 264);
            this.gbEmail2.Name = "gbEmail2";
            this.gbEmail2.Size = new System.Drawing.Size(397, 70);
            this.gbEmail2.TabIndex = 9;
            this.gbEmail2.TabStop = false;
            this.gbEmail2.Text = "[Contact 2]";
            // 
            // btnEmailTest2
            // 
            this.btnEmailTest2.Location = new System.Drawing.Point(307, 15);
            this.btnEmailTest2.Name = "btnEmailTest2";
            this.btnEmailTest2.Size = new System.Drawing.Size(84, 23);
            this.btnEmailTest2.TabIndex = 4;
            this.btnEmailTest2.Text = "[Test email]";
            this.btnEmailTest2.UseVisualStyleBackColor = true;
            this.btnEmailTest2.Click += new System.EventHandler(this.btnEmailTest_Click);
            // 
            // tbEmail2
            // 
            this.tbEmail2.Location = new System.Drawing.Point(128, 17);
            this.tbEmail2.Name = "tbEmail2";
            this.tbEmail2.Size = new System.Drawing.Size(166, 20);
            this.tbEmail2.TabIndex = 2;
            // 
            // lblEmail2
            // 
            this.lblEmail2.AutoSize = true;
            this.lblEmail2.Location = new System.Drawing.Point(17, 20);
            this.lblEmail2.Name = "lblEmail2";
            this.lblEmail2.Size = new System.Drawing.Size(79, 13);
            this.lblEmail2.TabIndex = 1;
            this.lblEmail2.Text = "[Email Address]";
            // 
            // cbEmailVisual2
            // 
            this.cbEmailVisual2.AutoSize = true;
            this.cbEmailVisual2.Location = new System.Drawing.Point(234, 43);
            this.cbEmailVisual2.Name = "cbEmailVisual2";
            this.cbEmailVisual2.Size = new System.Drawing.Size(60, 17);
            this.cbEmailVisual2.TabIndex = 0;
            this.cbEmailVisual2.Text = "[Visual]";
            this.cbEmailVisual2.UseVisualStyleBackColor = true;
            // 
            // cbEmailEvents2
            // 
            this.cbEmailEvents2.AutoSize = true;
            this.cbEmailEvents2.Location = new System.Drawing.Point(128, 43);
            this.cbEmailEvents2.Name = "cbEmailEvents2";
            this.cbEmailEvents2.Size = new System.Drawing.Size(65, 17);
            this.cbEmailEvents2.TabIndex = 0;
            this.cbEmailEvents2.Text = "[Events]";
            this.cbEmailEvents2.UseVisualStyleBackColor = true;
            // 
            // gbEmail1
            // 
            this.gbEmail1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbEmail1.Controls.Add(this.btnEmailTest1);
            this.gbEmail1.Controls.Add(this.tbEmail1);
            this.gbEmail1.Controls.Add(this.lblEmail1);
            this.gbEmail1.Controls.Add(this.cbEmailVisual1);
            this.gbEmail1.Controls.Add(this.cbEmailEvents1);
            this.gbEmail1.Location = new System.Drawing.Point(19, 188);
            this.gbEmail1.Name = "gbEmail1";
            this.gbEmail1.Size = new System.Drawing.Size(397, 70);
            this.gbEmail1.TabIndex = 8;
            this.gbEmail1.TabStop = false;
            this.gbEmail1.Text = "[Contact 1]";
            // 
            // btnEmailTest1
            // 
            this.btnEmailTest1.Location = new System.Drawing.Point(307, 15);
            this.btnEmailTest1.Name = "btnEmailTest1";
            this.btnEmailTest1.Size = new System.Drawing.Size(84, 23);
            this.btnEmailTest1.TabIndex = 3;
            this.btnEmailTest1.Text = "[Test email]";
            this.btnEmailTest1.UseVisualStyleBackColor = true;
            this.btnEmailTest1.Click += new System.EventHandler(this.btnEmailTest_Click);
            // 
            // tbEmail1
            // 
            this.tbEmail1.Location = new System.Drawing.Point(128, 17);
            this.tbEmail1.Name = "tbEmail1";
            this.tbEmail1.Size = new System.Drawing.Size(166, 20);
            this.tbEmail1.TabIndex = 2;
            // 
            // lblEmail1
            // 
            this.lblEmail1.AutoSize = true;
            this.lblEmail1.Location = new System.Drawing.Point(17, 20);
            this.lblEmail1.Name = "lblEmail1";
            this.lblEmail1.Size = new System.Drawing.Size(79, 13);
            this.lblEmail1.TabIndex = 1;
            this.lblEmail1.Text = "[Email Address]";
            // 
            // cbEmailVisual1
            // 
            this.cbEmailVisual1.AutoSize = true;
            this.cbEmailVisual1.Location = new System.Drawing.Point(234, 43);
            this.cbEmailVisual1.Name = "cbEmailVisual1";
            this.cbEmailVisual1.Size = new System.Drawing.Size(60, 17);
            this.cbEmailVisual1.TabIndex = 0;
            this.cbEmailVisual1.Text = "[Visual]";
            this.cbEmailVisual1.UseVisualStyleBackColor = true;
            // 
            // cbEmailEvents1
            // 
            this.cbEmailEvents1.AutoSize = true;
            this.cbEmailEvents1.Location = new System.Drawing.Point(128, 43);
            this.cbEmailEvents1.Name = "cbEmailEvents1";
            this.cbEmailEvents1.Size = new System.Drawing.Size(65, 17);
            this.cbEmailEvents1.TabIndex = 0;
            this.cbEmailEvents1.Text = "[Events]";
            this.cbEmailEvents1.UseVisualStyleBackColor = true;
            // 
            // cbEnableEmails
            // 
            this.cbEnableEmails.AutoSize = true;
            this.cbEnableEmails.Location = new System.Drawing.Point(47, 54);
            this.cbEnableEmails.Name = "cbEnableEmails";
            this.cbEnableEmails.Size = new System.Drawing.Size(148, 17);
            this.cbEnableEmails.TabIndex = 14;
            this.cbEnableEmails.Text = "[Enable Email Forwarding]";
            this.cbEnableEmails.UseVisualStyleBackColor = true;
            // 
            // gbEmail5
            // 
            this.gbEmail5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbEmail5.Controls.Add(this.btnEmailTest5);
            this.gbEmail5.Controls.Add(this.tbEmail5);
            this.gbEmail5.Controls.Add(this.lblEmail5);
            this.gbEmail5.Controls.Add(this.cbEmailVisual5);
            this.gbEmail5.Controls.Add(this.cbEmailEvents5);
            this.gbEmail5.Location = new System.Drawing.Point(19, 492);
            this.gbEmail5.Name = "gbEmail5";
            this.gbEmail5.Size = new System.Drawing.Size(397, 70);
            this.gbEmail5.TabIndex = 6;
            this.gbEmail5.TabStop = false;
            this.gbEmail5.Text = "[Contact 5]";
            // 
            // btnEmailTest5
            // 
            this.btnEmailTest5.Location = new System.Drawing.Point(307, 15);
            this.btnEmailTest5.Name = "btnEmailTest5";
            this.btnEmailTest5.Size = new System.Drawing.Size(84, 23);
            this.btnEmailTest5.TabIndex = 5;
            this.btnEmailTest5.Text = "[Test email]";
            this.btnEmailTest5.UseVisualStyleBackColor = true;
            this.btnEmailTest5.Click += new System.EventHandler(this.btnEmailTest_Click);
            // 
            // tbEmail5
            // 
            this.tbEmail5.Location = new System.Drawing.Point(128, 17);
            this.tbEmail5.Name = "tbEmail5";
            this.tbEmail5.Size = new System.Drawing.Size(166, 20);
            this.tbEmail5.TabIndex = 2;
            // 
            // lblEmail5
            // 
            this.lblEmail5.AutoSize = true;
            this.lblEmail5.Location = new System.Drawing.Point(17, 20);
            this.lblEmail5.Name = "lblEmail5";
            this.lblEmail5.Size = new System.Drawing.Size(79, 13);
            this.lblEmail5.TabIndex = 1;
            this.lblEmail5.Text = "[Email Address]";
            // 
            // cbEmailVisual5
            // 
            this.cbEmailVisual5.AutoSize = true;
            this.cbEmailVisual5.Location = new System.Drawing.Point(234, 43);
            this.cbEmailVisual5.Name = "cbEmailVisual5";
            this.cbEmailVisual5.Size = new System.Drawing.Size(60, 17);
            this.cbEmailVisual5.TabIndex = 0;
            this.cbEmailVisual5.Text = "[Visual]";
            this.cbEmailVisual5.UseVisualStyleBackColor = true;
            // 
            // cbEmailEvents5
            // 
            this.cbEmailEvents5.AutoSize = true;
            this.cbEmailEvents5.Location = new System.Drawing.Point(128, 43);
            this.cbEmailEvents5.Name = "cbEmailEvents5";
            this.cbEmailEvents5.Size = new System.Drawing.Size(65, 17);
            this.cbEmailEvents5.TabIndex = 0;
            this.cbEmailEvents5.Text = "[Events]";
            this.cbEmailEvents5.UseVisualStyleBackColor = true;
            // 
            // gbEmail6
            // 
            this.gbEmail6.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbEmail6.Controls.Add(this.btnEmailTest6);
            this.gbEmail6.Controls.Add(this.tbEmail6);
            this.gbEmail6.Controls.Add(this.lblEmail6);
            this.gbEmail6.Controls.Add(this.cbEmailVisual6);
            this.gbEmail6.Controls.Add(this.cbEmailEvents6);
            this.gbEmail6.Location = new System.Drawing.Point(19, 568);
            this.gbEmail6.Name = "gbEmail6";
            this.gbEmail6.Size = new System.Drawing.Size(397, 70);
            this.gbEmail6.TabIndex = 7;
            this.gbEmail6.TabStop = false;
            this.gbEmail6.Text = "[Contact 6]";
            // 
            // btnEmailTest6
            // 
            this.btnEmailTest6.Location = new System.Drawing.Point(307, 15);
            this.btnEmailTest6.Name = "btnEmailTest6";
            this.btnEmailTest6.Size = new System.Drawing.Size(84, 23);
            this.btnEmailTest6.TabIndex = 5;
            this.btnEmailTest6.Text = "[Test email]";
            this.btnEmailTest6.UseVisualStyleBackColor = true;
            this.btnEmailTest6.Click += new System.EventHandler(this.btnEmailTest_Click);
            // 
            // tbEmail6
            // 
            this.tbEmail6.Location = new System.Drawing.Point(128, 17);
            this.tbEmail6.Name = "tbEmail6";
            this.tbEmail6.Size = new System.Drawing.Size(166, 20);
            this.tbEmail6.TabIndex = 2;
            // 
            // lblEmail6
            // 
            this.lblEmail6.AutoSize = true;
            this.lblEmail6.Location = new System.Drawing.Point(17, 20);
            this.lblEmail6.Name = "lblEmail6";
            this.lblEmail6.Size = new System.Drawing.Size(79, 13);
            this.lblEmail6.TabIndex = 1;
            this.lblEmail6.Text = "[Email Address]";
            // 
            // cbEmailVisual6
            // 
            this.cbEmailVisual6.AutoSize = true;
            this.cbEmailVisual6.Location = new System.Drawing.Point(234, 43);
            this.cbEmailVisual6.Name = "cbEmailVisual6";
            this.cbEmailVisual6.Size = new System.Drawing.Size(60, 17);
            this.cbEmailVisual6.TabIndex = 0;
            this.cbEmailVisual6.Text = "[Visual]";
            this.cbEmailVisual6.UseVisualStyleBackColor = true;
            // 
            // cbEmailEvents6
            // 
            this.cbEmailEvents6.AutoSize = true;
            this.cbEmailEvents6.Location = new System.Drawing.Point(128, 43);
            this.cbEmailEvents6.Name = "cbEmailEvents6";
            this.cbEmailEvents6.Size = new System.Drawing.Size(65, 17);
            this.cbEmailEvents6.TabIndex = 0;
            this.cbEmailEvents6.Text = "[Events]";
            this.cbEmailEvents6.UseVisualStyleBackColor = true;
            // 
            // cbReportAlarmRestore
            // 
            this.cbReportAlarmRestore.AutoSize = true;
            this.cbReportAlarmRestore.Location = new System.Drawing.Point(20, 45);
            this.cbReportAlarmRestore.Name = "cbReportAlarmRestore";
            this.cbReportAlarmRestore.Size = new System.Drawing.Size(134, 17);
            this.cbReportAlarmRestore.TabIndex = 1;
            this.cbReportAlarmRestore.Text = "[Alarm Restore Events]";
            this.cbReportAlarmRestore.UseVisualStyleBackColor = true;
            // 
            // EmailForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(436, 689);
            this.Controls.Add(this.cbEnableEmails);
            this.Controls.Add(this.btnContactSave);
            this.Controls.Add(this.cmbAccountId);
            this.Controls.Add(this.lblAccountId);
            this.Controls.Add(this.gbEventReport);
            this.Controls.Add(this.gbEmail6);
            this.Controls.Add(this.gbEmail4);
            this.Controls.Add(this.gbEmail5);
            this.Controls.Add(this.gbEmail3);
            this.Controls.Add(this.gbEmail2);
            this.Controls.Add(this.gbEmail1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "EmailForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "[Email Settings]";
            this.gbEventReport.ResumeLayout(false);
            this.gbEventReport.PerformLayout();
            this.gbEmail4.ResumeLayout(false);
            this.gbEmail4.PerformLayout();
            this.gbEmail3.ResumeLayout(false);
            this.gbEmail3.PerformLayout();
            this.gbEmail2.ResumeLayout(false);
            this.gbEmail2.PerformLayout();
            this.gbEmail1.ResumeLayout(false);
            this.gbEmail1.PerformLayout();
            this.gbEmail5.ResumeLayout(false);
            this.gbEmail5.PerformLayout();
            this.gbEmail6.ResumeLayout(false);
            this.gbEmail6.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Created lazily by sendTestEmail and then reused for every later test. SMTP settings
        /// changed after the first test therefore take effect only in a new form instance.
        /// </summary>
        System.Net.Mail.SmtpClient m_smtpClient = null;
        /// <summary>
        /// Exceptions from the database calls below propagate to the caller rather than being
        /// handled here. The combo box is filled before localization, but its selection event
        /// already loads account data at that point.
        /// </summary>
        public EmailForm(ConfigDB a_conf)
        {
            InitializeComponent();
            m_emailDb = new EmailConfigDb(a_conf);
            m_conf = a_conf;
            // do not use try catch here, so that the exception can be caught by
            // receiver main as a fatal error
            cmbAccountId.Items.Clear();
            TDB tdb = new TDB(a_conf);
            System.Data.DataSet ds = tdb.getAllUnits();
            // An empty result leaves the list empty. Save then reports failure because the combo
            // text is empty.
            if (ds.Tables != null && ds.Tables.Count > 0)
            {
                System.Data.DataRowCollection rows = ds.Tables[0].Rows;
                if (rows != null && rows.Count > 0)
                {
                    foreach (System.Data.DataRow row in rows)
                    {
                        // The cast requires UnitID to hold a string. A DBNull value throws
                        // InvalidCastException out of the constructor.
                        cmbAccountId.Items.Add((string)row["UnitID"]);
                    }
                }
            }
            if (cmbAccountId.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which loads the first account's
                // stored settings into the controls.
                cmbAccountId.SelectedIndex = 0;
            }
            //localization
            this.Text = Strings.Get(this.Name, "Email_Settings");
            lblAccountId.Text = Strings.Get(this.Name, "Account_ID");
            cbEnableEmails.Text = Strings.Get(this.Name, "Enable_Email");
            gbEventReport.Text = Strings.Get(this.Name, "Event_Report_Group_Filter");
            cbReportAlarm.Text = Strings.Get(this.Name, "Alarm_Events");
            cbReportAlarmRestore.Text = Strings.Get(this.Name, "Alarm_Restore_Events");
            cbReportArmDisarm.Text = Strings.Get(this.Name, "Arm_Disarm_Reports");
            cbReportPower.Text = Strings.Get(this.Name, "Power_Reports");
            cbReportService.Text = Strings.Get(this.Name, "Service_Reports");
            btnContactSave.Text = Strings.Get(this.Name, "Save");
            // Requires EmailConfigDb.ContactsCount to be no larger than the six contact groups in
            // the designer. Otherwise Find returns an empty array and indexing [0] throws.
            for (int i = 1; i <= EmailConfigDb.ContactsCount; i++)
            {
                string number = i.ToString();
                this.Controls.Find("gbEmail" + number, true)[0].Text = Strings.Get(this.Name, "Contact") + " " + number;
                this.Controls.Find("lblEmail" + number, true)[0].Text = Strings.Get(this.Name, "Email_Address");
                this.Controls.Find("cbEmailEvents" + number, true)[0].Text = Strings.Get(this.Name, "Email_Events_Report");
                this.Controls.Find("cbEmailVisual" + number, true)[0].Text = Strings.Get(this.Name, "Email_Visual_Events");
                this.Controls.Find("btnEmailTest" + number, true)[0].Text = Strings.Get(this.Name, "Test_Email");
            }
        }

        private void cmbAccountId_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The combo text is the selected UnitID, so it serves as the account key.
            FillContactData(cmbAccountId.Text);
        }


        private void btnContactSave_Click(object sender, System.EventArgs e)
        {
            // With no account selected, nothing is written and the failure message is shown
            // directly.
            if (cmbAccountId.Text.Equals(string.Empty))
            {
                System.Windows.Forms.MessageBox.Show(this, Strings.Get(this.Name, "Save_Failed"));
            }
            else
            {
                if (SaveContactData(cmbAccountId.Text))
                {
                    System.Windows.Forms.MessageBox.Show(this, Strings.Get(this.Name, "Save_Succeeded"));
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(this, Strings.Get(this.Name, "Save_Failed"));
                }
                // Reloads from storage after every save attempt, successful or not, so the
                // controls show what is actually stored.
                FillContactData(cmbAccountId.Text);
            }

        }

        /// <summary>
        /// Loads one account into the controls. The stored data is applied only when the returned
        /// record carries a matching AccountId. A missing or mismatched record clears every control
        /// instead, so fields from the previously selected account never carry over.
        /// </summary>
        private void FillContactData(string a_AccountId)
        {
            // extract contact data
            EmailAccountData account = m_emailDb.getAccountData(a_AccountId);

            if (account.AccountId != null && account.AccountId.Equals(a_AccountId))
            {
                // fill all the controls
                cbEnableEmails.Checked = account.sendEmails;
                cbReportAlarm.Checked = account.sendAlarmReport;
                cbReportAlarmRestore.Checked = account.sendAlarmRestoreReport;
                cbReportArmDisarm.Checked = account.sendArmDisarmReport;
                cbReportPower.Checked = account.sendPowerReport;
                cbReportService.Checked = account.sendServiceReport;
                for (int i = 0; i < EmailConfigDb.ContactsCount; i++)
                {
                    // Assumes the stored Contacts array has at least ContactsCount entries.
                    // Contact i appears in the controls numbered i + 1.
                    EmailContactData contact = account.Contacts[i];
                    string number = (i + 1).ToString();
                    this.Controls.Find("tbEmail" + number, true)[0].Text = contact.Email;
                    ((System.Windows.Forms.CheckBox)this.Controls.Find("cbEmailEvents" + number, true)[0]).Checked = contact.sendEventReport;
                    ((System.Windows.Forms.CheckBox)this.Controls.Find("cbEmailVisual" + number, true)[0]).Checked = contact.sendVisualReport;
                }
            }
            else
            {
                // clear contact in edit
                clearContactData();
            }
        }

        /// <summary>
        /// Builds a fresh record purely from the current control states, so every stored field is
        /// overwritten. Returns the storage layer's success flag.
        /// </summary>
        private bool SaveContactData(string a_AccountId)
        {
            // extract contact data
            EmailAccountData account = new EmailAccountData();
            account.AccountId = a_AccountId;
            account.sendEmails = cbEnableEmails.Checked;
            account.sendAlarmReport = cbReportAlarm.Checked;
            account.sendAlarmRestoreReport = cbReportAlarmRestore.Checked;
            account.sendArmDisarmReport = cbReportArmDisarm.Checked;
            account.sendPowerReport = cbReportPower.Checked;
            account.sendServiceReport = cbReportService.Checked;
            account.Contacts = new EmailContactData[EmailConfigDb.ContactsCount];
            for (int i = 0; i < EmailConfigDb.ContactsCount; i++)
            {
                // Declared without new, so EmailContactData is a struct, and every one of its
                // fields must be assigned below before it is copied into the array.
                EmailContactData contact;
                string number = (i + 1).ToString();
                contact.Email = this.Controls.Find("tbEmail" + number, true)[0].Text;
                contact.sendEventReport = ((System.Windows.Forms.CheckBox)this.Controls.Find("cbEmailEvents" + number, true)[0]).Checked;
                contact.sendVisualReport = ((System.Windows.Forms.CheckBox)this.Controls.Find("cbEmailVisual" + number, true)[0]).Checked;
                account.Contacts[i] = contact;
            }
            return m_emailDb.saveAccountData(account);
        }

        /// <summary>
        /// Resets all account flags and every contact row to empty or unchecked. Used when no
        /// stored record matches the selected account.
        /// </summary>
        private void clearContactData()
        {
            cbEnableEmails.Checked = false;
            cbReportAlarm.Checked = false;
            cbReportAlarmRestore.Checked = false;
            cbReportArmDisarm.Checked = false;
            cbReportPower.Checked = false;
            cbReportService.Checked = false;
            for (int i = 0; i < EmailConfigDb.ContactsCount; i++)
            {
                string number = (i + 1).ToString();
                this.Controls.Find("tbEmail" + number, true)[0].Text = string.Empty;
                ((System.Windows.Forms.CheckBox)this.Controls.Find("cbEmailEvents" + number, true)[0]).Checked = false;
                ((System.Windows.Forms.CheckBox)this.Controls.Find("cbEmailVisual" + number, true)[0]).Checked = false;
            }
        }

        /// <summary>
        /// Shared handler for all six test buttons. It uses the address currently typed in the
        /// matching text box, even if that address has not been saved.
        /// </summary>
        private void btnEmailTest_Click(object sender, System.EventArgs e)
        {
            string name = ((System.Windows.Forms.Button)sender).Name;
            // Takes the last character of the button name as the contact number, for example
            // "btnEmailTest4" gives "4", which leads to tbEmail4. This works only while contact
            // numbers stay single digits.
            name = name[name.Length-1].ToString();
            string destination = this.Controls.Find("tbEmail" + name, true)[0].Text;
            sendTestEmail(destination);           
        }

        private void sendTestEmail(string a_destinationEmail)
        {
            string message;
            try
            {
                // Building the client first also sets m_sourceEmail, which generateMailMessage
                // needs on the next line. If building fails, the field stays null and the next
                // test tries again.
                if (m_smtpClient == null)
                {
                    m_smtpClient = generateSmtpClient();
                }
                // MailMessage parses both addresses. An empty or malformed sender or destination
                // throws here and lands in the catch, like an SMTP failure.
                System.Net.Mail.MailMessage mail = generateMailMessage(m_sourceEmail, a_destinationEmail,
                    Strings.Get(this.Name, "Test_Email"), Strings.Get(this.Name, "Test_Email_Text"));
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // A synchronous send on the UI thread, so the form is unresponsive for up to the
                // client's 10-second timeout.
                m_smtpClient.Send(mail);
                mail.Dispose();
                message = Strings.Get(this.Name, "Email_Sent_Successfully");
                m_conf.EmailLogWrite("Test email to " + a_destinationEmail + ", sent successfully");
            }
            catch
            {
                message = Strings.Get(this.Name, "Email_Sending_Failed");
                m_conf.EmailLogWrite("Test email to "+a_destinationEmail+", failed to send");
            }
            finally
            {
                // Restores the cursor on every path before the result box appears.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
            System.Windows.Forms.MessageBox.Show(this, message);
        }

        /// <summary>
        /// Copies host, credentials, SSL flag and port from the stored SMTP settings. It also
        /// records the configured sender address in m_sourceEmail as a side effect.
        /// </summary>
        private System.Net.Mail.SmtpClient generateSmtpClient()
        {
            SmtpHostData data = m_conf.getSmtpHostData();
            System.Net.Mail.SmtpClient mailClient = new System.Net.Mail.SmtpClient();
            mailClient.Host = data.HostAddress;
            mailClient.Credentials = new System.Net.NetworkCredential(data.Login,data.Password);
            mailClient.EnableSsl = data.EnableSSL;
            mailClient.Port = data.Port;
            // The timeout is in milliseconds, so 10000 means 10 seconds.
            mailClient.Timeout = 10000;
            m_sourceEmail = data.EmailAddress;
            return mailClient;
        }
        
        /// <summary>
        /// Uses the string-address MailMessage constructor, so address validation happens here. The
        /// caller owns the returned message and disposes it after sending.
        /// </summary>
        private System.Net.Mail.MailMessage generateMailMessage(string a_sourceEmail, string a_destinationEmail, string a_subject, string a_body)
        {
            return new System.Net.Mail.MailMessage(a_sourceEmail, a_destinationEmail, a_subject, a_body);
        }
    }
}
