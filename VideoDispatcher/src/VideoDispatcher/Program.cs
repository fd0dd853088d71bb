/*
 * Starts the Windows Forms application as a single instance and looks up localized UI text from a
 * per-language XML file. Main sets up visual styles, kills all but one process of a fixed name,
 * and takes a named mutex, returning quietly if another instance already created it. It then hooks
 * the exit handler and runs Form1. Strings keeps one static XmlDocument that SetLanguage fills;
 * Get, GetFromText and GenerateXml all read it, so SetLanguage must run first.
 */
using System;

using System.Net.Sockets;
using System.Net.NetworkInformation;

using System.Text;
using System.Xml;

using System.Windows.Forms;
using System.Threading;

using VideoDispatcher;
namespace VideoDispatcher
{
    static public class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static public void Main()
        {
            Application.UseWaitCursor = true;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool createdNew;
            //---------------------------------------------------------
            // Kill previous IP-Receiver if created with a new Version
            //---------------------------------------------------------
            System.Diagnostics.Process[] AllProcesses =
                System.Diagnostics.Process.GetProcessesByName("RECEIVER WORKSTATION");
            // The loop stops before the last array element, so one process survives. For example,
            // if three are found, indices 0 and 1 are killed.
            if (AllProcesses.Length > 1)
            {
                for (int i = 0; i < AllProcesses.Length - 1; i++)
                {
                    AllProcesses[i].Kill();
                }
            }
            //-------------------------------
            // Create the watcher mutex for a single instance of the program
            //-------------------------------
            Application.UseWaitCursor = false;
            // If createdNew is false, the named mutex already existed, and this run returns before
            // any form is shown.
            Mutex m_Mutex = new Mutex(true, "FensaVan", out createdNew);
            if (!createdNew)
            {
                Application.UseWaitCursor = false;
                return;
            }
            //------------------------------------
            // Initializa the application handler for handle the exit event
            //------------------------------------
            ApplicationEventHandlerClass aeh = new ApplicationEventHandlerClass();
            // The handler is subscribed before Application.Run so that it fires when the message
            // loop ends.
            Application.ApplicationExit += new EventHandler(aeh.OnApplicationExit);

            Application.Run(new Form1());
            // Keeps the mutex reachable until Run returns, so it is not collected, and its handle
            // closed, while Form1 is open.
            GC.KeepAlive(m_Mutex);
        }
    }

    public class Strings
    {
        static XmlDocument Xml;
        public static void SetLanguage(string a_Language)
        {
            // A fresh empty document replaces the old one. A failed load or an empty language
            // therefore leaves no root, and Get falls back to bracketed keys; load errors are
            // swallowed.
            Xml = new XmlDocument();
            try
            {
                if (String.Empty != a_Language && a_Language.Length > 0)
                {
                    Xml.Load(VideoDispatcher.Languages.LanguagesDir + @"\" + a_Language + VideoDispatcher.Languages.ipReceiverXML);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get the String text of required installing form and constant key
        /// </summary>
        static public String Get(String form, String constant)
        {
            try
            {
                // If no node matches, or no language was ever set, the resulting exception is
                // caught. For example, Get("Main","Exit") with no such node returns "[Exit]".
                return (Xml.SelectSingleNode("/Strings/" + form + "/" + constant).InnerText);
            }
            catch
            {
                return ("[" + constant + "]");
            }
        }

        /// <summary>
        /// Get the String text of required installing form and text converted to a constant key
        /// </summary>
        static public String GetFromText(String form, String text)
        {
            try
            {
                int intTextVal;
                // Purely numeric text is returned unchanged, without a lookup.
                if (int.TryParse(text, out intTextVal))
                    return text;
            }
            catch
            {
            }
            try
            {
                // Builds the key by turning ( ) / - and spaces into underscores and each digit
                // into its English word. For example, "Zone 1/A" becomes "Zone_One_A", and a
                // missing key yields "[Zone_One_A]" from Get. This catch only fires for null text.
                return (Strings.Get(form, text.Replace("(", "_").Replace(")", "_").Replace("/", "_").Replace("-", "_").Replace(" ", "_").Replace("1", "One").Replace("2", "Two").Replace("3", "Three").Replace("4", "Four").Replace("5", "Five").Replace("6", "Six").Replace("7", "Seven").Replace("8", "Eight").Replace("9", "Nine").Replace("0", "Zero")));
            }
            catch
            {
                return (text);
            }
        }

        static public void GenerateXml(String filename)
        {
            // Writes an Appconfig root with a version attribute. For each child of /Strings and
            // each of that child's nodes, it writes one element named after the group, holding the
            // label text, the XPath and a length limit.
            XmlTextWriter writer = new XmlTextWriter(filename, new UTF8Encoding());
            try
            {
                writer.WriteStartElement("Appconfig");
                writer.WriteAttributeString("version", "018");
                XmlNode Strings = Xml.SelectSingleNode("/Strings");
                foreach (XmlNode node in Strings.ChildNodes)
                {
                    string elementtype = node.Name;
                    // Every group node must carry a Name attribute; if one lacks it, this line
                    // throws.
                    string typename = node.Attributes["Name"].Value;
                    foreach (XmlNode control in node.ChildNodes)
                    {
                        writer.WriteStartElement(elementtype);
                        writer.WriteElementString("TextLabel",control.InnerText);
                        writer.WriteElementString("Level","1");
                        writer.WriteElementString("Elementtype","InnerText");
                        writer.WriteElementString("XmlPath", "Strings/" + elementtype + "/" + control.Name);
                        // The limit is the current text length plus 4, so "Cancel" gives 10.
                        writer.WriteElementString("Maxlength", (control.InnerText.Length + 4).ToString());
                        writer.WriteElementString("Name",typename);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
            finally
            {
                // The writer is closed even when a missing node or attribute throws, which
                // releases the file.
                writer.Close();
            }
        }
    }
}
