// Stands in for a central monitoring station's automation software, the far end of the
// receiver's CMS forwarding, for runs (tests use listeners of their own). It does what the
// receiver's CMS servers need of a station and prints every frame it gets:
//   manitu PORT          Bold Manitu / ENAI: listens, prints each STX, XML, ETX frame
//   ibs PORT             IBS: listens, prints each line up to its trailing byte (20)
//   mtxml PORT           MTXML / Softguard: listens, prints each message and acknowledges it
//                        (Misc MiscCode 1001, same MsgNum); each line typed is sent to the
//                        receiver as a RemoteCommand: ACCOUNT CODE [Type=01 Password=1234]
//                        [ZoneID=.. BinType=.. PgmID=.. PgmState=.. IpAddress=.. Port=..]
//                        (a line starting with '<' goes as it is), at once while the receiver's
//                        connection is open, else before the ack of its next message
//   surgard PORT [header] Surgard over IP: connects to the receiver's SurPort, prints each
//                        message and answers ACK (6); "header" when SurHeader is True
//   surgard-serial [PATH] Surgard serial: the station end of the line (default "station", the
//                        socat link), prints each message and answers ACK (6)
//   ademco685 [PATH]     Ademco 685: the station end of the line, prints each line; each line
//                        typed is written to the line as it is ("S" polls, answered "00 OKAY @")
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace CmsStation
{
    class Program
    {
        private const byte STX = 2;
        private const byte ETX = 3;
        private const byte ACK = 6;
        private const byte END = 20;    // IBS and Surgard end character
        private const byte LF = 10;
        private const byte CR = 13;

        private static object printLock = new object();
        private static bool surgardHeader = false;

        // MTXML remote commands typed at the station: the receiver reads the station only on the
        // connection it opened to send a message, so a command goes at once while that connection
        // is open (MTXMLLeaveSocketOpen) and otherwise waits for the receiver's next message.
        private static List<string> heldCommands = new List<string>();
        private static NetworkStream mtxmlOpen;
        private static int commandNumber = 0;
        private static Stream serialOut;

        static int Main(string[] args)
        {
            string protocol = args.Length > 0 ? args[0].ToLower() : "";
            string arg = args.Length > 1 ? args[1] : null;
            surgardHeader = args.Length > 2 && args[2].ToLower() == "header";
            try
            {
                switch (protocol)
                {
                    case "manitu":
                        Listen(int.Parse(arg), ServeManitu);
                        break;
                    case "ibs":
                        Listen(int.Parse(arg), ServeIbs);
                        break;
                    case "mtxml":
                        Listen(int.Parse(arg), ServeMtxml);
                        break;
                    case "surgard":
                        StartThread(delegate() { ConnectSurgard(int.Parse(arg)); });
                        break;
                    case "surgard-serial":
                    case "ademco685":
                        OpenSerial(arg ?? "station", protocol == "ademco685");
                        break;
                    default:
                        Console.WriteLine("usage: CmsStation manitu|ibs|mtxml PORT | surgard PORT [header] | surgard-serial|ademco685 [PATH]");
                        return 1;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                if (protocol == "mtxml")
                {
                    string xml = RemoteCommand(line.Trim());
                    lock (heldCommands)
                    {
                        heldCommands.Add(xml);
                        try
                        {
                            SendHeld(mtxmlOpen, "");
                        }
                        catch (Exception)
                        {
                            // no connection open, or it just closed
                            Print("held for the receiver's next message: " + xml);
                        }
                    }
                }
                else if (protocol == "ademco685" || protocol == "surgard-serial")
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(line);
                    serialOut.Write(bytes, 0, bytes.Length);
                    serialOut.Flush();
                    Print("sent: " + Show(bytes, 0, bytes.Length));
                }
            }
            // without a console to read from, serve until killed
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Print(string text)
        {
            lock (printLock)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
            }
        }

        // Control characters are shown by name, so the frame's bytes can be read off the console.
        private static string Show(byte[] bytes, int offset, int count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + count; i++)
            {
                byte b = bytes[i];
                switch (b)
                {
                    case 0: sb.Append("<NUL>"); break;
                    case STX: sb.Append("<STX>"); break;
                    case ETX: sb.Append("<ETX>"); break;
                    case ACK: sb.Append("<ACK>"); break;
                    case LF: sb.Append("<LF>"); break;
                    case CR: sb.Append("<CR>"); break;
                    case END: sb.Append("<DC4>"); break;
                    default:
                        if (b < 32 || b > 126) sb.Append("<0x" + b.ToString("X2") + ">");
                        else sb.Append((char)b);
                        break;
                }
            }
            return sb.ToString();
        }

        private static void StartThread(ThreadStart start)
        {
            Thread t = new Thread(start);
            t.IsBackground = true;
            t.Start();
        }

        private static void Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Print("listening on 127.0.0.1:" + port);
            StartThread(delegate()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    StartThread(delegate()
                    {
                        try
                        {
                            serve(client);
                        }
                        catch (Exception e)
                        {
                            Print("connection ended: " + e.Message);
                        }
                        finally
                        {
                            client.Close();
                        }
                    });
                }
            });
        }

        // Reads what the receiver sends on one connection, until it closes it.
        private static byte[] ReadAll(TcpClient client)
        {
            MemoryStream ms = new MemoryStream();
            NetworkStream stream = client.GetStream();
            byte[] buffer = new byte[4096];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, n);
            }
            return ms.ToArray();
        }

        // Bold Manitu / ENAI: one connection per frame, STX, the XML, ETX.
        private static void ServeManitu(TcpClient client)
        {
            byte[] data = ReadAll(client);
            int start = Array.IndexOf(data, STX);
            while (start >= 0)
            {
                int end = Array.IndexOf(data, ETX, start);
                if (end < 0)
                {
                    break;
                }
                Print("Manitu: " + Show(data, start, end - start + 1));
                start = Array.IndexOf(data, STX, end);
            }
            if (Array.IndexOf(data, STX) < 0 && data.Length > 0)
            {
                Print("Manitu (unframed): " + Show(data, 0, data.Length));
            }
        }

        // IBS: one connection per line, the text followed by one trailing byte (20).
        private static void ServeIbs(TcpClient client)
        {
            byte[] data = ReadAll(client);
            int start = 0;
            while (start < data.Length)
            {
                int end = Array.IndexOf(data, END, start);
                if (end < 0)
                {
                    end = data.Length - 1;
                }
                Print("IBS: " + Show(data, start, end - start + 1));
                start = end + 1;
            }
        }

        // MTXML: each message ends with </Message>; all but acknowledgements (Misc) get one back.
        private static void ServeMtxml(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            lock (heldCommands)
            {
                mtxmlOpen = stream;
            }
            try
            {
                ServeMtxml(stream);
            }
            finally
            {
                lock (heldCommands)
                {
                    if (mtxmlOpen == stream) mtxmlOpen = null;
                }
            }
        }

        private static void ServeMtxml(NetworkStream stream)
        {
            byte[] buffer = new byte[65536];
            string text = "";
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                text += Encoding.ASCII.GetString(buffer, 0, n);
                int end;
                while ((end = text.ToLower().IndexOf("</message>")) >= 0)
                {
                    string message = text.Substring(0, end + "</message>".Length);
                    text = text.Substring(message.Length);
                    Print("MTXML: " + message);

                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(message.Trim());
                    XmlElement root = doc.DocumentElement;
                    if (root.SelectSingleNode("Misc") != null)
                    {
                        continue;
                    }
                    string ack = "<?xml version=\"1.0\" encoding=\"us-ascii\"?><Message AccountID=\""
                        + SecurityElement.Escape(root.GetAttribute("AccountID")) + "\" MsgNum=\""
                        + SecurityElement.Escape(root.GetAttribute("MsgNum")) + "\"><Misc MiscCode=\"1001\" /></Message>";
                    lock (heldCommands)
                    {
                        SendHeld(stream, ack);
                    }
                    Print("ack: MsgNum " + root.GetAttribute("MsgNum"));
                }
            }
        }

        // Writes the held commands, then the given acknowledgement; called holding heldCommands.
        private static void SendHeld(NetworkStream stream, string ack)
        {
            StringBuilder reply = new StringBuilder();
            foreach (string command in heldCommands)
            {
                reply.Append(command);
            }
            reply.Append(ack);
            byte[] bytes = Encoding.ASCII.GetBytes(reply.ToString());
            stream.Write(bytes, 0, bytes.Length);
            foreach (string command in heldCommands)
            {
                Print("sent: " + command);
            }
            heldCommands.Clear();
        }

        // A typed line "ACCOUNT CODE [Name=Value ...]" as the RemoteCommand message the receiver
        // reads: Type and Password go to Source, the rest to RemCmdData.
        private static string RemoteCommand(string line)
        {
            if (line.StartsWith("<"))
            {
                return line;
            }
            string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string number = (++commandNumber % 10000).ToString("D4");
            StringBuilder source = new StringBuilder();
            StringBuilder data = new StringBuilder();
            for (int i = 2; i < words.Length; i++)
            {
                int eq = words[i].IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string name = words[i].Substring(0, eq);
                string attribute = " " + name + "=\"" + SecurityElement.Escape(words[i].Substring(eq + 1)) + "\"";
                if (name == "Type" || name == "Password")
                {
                    source.Append(attribute);
                }
                else
                {
                    data.Append(attribute);
                }
            }
            return "<?xml version=\"1.0\" encoding=\"us-ascii\"?><Message AccountID=\""
                + SecurityElement.Escape(words[0]) + "\" MsgNum=\"" + number + "\">"
                + "<RemoteCommand RemCmdSeqNum=\"" + number + "\">"
                + "<RemCmdCode>" + SecurityElement.Escape(words.Length > 1 ? words[1] : "") + "</RemCmdCode>"
                + (source.Length > 0 ? "<Source" + source + " />" : "")
                + (data.Length > 0 ? "<RemCmdData" + data + " />" : "")
                + "</RemoteCommand></Message>";
        }

        // Surgard over IP: the receiver listens on SurPort and the station connects to it.
        private static void ConnectSurgard(int port)
        {
            while (true)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    Print("connected to 127.0.0.1:" + port);
                    NetworkStream stream = client.GetStream();
                    ReadSurgard(stream, stream);
                }
                catch (Exception e)
                {
                    Print("Surgard: " + e.Message + ", connecting again");
                    Thread.Sleep(1000);
                }
                finally
                {
                    client.Close();
                }
            }
        }

        // Surgard messages end with character 20; with the IP header they come in frames starting
        // 00 00 00 and the frame's length (20, more for a longer message). Each is answered ACK,
        // after the header 00 00 00 20 when it is on.
        private static void ReadSurgard(Stream input, Stream output)
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[1024];
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    pending.Add(buffer[i]);
                }
                while (pending.Count > 0)
                {
                    int length;
                    if (pending[0] == 0)
                    {
                        if (pending.Count < 4 || pending.Count < pending[3]) break;
                        length = pending[3];
                    }
                    else
                    {
                        length = pending.IndexOf(END) + 1;
                        if (length == 0) break;
                    }
                    byte[] frame = pending.GetRange(0, length).ToArray();
                    pending.RemoveRange(0, length);
                    Print("Surgard: " + Show(frame, 0, frame.Length));

                    byte[] answer = surgardHeader ? new byte[] { 0, 0, 0, 0x20, ACK } : new byte[] { ACK };
                    output.Write(answer, 0, answer.Length);
                    output.Flush();
                }
            }
            throw new IOException("the receiver closed the line");
        }

        // The station end of the serial line: a file (the socat pty link) read and written.
        private static void OpenSerial(string path, bool ademco)
        {
            Stream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            serialOut = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Print("line open: " + path);
            StartThread(delegate()
            {
                try
                {
                    if (ademco)
                    {
                        ReadAdemco(input);
                    }
                    else
                    {
                        ReadSurgard(input, serialOut);
                    }
                }
                catch (Exception e)
                {
                    Print("line closed: " + e.Message);
                }
            });
        }

        // Ademco 685 lines start with LF and end with CR: the events and the "00 OKAY @" answer.
        private static void ReadAdemco(Stream input)
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[1024];
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    pending.Add(buffer[i]);
                }
                int end;
                while ((end = pending.IndexOf(CR)) >= 0)
                {
                    byte[] frame = pending.GetRange(0, end + 1).ToArray();
                    pending.RemoveRange(0, end + 1);
                    Print("Ademco 685: " + Show(frame, 0, frame.Length));
                }
            }
        }
    }
}
