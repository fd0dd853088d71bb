/*
 * Starts the receiver through Receiver.Start and checks that its panel and web ports answer,
 * clears the CMS queue through the main menu, drives the Init settings dialog, and lists the
 * languages. Private fields are reached through Field by reflection. The settings test writes to
 * the installation's Config database and restores the original values in finally.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IpReceiver.CMSServers;
using VideoDispatcher;
using Xunit;

// The receiver's main window and settings dialog, run from the installation folder's databases.
public class Form1Tests
{
    static TcpClient Connect(int port)
    {
        // Retries the connect every 50 ms; after about 100 failed tries the SocketException is
        // rethrown.
        for (int i = 0; ; i++)
        {
            try { return new TcpClient("127.0.0.1", port); }
            catch (SocketException) { if (i > 100) throw; Thread.Sleep(50); }
        }
    }

    static object Field(object o, string name)
    {
        return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void ReceiverAnswersOnPanelAndWebPorts()
    {
        Receiver.Start();
        using (TcpClient panel = Connect(Receiver.PanelPort))
            Assert.True(panel.Connected);
        using (TcpClient web = Connect(Form1.WebPort))
        {
            byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n");
            web.GetStream().Write(request, 0, request.Length);
            // A request without credentials gets a 401 status line.
            Assert.StartsWith("HTTP/1.1 401", new StreamReader(web.GetStream()).ReadLine());
        }
    }

    [Fact]
    public void ClearCmsQueueEmptiesTheQueue()
    {
        Form1 form = Receiver.Start();
        ReceiverMainClass receiver = (ReceiverMainClass)Field(form, "m_Receiver");
        // The test keeps this ArrayList and checks it after the menu click, so it relies on
        // getQueue returning the queue object itself.
        ArrayList queue = ((BaseCmsServer)Field(receiver, "CMS")).getQueue();
        for (int i = 0; i < 20; i++)
            receiver.AddItemCommQ(new CidEvent("1130", "1234181130010010", "0", "1234", receiver.conf));
        Assert.NotEmpty(queue);
        // The menu item is found by its name and clicked in code.
        form.MainMenuStrip.Items["miClearCmsQueue"].PerformClick();
        Assert.Empty(queue);
    }

    static DialogResult ShowSettings(ConfigDB conf, string button, string svNumber, int keepAlive)
    {
        // The text box and combo box are set before the dialog is shown; the Shown handler clicks
        // the named button, so ShowDialog returns without a user.
        Init init = new Init(conf, true);
        init.Controls["tbSVs_num"].Text = svNumber;
        ((ComboBox)init.Controls["cmbMtxmlKeepAliveTimeout"]).SelectedIndex = keepAlive;
        init.Shown += delegate { ((Button)init.Controls[button]).PerformClick(); };
        return init.ShowDialog();
    }

    [Fact]
    public void SettingsOkWritesAndCancelWritesNothing()
    {
        ConfigDB conf = new ConfigDB(false);
        string number = conf.Query("Config", "VarName", "SVs_num", "VarValue");
        string keepAlive = conf.Query("Config", "VarName", "MtxmlKeepAliveTimeout", "VarValue");
        try
        {
            // After Cancel a fresh ConfigDB, which reads the database again, still finds the
            // original number.
            Assert.Equal(DialogResult.Cancel, ShowSettings(conf, "btnCancel", number + "7", 3));
            Assert.Equal(number, new ConfigDB(false).Query("Config", "VarName", "SVs_num", "VarValue"));

            Assert.Equal(DialogResult.OK, ShowSettings(new ConfigDB(false), "btnOK", number + "7", 3));
            ConfigDB saved = new ConfigDB(false);
            Assert.Equal(number + "7", saved.Query("Config", "VarName", "SVs_num", "VarValue"));
            // Keep-alive index 3 in the combo box is saved as 600.
            Assert.Equal("600", saved.getMtxmlKeepAliveTimeout());
        }
        finally
        {
            // Restores both values even if an assertion failed.
            conf.ConfigUpdateSingleVal("SVs_num", number);
            conf.ConfigUpdateSingleVal("MtxmlKeepAliveTimeout", keepAlive);
        }
    }

    [Fact]
    public void LanguagesListEnglish()
    {
        Assert.Contains("English", Languages.getAvailableLanguages());
    }
}
