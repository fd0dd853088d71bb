/*
 * Runs HTTPServer.HttpServer on loopback over a temp docroot served by a FileStreamProvider, sends
 * raw HTTP/1.0 requests, and checks status lines, headers and body bytes; it also tests the
 * MyStreamProvider sample on its own. Docroot puts secret.txt in the parent folder so the tests
 * can show that paths above the docroot never return it. Each test finds a free port and makes its
 * own temp folder, deleting the folder at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using HTTPServer;
using Xunit;

public class HttpServerTests
{
    // The server has no public stop: each test's server listens on a port of its own, found free first.
    static int StartServer(string docRoot, out HttpServer server)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Listen is called right away; the first requests may still race its startup, which Send's
        // retries cover.
        server = new HttpServer(docRoot, true, port, new FileStreamProvider());
        server.Listen();
        return port;
    }

    static byte[] Send(int port, string request)
    {
        // Only a SocketException is retried, up to 50 × 20 ms; a timeout while reading surfaces as
        // an IOException and fails the test.
        for (int tries = 0; ; tries++)
        {
            try
            {
                using (var c = new TcpClient("127.0.0.1", port))
                using (var ms = new MemoryStream())
                {
                    c.ReceiveTimeout = 5000;  // a server that never answers fails the test
                    byte[] req = Encoding.ASCII.GetBytes(request);
                    c.GetStream().Write(req, 0, req.Length);
                    // CopyTo reads until the server closes, so every answer has to end with the
                    // server closing the connection.
                    c.GetStream().CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (SocketException) when (tries < 50)
            {
                System.Threading.Thread.Sleep(20);  // the listener thread is still starting
            }
        }
    }

    static string Docroot(out string parent)
    {
        parent = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string root = Path.Combine(parent, "www");
        Directory.CreateDirectory(root);
        // The bytes include 0 and 255 to show the body is sent as raw bytes, matching the
        // Content-Length of 6.
        File.WriteAllBytes(Path.Combine(root, "page.html"), new byte[] { 60, 98, 62, 0, 255, 10 });
        File.WriteAllBytes(Path.Combine(root, "pic.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        File.WriteAllText(Path.Combine(parent, "secret.txt"), "SECRET");
        return root;
    }

    [Fact]
    public void FileUnderDocrootComesBackWithLengthAndBytes()
    {
        string parent, root = Docroot(out parent);
        int port = StartServer(root, out _);
        byte[] r = Send(port, "GET /page.html HTTP/1.0\r\n\r\n");
        string head = Encoding.ASCII.GetString(r);
        Assert.StartsWith("HTTP/1.0 200 OK\r\n", head);
        Assert.Contains("Content-Type: text/html\r\nContent-Length: 6\r\n", head);
        // The body starts after the first blank line, 4 bytes past the index of CRLFCRLF.
        int body = head.IndexOf("\r\n\r\n") + 4;
        Assert.Equal(new byte[] { 60, 98, 62, 0, 255, 10 }, r.Skip(body).ToArray());
        // a picture is labelled by its extension
        Assert.Contains("Content-Type: image/jpeg\r\nContent-Length: 4\r\n", Encoding.ASCII.GetString(Send(port, "GET /pic.jpg HTTP/1.0\r\n\r\n")));
        // a body shorter than its Content-Length still gets its answer
        Assert.StartsWith("HTTP/1.0 200 OK\r\n", Encoding.ASCII.GetString(Send(port, "POST /page.html HTTP/1.0\r\nContent-Length: 10\r\n\r\nabc")));

        // a client that goes away mid-file frees the file at once
        string big = Path.Combine(root, "big.bin");
        // 32 << 20 = 33,554,432 bytes, far more than the one 64 KB read, so the server is still
        // sending when the client leaves.
        File.WriteAllBytes(big, new byte[32 << 20]);
        using (var c = new TcpClient("127.0.0.1", port))
        {
            byte[] req = Encoding.ASCII.GetBytes("GET /big.bin HTTP/1.0\r\n\r\n");
            c.GetStream().Write(req, 0, req.Length);
            c.GetStream().Read(new byte[65536], 0, 65536);
            // Lingering for 0 seconds makes the close reset the connection instead of ending it
            // gracefully.
            c.LingerState = new LingerOption(true, 0);
        }
        // An exclusive open fails while the server still holds the file; Receiver.Poll retries for
        // up to 3000 ms.
        Assert.True(Receiver.Poll(() => { try { File.Open(big, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close(); return true; } catch (IOException) { return false; } }, 3000));
        Directory.Delete(parent, true);
    }

    [Fact]
    public void PathAboveDocrootAndMissingFileReturnNoFile()
    {
        string parent, root = Docroot(out parent);
        int port = StartServer(root, out _);
        // a 404 with the error's message: the docroot's own for a path above it, the system's for a missing file
        foreach (string[] url in new[] { new[] { "/../secret.txt", "File not found" }, new[] { "/%2e%2e/secret.txt", "File not found" }, new[] { "/missing.txt", "Could not find file" } })
        {
            string r = Encoding.ASCII.GetString(Send(port, "GET " + url[0] + " HTTP/1.0\r\n\r\n"));
            Assert.DoesNotContain("200 OK", r);
            Assert.DoesNotContain("SECRET", r);
            Assert.StartsWith("HTTP/1.0 404 " + url[1], r);
        }
        Directory.Delete(parent, true);
    }

    [Fact]
    public void MalformedRequestLineGets400()
    {
        string parent, root = Docroot(out parent);
        string r = Encoding.ASCII.GetString(Send(StartServer(root, out _), "GARBAGE\r\n\r\n"));
        Assert.StartsWith("HTTP/1.0 400 Bad request\r\n", r);
        Directory.Delete(parent, true);
    }

    [Fact]
    public void StoppedServerClosesNewConnectionsAndServesAgainOnListen()
    {
        string parent, root = Docroot(out parent);
        HttpServer server;
        int port = StartServer(root, out server);
        Assert.StartsWith("HTTP/1.0 200 OK\r\n", Encoding.ASCII.GetString(Send(port, "GET /page.html HTTP/1.0\r\n\r\n")));
        // Stop is not public, so it is invoked by reflection.
        typeof(HttpServer).GetMethod("Stop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server, null);
        // An empty request gets no bytes back, because the stopped server closes the connection
        // without answering.
        Assert.Empty(Send(port, ""));  // closed at once (a request sent first could meet a reset)
        server.Listen();
        Assert.StartsWith("HTTP/1.0 200 OK\r\n", Encoding.ASCII.GetString(Send(port, "GET /page.html HTTP/1.0\r\n\r\n")));
        Directory.Delete(parent, true);
    }

    [Fact]
    public void SampleProviderGivesJpegForJpgAndHtmlOtherwise()
    {
        var sp = new MyStreamProvider();
        var jpg = new MemoryStream();
        // The provider is given backslash paths; the .jpg one yields bytes starting FF D8.
        sp.GetStream(null, "\\pic.jpg").CopyTo(jpg);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg.ToArray().Take(2).ToArray());
        // Any other path gives an HTML page that contains the path it was asked for.
        string html = new StreamReader(sp.GetStream(null, "\\page")).ReadToEnd();
        Assert.StartsWith("<html>", html);
        Assert.Contains("\\page", html);
    }
}
