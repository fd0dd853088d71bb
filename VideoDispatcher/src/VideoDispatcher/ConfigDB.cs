/*
 * Loads the application's settings from a Jet database (Config.mdb) beside the executable and
 * writes changes back to it. The constructor first upgrades the Config table by inserting default
 * rows for settings that older files lack. It then copies eight tables into an in-memory DataSet
 * and reads the public fields from that copy through Query, which returns its lookup key when no
 * row matches. Later reads also go to that snapshot. ConfigUpdate, ConfigUpdateSingleVal,
 * WriteCID2SiaCodes and saveSmtpHostData write straight to the database with positional parameters
 * bound by SetParameters, so the snapshot and the public fields keep the values they had at
 * construction. Login passwords are kept as XML in one Config row, and SMTP settings are cached in
 * an object that is replaced on each successful save.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Xml;


namespace VideoDispatcher
{
	public class ConfigDB
	{
		//config table
		public string DBPath;
		/// <summary>
		/// Not read from the database; it keeps this initializer.
		/// </summary>
		public int FrameSize = 12288;
		public string PortNo;
		public string sFire;
		public string sAlarm;
		public string sMedical;
		public string sDebug;
		public string sMasterSound;
		public string sProtocol;
		/// <summary>
		/// Jet OLE DB connection string that always points at Config.mdb in the application's
		/// startup folder, wherever the process was launched from.
		/// </summary>
		string conString = "Provider=Microsoft.JET.OLEDB.4.0;data source=" + Application.StartupPath + "\\Config.mdb";
		public bool BlockPeriodicTest;
		/// <summary>
		/// These initializers are overwritten by the constructor's Query calls when construction
		/// succeeds; they only remain if an exception stops the constructor earlier.
		/// </summary>
		public string MTXMLvideo = "VideoAndEvents";
		public string MTXMLExtraProtocol = "None";
		public int MaxLVLength;
		public int MaxCmdCount;
		public string Language;
		public long iVidDispMaxSize;
		public string sAccountIdForTcpLoss;
		public int TwoWayRetryTimeout;
		public int TwoWayTotalRetries;
		public string RemoteConnection_IpAddress;
		public string RemoteConnection_Port;
		public string UnitSupervisionLossCidCode;
		/// <summary>
		/// Both codes are read from the CidCodes row whose Desc names the loss or restore event. If
		/// no such row exists, the field holds the Desc text itself, because that is what Query
		/// returns on no match.
		/// </summary>
		public string UnitSupervisionRestoreCidCode;

		/// <summary>
		/// Shared connection. ConfigUpdate and ConfigUpdateSingleVal replace it with a new
		/// instance, while WriteCID2SiaCodes and saveSmtpHostData reuse whichever instance was
		/// assigned last. Each method opens it and closes it before returning.
		/// </summary>
		private OleDbConnection conn;
		/// <summary>
		/// Snapshot of the eight tables loaded by the constructor. Query, GetEventDescription and
		/// the login methods read only this copy, and nothing here refills it after construction.
		/// </summary>
		private DataSet ds;
		/// <summary>
		/// Created only when the Debug setting is "1"; DebugWriteText checks the same condition
		/// before using it, so it is never touched while null.
		/// </summary>
		private DebugWriter DebugLog;
		private DebugWriter EmailLog;
		private SmtpHostData m_SmtpHostData;

		/// <summary>
		/// The order is required: open the connection, add missing rows, fill the DataSet, read the
		/// fields, then close. Any exception along the way is caught below, and the remaining
		/// fields keep their initial values.
		/// </summary>
		public ConfigDB(bool enableSound)
		{
			conn = new OleDbConnection(conString);

			try
			{
				conn.Open();

				// update the config file if it was an older version
				AddMissingFields(ref conn);

				// The DataSet is filled only after AddMissingFields, so the default rows inserted
				// for an older file are already in the snapshot and Query finds them.
				ds = new DataSet();
				OleDbCommand cmd = new OleDbCommand();
				cmd.Connection = conn;

				// One adapter is reused for all tables by swapping its SELECT text. Each Fill
				// creates a table in ds named after the source table, which is the name Query
				// later looks up.
				OleDbDataAdapter adapter = new OleDbDataAdapter("Select * From CidCodes", conn);
				adapter.Fill(ds, "CidCodes");

				adapter.SelectCommand.CommandText = "Select * From DevNumber";
				adapter.Fill(ds, "DevNumber");

				adapter.SelectCommand.CommandText = "Select * From UserNumber";
				adapter.Fill(ds, "UserNumber");

				adapter.SelectCommand.CommandText = "Select * From SwapNumber";
				adapter.Fill(ds, "SwapNumber");

				adapter.SelectCommand.CommandText = "Select * From Config";
				adapter.Fill(ds, "Config");

				adapter.SelectCommand.CommandText = "Select * From DevOrUser";
				adapter.Fill(ds, "DevOrUser");

				adapter.SelectCommand.CommandText = "Select * From TwoWayCommands";
				adapter.Fill(ds, "TwoWayCommands");

				adapter.SelectCommand.CommandText = "Select * From TwoWayAck";
				adapter.Fill(ds, "TwoWayAck");
				// fill out all the config variables
				this.PortNo = this.Query("Config", "VarName", "Portno", "VarValue");
				this.DBPath = this.Query("Config", "VarName", "dbPath", "VarValue");
				this.sFire = this.Query("Config", "VarName", "soundFire", "VarValue");
				this.sAlarm = this.Query("Config", "VarName", "soundAlarm", "VarValue");
				this.sMedical = this.Query("Config", "VarName", "soundMedical", "VarValue");
				this.MTXMLvideo = this.Query("Config", "VarName", "MTXMLvideo", "VarValue");
				this.MTXMLExtraProtocol = this.Query("Config", "VarName", "MTXMLExtraProtocol", "VarValue");
				this.Language = this.Query("Config", "VarName", "Language", "VarValue");
				// When the Language row is missing, Query returns the key "Language" itself. This
				// line maps that case to "English".
				if (Language.Equals("Language")) Language = "English";
				this.sProtocol = this.Query("Config", "VarName", "Workstation", "VarValue");
				this.sMasterSound = this.Query("Config", "VarName", "MasterSound", "VarValue");
				this.sDebug = this.Query("Config", "VarName", "Debug", "VarValue");
				// Int32.Parse throws on a missing row, because Query then returns "MaxLVLength",
				// and on any non-numeric value. The exception lands in the constructor's catch
				// block.
				this.MaxLVLength = Int32.Parse(this.Query("Config", "VarName", "MaxLVLength", "VarValue"));
				this.MaxCmdCount = Int32.Parse(this.Query("Config", "VarName", "MaxCmdCount", "VarValue"));
				// A missing row makes Query return "VidDispMaxSize", which TryParse rejects, so
				// the 2,000,000,000 default applies. The same default is used for any text that is
				// not a whole number.
				if (!long.TryParse(Query("Config", "VarName", "VidDispMaxSize", "VarValue"), out iVidDispMaxSize))//2gb default value
				{
					iVidDispMaxSize = 2000000000;
				}
				// Persists the startup folder as dbPath and uses it right away. The snapshot in ds
				// still holds the old value.
				if (this.DBPath == "None" || this.DBPath == "") // misconfigured, so set the dbPath to same as the CP's
				{
					cmd.CommandText = "update Config set [VarValue]=? where [VarName]='dbPath'";
					SetParameters(cmd, Application.StartupPath);
					cmd.ExecuteNonQuery();
					DBPath = Application.StartupPath;
				}


				// Comparison is exact and case-sensitive. Only the text "True" sets the flag; any
				// other stored value, including a missing row, leaves it false.
				this.BlockPeriodicTest = this.Query("Config", "VarName", "SuperBlockForward", "VarValue") == "True";
				this.sAccountIdForTcpLoss = this.Query("Config", "VarName", "TcpLossAccId", "VarValue");
				// Like MaxLVLength, a missing or non-numeric value throws here and ends
				// construction through the catch block.
				this.TwoWayRetryTimeout = Int32.Parse(this.Query("Config", "VarName", "TwoWayRetryTimeout", "VarValue"));
				this.TwoWayTotalRetries = Int32.Parse(this.Query("Config", "VarName", "TwoWayTotalRetries", "VarValue"));
				this.RemoteConnection_IpAddress = this.Query("Config", "VarName", "RemConnIpAddress", "VarValue");
				this.RemoteConnection_Port = this.Query("Config", "VarName", "RemConnPort", "VarValue");
				// Looks up CidCodes by its Desc column and returns the Code column of the first
				// match.
				this.UnitSupervisionLossCidCode = this.Query("CidCodes", "Desc", "System Communication Loss", "Code");
				this.UnitSupervisionRestoreCidCode = this.Query("CidCodes", "Desc", "System Communication Restore", "Code");
				// Called before conn.Close because readSmtpHostData fills an adapter through the
				// same connection.
				readSmtpHostData();

				conn.Close();
				if (this.sDebug == "1")
				{
				    DebugLog = new DebugWriter(Application.StartupPath);
				}

				// The e-mail log is created whether or not debug is on, but only on the success
				// path. If construction fails earlier, EmailLog stays null.
				EmailLog = new DebugWriter(Application.StartupPath, "EmailLog.txt");
             }
			catch(Exception e)
			{
				// Application.Exit asks the message loops to end but does not stop this thread, so
				// the constructor still returns a partly initialised object.
				MessageBox.Show(Strings.Get("ConfigDB", "Problem_in_Configuration") + "\n\n" + e.Message, Strings.Get("ConfigDB", "DB_Exception"));
				Application.Exit();
			}
		}

		// binds the values to the ? placeholders of the command, in order
		private static void SetParameters(OleDbCommand cmd, params object[] values)
		{
			// Clearing first lets the callers reuse one command for many updates. OleDb binds
			// parameters by position, so their order must match the order of the ? marks, and the
			// "?" name is ignored.
			cmd.Parameters.Clear();
			foreach (object value in values)
			{
				// Every value is stored as text. Null becomes an empty string, an int such as 25
				// becomes "25", and a bool becomes "True" or "False".
				cmd.Parameters.AddWithValue("?", value == null ? "" : value.ToString());
			}
		}
		
		public void DebugWriteText(string txt)
		{
			// Mirrors the check that decided whether DebugLog was created.
			if(this.sDebug == "1")
				DebugLog.WriteTxt(txt);
		}
		public void EmailLogWrite(string txt)
		{
			EmailLog.WriteTxt(txt);
		}
		/// <summary>
		/// Builds a filter such as "[VarName] = 'Debug'" and returns ReturnField from the first
		/// matching row. When nothing matches, it returns Var unchanged, so callers get the key
		/// back instead of null. Only the snapshot loaded at construction is searched.
		/// </summary>
		public string Query(string TableName, string FieldName, string Var, string ReturnField)
		{
			DataRow[] catRows = ds.Tables[TableName].Select("[" + FieldName + "] = '" + Var + "'");
			if(catRows.Length < 1)
				return Var;
			return catRows[0][ReturnField].ToString();
		}
		
		/// <summary>
		/// Writes every setting from the options form as a separate UPDATE on a new connection,
		/// without a transaction. If one statement throws, the earlier ones stay written, and
		/// finally still closes the connection. An UPDATE whose VarName has no row changes nothing;
		/// AddMissingFields is what creates the rows.
		/// </summary>
		public void ConfigUpdate(string PortNo, 
			string dbPath, 
			bool bDebug,
			string XMLserverIp,
			string XMLServrPort,
			string ProtocolName,
			string ibsrec,
			string ibsline,
			string ibsip,
			string ibsport,
			string ibsfolder,
			string AdemcoRec,
			string AdemcoLine,
			string AdemcoBaud,
			string AdemcoPort,
			string MTXMLport,
			string MTXMLip,
			string MTXMLSeperatePics,
			string MtxmlRetryCount,
			string MtxmlRetryDelay,
			string MtxmlKeepSocketOpen,
            string MtxmlKeepAliveTimeout,
			string SentinelPort,
			string SentinelIP,
			string SentinelParameters,
			string SurReceiver,
			string SurLine,
			string SurBuad,
			string SurCom,
			string SurParity,
			string SurFlow,
			string SurPort,
			string SurIP,
			string SurIpSerial,
			string SurHeader,
			string SurHeartbeat,
			string AdminPassword,
			string MLR2,
			string AdemcoParity,
			int AdemcoStop,
			string AdemcoFlow,
			string MTXMLvideo,
			string MTXMLExtraProtocol,
			string SVip,
			string SVport,
			string SVs_num,
			string SuperBlockForward,
			string SuperLossTimeout,
			string SuperipTarget,
			string SuperCIDcode,
			string SuperSIAcode,
			string SuperCIDRestore,
			string SuperSIARestore,
			string Language,
			string TcpLossAccId,
			string RemConnIpAddress,
			string RemConnPort)
		{
			conn = new OleDbConnection(conString);
			// Opened before the try, so a failed Open propagates without reaching the finally
			// block.
			conn.Open();
			try
			{

				OleDbCommand cmd = new OleDbCommand("update Config set [VarValue]=? where [VarName]='PortNo'", conn);
				SetParameters(cmd, PortNo);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='DbPath'";
				SetParameters(cmd, dbPath);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SoundFire'";
				// The sound settings are written from this object's current fields, not from
				// parameters, so they are saved again as they were loaded.
				SetParameters(cmd, this.sFire);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SoundAlarm'";
				SetParameters(cmd, this.sAlarm);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SoundMedical'";
				SetParameters(cmd, this.sMedical);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='XMLserverIP'";
				SetParameters(cmd, XMLserverIp);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='XMLserverPort'";
				SetParameters(cmd, XMLServrPort);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='ProtocolName'";
				SetParameters(cmd, ProtocolName);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='IBSrecnum'";
				SetParameters(cmd, ibsrec);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='IBSlinenum'";
				SetParameters(cmd, ibsline);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='IBSserverIP'";
				SetParameters(cmd, ibsip);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='IBSserverPort'";
				SetParameters(cmd, ibsport);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='IBSfolder'";
				SetParameters(cmd, ibsfolder);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='AdemcoRecID'";
				SetParameters(cmd, AdemcoRec);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='AdemcoLineID'";
				SetParameters(cmd, AdemcoLine);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='AdemcoBaud'";
				SetParameters(cmd, AdemcoBaud);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='AdemcoComPort'";
				SetParameters(cmd, AdemcoPort);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLport'";
				SetParameters(cmd, MTXMLport);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLip'";
				SetParameters(cmd, MTXMLip);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLSeperatePics'";
				SetParameters(cmd, MTXMLSeperatePics);
				cmd.ExecuteNonQuery();


				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLRetryCount'";
				SetParameters(cmd, MtxmlRetryCount);
				cmd.ExecuteNonQuery();
			
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLRetryDelay'";
				SetParameters(cmd, MtxmlRetryDelay);
				cmd.ExecuteNonQuery();
			
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLLeaveSocketOpen'";
				SetParameters(cmd, MtxmlKeepSocketOpen);
				cmd.ExecuteNonQuery();

	            cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MtxmlKeepAliveTimeout'";
	            SetParameters(cmd, MtxmlKeepAliveTimeout);
	            cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SentinelPort'";
				SetParameters(cmd, SentinelPort);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SentinelIP'";
				SetParameters(cmd, SentinelIP);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SentinelParameters'";
				SetParameters(cmd, SentinelParameters);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurReceiver'";
				SetParameters(cmd, SurReceiver);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurLine'";
				SetParameters(cmd, SurLine);
				cmd.ExecuteNonQuery();
			
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurBuad'";
				SetParameters(cmd, SurBuad);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurCom'";
				SetParameters(cmd, SurCom);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurParity'";
				SetParameters(cmd, SurParity);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurFlow'";
				SetParameters(cmd, SurFlow);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurPort'";
				SetParameters(cmd, SurPort);
				cmd.ExecuteNonQuery();
			
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurIP'";
				SetParameters(cmd, SurIP);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurIpSerial'";
				SetParameters(cmd, SurIpSerial);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurHeader'";
				SetParameters(cmd, SurHeader);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SurHeartbeat'";
				SetParameters(cmd, SurHeartbeat);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MLR2'";
				SetParameters(cmd, MLR2);
				cmd.ExecuteNonQuery();

				// Debug is stored as "1" when enabled and as a single space otherwise. The
				// constructor and DebugWriteText treat only "1" as on.
				string debugValue = " ";
				if (bDebug)
					debugValue = "1";

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='Debug'";
				SetParameters(cmd, debugValue);
				cmd.ExecuteNonQuery();


				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='LoginConfig'";
				// SetLoginPassword returns the whole LoginConfig XML with the Admin password
				// replaced, and that text overwrites the stored row. It starts from the XML in the
				// snapshot, not from the database.
				SetParameters(cmd, SetLoginPassword("Admin", AdminPassword));
				cmd.ExecuteNonQuery();


				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='AdemcoParity'";
				SetParameters(cmd, AdemcoParity);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='AdemcoStop'";
				// AdemcoStop is an int, so SetParameters stores its decimal text.
				SetParameters(cmd, AdemcoStop);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='AdemcoFlow'";
				SetParameters(cmd, AdemcoFlow);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLvideo'";
				SetParameters(cmd, MTXMLvideo);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='MTXMLExtraProtocol'";
				SetParameters(cmd, MTXMLExtraProtocol);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SVip'";
				SetParameters(cmd, SVip);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SVport'";
				SetParameters(cmd, SVport);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SVs_num'";
				SetParameters(cmd, SVs_num);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='Language'";
				SetParameters(cmd, Language);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SuperLossTimeout'";
				SetParameters(cmd, SuperLossTimeout);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SuperBlockForward'";
				SetParameters(cmd, SuperBlockForward);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='SuperIPtarget'";
				SetParameters(cmd, SuperipTarget);
				cmd.ExecuteNonQuery();
			
				// The four CidCodes updates locate rows by their Desc text, the same descriptions
				// the constructor uses to read the supervision codes.
				cmd.CommandText = "update CidCodes set [Code]=? where [Desc]='System Communication Loss'";
				SetParameters(cmd, SuperCIDcode);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update CidCodes set [SIA]=? where [Desc]='System Communication Loss'";
				SetParameters(cmd, SuperSIAcode);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update CidCodes set [Code]=? where [Desc]='System Communication Restore'";
				SetParameters(cmd, SuperCIDRestore);
				cmd.ExecuteNonQuery();
			
				cmd.CommandText = "update CidCodes set [SIA]=? where [Desc]='System Communication Restore'";
				SetParameters(cmd, SuperSIARestore);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='TcpLossAccId'";
				SetParameters(cmd, TcpLossAccId);
				cmd.ExecuteNonQuery();
			

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='RemConnIpAddress'";
				SetParameters(cmd, RemConnIpAddress);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "update Config set [VarValue]=? where [VarName]='RemConnPort'";
				SetParameters(cmd, RemConnPort);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}
		}

		// Receiver Login Config Commands
		public string GetLoginPassword(string username)
		{
			// If the LoginConfig row is missing, Query returns "LoginConfig", which is not XML,
			// and LoadXml throws.
			string xml = this.Query("Config", "VarName", "LoginConfig", "VarValue");
			
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			XmlNodeList nodeLogins = doc.SelectNodes("/LoginConfig/Login");

			foreach (XmlNode node in nodeLogins)
			{
				// A Login element without a User attribute makes this lookup throw. The comparison
				// is exact and case-sensitive.
				if (node.Attributes["User"].Value == username)
				{
					return node.Attributes["Password"].Value;
				}
			}
			// Null means no Login element has a User equal to username.
			return null;
		}

		/// <summary>
		/// Edits a parsed copy of the stored XML and returns it as text without saving it;
		/// ConfigUpdate writes the result. Every Login element whose User matches gets the new
		/// password. With no match, the original XML comes back unchanged.
		/// </summary>
		private string SetLoginPassword(string username, string password)
		{
			string xml = this.Query("Config", "VarName", "LoginConfig", "VarValue");
			
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			XmlNodeList nodeLogins = doc.SelectNodes("/LoginConfig/Login");

			/// do the edit
			foreach (XmlNode node in nodeLogins)
			{
				if (node.Attributes["User"].Value == username)
				{
					node.Attributes["Password"].Value = password;
				}
			}
			/// return the changed xml to the calling method
			return doc.InnerXml;
		}

		/// <summary>
		/// Brings older Config files up to date by inserting default rows. The table is read once
		/// into tmpDs, and each group of defaults is inserted only when its marker VarName is
		/// absent. Only the marker is checked: if the marker row exists but another row of its
		/// group is missing, that row is not added. Inserts go straight to the database, and tmpDs
		/// is not refreshed.
		/// </summary>
		private void AddMissingFields(ref OleDbConnection conn)
		{
			DataSet tmpDs = new DataSet();
			OleDbDataAdapter adapter = new OleDbDataAdapter("Select * From Config", conn);
			adapter.Fill(tmpDs, "Config");
			DataRow[] catRows;

			OleDbCommand cmd = new OleDbCommand();
			cmd.Connection = conn;

			/// Mtxml Port / IP Setting / Seperate Pics Setting
			catRows = tmpDs.Tables["Config"].Select("[VarName]='MTXMLSeperatePics'");
			// Marker MTXMLSeperatePics covers three rows: the MTXML port, IP and separate-pictures
			// setting.
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO Config (VarName,VarValue) VALUES ('MTXMLport','8880')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLip','127.0.0.1')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLSeperatePics','True')";
				cmd.ExecuteNonQuery();
			}
			// Marker SurIpSerial covers the eleven Sur* settings inserted below.
			catRows = tmpDs.Tables["Config"].Select("[VarName]='SurIpSerial'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurReceiver','1')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurLine','1')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurBuad','2400')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurCom','1')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurParity','0')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurFlow','false')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurPort','8833')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurIP','127.0.0.1')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SuripSerial','Ip')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurHeader','')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SurHeartbeat','')";
				cmd.ExecuteNonQuery();
			}

			/// new mlr2 setting
			catRows = tmpDs.Tables["Config"].Select("[VarName]='MLR2'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MLR2','false')";
				cmd.ExecuteNonQuery();
			}
			// Marker AdemcoParity also covers AdemcoStop and AdemcoFlow.
			catRows = tmpDs.Tables["Config"].Select("[VarName]='AdemcoParity'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('AdemcoParity','2')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('AdemcoStop','0')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('AdemcoFlow','0')";
				cmd.ExecuteNonQuery();
			}
				
			catRows = tmpDs.Tables["Config"].Select("[VarName]='MTXMLvideo'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLvideo','VideoAndEvents')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLExtraProtocol','None')";
				cmd.ExecuteNonQuery();
			}
			
			catRows = tmpDs.Tables["Config"].Select("[VarName]='SVip'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SVip','127.0.0.1')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SVport','8880')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SVs_num','')";
				cmd.ExecuteNonQuery();
			}
			
			// Marker SuperLossTimeout covers four CidCodes rows and three Config rows. Desc is
			// bracketed in the INSERT, as in every other statement that names that column.
			catRows = tmpDs.Tables["Config"].Select("[VarName]='SuperLossTimeout'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO CidCodes (Code,SIA,[Desc]) VALUES ('1350','NYC','System Communication Loss')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO CidCodes (Code,SIA,[Desc]) VALUES ('3350','NYK','System Communication Restore')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO CidCodes (Code,SIA,[Desc]) VALUES ('1356','NNT','TCP Communication Loss')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO CidCodes (Code,SIA,[Desc]) VALUES ('3356','NNR','TCP Communication Restore')";
				cmd.ExecuteNonQuery();
				// The constructor sets BlockPeriodicTest only for the exact text "True", so this
				// default leaves it false.
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SuperBlockForward','Flase')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SuperIPtarget','8.8.8.8')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SuperLossTimeout','0')";
				cmd.ExecuteNonQuery();
			}

			catRows = tmpDs.Tables["Config"].Select("[VarName]='SentinelPort'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SentinelPort','8880')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SentinelIP','127.0.0.1')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SentinelParameters','/XMLEventProcessor/Service/EventProcessor')";
				cmd.ExecuteNonQuery();
			}


			catRows = tmpDs.Tables["Config"].Select("[VarName]='Language'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('Language','English')";
				cmd.ExecuteNonQuery();
			}
			
			catRows = tmpDs.Tables["Config"].Select("[VarName]='VidDispMaxSize'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('VidDispMaxSize','2000000000')";
				cmd.ExecuteNonQuery();
			}
			// Marker MTXMLBufferLength also covers the retry count, retry delay and
			// leave-socket-open settings.
			catRows = tmpDs.Tables["Config"].Select("[VarName]='MTXMLBufferLength'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLBufferLength','1000')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLRetryCount','8')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLRetryDelay','10')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MTXMLLeaveSocketOpen','True')";
				cmd.ExecuteNonQuery();
			}
			catRows = tmpDs.Tables["Config"].Select("[VarName]='TcpLossAccId'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('TcpLossAccId','8000')";
				cmd.ExecuteNonQuery();
			}
			// Marker TwoWayRetryTimeout also covers TwoWayTotalRetries; both are later parsed with
			// Int32.Parse.
			catRows = tmpDs.Tables["Config"].Select("[VarName]='TwoWayRetryTimeout'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('TwoWayRetryTimeout','15')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('TwoWayTotalRetries','3')";
				cmd.ExecuteNonQuery();
			}

			catRows = tmpDs.Tables["Config"].Select("[VarName]='MaxCmdCount'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MaxCmdCount','50')";
				cmd.ExecuteNonQuery();
			}

			catRows = tmpDs.Tables["Config"].Select("[VarName]='MtxmlKeepAliveTimeout'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('MtxmlKeepAliveTimeout','1')";
				cmd.ExecuteNonQuery();
			}
			catRows = tmpDs.Tables["Config"].Select("[VarName]='RemConnIpAddress'");
			if (catRows.Length < 1) 
			{ 
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('RemConnIpAddress','')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('RemConnPort','')";
				cmd.ExecuteNonQuery();
			}

			// Marker SmtpHost covers the six SMTP rows that readSmtpHostData reads and
			// saveSmtpHostData updates.
			catRows = tmpDs.Tables["Config"].Select("[VarName]='SmtpHost'");
			if (catRows.Length < 1) 
			{				
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SmtpHost','')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('SmtpPort','25')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('EnableSsl','FALSE')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('Login','')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('Password','')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO config (VarName,VarValue) VALUES ('Email','')";
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Writes the CID and SIA codes for the four communication loss and restore rows, matching
		/// each row by Desc. Returns "OK" when every update runs, or the exception message
		/// otherwise. It opens the shared conn field instead of creating a connection.
		/// </summary>
		public string WriteCID2SiaCodes( 
			string UnitCIDLoss, 
			string UnitCIDrestore, 
			string UnitSIALoss, 
			string UnitSIARestore,
			string TCPLossCID,
			string TCPLossSia,
			string TCPRestoreCID,
			string TCPRestoreSIA)
		{
			string returnCode = "OK";
			try
			{
				conn.Open();			

				if(returnCode == "OK")
				{
					// Each statement sets two columns, so SetParameters must receive the Code
					// value first and the SIA value second, matching the order of the ? marks.
					OleDbCommand cmd = new OleDbCommand("update CidCodes set [Code]=?, [SIA] = ? where [Desc]='System Communication Loss'", conn);
					SetParameters(cmd, UnitCIDLoss, UnitSIALoss);
					cmd.ExecuteNonQuery();
			
					cmd = new OleDbCommand("update CidCodes set [Code]=?, [SIA] = ? where [Desc]='System Communication Restore'", conn);
					SetParameters(cmd, UnitCIDrestore, UnitSIARestore);
					cmd.ExecuteNonQuery();
			
					cmd = new OleDbCommand("update CidCodes set [Code]=?, [SIA] = ? where [Desc]='TCP Communication Loss'", conn);
					SetParameters(cmd, TCPLossCID, TCPLossSia);
					cmd.ExecuteNonQuery();
			
					cmd = new OleDbCommand("update CidCodes set [Code]=?, [SIA] = ? where [Desc]='TCP Communication Restore'", conn);
					SetParameters(cmd, TCPRestoreCID, TCPRestoreSIA);
					cmd.ExecuteNonQuery();
				}

				conn.Close();
				return returnCode;
			}
			catch (Exception ex)
			{
				// Closes the connection on failure too. Updates that ran before the exception
				// remain in the database.
				conn.Close();
				return ex.Message;
			}
		}

		/// <summary>
		/// The stored setting is an index into MtxmlKeepAliveTimeouts.Values, not a timeout. A
		/// missing row (Query returns the key), non-numeric text, or an index the lookup rejects
		/// falls back to index 1, which is also the default AddMissingFields inserts.
		/// </summary>
		public string getMtxmlKeepAliveTimeout()
		{
	        string ret;
            try
			{
                ret =  MtxmlKeepAliveTimeouts.Values[Int32.Parse(this.Query("Config", "VarName", "MtxmlKeepAliveTimeout", "VarValue"))];
			}
			catch 
			{
				ret =  MtxmlKeepAliveTimeouts.Values[1];
			}
            return ret;
		}

		/// <summary>
		/// Returns the Desc of the first CidCodes row whose code equals eventId, or eventId itself
		/// when no row matches. The filter is built without quotes around eventId, and only the
		/// snapshot is searched.
		/// </summary>
		public string GetEventDescription( string eventId )
		{
			DataRow[] rows = ds.Tables[ "CidCodes"].Select( "code=" + eventId );
			return ( rows.Length > 0 ? rows[ 0 ][ "Desc" ].ToString() : eventId );
		}

		public VideoDispatcher.SmtpHostData getSmtpHostData()
		{
			// Returns the cached instance itself, so callers share one object. It is null if
			// construction failed before readSmtpHostData ran.
			return m_SmtpHostData;
		}

		//
		// read email host data from DB
		//
		private void readSmtpHostData()
		{
			OleDbDataAdapter	adapter = new OleDbDataAdapter( "Select * From Config", conn );
			DataSet				ds = new DataSet();
			adapter.Fill( ds, "Config" );

			this.m_SmtpHostData = new SmtpHostData();
			this.m_SmtpHostData.HostAddress	= Query("Config", "VarName", "SmtpHost", "VarValue");
			this.m_SmtpHostData.Login = Query("Config", "VarName", "Login", "VarValue");
			this.m_SmtpHostData.Password = Query("Config", "VarName", "Password", "VarValue");
			this.m_SmtpHostData.EmailAddress = Query("Config", "VarName", "Email", "VarValue");
			Boolean value = false;
			// Boolean.TryParse ignores case, so the "FALSE" default and the "True"/"False" text
			// written by saveSmtpHostData both parse. A missing row makes Query return
			// "EnableSsl", which fails to parse and leaves SSL off.
			if( ! Boolean.TryParse( this.Query("Config", "VarName", "EnableSsl", "VarValue"),out value ) )
			{
				value = false;
			}
			this.m_SmtpHostData.EnableSSL = value;
			int	port = 0;
			// For example, a missing SmtpPort row makes Query return "SmtpPort", TryParse fails,
			// and the port becomes 25.
			if( ! Int32.TryParse( this.Query("Config", "VarName", "SmtpPort", "VarValue"),out port ) )
			{
				port = 25;
			}
			this.m_SmtpHostData.Port = port;
		}

		/// <summary>
		/// Writes the six SMTP rows through the shared connection and returns true only if all of
		/// them succeed. The cached object is replaced only in that case. On an exception, the rows
		/// already written stay in the database, and the message is logged only when debug is on.
		/// </summary>
		public bool saveSmtpHostData( VideoDispatcher.SmtpHostData a_SmtpData )
		{
			bool	bSaveStatus = false;

			OleDbCommand	command = new OleDbCommand( "UPDATE Config SET VarValue=? WHERE VarName='SmtpHost'", conn );
			// Parameters can be bound before the connection is opened; execution is what needs it
			// open.
			SetParameters(command, a_SmtpData.HostAddress);
			conn.Open();
			try
			{
				command.ExecuteNonQuery();

				command.CommandText = "UPDATE Config SET VarValue=? WHERE VarName='SmtpPort'";
				// Port is an int and EnableSSL a bool, so they are stored as text, in the form
				// readSmtpHostData parses back.
				SetParameters(command, a_SmtpData.Port);
				command.ExecuteNonQuery();

				command.CommandText = "UPDATE Config SET VarValue=? WHERE VarName='EnableSsl'";
				SetParameters(command, a_SmtpData.EnableSSL);
				command.ExecuteNonQuery();

				command.CommandText = "UPDATE Config SET VarValue=? WHERE VarName='Login'";
				SetParameters(command, a_SmtpData.Login);
				command.ExecuteNonQuery();

				command.CommandText = "UPDATE Config SET VarValue=? WHERE VarName='Password'";
				SetParameters(command, a_SmtpData.Password);
				command.ExecuteNonQuery();

				command.CommandText = "UPDATE Config SET VarValue=? WHERE VarName='Email'";
				SetParameters(command, a_SmtpData.EmailAddress);
				command.ExecuteNonQuery();

				this.m_SmtpHostData = a_SmtpData;
				bSaveStatus = true;

			}
			catch (Exception e)
			{
				DebugWriteText("EmailConfigDb.saveSmtpHostData throwed an exception: " + e.Message ); 
			}
			finally
			{
				conn.Close();
			}
			return bSaveStatus;
		}
		/// <summary>
		/// Updates one Config row by name on a new connection, which also replaces the shared conn
		/// field. NewValue is bound first and ValueName second, matching the order of the ? marks.
		/// A name with no row changes nothing, and the snapshot in ds keeps its old value.
		/// </summary>
		public void ConfigUpdateSingleVal(string ValueName, string NewValue)
		{ 
			conn = new OleDbConnection(conString);
			conn.Open();
			try
			{
				OleDbCommand cmd = new OleDbCommand("update Config set [VarValue]=? where [VarName]=?", conn);
				SetParameters(cmd, NewValue, ValueName);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}
		}
	}
}
