/*
 * Tests the Supervisior Dashboard form against its own copy of VidDisp.mdb in a temp folder,
 * filled with events and pictures the way the receiver stores them, then inspects the form's
 * ListView. It also tests ListViewColumnSorter on its own. xUnit makes a new instance for every
 * test, so dir belongs to one test and Dispose deletes only that test's folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Supervisior;
using VideoDispatcher;
using Xunit;

// The dashboard program's list of the receiver's events (Supervisior).
public class DashboardTests : IDisposable
{
    string dir;

    public void Dispose()
    {
        // dir stays null for the sorter test, which makes no folder.
        if (dir != null)
            Directory.Delete(dir, true);
    }

    [Fact]
    public void ListsStoredEventsNewestFirstWithTheirDescriptions()
    {
        ConfigDB conf = new ConfigDB(false);
        dir = Path.Combine(Path.GetTempPath(), "dashboard" + new Random().Next(10000000, 99999999));
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(Application.StartupPath, "VidDisp.mdb"), Path.Combine(dir, "VidDisp.mdb"));
        // Pointing DBPath at the copy keeps these events out of the installation's database.
        conf.DBPath = dir;
        // Stored the way the receiver stores a panel's Contact-ID events.
        CidEvent burglary = new CidEvent("1130", "1234181130010005", "0", "1234", conf);
        burglary.AddToDBRec(conf);
        new CidEvent("1110", "1234181110010007", "0", "1234", conf).AddToDBRec(conf);
        // the burglary's two pictures, stored as the receiver stores a panel's pictures
        string[] pics = { Path.Combine(dir, "AlarmA.JPG"), Path.Combine(dir, "AlarmB.JPG") };
        foreach (string pic in pics)
            new PicEvent(burglary.Key) { FullName = pic }.AddToDBRec(conf);

        using (Dashboard dashboard = new Dashboard(conf))
        {
            dashboard.Show();
            ListView list = dashboard.Controls.OfType<ListView>().Single();
            Assert.Equal(2, list.Items.Count);
            // The fire event (1110) was stored after the burglary, so it comes first.
            Assert.Contains("Fire", list.Items[0].SubItems[4].Text);
            Assert.Equal(Color.OrangeRed, list.Items[0].ForeColor);
            Assert.Contains("Burglary", list.Items[1].SubItems[4].Text);
            Assert.Equal("1234", list.Items[1].SubItems[3].Text);
            // the camera for the event with pictures, their paths in the last column; none for the other
            Assert.Equal(0, list.Items[1].ImageIndex);
            // Each path is followed by a comma, so two pictures give "a,b,".
            Assert.Equal(pics[0] + "," + pics[1] + ",", list.Items[1].SubItems[8].Text);
            // Image 0 marks an event with pictures, image 1 one without; the image list holds just
            // these two.
            Assert.Equal(1, list.Items[0].ImageIndex);
            Assert.Equal("", list.Items[0].SubItems[8].Text);
            Assert.Equal(2, list.SmallImageList.Images.Count);
        }
    }

    [Fact]
    public void ColumnSorterComparesTheColumnsTexts()
    {
        ListViewItem fire = new ListViewItem(new string[] { "1", "Fire Alarm" });
        ListViewItem burglary = new ListViewItem(new string[] { "2", "burglary alarm" });
        ListViewColumnSorter sorter = new ListViewColumnSorter();
        sorter.SortColumn = 1;
        sorter.Order = SortOrder.Ascending;
        // "Fire Alarm" sorts after "burglary alarm", which holds only if case is ignored:
        // ordinally 'F' (70) comes before 'b' (98). Descending flips the sign.
        Assert.True(sorter.Compare(fire, burglary) > 0);
        sorter.Order = SortOrder.Descending;
        Assert.True(sorter.Compare(fire, burglary) < 0);
    }
}
