/*
 * Finds which interface languages are installed by scanning the Languages folder beside the
 * executable. A language counts only when both its "<name>-IPReceiver.xml" and
 * "<name>-Dashboard.xml" files exist, and callers get back just the bare names.
 */
namespace VideoDispatcher
{
	using System;
	using System.IO;
	using System.Resources;
	using System.Windows.Forms;
	
	/// <summary>
	/// An helper static class that used to find the language files on the installed machine.
	/// </summary>
	public static class Languages
	{
		/// <summary>
		/// Languages directory. Found in Receiver.
		/// </summary>
		private static string m_LanguagesDir = "Languages";

		/// <summary>
		/// IP Receiver pattern.
		/// </summary>
		private static string m_ipReceiverXML = "-IPReceiver.xml";

		/// <summary>
		/// Dashboard pattern.
		/// </summary>
		private static string m_dashboardXML = "-Dashboard.xml";

		/// <summary>
		/// Gets the languages directory.
		/// </summary>
		public static string LanguagesDir { get { return (Path.GetDirectoryName(Application.ExecutablePath) + "\\" + m_LanguagesDir); } }

		/// <summary>
		/// Gets the IP Receiver pattern.
		/// </summary>
		public static string ipReceiverXML  { get { return m_ipReceiverXML; } }

		/// <summary>
		/// Gets the Dashboard pattern.
		/// </summary>
		public static string dashboardXML { get { return m_dashboardXML; } }

		/// <summary>
		/// Get a list of the available languages on the machine.
		/// </summary>
		/// <returns> Returns list of languages or null if not found. </returns>
		public static string[] getAvailableLanguages()
		{
	        string[] ipReceiverXMLnames = Directory.GetFiles(LanguagesDir, "*" + m_ipReceiverXML, SearchOption.TopDirectoryOnly);

	        // Strip and return only the Languages.
			string[] languages = new string[0];
			int position = 0;
    		string language;

			foreach(string xmlname in ipReceiverXMLnames)
			{
				language = string.Empty;
				try
				{
					// Cuts at the last '-', so a path ending in "Pt-BR-IPReceiver.xml" yields the
					// path ending in "Pt-BR". The catch and the empty check skip any name where
					// this fails.
					language = xmlname.Substring(0, xmlname.LastIndexOf('-'));
				}
				catch(Exception) { }
				if (language.Equals(string.Empty)) continue;
				
				// Validate: Found also the second file.
				if (!File.Exists(language + m_dashboardXML)) continue;
				
				// Add.
				Array.Resize(ref languages, position + 1);
				// Keeps only the part after the last path separator. The index taken on xmlname is
				// valid here because language is a prefix of it.
				languages[position++] = language.Substring(xmlname.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
			}

			// An empty result is returned as null rather than as an empty array, so callers must
			// test for null.
			if (languages.Length == 0) return null;
			return languages;
		}
	}
}
