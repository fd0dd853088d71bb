using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using VideoDispatcher;

// One receiver, its databases and its language texts are shared by the whole run: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The one receiver of the test run (its panel server has no stop), started as the program starts
// it: new Form1(), after its settings in the test host's Config.mdb point the panel port, the MTXML
// station and SMTP at free ports of the tests' own and its events to a folder of its own (only
// while it starts: it reads them once). At its start it archives its VidDisp.mdb (VidDispMaxSize 1).
static class Receiver
{
    static Form1 s_Form;
    public static int PanelPort;
    public static string DbPath;
    public static ReceiverMainClass Main;
    public static Station Station;
    public static readonly List<string> Mails = new List<string>();

    public static Form1 Start()
    {
        lock (typeof(Receiver))
        {
            if (s_Form != null) return s_Form;
            Station = new Station();
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            new Thread(() => Smtp(smtp, Mails)) { IsBackground = true }.Start();
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            PanelPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // its own events folder, with a copy of the events database past VidDispMaxSize
            DbPath = Path.Combine(Path.GetTempPath(), "receiver-tests");
            if (Directory.Exists(DbPath)) Directory.Delete(DbPath, true);
            Directory.CreateDirectory(DbPath);
            File.Copy(Path.Combine(System.Windows.Forms.Application.StartupPath, "VidDisp.mdb"), Path.Combine(DbPath, "VidDisp.mdb"), true);
            var conf = new ConfigDB(false);
            string[] settings = { "Portno", PanelPort.ToString(), "ProtocolName", "MTXML", "dbPath", DbPath,
                "VidDispMaxSize", "1", "SuperBlockForward", "True",
                "MTXMLip", "127.0.0.1", "MTXMLport", Station.Port.ToString(),
                "SmtpHost", "127.0.0.1", "SmtpPort", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString(),
                "TwoWayRetryTimeout", "1", "TwoWayTotalRetries", "2" };
            var old = new string[settings.Length];
            for (int i = 0; i < settings.Length; i += 2)
            {
                old[i + 1] = conf.Query("Config", "VarName", settings[i], "VarValue");
                conf.ConfigUpdateSingleVal(settings[i], settings[i + 1]);
            }
            s_Form = new Form1();
            Main = (ReceiverMainClass)typeof(Form1).GetField("m_Receiver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s_Form);
            // the receiver holds its settings: the file goes back to what the other tests read
            for (int i = 0; i < settings.Length; i += 2) conf.ConfigUpdateSingleVal(settings[i], old[i + 1]);
            return s_Form;
        }
    }

    // A GET on the receiver's web port as Admin: the whole answer, headers and all.
    public static string Web(string url)
    {
        using (var client = new TcpClient("127.0.0.1", Form1.WebPort))
        {
            byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.0\r\nAuthorization: Basic "
                + Convert.ToBase64String(Encoding.ASCII.GetBytes("Admin:" + new ConfigDB(false).GetLoginPassword("Admin"))) + "\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
            return new StreamReader(client.GetStream(), Encoding.GetEncoding("iso-8859-1"), false).ReadToEnd();
        }
    }

    // Waits until done holds, or timeout ms pass; says whether it held.
    public static bool Poll(Func<bool> done, int timeout = 10000)
    {
        for (DateTime until = DateTime.Now.AddMilliseconds(timeout); !done(); Thread.Sleep(50))
            if (DateTime.Now > until) return false;
        return true;
    }

    // Just enough SMTP for one client at a time; each message's envelope and data go to mails,
    // but the first refuse messages are answered 451 (try again later).
    public static void Smtp(TcpListener listener, List<string> mails, int refuse = 0)
    {
        try
        {
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var r = new StreamReader(client.GetStream());
                    var w = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    w.WriteLine("220 test");
                    string line, mail = "";
                    while ((line = r.ReadLine()) != null && !line.StartsWith("QUIT"))
                    {
                        mail += line + "\n";
                        if (line == "DATA")
                        {
                            w.WriteLine("354 go");
                            while ((line = r.ReadLine()) != "." && line != null) mail += line + "\n";
                            if (refuse-- > 0) { w.WriteLine("451 busy"); mail = ""; continue; }
                            lock (mails) mails.Add(mail);
                            mail = "";
                        }
                        w.WriteLine("250 ok");
                    }
                    w.WriteLine("221 bye");
                }
            }
        }
        catch (Exception) { }
    }
}

// The MTXML station: keeps every message the receiver sends and acks each but acks (Misc 1001,
// same MsgNum); Send writes to the connection the receiver has open.
class Station
{
    public readonly int Port;
    public readonly List<string> Messages = new List<string>();
    NetworkStream m_Open;

    public Station()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream s = m_Open = client.GetStream();
            var buffer = new byte[65536];
            string text = "";
            int n, end;
            try
            {
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                    for (text += Encoding.ASCII.GetString(buffer, 0, n); (end = text.IndexOf("</Message>")) >= 0; )
                    {
                        string message = text.Substring(0, end + 10);
                        text = text.Substring(message.Length);
                        lock (Messages) Messages.Add(message);
                        var xml = new XmlDocument();
                        xml.LoadXml(message.Trim());
                        if (xml.DocumentElement.SelectSingleNode("Misc") == null)
                            Send("<Message AccountID=\"" + xml.DocumentElement.GetAttribute("AccountID") + "\" MsgNum=\""
                                + xml.DocumentElement.GetAttribute("MsgNum") + "\"><Misc MiscCode=\"1001\"/></Message>");
                    }
            }
            catch (IOException) { }
        }
    }

    public void Send(string xml)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(xml);
        lock (this) m_Open.Write(bytes, 0, bytes.Length);
    }

    // The first message kept that contains every one of the texts, waiting for it up to 10 s.
    public string WaitFor(params string[] texts)
    {
        string found = null;
        Receiver.Poll(() =>
        {
            lock (Messages) found = Messages.Find(m => Array.TrueForAll(texts, m.Contains));
            return found != null;
        });
        return found;
    }
}

// A panel on the receiver's TCP port: MTGPRSV frames out, the receiver's frames in.
class Panel : IDisposable
{
    readonly TcpClient m_Client = new TcpClient("127.0.0.1", Receiver.PanelPort);

    public Panel() { m_Client.GetStream().ReadTimeout = 5000; }

    public void Send(string type, string seq, string bitmap, string account, byte[] data)
    {
        byte[] header = Encoding.ASCII.GetBytes("MTGPRSV" + type + seq + bitmap + account.PadLeft(8, '0') + data.Length.ToString("X6"));
        var frame = new byte[header.Length + data.Length];
        header.CopyTo(frame, 0);
        data.CopyTo(frame, header.Length);
        m_Client.GetStream().Write(frame, 0, frame.Length);
    }

    public void Send(string type, string seq, string bitmap, string account, string data)
    {
        Send(type, seq, bitmap, account, Encoding.ASCII.GetBytes(data));
    }

    // One frame from the receiver: its 27-byte header and its data, as text.
    public string Read()
    {
        string header = Encoding.ASCII.GetString(ReadBytes(27));
        return header + Encoding.ASCII.GetString(ReadBytes(Convert.ToInt32(header.Substring(21, 6), 16)));
    }

    byte[] ReadBytes(int count)
    {
        var bytes = new byte[count];
        for (int got = 0, n; got < count; got += n)
            if ((n = m_Client.GetStream().Read(bytes, got, count - got)) == 0) throw new EndOfStreamException();
        return bytes;
    }

    public void Dispose() { m_Client.Close(); }
}
