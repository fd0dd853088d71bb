/*
 * Drives the shared running receiver end to end. Each test starts it with Receiver.Start, sends
 * framed messages with Panel.Send (type, sequence, flags, account, payload) and reads the acks. It
 * then checks what those messages left in the events database, the web pages, the monitoring
 * station and the captured mail. The tests share one receiver, its databases and its mail list, so
 * each uses its own account (7101 to 7105) and fresh event numbers. Any setting a test changes is
 * put back before it ends.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using VideoDispatcher;
using Xunit;

// Panels' messages through the running receiver (the shared start, new Form1()): the test panel's
// bytes on its TCP port, then the ack, the databases, the web pages, the station and the mail.
public class ReceiverTests
{
    // Event numbers new to this run: an event the same as its unit's last one is ignored.
    static int s_Event = (int)(DateTime.Now.Ticks / 10000000 % 9000);

    /// <summary>
    /// Gives a four-digit number. The counter starts at the current time in seconds modulo 9000,
    /// and each call adds one and wraps at 10000: a start of 8999 gives 9000, and after 9999 comes
    /// 0000. Interlocked keeps the numbers distinct across threads.
    /// </summary>
    static string NextEvent()
    {
        return (Interlocked.Increment(ref s_Event) % 10000).ToString("D4");
    }

    /// <summary>
    /// Maps each byte to the char of the same value, so binary pictures can be put into, and
    /// compared with, string payloads and HTTP answers without loss.
    /// </summary>
    static string Latin1(byte[] bytes)
    {
        return Encoding.GetEncoding("iso-8859-1").GetString(bytes);
    }

    /// <summary>
    /// Everything after the first blank line, that is, the answer without its headers.
    /// </summary>
    static string Body(string response)
    {
        return response.Substring(response.IndexOf("\r\n\r\n") + 4);
    }

    /// <summary>
    /// Every contact slot first gets an empty address, then slot 0 holds the given contact; the
    /// save goes through the running receiver's configuration and must succeed.
    /// </summary>
    static void MailAlarmsTo(string id, EmailContactData contact)
    {
        var account = new EmailAccountData { AccountId = id, sendEmails = true, sendAlarmReport = true };
        account.Contacts = new EmailContactData[EmailConfigDb.ContactsCount];
        for (int i = 0; i < account.Contacts.Length; i++) account.Contacts[i].Email = "";
        account.Contacts[0] = contact;
        Assert.True(new EmailConfigDb(Receiver.Main.conf).saveAccountData(account));
    }

    [Fact]
    public void EventIsAckedStoredShownForwardedAndMailed()
    {
        Receiver.Start();
        ConfigDB conf = Receiver.Main.conf;
        MailAlarmsTo("7101", new EmailContactData { Email = "owner7101@test.local", sendEventReport = true });

        string quiet = NextEvent(), asked = NextEvent();
        // The one ack read belongs to the third message: it echoes sequence 12 and the account
        // padded to eight digits, 00007101, and the first two messages send nothing back.
        using (var panel = new Panel())
        {
            panel.Send("01", "10", "80", "7101", "11");  // too short to make an event: not acked
            panel.Send("01", "11", "00", "7101", quiet + "7101181130010050");
            panel.Send("01", "12", "80", "7101", asked + "7101181130010060");
            // only the third asked for an ack and was stored
            Assert.Equal("MTGPRSV" + "FE" + "12" + "00" + "00007101" + "000000", panel.Read());
        }

        // Both events reach the station; the earlier one is matched by its event code 1130 as
        // well.
        Assert.NotNull(Receiver.Station.WaitFor("AccountID=\"7101\"", "EventKey=\"7101181130010050\"", "EventCode=\"1130\""));
        Assert.NotNull(Receiver.Station.WaitFor("AccountID=\"7101\"", "EventKey=\"7101181130010060\""));
        var db = new TDB(conf);
        // Database keys join the eight-digit account and the event number; the poll waits for the
        // acked event's row.
        Assert.True(Receiver.Poll(() => db.Query("tblIN", "Key", "00007101" + asked, "Source") == "006"));
        Assert.Equal("1130", db.Query("tblIN", "Key", "00007101" + quiet, "EventID"));
        // The unit row keeps its last message's header, MTGPRSV then type 01, sequence 12 and
        // flags 80, and the address the panel came from.
        DataRow unit = db.getUnitInfo("7101").Tables[0].Rows[0];
        Assert.Contains("MTGPRSV011280", (string)unit["LastEvent"]);
        Assert.Equal("127.0.0.1", unit["LastIp"]);

        // The quiet event's row shows the account, the text for code 1130 and zone 5, from the
        // zone digits 005 in its event key.
        string rows = Body(Receiver.Web("/GetData?id="));
        Assert.Contains("<cell>00007101" + asked + "</cell>", rows);
        Assert.Matches("<cell>00007101" + quiet + "</cell>.*<cell>7101</cell><cell>Burglary Alarm</cell><cell>Zone</cell><cell>5</cell>", rows);

        // Both stored events are mailed to the contact, so the poll waits for exactly two mails to
        // that address.
        Assert.True(Receiver.Poll(() => { lock (Receiver.Mails) return Receiver.Mails.FindAll(m => m.Contains("owner7101@test.local")).Count == 2; }));
        lock (Receiver.Mails) Assert.Contains("Event: Burglary Alarm", Receiver.Mails.Find(m => m.Contains("owner7101@test.local")));
    }

    [Fact]
    public void PicturesAreSavedListedShownAndForwarded()
    {
        Receiver.Start();
        ConfigDB conf = Receiver.Main.conf;
        var jpg = new MemoryStream();
        // A 32 by 24 JPEG built in memory is the picture every message carries.
        using (var bitmap = new Bitmap(32, 24)) bitmap.Save(jpg, ImageFormat.Jpeg);
        string ev = NextEvent(), key = "00007102" + ev;
        MailAlarmsTo("7102", new EmailContactData { Email = "owner7102@test.local", sendVisualReport = true });
        using (var panel = new Panel())
        {
            // The alarm event is sent and acked first; each picture then carries its event number
            // ahead of the JPEG bytes, which ties all three to that event's row.
            panel.Send("01", "21", "80", "7102", ev + "7102181130010071");
            panel.Read();
            // Each type is also sent as its sequence, so its ack must echo it.
            foreach (string type in new[] { "50", "51", "52" })
            {
                panel.Send(type, type, "80", "7102", Encoding.GetEncoding("iso-8859-1").GetBytes(ev + Latin1(jpg.ToArray())));
                Assert.StartsWith("MTGPRSVFE" + type, panel.Read());
            }
        }

        var db = new TDB(conf);
        string[] files = null;
        // The row's Jpg column lists the saved files separated by commas; a null value becomes an
        // empty list, and the poll waits until there are three.
        Assert.True(Receiver.Poll(() => (files = (db.Query("tblIN", "Key", key, "Jpg") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Length == 3));
        string folder = conf.DBPath + "\\" + DateTime.Now.ToString("yyyyMMdd") + "\\";
        // Types 50, 51 and 52 are stored in that order with these prefixes, in a folder per day
        // under the database path, each byte for byte the sent JPEG.
        string[] prefixes = { "PreAlarm", "Alarm", "PostAlarm" };
        for (int i = 0; i < 3; i++)
        {
            Assert.StartsWith(folder + prefixes[i] + key + "_", files[i]);
            Assert.Equal(jpg.ToArray(), File.ReadAllBytes(files[i]));
        }

        string base64 = Convert.ToBase64String(jpg.ToArray());
        // The station gets each picture as base64 under the padded account and the bare event
        // number, indexed 1 to 3.
        foreach (string index in new[] { "1", "2", "3" })
            Assert.Contains(base64, Receiver.Station.WaitFor("AccountID=\"00007102\"", "EventKey=\"" + ev + "\"", "BinIndex=\"" + index + "\""));

        // the pictures go by mail too; the mail sent, the web pages can open them
        Assert.True(Receiver.Poll(() => { lock (Receiver.Mails) return Receiver.Mails.Exists(m => m.Contains("owner7102@test.local") && m.Contains("PostAlarm" + key)); }));
        // The pictures page id is the key followed by the fifth and sixth cells of the event's row
        // in the GetData list.
        Match row = Regex.Match(Body(Receiver.Web("/GetData?id=")), "<row><cell>" + key + "</cell>(?:<cell>[^<]*</cell>){3}<cell>([^<]*)</cell><cell>([^<]*)</cell>");
        string page = Receiver.Web("/PicsPage?id=" + Uri.EscapeDataString(key + row.Groups[1].Value + row.Groups[2].Value));
        MatchCollection pictures = Regex.Matches(page, "<img src=\"([^\"]+)\"");
        Assert.Equal(3, pictures.Count);
        foreach (Match picture in pictures)
        {
            // a browser asks for the picture with / where the page has \
            string answer = Receiver.Web(picture.Groups[1].Value.Replace('\\', '/'));
            Assert.Contains("Content-Type: image/jpg", answer);
            Assert.EndsWith(Latin1(jpg.ToArray()), answer);
        }
    }

    [Fact]
    public void ConnectSetsThePanelTypeAndSupervisionIsAnswered()
    {
        Receiver.Start();
        using (var panel = new Panel())
        {
            // two-way, session kept open with 30 s keep-alive
            panel.Send("70", "31", "A4", "7103", "01V1.0");
            Assert.Equal("MTGPRSV" + "FE" + "31" + "24" + "00007103" + "000000", panel.Read());
            panel.Send("01", "32", "A4", "7103", NextEvent() + "7103181130010010");
            panel.Read();
            Assert.Contains("<cell>AlarmView</cell><cell>7103</cell><cell>127.0.0.1</cell><cell>&lt;img src=\"/v.png\"&gt;</cell><cell>&lt;img src=\"/p.png\"&gt;</cell>",
                Body(Receiver.Web("/GetUnits")));

            panel.Send("60", "33", "84", "7103", "");
            Assert.Matches("^MTGPRSVFE[0-9]{2}04000071030{6}$", panel.Read());
        }
    }

    [Fact]
    public void SilentUnitGivesALossEventAtTheStation()
    {
        Receiver.Start();
        // the internet check: an ICMP echo to SuperIPtarget, 127.0.0.1
        Assert.True(Receiver.Main.checkInternetConnection());
        using (var panel = new Panel())
        {
            panel.Send("01", "41", "80", "7104", NextEvent() + "7104181130010010");
            panel.Read();
        }
        var db = new TDB(Receiver.Main.conf);
        Assert.True(Receiver.Poll(() => db.getUnitInfo("7104").Tables[0].Rows.Count == 1));
        // every unit's loss timeout 0 minutes, and the check every 120 s due now
        db.SetAllSecurityLevels("0");
        try
        {
            // Both fields are private, so they are reached by reflection on the live receiver.
            object events = typeof(ReceiverMainClass).GetField("ES", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Receiver.Main);
            events.GetType().GetField("StartTimer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(events, DateTime.Now.AddSeconds(-120));
            // With the timeout at zero, the unit that has been silent since its one event is
            // reported as lost with code 1350.
            Assert.NotNull(Receiver.Station.WaitFor("AccountID=\"7104\"", "EventKey=\"7104181350000000\"", "EventCode=\"1350\""));
        }
        finally
        {
            // Restores the first loss timeout so that later tests on the shared receiver get no
            // loss events.
            db.SetAllSecurityLevels(LossTimeouts.Values[0]);
        }
    }

    [Fact]
    public void FullEventsDatabaseIsArchivedAndANewOneTakesTheEvents()
    {
        Receiver.Start();
        // After the shared start, the database folder must hold exactly one archive whose name is
        // spaced digit groups; DbPath uses / separators, as the pattern expects.
        string[] archives = Directory.GetFiles(Receiver.DbPath, "* . *.mdb");
        Assert.Matches("/[0-9]{4} [0-9]{2} [0-9]{2} \\. [0-9]{2} [0-9]{2}\\.mdb$", Assert.Single(archives));

        string ev = NextEvent();
        using (var panel = new Panel())
        {
            panel.Send("01", "51", "80", "7105", ev + "7105181130010010");
            panel.Read();
        }
        // A new event still lands in tblIN, so the fresh database takes events.
        Assert.True(Receiver.Poll(() => new TDB(Receiver.Main.conf).Query("tblIN", "Key", "00007105" + ev, "EventID") == "1130"));
    }
}
