/*
 * Builds the receiver's main window, and its constructor does the starting: it sets the language,
 * starts the receiver, and then opens the web server, which is handed that receiver. After that it
 * translates the menu. Each menu handler forwards to the receiver: the settings dialogs, a command
 * to clear the CMS queue, and shutdown. The alarm sound state lives in the receiver's
 * configuration as a "True"/"False" string, which the sound toggle rewrites before redrawing the
 * menu check and the speaker picture.
 */
using System;
using System.Windows.Forms;
using HTTPServer;
using IpReceiver.CMSServers;

namespace VideoDispatcher
{
    /// <summary>
    /// The receiver's main window. Creating it starts the receiver and its web pages, so the
    /// receiver runs whether or not the window is shown; its menu holds the settings, the CMS
    /// queue, the alarm sound and exit.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// The port of the receiver's web pages.
        /// </summary>
        public const int WebPort = 8080;

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem miSettings;
        private System.Windows.Forms.ToolStripMenuItem miEmailSettings;
        private System.Windows.Forms.ToolStripMenuItem miClearCmsQueue;
        private System.Windows.Forms.ToolStripMenuItem miSound;
        private System.Windows.Forms.ToolStripMenuItem miExit;
        private System.Windows.Forms.PictureBox pbSound;

        /// <summary>
        /// Created and started in the constructor; every menu handler and the web server work on
        /// this one instance.
        /// </summary>
        private ReceiverMainClass m_Receiver;
        private HttpServer m_WebServer;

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
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.miSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.miEmailSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.miClearCmsQueue = new System.Windows.Forms.ToolStripMenuItem();
            this.miSound = new System.Windows.Forms.ToolStripMenuItem();
            this.miExit = new System.Windows.Forms.ToolStripMenuItem();
            this.pbSound = new System.Windows.Forms.PictureBox();
            this.menuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbSound)).BeginInit();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miSettings,
            this.miEmailSettings,
            this.miClearCmsQueue,
            this.miSound,
            this.miExit});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(480, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // miSettings
            // 
            this.miSettings.Name = "miSettings";
            this.miSettings.Text = "[Settings]";
            this.miSettings.Click += new System.EventHandler(this.miSettings_Click);
            // 
            // miEmailSettings
            // 
            this.miEmailSettings.Name = "miEmailSettings";
            this.miEmailSettings.Text = "[Email_Settings]";
            this.miEmailSettings.Click += new System.EventHandler(this.miEmailSettings_Click);
            // 
            // miClearCmsQueue
            // 
            this.miClearCmsQueue.Name = "miClearCmsQueue";
            this.miClearCmsQueue.Text = "[Clear_CMS_Queue]";
            this.miClearCmsQueue.Click += new System.EventHandler(this.miClearCmsQueue_Click);
            // 
            // miSound
            // 
            this.miSound.Name = "miSound";
            this.miSound.Text = "[Sound]";
            this.miSound.Click += new System.EventHandler(this.miSound_Click);
            // 
            // miExit
            // 
            this.miExit.Name = "miExit";
            this.miExit.Text = "[Exit]";
            this.miExit.Click += new System.EventHandler(this.miExit_Click);
            // 
            // pbSound
            // 
            this.pbSound.Location = new System.Drawing.Point(12, 36);
            this.pbSound.Name = "pbSound";
            this.pbSound.Size = new System.Drawing.Size(48, 48);
            this.pbSound.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbSound.TabIndex = 1;
            this.pbSound.TabStop = false;
            this.pbSound.Click += new System.EventHandler(this.miSound_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(480, 96);
            this.Controls.Add(this.pbSound);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "[Title]";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbSound)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public Form1()
        {
            InitializeComponent();
            // the texts first, so that the receiver's start lines and this window are in the
            // chosen language
            Strings.SetLanguage(new ConfigDB(false).Language);
            // The web server takes m_Receiver, so the receiver must exist, and here has been
            // started, before the server is built and begins listening.
            m_Receiver = new ReceiverMainClass();
            m_Receiver.Start();
            m_WebServer = new HttpServer(Application.StartupPath, true, WebPort, m_Receiver);
            m_WebServer.Listen();

            //localization
            this.Text = Strings.Get(this.Name, "Title");
            // InitializeComponent gives the items bracketed placeholder texts; these lookups
            // replace them by the form's Name and the item's key.
            miSettings.Text = Strings.Get(this.Name, "Settings");
            miEmailSettings.Text = Strings.Get(this.Name, "Email_Settings");
            miClearCmsQueue.Text = Strings.Get(this.Name, "Clear_CMS_Queue");
            miSound.Text = Strings.Get(this.Name, "Sound");
            miExit.Text = Strings.Get(this.Name, "Exit");
            ShowSoundState();
        }

        private bool isSoundOn()
        {
            bool soundOn;
            // A value bool.TryParse rejects, such as null or "1", leaves soundOn false, so it
            // reads as off.
            bool.TryParse(m_Receiver.conf.sMasterSound, out soundOn);
            return soundOn;
        }

        private void ShowSoundState()
        {
            // The check mark and the picture both follow the same stored string, so they always
            // agree.
            miSound.Checked = isSoundOn();
            pbSound.Image = isSoundOn() ? IpReceiver.Properties.Resources.Speaker : IpReceiver.Properties.Resources.speakeroff;
        }

        private void miSettings_Click(object sender, EventArgs e)
        {
            m_Receiver.ShowConfig();
        }

        private void miEmailSettings_Click(object sender, EventArgs e)
        {
            m_Receiver.ShowEmailSettings();
        }

        private void miClearCmsQueue_Click(object sender, EventArgs e)
        {
            m_Receiver.CustomCmsCommand(CustomCommandEnum.ClearCommQueue);
        }

        private void miSound_Click(object sender, EventArgs e)
        {
            // "True"/"False", as the events read it with Convert.ToBoolean
            m_Receiver.conf.sMasterSound = (!isSoundOn()).ToString();
            // The flipped value goes to the in-memory configuration and is also written to
            // storage. With an unparsable stored value the first click gives "True", because that
            // value counted as off.
            m_Receiver.conf.ConfigUpdateSingleVal("MasterSound", m_Receiver.conf.sMasterSound);
            ShowSoundState();
        }

        private void miExit_Click(object sender, EventArgs e)
        {
            // The receiver is shut down before the message loop ends.
            m_Receiver.Shutdown();
            // ends the message loop; the application's exit handler ends the SUPERVISIOR processes
            Application.Exit();
        }
    }
}
