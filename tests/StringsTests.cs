/*
 * Checks both programs' string lookup against the English language files. Known texts come back as
 * the file has them and unknown ones as a bracketed key. The XML each GenerateXml writes must hold
 * one entry per text, in file order.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

// Both programs' Strings against the English language files beside the programs.
public class StringsTests
{
    // The dashboard's Strings is internal to SUPERVISIOR.exe.
    static object Dashboard(string method, params object[] args)
    {
        // Throws if the type can't be loaded; the named public static method is then invoked with
        // the given arguments.
        Type strings = Type.GetType("Supervisior.Strings, SUPERVISIOR", true);
        return strings.GetMethod(method, BindingFlags.Static | BindingFlags.Public).Invoke(null, args);
    }

    [Fact]
    public void GetFromTextFindsTheTextsKeyOrShowsIt()
    {
        VideoDispatcher.Strings.SetLanguage("English");
        Assert.Equal("System Communication Loss", VideoDispatcher.Strings.GetFromText("DB", "System Communication Loss"));
        // An unknown text shows as a bracketed key in which spaces and brackets become underscores
        // and 2 becomes Two, so Zoom (2x) gives [Zoom__Twox_].
        Assert.Equal("[No_Such_Text__Two_]", VideoDispatcher.Strings.GetFromText("DB", "No Such Text (2)"));

        Dashboard("SetLanguage", "English");
        Assert.Equal("Pictures", Dashboard("GetFromText", "Dashboard", "Pictures"));
        Assert.Equal("[Zoom__Twox_]", Dashboard("GetFromText", "Dashboard", "Zoom (2x)"));
    }

    [Fact]
    public void GenerateXmlWritesOneEntryPerText()
    {
        VideoDispatcher.Strings.SetLanguage("English");
        Dashboard("SetLanguage", "English");
        string receiverFile = Path.GetTempFileName(), dashboardFile = Path.GetTempFileName();
        try
        {
            VideoDispatcher.Strings.GenerateXml(receiverFile);
            Dashboard("GenerateXml", dashboardFile);
            CheckEntries(VideoDispatcher.Languages.LanguagesDir + "/English-IPReceiver.xml", receiverFile);
            CheckEntries(VideoDispatcher.Languages.LanguagesDir + "/English-Dashboard.xml", dashboardFile);
        }
        finally
        {
            // GetTempFileName created both files, so they are deleted even when a check fails.
            File.Delete(receiverFile);
            File.Delete(dashboardFile);
        }
    }

    /// <summary>
    /// Every element two levels under Strings in the language file must match the Appconfig row at
    /// the same position. Its XmlPath must be Strings/group/text, its Maxlength the text's length
    /// plus 4 (Pictures, 8 letters, gives 12), and its Name the group's Name attribute.
    /// </summary>
    static void CheckEntries(string languageFile, string generated)
    {
        XmlDocument language = new XmlDocument();
        language.Load(languageFile.Replace('\\', '/'));
        XmlNodeList texts = language.SelectNodes("/Strings/*/*");
        XmlDocument entries = new XmlDocument();
        entries.Load(generated);
        XmlNodeList rows = entries.SelectNodes("/Appconfig/*");
        Assert.Equal(texts.Count, rows.Count);
        for (int i = 0; i < texts.Count; i++)
        {
            Assert.Equal("Strings/" + texts[i].ParentNode.Name + "/" + texts[i].Name, rows[i]["XmlPath"].InnerText);
            Assert.Equal((texts[i].InnerText.Length + 4).ToString(), rows[i]["Maxlength"].InnerText);
            Assert.Equal(texts[i].ParentNode.Attributes["Name"].Value, rows[i]["Name"].InnerText);
        }
    }
}
