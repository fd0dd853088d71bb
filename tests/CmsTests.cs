/*
 * Tests each CMS server type by building it through reflection from a ConfigDB whose in-memory
 * Config table has been edited, queuing CidEvents with AddToQ, and checking the bytes that reach a
 * loopback TcpListener, a TcpClient acting as the station, or a pseudo-terminal. Conf edits the
 * DataSet behind ConfigDB, so nothing is written to the settings database. Server looks the class
 * up by name and accepts non-public constructors. Accept and Read wait in bounded loops with a 5 s
 * read timeout, so a server that never sends fails the test instead of hanging it. The serial test
 * drives a pty through libc, so it needs a POSIX platform.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using IpReceiver.CMSServers;
using VideoDispatcher;
using Xunit;

// The receiver's CMS servers, each made as ReceiverMainClass makes it from the settings, sending
// to listeners (or a pty) of the test's own.
public class CmsTests
{
    // The receiver's settings (Config.mdb) with the given ones changed in this ConfigDB only.
    static ConfigDB Conf(params string[] settings)
    {
        var conf = new ConfigDB(false);
        // The settings live in the private DataSet field ds; editing its Config table changes what
        // this instance returns without going through ConfigDB's update methods.
        var ds = (DataSet)typeof(ConfigDB).GetField("ds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(conf);
        DataTable config = ds.Tables["Config"];
        // settings holds name/value pairs, e.g. ("SurPort", "5000"); an odd count would index past
        // the end at settings[i + 1].
        for (int i = 0; i < settings.Length; i += 2)
        {
            // The first row whose VarName matches is overwritten; a name with no row gets a new
            // row built from the pair in the table's column order.
            DataRow[] rows = config.Select("[VarName] = '" + settings[i] + "'");
            if (rows.Length > 0) rows[0]["VarValue"] = settings[i + 1];
            else config.Rows.Add(settings[i], settings[i + 1]);
        }
        return conf;
    }

    static BaseCmsServer Server(string name, params object[] args)
    {
        // A name that does not resolve gives a null type, and CreateInstance then throws; args
        // must match one constructor's parameters.
        Type type = typeof(ConfigDB).Assembly.GetType("VideoDispatcher." + name);
        return (BaseCmsServer)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
    }

    // A burglary (1130) from zone/device 005 of account 1234, as a panel's type 01 message makes it.
    static CidEvent Alarm(ConfigDB conf, string account, string seq)
    {
        // The account is put in front of a fixed message body, so only the account and seq differ
        // between a test's alarms.
        return new CidEvent(seq, account + "181130010050", "0", account, conf);
    }

    static TcpClient Accept(TcpListener listener)
    {
        // Waits at most 100 × 50 ms = 5 s for a pending connection; AcceptTcpClient still blocks
        // if none came.
        for (int i = 0; i < 100 && !listener.Pending(); i++) Thread.Sleep(50);
        TcpClient client = listener.AcceptTcpClient();
        // With this timeout a server that keeps the socket open but sends nothing makes Read throw
        // an IOException instead of blocking.
        client.GetStream().ReadTimeout = 5000;
        return client;
    }

    // Reads until the text read so far satisfies done (null: until the sender closes).
    static string Read(Stream stream, Func<string, bool> done)
    {
        var sb = new StringBuilder();
        var buffer = new byte[65536];
        int n;
        // done is checked before every read, so reading stops as soon as the text so far satisfies
        // it, or when Read returns 0 because the sender closed; each chunk is decoded as ASCII on
        // its own.
        while ((done == null || !done(sb.ToString())) && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
            sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
        return sb.ToString();
    }

    [Fact]
    public void ManituFrameIsStxXmlEtxAndIbsLineCarriesItsFields()
    {
        // Both listeners use port 0, so the system picks free ports, which are then written into
        // the settings.
        var manitu = new TcpListener(IPAddress.Loopback, 0);
        var ibs = new TcpListener(IPAddress.Loopback, 0);
        manitu.Start();
        ibs.Start();
        try
        {
            ConfigDB conf = Conf("XMLserverIP", "127.0.0.1", "XMLserverPort", ((IPEndPoint)manitu.LocalEndpoint).Port.ToString(),
                "IBSserverIP", "127.0.0.1", "IBSserverPort", ((IPEndPoint)ibs.LocalEndpoint).Port.ToString(),
                "IBSfolder", Path.GetTempPath(), "IBSrecnum", "5", "IBSlinenum", "7");
            Server("CommServerManitu", conf).AddToQ(Alarm(conf, "1234", "0001"));
            CidEvent alarm = Alarm(conf, "1234", "0002");
            alarm.Zone = "12";
            BaseCmsServer ibsCms = Server("CommServerIBS", conf);
            ibsCms.AddToQ(alarm);

            string frame;
            // Reading with null done means the server must close the connection after its frame.
            using (TcpClient c = Accept(manitu)) frame = Read(c.GetStream(), null);
            Assert.Equal('\x02', frame[0]);
            Assert.Equal('\x03', frame[frame.Length - 1]);
            var xml = new XmlDocument();
            xml.LoadXml(frame.Substring(1, frame.Length - 2));
            Assert.Equal("1234", xml.SelectSingleNode("/Packet/@ID").Value);
            // The alarm's 1130 code appears here as E130, and the zone comes from the message
            // (005), since this event's Zone property was left unchanged.
            Assert.Equal("E130", xml.SelectSingleNode("/Packet/Signal/@Event").Value);
            Assert.Equal("005", xml.SelectSingleNode("/Packet/Signal/Zone").InnerText);

            // IBSrecnum 5 and IBSlinenum 7 come out as 05 and 007, and the Zone set to 12 comes
            // out as 0012.
            using (TcpClient c = Accept(ibs))
                Assert.Equal("S05007[#1234|NBA0012]\x14", Read(c.GetStream(), null));

            // The IBS station is away for a moment when the next alarm goes: it gets it when it is back.
            int ibsPort = ((IPEndPoint)ibs.LocalEndpoint).Port;
            // While the listener is stopped the server's connect is refused; the test passes only
            // if the server tries again after the 500 ms, when a new listener holds the same port.
            ibs.Stop();
            ibsCms.AddToQ(Alarm(conf, "5678", "0003"));
            Thread.Sleep(500);
            ibs = new TcpListener(IPAddress.Loopback, ibsPort);
            ibs.Start();
            for (int i = 0; i < 100 && !ibs.Pending(); i++) Thread.Sleep(50);
            Assert.True(ibs.Pending());
            // This alarm's Zone was never set, so it is sent as 0000.
            using (TcpClient c = Accept(ibs))
                Assert.Equal("S05007[#5678|NBA0000]\x14", Read(c.GetStream(), null));
        }
        finally
        {
            manitu.Stop();
            // ibs may by now be the second listener, so this stops whichever one is current.
            ibs.Stop();
        }
    }

    [Fact]
    public void MtxmlResendsUntilAckedThenSendsTheNext()
    {
        var station = new TcpListener(IPAddress.Loopback, 0);
        station.Start();
        try
        {
            // With MTXMLLeaveSocketOpen False every send uses a new connection, so each loop pass
            // accepts one; a retry delay of 0 keeps the resend quick.
            ConfigDB conf = Conf("MTXMLip", "127.0.0.1", "MTXMLport", ((IPEndPoint)station.LocalEndpoint).Port.ToString(),
                "MTXMLRetryCount", "5", "MTXMLRetryDelay", "0", "MTXMLLeaveSocketOpen", "False", "MtxmlKeepAliveTimeout", "0");
            // This server's constructor takes a second argument, passed as null here.
            BaseCmsServer cms = Server("CommServerMTXML", conf, null);
            cms.AddToQ(Alarm(conf, "1234", "0001"));
            cms.AddToQ(Alarm(conf, "5678", "0002"));

            var got = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                using (TcpClient c = Accept(station))
                {
                    NetworkStream s = c.GetStream();
                    string message = Read(s, t => t.Contains("</Message>"));
                    got.Add(message);
                    if (i == 0) continue; // no ack: the receiver gives up waiting and sends it again
                    var xml = new XmlDocument();
                    xml.LoadXml(message);
                    // The ack copies AccountID and MsgNum from the message just read; the
                    // assertions then show the unanswered first message sent twice and the second
                    // message sent only after an ack.
                    byte[] ack = Encoding.ASCII.GetBytes("<Message AccountID=\"" + xml.DocumentElement.GetAttribute("AccountID")
                        + "\" MsgNum=\"" + xml.DocumentElement.GetAttribute("MsgNum") + "\"><Misc MiscCode=\"1001\"/></Message>");
                    s.Write(ack, 0, ack.Length);
                    // Reads until the server closes its side, so the next Accept gets the next
                    // connection.
                    Read(s, null);
                }
            }
            Assert.Contains("AccountID=\"1234\"", got[0]);
            Assert.Equal(got[0], got[1]);
            Assert.Contains("AccountID=\"5678\"", got[2]);
        }
        finally
        {
            station.Stop();
        }
    }

    // The station's connection to a Surgard server made from the settings, on a free SurPort.
    static TcpClient SurgardStation(out BaseCmsServer cms, out ConfigDB conf, params string[] settings)
    {
        // Binding port 0 and stopping the listener at once yields a port number that the server is
        // told to listen on.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The caller's settings come first and these two are appended, so Conf applies them last.
        var all = new List<string>(settings) { "SurIpSerial", "IP", "SurPort", port.ToString() };
        conf = Conf(all.ToArray());
        cms = Server("CommServerSurgard", conf);

        var station = new TcpClient();
        // The server opens its port on its own time, so the station retries up to 100 × 50 ms; if
        // no connect succeeds the client comes back unconnected and GetStream throws.
        for (int i = 0; i < 100 && !station.Connected; i++)
        {
            try { station.Connect(IPAddress.Loopback, port); } catch (SocketException) { Thread.Sleep(50); }
        }
        return station;
    }

    [Fact]
    public void SurgardOverIpResendsUntilAck()
    {
        BaseCmsServer cms;
        ConfigDB conf;
        using (TcpClient station = SurgardStation(out cms, out conf, "SurReceiver", "3", "SurLine", "002"))
        {
            NetworkStream s = station.GetStream();
            s.ReadTimeout = 5000;
            cms.AddToQ(Alarm(conf, "1234", "0001"));
            string first = Read(s, t => t.EndsWith("\x14"));
            // The server must send the same bytes again; byte 6 afterwards lets it move on to the
            // next queued event.
            s.WriteByte(0x15); // not an ACK: the same message comes again
            Assert.Equal(first, Read(s, t => t.EndsWith("\x14")));
            s.WriteByte(6);
            cms.AddToQ(Alarm(conf, "5678", "0002"));
            // SurReceiver 3 shows up as 03 and SurLine 002 as 002 right after the first character.
            Assert.Equal("Q03002 580000001234E13000000\x14", first);
            Assert.Equal("Q03002 580000005678E13000000\x14", Read(s, t => t.EndsWith("\x14")));
            s.WriteByte(6);
        }

        // With the IP header, this 29-byte MLR-2E message goes in a frame of 33 bytes.
        using (TcpClient station = SurgardStation(out cms, out conf, "SurReceiver", "3", "SurLine", "002", "SurHeader", "True"))
        {
            NetworkStream s = station.GetStream();
            s.ReadTimeout = 5000;
            cms.AddToQ(Alarm(conf, "1234", "0003"));
            // The four header bytes hold the length most significant byte first: 0x21 = 33 = 29
            // message bytes + 4 header bytes, so the length counts the header too.
            Assert.Equal("\0\0\0\x21" + "Q03002 580000001234E13000000\x14", Read(s, t => t.EndsWith("\x14")));
        }
    }

    /// <summary>
    /// These bind libc functions directly, so this test needs a POSIX libc.
    /// </summary>
    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int tcgetattr(int fd, IntPtr termios);
    [DllImport("libc")] static extern void cfmakeraw(IntPtr termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int when, IntPtr termios);
    [DllImport("libc")] static extern int symlink(string target, string link);
    [DllImport("libc")] static extern int poll(ref PollFd fds, uint count, int timeout);
    [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] static extern int close(int fd);
    /// <summary>
    /// Fields are in the order of the C pollfd structure that poll expects.
    /// </summary>
    struct PollFd { public int fd; public short events; public short revents; }

    // Reads the pty's master side until a CR ends the text, or 5 s pass.
    static string ReadLine(int fd)
    {
        var sb = new StringBuilder();
        var buffer = new byte[256];
        // Polling 100 ms at a time lets the 5 s deadline be checked even when no byte arrives.
        DateTime until = DateTime.Now.AddSeconds(5);
        // Only text that ends with a CR stops the loop; a CR followed by more bytes in the same
        // chunk keeps it reading until the deadline.
        while (!sb.ToString().EndsWith("\r") && DateTime.Now < until)
        {
            var p = new PollFd { fd = fd, events = 1 };
            if (poll(ref p, 1, 100) > 0)
                sb.Append(Encoding.ASCII.GetString(buffer, 0, (int)read(fd, buffer, (IntPtr)buffer.Length)));
        }
        return sb.ToString();
    }

    [Fact]
    public void Ademco685WritesItsLineAndAnswersAPollOverTheSerialLine()
    {
        // A raw pty linked as the port's file in the working folder, as socat links it in runs.
        int master = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
        // grantpt and unlockpt make the slave side openable, and ptsname gives its path for the
        // link.
        grantpt(master);
        unlockpt(master);
        // 256 bytes is taken as room for the termios structure; cfmakeraw turns off echo and line
        // handling so bytes pass unchanged.
        IntPtr termios = Marshal.AllocHGlobal(256);
        tcgetattr(master, termios);
        cfmakeraw(termios);
        tcsetattr(master, 0, termios);
        Marshal.FreeHGlobal(termios);
        // The process id keeps the link name different between runs at the same time.
        string name = "cms" + System.Diagnostics.Process.GetCurrentProcess().Id;
        string link = Path.Combine(Environment.CurrentDirectory, "COM" + name);
        // Removes a link left by an earlier run; File.Delete does not throw when there is no file.
        File.Delete(link);
        symlink(Marshal.PtrToStringAnsi(ptsname(master)), link);
        try
        {
            // The server is given the name without the COM prefix that the link carries.
            ConfigDB conf = Conf("AdemcoRecID", "1", "AdemcoLineID", "2", "AdemcoBaud", "9600", "AdemcoComPort", name);
            Server("CommServerAdemco685", conf).AddToQ(Alarm(conf, "1234", "0001"));
            // AdemcoRecID 1 and AdemcoLineID 2 open the line as 12, followed by the account 1234.
            Assert.Equal("\n12 1234 18 E130 00 C005 \r", ReadLine(master));

            write(master, new byte[] { (byte)'S' }, (IntPtr)1);
            Assert.Equal("\n00 OKAY @\r", ReadLine(master));

            // A poll with 299 more bytes (the station's ACKs) behind it, past the 256 read at once.
            var polled = new byte[300];
            polled[0] = (byte)'S';
            for (int i = 1; i < polled.Length; i++) polled[i] = 6;
            // All 300 bytes go in one write, so the server's 256-byte reads see the poll and the
            // ACKs together.
            write(master, polled, (IntPtr)polled.Length);
            Assert.Equal("\n00 OKAY @\r", ReadLine(master));

            // The port is not there when the server starts: the event goes once it is.
            File.Delete(link);
            Server("CommServerAdemco685", conf).AddToQ(Alarm(conf, "5678", "0002"));
            Thread.Sleep(500);
            symlink(Marshal.PtrToStringAnsi(ptsname(master)), link);
            Assert.Equal("\n12 5678 18 E130 00 C005 \r", ReadLine(master));
        }
        finally
        {
            File.Delete(link);
            close(master);
        }
    }
}
