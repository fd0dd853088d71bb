/*
 * Shows the receiver's newest events in a detail list and keeps the list current. FillEvents runs
 * on load and then on every 2-second timer tick. It asks TDB for the single newest tblIN row and
 * reloads up to MaxLVLength rows only when that row's ID differs from the one remembered in
 * m_NewestId. Each row becomes a CidEvent that inserts its own item at the top, and its picture
 * names are then appended to the Pictures column. Column clicks configure one shared
 * ListViewColumnSorter, and every reload reapplies it so the chosen order survives refreshes.
 */
using VideoDispatcher;

namespace Supervisior
{
    /// <summary>
    /// The dashboard's main window: the receiver's latest events from VidDisp.mdb, newest first,
    /// refilled while the receiver stores new ones.
    /// </summary>
    public class Dashboard : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ListView lvEvents;
        private System.Windows.Forms.ColumnHeader chMedia;
        private System.Windows.Forms.ColumnHeader chDate;
        private System.Windows.Forms.ColumnHeader chTime;
        private System.Windows.Forms.ColumnHeader chAccount;
        private System.Windows.Forms.ColumnHeader chType;
        private System.Windows.Forms.ColumnHeader chSource;
        private System.Windows.Forms.ColumnHeader chZone;
        private System.Windows.Forms.ColumnHeader chKey;
        private System.Windows.Forms.ColumnHeader chPictures;
        private System.Windows.Forms.Timer tmrRefresh;
        private System.Windows.Forms.ImageList ilMedia;

        private ConfigDB m_conf;
        private TDB m_db;
        /// <summary>
        /// One sorter instance is shared: lvEvents_ColumnClick sets its column and order, and
        /// FillEvents reattaches it after each reload.
        /// </summary>
        private ListViewColumnSorter lvwColumnSorter = new ListViewColumnSorter();
        // ID of the newest tblIN row shown, so the list is refilled only when a new event is stored.
        private string m_NewestId = null;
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lvEvents = new System.Windows.Forms.ListView();
            this.chMedia = new System.Windows.Forms.ColumnHeader();
            this.chDate = new System.Windows.Forms.ColumnHeader();
            this.chTime = new System.Windows.Forms.ColumnHeader();
            this.chAccount = new System.Windows.Forms.ColumnHeader();
            this.chType = new System.Windows.Forms.ColumnHeader();
            this.chSource = new System.Windows.Forms.ColumnHeader();
            this.chZone = new System.Windows.Forms.ColumnHeader();
            this.chKey = new System.Windows.Forms.ColumnHeader();
            this.chPictures = new System.Windows.Forms.ColumnHeader();
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.ilMedia = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // lvEvents
            // 
            this.lvEvents.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chMedia,
            this.chDate,
            this.chTime,
            this.chAccount,
            this.chType,
            this.chSource,
            this.chZone,
            this.chKey,
            this.chPictures});
            this.lvEvents.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvEvents.FullRowSelect = true;
            this.lvEvents.GridLines = true;
            this.lvEvents.HideSelection = false;
            this.lvEvents.Location = new System.Drawing.Point(0, 0);
            this.lvEvents.MultiSelect = false;
            this.lvEvents.Name = "lvEvents";
            this.lvEvents.Size = new System.Drawing.Size(784, 461);
            this.lvEvents.SmallImageList = this.ilMedia;
            this.lvEvents.TabIndex = 0;
            this.lvEvents.UseCompatibleStateImageBehavior = false;
            this.lvEvents.View = System.Windows.Forms.View.Details;
            this.lvEvents.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvEvents_ColumnClick);
            // 
            // chMedia
            // 
            this.chMedia.Text = "[Media]";
            this.chMedia.Width = 45;
            // 
            // chDate
            // 
            this.chDate.Text = "[Date]";
            this.chDate.Width = 75;
            // 
            // chTime
            // 
            this.chTime.Text = "[Time]";
            this.chTime.Width = 65;
            // 
            // chAccount
            // 
            this.chAccount.Text = "[Account]";
            this.chAccount.Width = 75;
            // 
            // chType
            // 
            this.chType.Text = "[Type]";
            this.chType.Width = 160;
            // 
            // chSource
            // 
            this.chSource.Text = "[Source]";
            this.chSource.Width = 140;
            // 
            // chZone
            // 
            this.chZone.Text = "[Zone]";
            this.chZone.Width = 50;
            // 
            // chKey
            // 
            this.chKey.Text = "[Key]";
            this.chKey.Width = 100;
            // 
            // chPictures
            // 
            this.chPictures.Text = "[Pictures]";
            this.chPictures.Width = 70;
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Interval = 2000;
            this.tmrRefresh.Tick += new System.EventHandler(this.tmrRefresh_Tick);
            // 
            // Dashboard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 461);
            this.Controls.Add(this.lvEvents);
            this.Name = "Dashboard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "[Title]";
            this.Load += new System.EventHandler(this.Dashboard_Load);
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Builds a ConfigDB of its own and hands it to the main constructor.
        /// </summary>
        public Dashboard()
            : this(new ConfigDB(false))
        {
        }

        public Dashboard(ConfigDB a_conf)
        {
            InitializeComponent();
            m_conf = a_conf;
            // TDB is built from the same configuration, so the rows read and the MaxLVLength limit
            // come from one ConfigDB.
            m_db = new TDB(a_conf);
            //localization
            this.Text = Strings.Get(this.Name, "Title");
            chMedia.Text = Strings.Get(this.Name, "Media");
            chDate.Text = Strings.Get(this.Name, "Date");
            chTime.Text = Strings.Get(this.Name, "Time");
            chAccount.Text = Strings.Get(this.Name, "Account");
            chType.Text = Strings.Get(this.Name, "Type");
            chSource.Text = Strings.Get(this.Name, "Source");
            chZone.Text = Strings.Get(this.Name, "Zone");
            chKey.Text = Strings.Get(this.Name, "Key");
            chPictures.Text = Strings.Get(this.Name, "Pictures");
            // the image an event's item is given: the camera for an event with pictures, none otherwise
            ilMedia.Images.Add(System.Drawing.Image.FromFile(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "camera.bmp")));
            // Index 0 is the camera and index 1 is a blank 16×16 bitmap, so items given index 1
            // keep an empty space of the same size.
            ilMedia.Images.Add(new System.Drawing.Bitmap(16, 16));
        }

        private void Dashboard_Load(object sender, System.EventArgs e)
        {
            // The first fill runs before the timer starts, so the window opens with data instead
            // of waiting for the first tick.
            FillEvents();
            tmrRefresh.Start();
        }

        private void tmrRefresh_Tick(object sender, System.EventArgs e)
        {
            // Windows Forms timer ticks arrive on the UI thread, so FillEvents never runs
            // concurrently with itself or with column clicks.
            FillEvents();
        }

        /// <summary>
        /// Refills the list from tblIN (at most MaxLVLength rows) when the newest stored event is
        /// not the one shown.
        /// </summary>
        private void FillEvents()
        {
            try
            {
                // A one-row query is enough to detect a change: the first row returned is the
                // newest, and only its ID is compared.
                System.Data.DataRowCollection NewestRow = m_db.FillLVFromDb("tblIN", 1);
                string newestId = (NewestRow.Count > 0) ? NewestRow[0]["ID"].ToString() : string.Empty;
                // m_NewestId starts null, so the first call always reloads, even on an empty table
                // where newestId is the empty string. After that, an unchanged ID skips the full
                // query and rebuild.
                if (newestId == m_NewestId)
                {
                    return;
                }
                System.Data.DataRowCollection TableRows = m_db.FillLVFromDb("tblIN", m_conf.MaxLVLength);
                // The ID is stored before the list is rebuilt, so if the rebuild throws, the same
                // rows are not retried until a newer event is stored.
                m_NewestId = newestId;

                lvEvents.BeginUpdate();
                try
                {
                    // Detaching the sorter keeps each item where it was inserted, so index 0 is
                    // always the item just added for the current row.
                    lvEvents.ListViewItemSorter = null;
                    lvEvents.Items.Clear();
                    // Rows come newest first and each one is inserted at the top, so the oldest goes first.
                    for (int RowIndex = TableRows.Count - 1; RowIndex >= 0; RowIndex--)
                    {
                        ReceiverMainClass.EventRow er = new ReceiverMainClass.EventRow();
                        CidEvent cidEvent = CidEvent.CreateFromDataRow(m_conf, TableRows[RowIndex], ref er);
                        cidEvent.sTime = er.Date + " " + er.Time;
                        cidEvent.addToGuiRec(lvEvents, m_conf);
                        foreach (string pic in er.Pics)
                        {
                            // SubItems[8] is the Pictures column, the ninth header. Each name is
                            // followed by a comma, so pictures a and b give "a,b,".
                            lvEvents.Items[0].SubItems[8].Text += pic + ",";
                        }
                    }
                    // Sorting is reapplied only after the user has clicked a column; otherwise
                    // insertion order, newest on top, is kept.
                    if (lvwColumnSorter.Order != System.Windows.Forms.SortOrder.None)
                    {
                        lvEvents.ListViewItemSorter = lvwColumnSorter;
                        lvEvents.Sort();
                    }
                }
                finally
                {
                    lvEvents.EndUpdate();
                }
            }
            catch (System.Exception ex)
            {
                // A failed query or rebuild is only logged; the timer keeps running and the next
                // tick tries again.
                m_conf.DebugWriteText("Exception in Dashboard.FillEvents: " + ex.Message);
            }
        }

        /// <summary>
        /// For example, a first click on Date sorts ascending and a second click sorts descending.
        /// A third click takes the else branch because the order is no longer Ascending, so it
        /// returns to ascending.
        /// </summary>
        private void lvEvents_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            // A click on the sorted column reverses the order, a click on another column sorts by it.
            if (e.Column == lvwColumnSorter.SortColumn && lvwColumnSorter.Order == System.Windows.Forms.SortOrder.Ascending)
            {
                lvwColumnSorter.Order = System.Windows.Forms.SortOrder.Descending;
            }
            else
            {
                lvwColumnSorter.SortColumn = e.Column;
                lvwColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
            }
            lvEvents.ListViewItemSorter = lvwColumnSorter;
            lvEvents.Sort();
        }
    }
}
