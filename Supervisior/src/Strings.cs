/*
 * Keeps a per-language XML string table in one static document and looks up UI texts by form and
 * constant through an XPath path. Failed lookups return a bracketed placeholder instead of
 * throwing. SetLanguage should be called before Get or GetFromText. GenerateXml walks the loaded
 * table and writes it out in a flat export format.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using VideoDispatcher;

namespace Supervisior
{
    class Strings
    {
        private static XmlDocument Xml;

        public static void SetLanguage(string a_Language)
        {
            // A new empty document replaces the old one first, so an empty or unloadable language
            // leaves every lookup returning placeholders.
            Xml = new XmlDocument();
            string StringFile = Languages.LanguagesDir + @"\" + a_Language + Languages.dashboardXML;
            try
            {
                // A null language throws on Length inside the try and ends in the message box.
                if ((string.Empty != a_Language) && (a_Language.Length > 0))
                {
                    Xml.Load(StringFile);
                }
            }
            catch
            {
                MessageBox.Show("An error occured while loading the language. Please, check the file: \n\n" + StringFile, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static string Get(string form, string constant)
        {
            try
            {
                // When no node matches, SelectSingleNode returns null and reading InnerText
                // throws. The catch turns that into a placeholder, for example "[Title]".
                return Xml.SelectSingleNode("/Strings/" + form + "/" + constant).InnerText;
            }
            catch
            {
                return "[" + constant + "]";
            }
        }

        public static string GetFromText(string form, string text)
        {
            try
            {
                // Turns display text into an element name. For example, "Camera (1)" becomes
                // "Camera__One_", which is then looked up. A missing entry gives "[Camera__One_]",
                // not the original text. Only a null text reaches the catch.
                return Get(form, text.Replace("(", "_").Replace(")", "_").Replace("/", "_").Replace("-", "_").Replace(" ", "_").Replace("1", "One").Replace("2", "Two").Replace("3", "Three").Replace("4", "Four").Replace("5", "Five").Replace("6", "Six").Replace("7", "Seven").Replace("8", "Eight").Replace("9", "Nine").Replace("0", "Zero"));
            }
            catch
            {
                return text;
            }
        }

        public static void GenerateXml(string filename)
        {
            // No WriteStartDocument call is made, so no XML declaration is written.
            using (XmlTextWriter textWriter = new XmlTextWriter(filename, new UTF8Encoding()))
            {
                textWriter.WriteStartElement("Appconfig");
                textWriter.WriteAttributeString("version", "011");

                XmlNode node = Xml.SelectSingleNode("/Strings");

                foreach (XmlNode formNode in node.ChildNodes)
                {
                    string form, name;
                    form = formNode.Name;
                    // Each form element must have a Name attribute. Otherwise this throws, and
                    // nothing here catches it.
                    name = formNode.Attributes["Name"].Value;

                    foreach (XmlNode text in formNode.ChildNodes)
                    {
                        textWriter.WriteStartElement(form);
                        textWriter.WriteElementString("TextLabel", text.InnerText);
                        textWriter.WriteElementString("Level", "1");
                        textWriter.WriteElementString("Elementtype", "InnerText");
                        textWriter.WriteElementString("XmlPath", "Strings/" + form + "/" + text.Name);
                        // Allows four characters more than the current text, so "Start" gives 9.
                        textWriter.WriteElementString("Maxlength", (text.InnerText.Length + 4).ToString());
                        textWriter.WriteElementString("Name", name);
                        textWriter.WriteEndElement();
                    }
                }

                textWriter.WriteEndElement();
            }
        }
    }
}
