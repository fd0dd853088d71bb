/*
 * Tests ConfigDB and TDB against the installation's databases in Application.StartupPath. Tests
 * that add events first get a copy of VidDisp.mdb in a temp folder from ConfWithOwnEvents, and
 * Dispose deletes it. Tests that write to the shared databases use unit and account names from
 * Unique, so repeated runs don't meet old rows.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Windows.Forms;
using VideoDispatcher;
using Xunit;

// The receiver's databases through ConfigDB and TDB, over the Jet stand-in.
public class JetTests : IDisposable
{
    /// <summary>
    /// An eight-digit random number; a new Random for every call.
    /// </summary>
    static string Unique() { return new Random().Next(10000000, 99999999).ToString(); }
    string dir;

    public void Dispose()
    {
        if (dir != null)
            Directory.Delete(dir, true);
    }

    // A VidDisp.mdb of the test's own, copied from the one the build made.
    ConfigDB ConfWithOwnEvents()
    {
        ConfigDB conf = new ConfigDB(false);
        dir = Path.Combine(Path.GetTempPath(), "jet" + Unique());
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(Application.StartupPath, "VidDisp.mdb"), Path.Combine(dir, "VidDisp.mdb"));
        conf.DBPath = dir;
        return conf;
    }

    [Fact]
    public void ConfigDBReadsTheSeed()
    {
        ConfigDB conf = new ConfigDB(false);
        // These are values from the seeded Config database that the build puts next to the tests.
        Assert.Equal("7001", conf.PortNo);
        Assert.Equal(Application.StartupPath, conf.DBPath);
        Assert.Equal("MTXML", conf.Query("Config", "VarName", "ProtocolName", "VarValue"));
        Assert.Equal("1350", conf.UnitSupervisionLossCidCode);
        Assert.Equal("admin", conf.GetLoginPassword("Admin"));

        // Jet compares text ignoring case: an update by another spelling of the name finds the row.
        string value = Unique();
        conf.ConfigUpdateSingleVal("SVS_NUM", value);
        Assert.Equal(value, new ConfigDB(false).Query("Config", "VarName", "SVs_num", "VarValue"));
    }

    [Fact]
    public void EventsComeBackNewestFirstAndNoMoreThanAsked()
    {
        TDB db = new TDB(ConfWithOwnEvents());
        for (int i = 1; i <= 3; i++)
            db.AddRecord("01 02 2024 10:0" + i, "1234", "1130", "001", "k" + i, "", "No");
        // Asking for 2 returns the two newest, k3 then k2.
        DataRowCollection rows = db.FillLVFromDb("tblIN", 2);
        Assert.Equal(2, rows.Count);
        Assert.Equal("k3", rows[0]["Key"]);
        Assert.Equal("k2", rows[1]["Key"]);
    }

    [Fact]
    public void PicturesAppendAndAPreAlarmPictureReplacesThem()
    {
        TDB db = new TDB(ConfWithOwnEvents());
        db.AddRecord("01 02 2024 10:00", "1234", "1130", "001", "pic", "", "No");
        db.UpdateRecord("tblIN", "pic", "a.jpg", false);
        // The key PIC finds the row stored as pic; each picture that is not pre-alarm is added
        // after a comma, giving ",a.jpg,b.jpg".
        db.UpdateRecord("tblIN", "PIC", "b.jpg", false);
        Assert.Equal(",a.jpg,b.jpg", db.GetRecord("tblIN", "pic")[6]);
        // true replaces the whole picture field with p.jpg.
        db.UpdateRecord("tblIN", "pic", "p.jpg", true);
        Assert.Equal("p.jpg", db.GetRecord("tblIN", "pic")[6]);
    }

    [Fact]
    public void WriteTimeStampIsTrueOnlyForAUnitMarkedLost()
    {
        ConfigDB conf = new ConfigDB(false);
        TDB db = new TDB(conf);
        string unit = Unique();
        // A timestamp an hour old makes the unit show up in OutDatedUnits, and this call returns
        // false.
        Assert.False(db.WriteTimeStamp(unit, DateTime.Now.AddHours(-1), "MTGPRSV010100E1", "U", "127.0.0.1"));
        Assert.Contains(unit, db.OutDatedUnits().ToArray());
        // True only here, because the unit was marked lost; the next call returns false since it
        // no longer is.
        Assert.True(db.WriteTimeStamp(unit, DateTime.Now, "MTGPRSV010100E3", "U", "127.0.0.2"));
        Assert.False(db.WriteTimeStamp(unit, DateTime.Now, "MTGPRSV010100E4", "U", "127.0.0.2"));
        Assert.DoesNotContain(unit, db.OutDatedUnits().ToArray());

        DataRow row = db.getUnitInfo(unit).Tables[0].Rows[0];
        Assert.Equal("MTGPRSV010100E4", row["LastEvent"]);
        // LastConntact is the column's name as the table spells it.
        Assert.InRange((DateTime)row["LastConntact"], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void TwoWayCommandAckAndReplyRoundTrip()
    {
        TDB db = new TDB(new ConfigDB(false));
        string account = Unique();
        db.AddTwoWayCommand(account, "0041", "0006", "01", "", TTwoWayAck.Ack);
        db.AddTwoWayCommand(account, "0042", "0007", "02", "", TTwoWayAck.Ack);
        // The ack given as "042" and the reply given as "07" both land on the second command
        // ("0042", "0007"), CmdCode 02.
        db.AddTwoWayAck(account, "042", "01");
        db.InsertTwoWayReply(account, "07", "09");

        DataRowCollection rows = db.getCommands(account, 1).Tables[0].Rows;
        Assert.Equal(1, rows.Count);
        Assert.Equal("02", rows[0]["CmdCode"]);
        Assert.Equal("01", rows[0]["Ack"]);
        Assert.Equal("09", rows[0]["Reply"]);
        Assert.InRange((DateTime)rows[0]["TimeSent"], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        // The first command was added with TTwoWayAck.Ack and never acked, so it reads back 1001;
        // it is row 1, after the newer command.
        Assert.Equal("1001", db.getCommands(account, 2).Tables[0].Rows[1]["Ack"]);
    }

    [Fact]
    public void AFullEventFileIsArchivedAndANewOneTakesRecords()
    {
        ConfigDB conf = ConfWithOwnEvents();
        TDB db = new TDB(conf);
        db.AddRecord("01 02 2024 10:00", "1234", "1130", "001", "old", "", "No");
        // A maximum size of 1 makes any file too big, so checkDbSize archives it and a second .mdb
        // appears.
        conf.iVidDispMaxSize = 1;
        db.checkDbSize();
        Assert.Equal(2, Directory.GetFiles(conf.DBPath, "*.mdb").Length);

        db.AlterTimeLength();
        db.AddRecord("01 02 2024 10:01", "1234", "1130", "001", "new", "", "No");
        DataRowCollection rows = db.FillLVFromDb("tblIN", 10);
        Assert.Equal(1, rows.Count);
        Assert.Equal("new", rows[0]["Key"]);
        // The new file's first record gets ID 1, so numbering starts again after the archive.
        Assert.Equal(1, rows[0]["ID"]);
    }
}
