/*
 * Tests how EmailConfigDb stores an account's email settings, and how CommServerEmailSender mails
 * to a test SMTP listener only the events the account wants. The sending test replaces the SMTP
 * host settings in the shared configuration and puts the old ones back in finally. Account builds
 * the test accounts: every contact empty except contact 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IpReceiver.CMSServers;
using VideoDispatcher;
using Xunit;

public class EmailTests
{
    static EmailAccountData Account(string id, bool alarms, string email)
    {
        // sendPowerReport is not set here, so it keeps its default false.
        var a = new EmailAccountData { AccountId = id, sendEmails = true, sendAlarmReport = alarms, sendServiceReport = true };
        a.Contacts = new EmailContactData[EmailConfigDb.ContactsCount];
        // Every contact gets an empty Email before contact 1 is filled in.
        for (int i = 0; i < a.Contacts.Length; i++) a.Contacts[i].Email = "";
        a.Contacts[1] = new EmailContactData { Email = email, sendEventReport = true, sendVisualReport = true };
        return a;
    }

    [Fact]
    public void SavedAccountReadsBack()
    {
        var db = new EmailConfigDb(new ConfigDB(false));
        Assert.True(db.saveAccountData(Account("7201", false, "a@test.local")));
        var a = Account("7201", true, "b@test.local");
        a.Contacts[5] = new EmailContactData { Email = "c@test.local", sendEventReport = true };
        Assert.True(db.saveAccountData(a));

        var got = db.getAccountData("7201");
        Assert.Equal("7201", got.AccountId);
        Assert.True(got.sendEmails && got.sendAlarmReport && got.sendServiceReport);
        Assert.False(got.sendPowerReport);
        Assert.Equal("b@test.local", got.Contacts[1].Email);
        Assert.True(got.Contacts[1].sendVisualReport);
        Assert.Equal("c@test.local", got.Contacts[5].Email);
        // Contact 5 was saved without sendVisualReport, so it reads back false.
        Assert.False(got.Contacts[5].sendVisualReport);
        Assert.Equal("", got.Contacts[0].Email);
        // An unknown account gives an object whose AccountId is null, not a null object.
        Assert.Null(db.getAccountData("7299").AccountId);
    }

    // An Arm/Disarm event the account doesn't want is queued before a wanted alarm: only the
    // alarm's report reaches the listener, which refuses it once (451), so it comes again.
    [Fact]
    public void OnlyWantedGroupsAreMailed()
    {
        var conf = new ConfigDB(false);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var mails = new List<string>();
        // The SMTP listener runs on a background thread so it cannot keep the test process alive.
        var server = new Thread(() => Receiver.Smtp(listener, mails, 1)) { IsBackground = true };
        server.Start();
        SmtpHostData old = conf.getSmtpHostData();
        try
        {
            Assert.True(conf.saveSmtpHostData(new SmtpHostData { HostAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, EmailAddress = "receiver@test.local", Login = "", Password = "" }));
            Assert.True(new EmailConfigDb(conf).saveAccountData(Account("7202", true, "d@test.local")));
            var sender = (BaseCmsServer)Activator.CreateInstance(typeof(ConfigDB).Assembly.GetType("VideoDispatcher.CommServerEmailSender"), conf);
            foreach (string code in new[] { "1401", "1130" })
            {
                // Key is the account followed by the code; EventID is set after the initializer.
                var ev = new CidEvent(conf) { Account = "7202", MediaType = "0", Source = "001", Key = "7202" + code };
                ev.EventID = code;
                sender.AddToQ(ev);
            }
            // Waits up to 500 × 20 ms = 10 s for the first mail, then 100 ms more so an unwanted
            // second mail would have time to arrive before Assert.Single.
            for (int i = 0; i < 500 && mails.Count == 0; i++) Thread.Sleep(20);
            Thread.Sleep(100);
            Assert.Single(mails);
            Assert.Contains("d@test.local", mails[0]);
            // The mail carries the description of 1130 passed through Strings.GetFromText with
            // "DB".
            Assert.Contains(Strings.GetFromText("DB", conf.GetEventDescription("1130")), mails[0]);
            Assert.Equal("9999", conf.GetEventDescription("9999"));  // a code with no description
        }
        finally
        {
            conf.saveSmtpHostData(old);
            listener.Stop();
        }
    }
}
