/*
 * Sends single requests to the receiver's web handler without starting the receiver. A loopback
 * listener pairs a client with an accepted socket, and the request is written before
 * HttpProcessor.process runs on the test thread over that socket. The client then reads the whole
 * answer. The tests cover the Admin login, localized text, GetData paging by LastId and IBS video
 * downloads; the video test also uses the shared running receiver.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using HTTPServer;
using VideoDispatcher;
using Xunit;

// The receiver's web pages, each request handled by the web server's HttpProcessor the way
// HttpServer hands it an accepted connection.
public class WebTests
{
    /// <summary>
    /// A receiver object that is not started, with English strings and a configuration, which is
    /// all the web handler needs here.
    /// </summary>
    static ReceiverMainClass NewReceiver()
    {
        Strings.SetLanguage("English");
        ReceiverMainClass receiver = new ReceiverMainClass();
        receiver.conf = new ConfigDB(false);
        return receiver;
    }

    static string Get(ReceiverMainClass receiver, string url, bool admin)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (Socket socket = listener.AcceptSocket())
            {
                string request = "GET " + url + " HTTP/1.0\r\n";
                // Basic credentials are the base64 of Admin:password, with the password read from
                // the same configuration the handler checks.
                if (admin)
                    request += "Authorization: Basic " + ReceiverMainClass.EncodeTo64("Admin:" + receiver.conf.GetLoginPassword("Admin")) + "\r\n";
                // The extra CRLF ends the header block.
                byte[] bytes = Encoding.ASCII.GetBytes(request + "\r\n");
                client.GetStream().Write(bytes, 0, bytes.Length);
                new HttpProcessor(receiver, AppDomain.CurrentDomain.BaseDirectory, true, socket).process();
                // ReadToEnd returns only when the handler has closed its end, so the whole answer
                // is read.
                return new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    static XmlElement Xml(string response)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(response.Substring(response.IndexOf("\r\n\r\n") + 4));
        return doc.DocumentElement;
    }

    [Fact]
    public void MainPageAsksForAdminAndIsLocalized()
    {
        ReceiverMainClass receiver = NewReceiver();
        Assert.StartsWith("HTTP/1.1 401", Get(receiver, "/", false));

        string page = Get(receiver, "/", true);
        Assert.StartsWith("HTTP/1.0 200", page);
        Assert.Contains("<b>Events</b>", page);
        // A bracket would mean a text the language file lacks, shown as its key.
        Assert.DoesNotContain("[", page);
    }

    [Fact]
    public void GetDataSendsEachEventOnce()
    {
        ReceiverMainClass receiver = NewReceiver();
        receiver.addGuiRec(new CidEvent("1130", "5678181130010010", "0", "5678", receiver.conf));

        XmlElement first = Xml(Get(receiver, "/GetData?id=", true));
        XmlNodeList rows = first.SelectNodes("data/row");
        Assert.Equal(1, rows.Count);
        // Cell 6 holds the account and cell 2 the colour.
        Assert.Equal("5678", rows[0].ChildNodes[6].InnerText);
        Assert.Equal("Red", rows[0].ChildNodes[2].InnerText);

        // Asking again from the returned LastId gives no rows and the same LastId.
        XmlElement next = Xml(Get(receiver, "/GetData?id=" + Uri.EscapeDataString(first.GetAttribute("LastId")), true));
        Assert.Equal(0, next.SelectNodes("data/row").Count);
        Assert.Equal(first.GetAttribute("LastId"), next.GetAttribute("LastId"));
    }

    [Fact]
    public void IbsVideoInTheConfiguredFolderDownloads()
    {
        Receiver.Start();
        string folder = new ConfigDB(false).Query("Config", "VarName", "IBSfolder", "VarValue");
        Directory.CreateDirectory(folder);
        byte[] avi = new byte[256];
        // Bytes 0 to 255, so every byte value must survive the download.
        for (int i = 0; i < avi.Length; i++) avi[i] = (byte)i;
        File.WriteAllBytes(Path.Combine(folder, "000043210051.avi"), avi);

        string answer = Receiver.Web("/IBSVideos/000043210051.avi");
        Assert.StartsWith("HTTP/1.0 200 OK\r\nContent-Type: video/x-msvideo\r\nContent-Length: 256\r\n", answer);
        Assert.EndsWith("\r\n\r\n" + Encoding.GetEncoding("iso-8859-1").GetString(avi), answer);

        // A missing file gets an error page, not a video answer.
        string missing = Receiver.Web("/IBSVideos/nothere.avi");
        Assert.Contains("Can't open", missing);
        Assert.DoesNotContain("video/x-msvideo", missing);

        // without Admin's credentials the video is refused as every other page is
        Assert.StartsWith("HTTP/1.1 401", Get(NewReceiver(), "/IBSVideos/000043210051.avi", false));
    }
}
