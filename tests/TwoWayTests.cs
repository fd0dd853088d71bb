using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using VideoDispatcher;
using Xunit;

// Two-way commands end to end on the one receiver of the run: the station's RemoteCommand to a
// panel that announced two-way and a kept session (bitmap A4), and what comes back to the station.
// Each test has its own accounts and message numbers: the station keeps every message of the run.
public class TwoWayTests
{
    // A panel that connects (70, a Guardian); the receiver's ack means it is registered. The
    // station can send once the receiver has its connection open (its first message).
    static Panel Announce(string account, string bitmap = "A4")
    {
        Receiver.Start();
        var panel = new Panel();
        panel.Send("70", "01", bitmap, account, "02V1.0");
        Assert.StartsWith("MTGPRSVFE01", panel.Read());
        Assert.True(Receiver.Poll(() => { lock (Receiver.Station.Messages) return Receiver.Station.Messages.Count > 0; }));
        return panel;
    }

    static void Command(string account, string number, string code, string more = " Type=\"01\" Password=\"1234\"", string data = "")
    {
        Receiver.Station.Send("<?xml version=\"1.0\"?><Message AccountID=\"" + account + "\" MsgNum=\"" + number
            + "\"><RemoteCommand RemCmdSeqNum=\"" + number + "\"><RemCmdCode>" + code + "</RemCmdCode><Source"
            + more + " />" + data + "</RemoteCommand></Message>");
    }

    // The station's Misc code for the command with this message number.
    static string Misc(string number)
    {
        string ack = Receiver.Station.WaitFor("MsgNum=\"" + number + "\"", "<Misc");
        return ack == null ? null : ack.Substring(ack.IndexOf("MiscCode=\"") + 10, 4);
    }

    static string Reply(string number, string code)
    {
        return Receiver.Station.WaitFor("ReplyCmdSeqNum=\"" + number + "\"", "<ReplyCmdCode>" + code);
    }

    static string Get(string url)
    {
        using (var client = new TcpClient("127.0.0.1", Form1.WebPort))
        {
            string auth = ReceiverMainClass.EncodeTo64("Admin:" + new ConfigDB(false).GetLoginPassword("Admin"));
            byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.0\r\nAuthorization: Basic " + auth + "\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
            return new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
        }
    }

    [Fact]
    public void LookInGoesToPanelAndItsAckPictureAndReplyGoBackToStation()
    {
        using (Panel panel = Announce("00007201"))
        {
            Command("7201", "7201", "5", data: "<RemCmdData ZoneID=\"25\" BinType=\"2051\" />");
            // user type, password length and password, command number, code 05, zone 25 as bit 0, JPEG
            string frame = panel.Read();
            Assert.Equal("MTGPRSV8101A20000720100001101412347201050101", frame);
            Assert.Equal("1001", Misc("7201"));

            panel.Send("F1", "01", "24", "00007201", "");
            panel.Send("53", "02", "A4", "00007201", "72010101" + "JPEGDATA");
            Assert.StartsWith("MTGPRSVF10224", panel.Read());
            panel.Send("82", "03", "A4", "00007201", "0972010000");
            string picture = Reply("7201", "1105");
            Assert.Contains("BinType=\"2051\"", picture);
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("JPEGDATA")), picture);
            Assert.Contains("<ReplyReason>0000", Reply("7201", "1110"));
        }
    }

    [Fact]
    public void PanelNackGivesOperationFailed()
    {
        using (Panel panel = Announce("00007202"))
        {
            Command("7202", "7202", "2");
            Assert.Equal("MTGPRSV8101A20000720200000D01412347202" + "02", panel.Read());
            panel.Send("F2", "01", "24", "00007202", "");
            Assert.NotNull(Reply("7202", "1102"));
        }
    }

    [Fact]
    public void UnansweredCommandIsSentAgainThenTimesOut()
    {
        using (Panel panel = Announce("00007203"))
        {
            Command("7203", "7203", "3");
            string frame = panel.Read();
            Assert.Equal(frame, panel.Read());
            Assert.NotNull(Reply("7203", "1103"));
        }
    }

    [Fact]
    public void CommandsThePanelCannotTakeAreRefused()
    {
        using (Panel oneWay = Announce("00007204", "84"))
        using (Panel panel = Announce("00007205"))
        {
            Command("7204", "7204", "1");
            Assert.Equal("1003", Misc("7204"));   // no two-way
            Command("7205", "7205", "9");
            Assert.Equal("1005", Misc("7205"));   // unknown code
            Command("7205", "7206", "1", " Type=\"05\" Password=\"1234\"");
            Assert.Equal("1004", Misc("7206"));   // unknown user type
            Command("7209", "7207", "1");
            Assert.Equal("1002", Misc("7207"));   // no such panel
            Command("7205", "7208", "1");
            Assert.Equal("1001", Misc("7208"));
            Command("7205", "7210", "2");
            Assert.Equal("1006", Misc("7210"));   // still waiting for the panel's ack
        }
    }

    [Fact]
    public void PanelStateRequestIsAnswered()
    {
        using (Panel panel = Announce("00007211"))
        {
            Command("7211", "7211", "107", "");
            Assert.Equal("1001", Misc("7211"));
            Assert.Contains("Connected=\"True\" SupportsTwoWay=\"True\" PanelType=\"2\"", Reply("7211", "1201"));
            Command("7219", "7212", "107", "");
            Assert.NotNull(Reply("7212", "1102"));
        }
    }

    [Fact]
    public void RemoteConnectionFromUnitsPageReachesPanelAndCommandsAreListed()
    {
        using (Panel panel = Announce("00007213"))
        {
            Get("/RemConnect?AccountId=7213&Ip=127.0.0.1&Port=7002");
            // user type 03 without password, the receiver's own command number 9000, code 07
            Assert.Equal("MTGPRSV8101220000721300001D030900007127.000.000.00107002", panel.Read());
            panel.Send("F1", "01", "24", "00007213", "");
            panel.Send("82", "02", "A4", "00007213", "0190000000");
            string commands = null;
            Assert.True(Receiver.Poll(() => (commands = Get("/GetCommands?id=7213"))
                .Contains("<cell>Remote Connection</cell><cell>Completed</cell>")), commands);
        }
    }
}
