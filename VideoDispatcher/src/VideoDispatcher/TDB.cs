/*
 * Reads and writes two Access databases over OLE DB. One is an event store, the tblIN table in
 * VidDisp.mdb under conf.DBPath. The other is a units store, the Units and Commands tables in
 * AlarmviewUnits.mdb beside the executable. Most methods open one of the two shared connections,
 * run one or a few commands, close it again and send any failure to conf.DebugWriteText instead of
 * throwing, so callers get empty, default or unchanged results on error. Event rows are added by
 * AddRecord and later found by their Key, where the last row returned wins. Unit rows track last
 * contact and status, which OutDatedUnits moves from 'U' to 'R'; Commands rows log sent two-way
 * commands and their acks and replies, matched by account and sequence number with leading zeros
 * stripped.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using System.Collections;
using System.IO;
using VideoDispatcher;
using ADOX;

namespace VideoDispatcher
{
    public partial class TDB
    {
        string conString;
        OleDbConnection conn;   // VidDisp.mdb
        OleDbConnection Units;  // AlarmviewUnits.mdb (see constructor)
        /// <summary>
        /// Supplies DBPath, iVidDispMaxSize and the DebugWriteText log sink that every catch block
        /// writes to.
        /// </summary>
        ConfigDB conf;
        /// <summary>
        /// Rebuilt by createDbFile so that it points at the newly created event file.
        /// </summary>
        string VidDispConnectionString;
        string AlarmviewUnitsConnectionString;

        /// <summary>
        /// Builds both connection strings and connection objects but opens neither; each method
        /// opens and closes the connection it needs. The event file lives under conf.DBPath, while
        /// the units file is always taken from Application.StartupPath.
        /// </summary>
        public TDB(ConfigDB _conf)
        {
            conf = _conf;
            VidDispConnectionString = "Provider=Microsoft.JET.OLEDB.4.0;data source=" + conf.DBPath + "\\VidDisp.mdb";
            conn = new OleDbConnection(VidDispConnectionString);

            AlarmviewUnitsConnectionString = "Provider=Microsoft.JET.OLEDB.4.0;data source=" + Application.StartupPath + "\\AlarmviewUnits.mdb";
            Units = new OleDbConnection(AlarmviewUnitsConnectionString);
        }

        private static void AddParameter(OleDbCommand command, object value)
        {
            command.Parameters.AddWithValue("@p" + command.Parameters.Count, value ?? string.Empty);
        }

        /// <summary>
        /// Rolls the event database over once the file grows past conf.iVidDispMaxSize bytes
        /// (FileInfo.Length counts bytes). The full file is renamed and an empty one with the same
        /// name is created in its place, so later writes start in a fresh file.
        /// </summary>
        public void checkDbSize()
        {
            string fullName = conf.DBPath + "\\VidDisp.mdb";
            FileInfo VidDispFile = new FileInfo(fullName);
            if (VidDispFile.Length > conf.iVidDispMaxSize)
            {
                // Locking conn blocks other code that locks the same object during the move.
                // createDbFile assigns a new connection to conn, so later locks use the new
                // object.
                lock (conn)
                {
                    // The archived name is the current local time in the pattern "yyyy MM dd . HH
                    // mm" plus ".mdb", in the same folder.
                    VidDispFile.MoveTo(conf.DBPath + "\\" + string.Format("{0:yyyy MM dd . HH mm}", DateTime.Now) + ".mdb");
                    createDbFile(fullName);
                }
            }
        }
       
        /// <summary>
        /// Creates a new Access file at a_FullName with an empty tblIN table and points
        /// VidDispConnectionString and conn at it. The DDL names the columns Time_ and Key_, and
        /// ADOX then renames them to Time and Key, the names that AddRecord and the Key lookups
        /// use. Missing folders are created first.
        /// </summary>
        public void createDbFile( string a_FullName )
        {
            FileInfo fileInfo = new FileInfo(a_FullName);
            // Directory.CreateDirectory also creates any missing parent folders on the path.
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
               Directory.CreateDirectory(fileInfo.DirectoryName);
            }
            
            ADOX.Catalog catalog = new ADOX.Catalog();
            
            VidDispConnectionString = "Provider=Microsoft.JET.OLEDB.4.0;data source=" + a_FullName;
            catalog.Create(VidDispConnectionString);
            conn = new OleDbConnection(VidDispConnectionString);
            
            OleDbCommand command = new OleDbCommand("CREATE TABLE tblIN ( ID AUTOINCREMENT(1, 1), Time_ text(20), Account text(20), EventID text(10), Source text(30), Key_ text(255), JPG MEMO, Proccesed text(3), f1 text(255), f2 text(255), f3 text(255), f4 text(255), f5 text(255) )", conn);
            // The table is created through conn and the connection closed, then the catalog
            // attaches its own connection to the same file to rename the two columns.
            conn.Open();    
            command.ExecuteNonQuery();
            conn.Close();
            catalog.let_ActiveConnection(VidDispConnectionString);
            Table table = catalog.Tables["tblIN"];
            table.Columns["Time_"].Name = "Time";
            table.Columns["Key_"].Name = "Key";
            // Releases the COM catalog at once rather than leaving it to garbage collection, which
            // drops its connection to the new file.
            Marshal.ReleaseComObject(catalog);
            catalog = null;
        }

        /// <summary>
        /// Creates the Commands table in the units file. If the table already exists, the CREATE
        /// fails, the error is only logged and the existing table stays as it is.
        /// </summary>
        public void addTwoWayCmdTable()
        {
            OleDbCommand command = new OleDbCommand("CREATE TABLE Commands ( ID AUTOINCREMENT(1, 1), AccountID text(8), CmdSeqNum text(4), GprsSeqNum text(4), CmdCode text(4), CmdData text(20), TimeSent text(20), Ack text(4), Reply text(2) )", Units);
            Units.Open();
            
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exeption in 'addTwoWayCmdTable' : " + ex.Message);
            }
            finally
            {
                Units.Close();
            }
        }

        /// <summary>
        /// Builds only the event connection, from conString, and adds one record straight away.
        /// Units is not assigned here, so objects made this way can use only the event-store
        /// methods.
        /// </summary>
        public TDB(string Time, string Account, string EventID, string Source, string Key, string JPG, string Proc, ConfigDB conf)
        {
            this.conf = conf;
            conString = "Provider=Microsoft.JET.OLEDB.4.0;data source=" + conf.DBPath + "\\VidDisp.mdb";
            conn = new OleDbConnection(conString);
            AddRecord(Time, Account, EventID, Source, Key, JPG, Proc);
        }

        /// <summary>
        /// Widens the Time column from the text(20) that createDbFile gives it to text(30). Running
        /// it on a column that is already 30 wide re-applies the same size.
        /// </summary>
        public void AlterTimeLength()
        {
            try
            {
                conn.Open();
                OleDbCommand comm = new OleDbCommand("ALTER TABLE [tblIN] ALTER COLUMN [TIME] TEXT(30)", conn);
                comm.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception ex)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
                conf.DebugWriteText("Exeption in 'TDB(ConfigDB _conf)' : " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one event row. ID comes from the AUTOINCREMENT column, Proc goes into Proccesed,
        /// and f1–f5 stay empty. The seven parameters are bound in the order of the column list, so
        /// the two must stay aligned.
        /// </summary>
        public void AddRecord(string Time, string Account, string EventID, string Source, string Key, string JPG, string Proc)
        {
            try
            {
                OleDbCommand com = new OleDbCommand();
                com.CommandType = CommandType.Text;
                com.CommandText = "INSERT INTO tblIN ([Time],[Account],[EventID],[Source],[Key],[JPG],[Proccesed]) VALUES (?,?,?,?,?,?,?)";
                AddParameter(com, Time);
                AddParameter(com, Account);
                AddParameter(com, EventID);
                AddParameter(com, Source);
                AddParameter(com, Key);
                AddParameter(com, JPG);
                AddParameter(com, Proc);
                conn.Open();
                com.Connection = conn;
                com.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception ex)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
                conf.DebugWriteText("Exeption in AddRecord: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns up to a_MaxRowsCount rows of TableName, newest ID first; for example, 50 and
        /// "tblIN" run "Select TOP 50 * From tblIN Order by ID DESC". On a failed query the caller
        /// gets the rows of an empty DataTable, never null.
        /// </summary>
        public DataRowCollection FillLVFromDb(string TableName, int a_MaxRowsCount)
        {
            // The Open call is outside the try block. If the query fails, no rows are returned.
            conn.Open();
            DataSet Ds = new DataSet();
            OleDbDataAdapter MasterAdapter;

            try
            {
                MasterAdapter = new OleDbDataAdapter("Select TOP " + a_MaxRowsCount + " * From " + TableName + " Order by ID DESC", conn);
                MasterAdapter.Fill(Ds);
                conn.Close();
            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in FillLVfromDb: " + ex.Message);
                conn.Close();
            }
            // Fill adds no table when the query fails, hence the fallback to an empty table.
            DataTable MasterTable = Ds.Tables.Count > 0 ? Ds.Tables[0] : new DataTable();
            return MasterTable.Rows;
        }

        /// <summary>
        /// Adds a picture name to the JPG column of the event found by Key. With PreAlarm true, JPG
        /// replaces the stored value; otherwise the new value is old + "," + JPG, so "a.jpg"
        /// followed by "b.jpg" gives "a.jpg,b.jpg". The select uses TableName, but the update
        /// always goes to tblIN by the ID read from the first column.
        /// </summary>
        public void UpdateRecord(string TableName, string Key, string JPG, bool PreAlarm)
        {
            try
            {
                conn.Open();
                DataSet Ds = new DataSet();
                OleDbDataAdapter MasterAdapter;
                string ID;
                string jpgsAll = string.Empty;

                OleDbCommand select = new OleDbCommand("Select * From " + TableName + " Where [key] = ?", conn);
                AddParameter(select, Key);
                MasterAdapter = new OleDbDataAdapter(select);
                MasterAdapter.Fill(Ds);
                // The last row of all rows sharing this Key is updated. If there is no match, lastRow is
                // -1, so the indexer throws and the error is only logged.
                int lastRow = Ds.Tables[0].Rows.Count - 1;

                // Column 0 is ID, the first column in tblIN's DDL order.
                ID = Ds.Tables[0].Rows[lastRow].ItemArray[0].ToString();

                // If it's not prealarm, the jpgs string needs to already have a "," and the the current new jpg
                if (!PreAlarm)
                {
                    // Column 6 is JPG, counting ID, Time, Account, EventID, Source, Key, JPG in
                    // DDL order.
                    jpgsAll = Ds.Tables[0].Rows[lastRow].ItemArray[6].ToString() + ",";
                }
                jpgsAll += JPG;

                // ID is the autoincrement number read back from the row, so it is written into the
                // SQL text as is, while the picture list is bound as a parameter.
                OleDbCommand com = new OleDbCommand("update tblIN set [jpg]=? where [id]=" + ID, conn);
                AddParameter(com, jpgsAll);
                com.ExecuteNonQuery();

                conn.Close();
            }
            catch (Exception ex)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
                conf.DebugWriteText("Exeption in 'UpdateRecord(TableName,Key,JPG)' : " + ex.Message);
            }
        }

        /// <summary>
        /// Sets a single named column of the last row matching Key to FieldStringVal. FieldName is
        /// put into the SQL in brackets, and the value is bound as a parameter. The row lookup
        /// works as in the JPG overload, and the update again targets tblIN.
        /// </summary>
        public void UpdateRecord(string TableName, string Key, string FieldName, string FieldStringVal)
        {
            try
            {
                conn.Open();

                DataSet Ds = new DataSet();
                OleDbDataAdapter MasterAdapter;
                string ID;

                OleDbCommand select = new OleDbCommand("Select * From " + TableName + " Where [key] = ?", conn);
                AddParameter(select, Key);
                MasterAdapter = new OleDbDataAdapter(select);
                MasterAdapter.Fill(Ds);
                int lastRow = Ds.Tables[0].Rows.Count - 1;

                ID = Ds.Tables[0].Rows[lastRow].ItemArray[0].ToString();

                OleDbCommand com = new OleDbCommand("update tblIN set [" + FieldName + "]=? where [id]=" + ID, conn);
                AddParameter(com, FieldStringVal);
                com.ExecuteNonQuery();

                conn.Close();
            }
            catch (Exception ex)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
                conf.DebugWriteText("Exeption in 'UpdateRecord(TableName,Key,FieldName,FieldStringVal)' : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns every column of the last row matching Key, each turned into a string in table
        /// column order, so DBNull becomes "". The list is empty when no row matches or the query
        /// fails.
        /// </summary>
        public ArrayList GetRecord(string TableName, string Key)
        {
            ArrayList oneEvent = new ArrayList();
            try
            {
                conn.Open();

                DataSet Ds = new DataSet();
                OleDbDataAdapter MasterAdapter;

                OleDbCommand select = new OleDbCommand("Select * From " + TableName + " Where [key] = ?", conn);
                AddParameter(select, Key);
                MasterAdapter = new OleDbDataAdapter(select);
                MasterAdapter.Fill(Ds);
                conn.Close();

                if (Ds.Tables[0].Rows.Count > 0)
                {
                    int lastRow = Ds.Tables[0].Rows.Count - 1;

                    DataRow myDataRow = Ds.Tables[0].Rows[lastRow];
                    for (int i = 0; i < myDataRow.ItemArray.Length; i++)
                    {
                        oneEvent.Add(myDataRow[i].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
                conf.DebugWriteText("Exception in 'GetRecord(TableName,Key)': " + ex.Message);
            }
            return oneEvent;
        }

        /// <summary>
        /// Finds rows where FieldName equals Var and returns ReturnField from the last of them.
        /// When nothing matches, Var itself comes back so callers can use the input as a fallback;
        /// on any error the result is "".
        /// </summary>
        public string Query(string TableName, string FieldName, string Var, string ReturnField)
        {
            try
            {
                conn.Open();
                DataSet Ds = new DataSet();
                OleDbDataAdapter MasterAdapter;
                DataRow[] myDataRowArray;
                DataRow myDataRow;

                OleDbCommand select = new OleDbCommand("Select * From " + TableName + " Where [" + FieldName + "] = ?", conn);
                AddParameter(select, Var);
                MasterAdapter = new OleDbDataAdapter(select);
                MasterAdapter.Fill(Ds, TableName);
                conn.Close();

                DataTable dt = Ds.Tables[TableName];
                // Filters the fetched rows again in memory. Single quotes are doubled for the
                // DataTable expression, so O'Neil becomes 'O''Neil'.
                myDataRowArray = dt.Select("[" + FieldName + "] = '" + (Var ?? string.Empty).Replace("'", "''") + "'");

                if (myDataRowArray.Length < 1)
                    return Var; // no match found !
                                
                // When several rows match, the last one returned is used.
                myDataRow = myDataRowArray[myDataRowArray.Length - 1];
                return myDataRow[ReturnField].ToString();
            }
            catch (Exception ex)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();

                conf.DebugWriteText("Exeption in Qeury: " + ex.Message);
                return "";
            }
        }


        //////  AlarmviewUnits.mdb ////
        /* returns true if we were "Repeaters List", ututherwise no need to retrieve Repeaters List from Timer thread*/
        public bool WriteTimeStamp(string UnitID, DateTime TimeStamp, string LastEvent, string Status, string LastIP)
        {
            // Records a heartbeat for UnitID. If the stored query MyUpdateCHK returns a row,
            // MyUpdate runs with Status, LastEvent, LastIP and that row's ID, and the method
            // returns true when the row read had status "R". Otherwise a new Units row is added
            // with TimeStamp as LastConntact, the first LossTimeouts value as SecurityLevel and
            // Enable 'True'. TimeStamp is used only in the insert branch.
            bool ret = false;
            string insertSql = "";
            try
            {
                OleDbDataReader aReader = null;
                // A failed Open is ignored here. If the connection is still closed, ExecuteReader
                // throws and the outer catch logs it.
                try
                {
                    Units.Open();
                }
                catch
                {
                }

                OleDbCommand checkCommand = new OleDbCommand("MyUpdateCHK", Units);
                checkCommand.CommandType = CommandType.StoredProcedure;
                // OLE DB passes stored-procedure parameters in the order they are added, so this
                // order must match the query's parameter list.
                checkCommand.Parameters.AddWithValue("pUnitID", UnitID);
                aReader = checkCommand.ExecuteReader();
                if (aReader.Read())
                {
                    if (aReader["Status"].ToString() == "R")
                        ret = true;
                    OleDbCommand updateCommand = new OleDbCommand("MyUpdate", Units);
                    updateCommand.CommandType = CommandType.StoredProcedure;
                    updateCommand.Parameters.AddWithValue("pStatus", Status);
                    updateCommand.Parameters.AddWithValue("pLastEvent", LastEvent);
                    updateCommand.Parameters.AddWithValue("pLastIP", LastIP);
                    updateCommand.Parameters.AddWithValue("MyId", aReader["ID"].ToString());

                    updateCommand.ExecuteNonQuery();
                }
                else
                {
                    OleDbCommand select = new OleDbCommand("Select * From Units Where [UnitID] = ?", Units);
                    AddParameter(select, UnitID);
                    OleDbDataAdapter aOleDbAdapter = new OleDbDataAdapter(select);
                    // TimeStamp goes into the SQL text in the current culture's date format, and
                    // LossTimeouts.Values[0] goes in unquoted. insertSql is declared outside the
                    // try so the catch can log the statement.
                    insertSql = "INSERT INTO Units ([UnitID],[LastConntact],[LastEvent],[Status],[LastIP],[SecurityLevel],[Enable]) VALUES (?,'" + TimeStamp + "',?,?,?," + LossTimeouts.Values[0] + ",'True');";
                    aOleDbAdapter.InsertCommand = Units.CreateCommand();
                    aOleDbAdapter.InsertCommand.CommandText = insertSql;
                    AddParameter(aOleDbAdapter.InsertCommand, UnitID);
                    AddParameter(aOleDbAdapter.InsertCommand, LastEvent);
                    AddParameter(aOleDbAdapter.InsertCommand, Status);
                    AddParameter(aOleDbAdapter.InsertCommand, LastIP);
                    aOleDbAdapter.InsertCommand.ExecuteNonQuery();
                }
                Units.Close();
                return ret;
            }
            catch (Exception ex)
            {
                if (Units.State != ConnectionState.Closed)
                    Units.Close();
                // insertSql is still empty unless the insert branch was reached.
                conf.DebugWriteText("Exception in WriteTimestamp: " + insertSql + " \t " + ex.Message);
                return ret;
            }
        }

        /// <summary>
        /// Sets LastConntact of every unit row to TimeStamp, written into the SQL as its
        /// culture-formatted string. Doing so restarts the timeout that OutDatedUnits measures for
        /// all units.
        /// </summary>
        public void ResetAllTimes(DateTime TimeStamp)
        {
            try
            {
                OleDbCommand com = new OleDbCommand();
                com.Connection = Units;
                com.CommandText = "update Units set LastConntact = '" + TimeStamp + "';";

                Units.Open();
                com.ExecuteNonQuery();
                Units.Close();
            }
            catch (Exception x)
            {
                if (Units.State != ConnectionState.Closed)
                    Units.Close();
                conf.DebugWriteText("Exception in 'ResetAllTimes': " + x.Message);
            }
        }

        // Reset Security Level field after changing it on Receiver settings menu\form
        public void SetAllSecurityLevels(string TimeOut)
        {
            // SecurityLevel holds the minute count that OutDatedUnits compares with the time since
            // last contact, so this gives every unit the same loss timeout TimeOut.
            try
            {
                OleDbCommand com = new OleDbCommand();
                com.Connection = Units;
                com.CommandText = "update Units set SecurityLevel = '" + TimeOut + "';";

                Units.Open();
                com.ExecuteNonQuery();
                Units.Close();
            }
            catch (Exception ex)
            {
                if (Units.State != ConnectionState.Closed)
                    Units.Close();
                conf.DebugWriteText("Exception in 'SetAllSecurityLevels': " + ex.Message);
            }
        }

        /// <summary>
        /// Copies tblIN into a new table Events with SELECT INTO and leaves tblIN in place. If
        /// Events already exists, the statement fails and the error is only logged.
        /// </summary>
        public void RenameTable()
        {
            conn.Open();
            try
            {
                OleDbCommand com = new OleDbCommand("SELECT * INTO Events FROM tblIN", conn);
                com.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                conf.DebugWriteText(ex.Message);
            }
            if (conn.State != ConnectionState.Closed)
                conn.Close();
        }

        /// <summary>
        /// Scans enabled units with status 'U'. Each one whose LastConntact is at least
        /// SecurityLevel minutes old is added to the result and switched to 'R', so it is reported
        /// once until its status changes back. For example, last contact at 10:00 with
        /// SecurityLevel 15 is lost at 10:16, because 16 ≥ 15. An exception partway through ends
        /// the scan and returns the units found so far, whose status is already updated.
        /// </summary>
        public ArrayList OutDatedUnits()
        {
            ArrayList LostList = new ArrayList();
            try
            {
                OleDbCommand com = new OleDbCommand();
                com.Connection = Units;

                DataSet ds = new DataSet();
                Units.Open();
                OleDbDataAdapter myOleDbAdapter = new OleDbDataAdapter("Select * From Units Where [Status] = 'U' AND [Enable] = 'True' ;", Units);
                myOleDbAdapter.Fill(ds);

                if (ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // The cast needs a Date/Time value in LastConntact; a DBNull there throws
                        // into the catch.
                        DateTime dt = (DateTime)(ds.Tables[0].Rows[i]["LastConntact"]);
                        TimeSpan ts = DateTime.Now.Subtract(dt);
                        if (ts.TotalMinutes >= double.Parse((ds.Tables[0].Rows[i]["SecurityLevel"]).ToString()))
                        {
                            LostList.Add(ds.Tables[0].Rows[i]["UnitID"]);
                            // Reuses com on the connection that is already open; the numeric ID is
                            // written into the SQL text.
                            com.CommandText = "update Units set [Status] = 'R' Where [ID] = " + ds.Tables[0].Rows[i]["ID"] + " ;";
                            com.ExecuteNonQuery();
                        }
                    }
                }
                Units.Close();
            }
            catch (Exception ex)
            {
                if (Units.State != ConnectionState.Closed)
                    Units.Close();
                conf.DebugWriteText(ex.Message);
            }
            return LostList;
        }

        // Used in UnitsTimer_ElapsedEventHandler for keeping LastEvent & LastContact updated for "Not Supported Units"
        public bool CheckAndUpdateLastAccountAndEvent(string AccountID, string Event)
        {
            bool bNewEvent = true;    // If LastEvent!=InputEvent return true, else false

            DataSet ds = new DataSet(); 
            try
            {
                Units.Open();
                OleDbCommand select = new OleDbCommand("Select LastEvent From Units Where UnitID = ? ", Units);
                AddParameter(select, AccountID);
                OleDbDataAdapter myOleDbAdapter = new OleDbDataAdapter(select);
                myOleDbAdapter.Fill(ds);

                // No row for AccountID means the account is new, so a row is added and the event
                // counts as new.
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    // Account doesn't exists in Units table, insert a new row
                    myOleDbAdapter.InsertCommand = new OleDbCommand("INSERT INTO Units ([UnitID],[LastConntact],[LastEvent],[Status],[LastIP],[SecurityLevel],[Enable]) VALUES (?,'" + DateTime.Now + "',?,'U','127.0.0.1'," + LossTimeouts.Values[0] + ",'True')", Units);
                    AddParameter(myOleDbAdapter.InsertCommand, AccountID);
                    AddParameter(myOleDbAdapter.InsertCommand, Event);
                    myOleDbAdapter.InsertCommand.ExecuteNonQuery();
                }
                else
                {
                    // Account Exists, check if changed "LastEvent"
                    if (!ds.Tables[0].Rows[0]["LastEvent"].Equals(Event))
                    {
                        //LastEvent has changed - UPDATE LastEvent
                        myOleDbAdapter.UpdateCommand = new OleDbCommand("UPDATE Units SET LastEvent = ? WHERE UnitID=?", Units);
                        // Reached when the stored LastEvent differs, including when it is DBNull,
                        // since DBNull never Equals a string.
                        AddParameter(myOleDbAdapter.UpdateCommand, Event);
                        AddParameter(myOleDbAdapter.UpdateCommand, AccountID);
                        myOleDbAdapter.UpdateCommand.ExecuteNonQuery();
                    }
                    else
                    {
                        bNewEvent = false;
                    }

                }
             }
            catch{}
            finally
            {
                // Runs on both success and the silent catch, so the units connection never stays
                // open after this method.
                Units.Close();
            }

            return bNewEvent;
        }

        // Used after sending a Two way UDP cmd packet
        public void AddTwoWayCommand(string a_AccountID, string a_GprsSeqNumber, string a_CmdSeqNumber, string a_CmdCode, string a_CmdData, TTwoWayAck a_Ack)
        {
            // Logs a sent two-way command with an empty Reply and the current time,
            // culture-formatted, as TimeSent. The ack value is written as four uppercase hex
            // digits, so 1 gives "0001" and 255 gives "00FF". Both sequence numbers lose their
            // leading zeros, so "0042" is stored as "42" and "0000" as "". That is the form the
            // ack, reply and retry lookups use when they trim their own input.
            try
            {
                // format ack as 4 hex digits
                string ackStr = ((int)a_Ack).ToString("X4");

                // trim left '0' the right way
                string gprsSeqNumStr;
                // Only the GPRS number is null-checked; a null is stored as "". A null command
                // sequence number throws, and the catch logs it.
                if (a_GprsSeqNumber != null)
                    gprsSeqNumStr = a_GprsSeqNumber.TrimStart(new char[] { '0' });
                else
                    gprsSeqNumStr = string.Empty;

                Units.Open();
                OleDbDataAdapter mDA = new OleDbDataAdapter();
                mDA.InsertCommand = new OleDbCommand("INSERT INTO Commands ([AccountID],[GprsSeqNum],[CmdSeqNum],[CmdCode],[CmdData],[TimeSent],[Ack]) VALUES (?,?,?,?,?,'" + System.DateTime.Now + "',?)", Units);
                AddParameter(mDA.InsertCommand, a_AccountID);
                AddParameter(mDA.InsertCommand, gprsSeqNumStr);
                AddParameter(mDA.InsertCommand, a_CmdSeqNumber.TrimStart(new char[] { '0' }));
                AddParameter(mDA.InsertCommand, a_CmdCode);
                AddParameter(mDA.InsertCommand, a_CmdData);
                AddParameter(mDA.InsertCommand, ackStr);
                mDA.InsertCommand.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in Add2WayCommand: " + ex.Message);
            }
            finally
            {
                Units.Close();
            }
        }
        // Used when receiving a UDP AckType2 packet from receiver
        public void AddTwoWayAck(string a_AccountID, string a_GprsSeqNumber, string a_AckStr)
        {
            // Sets Ack on the command with the highest ID for this account and GPRS sequence
            // number. Trimming makes "007" match the stored "7". When no row matches, nothing
            // changes.
            string id = string.Empty;

            try
            {
                Units.Open();

                OleDbCommand select = new OleDbCommand("SELECT [ID] From Commands Where [AccountID] = ? AND [GprsSeqNum] = ? ORDER BY [ID] DESC", Units);
                AddParameter(select, a_AccountID);
                AddParameter(select, a_GprsSeqNumber.TrimStart(new char[]{'0'}));
                OleDbDataAdapter mDA = new OleDbDataAdapter(select);
                OleDbDataReader reader = mDA.SelectCommand.ExecuteReader();

                // Only the first row is read, the highest ID because of ORDER BY ... DESC. The ID
                // field is cast to int, which fits the autoincrement Long column.
                if (reader.Read())
                {
                    // get ID of the row to update.
                    id = ((int)reader["ID"]).ToString();
                    // Update Ack field
                    mDA.InsertCommand = new OleDbCommand("UPDATE Commands SET [Ack] = ? WHERE [ID] = " + id, Units);
                    // InsertCommand only holds the UPDATE here; it is run directly and never
                    // through the adapter.
                    AddParameter(mDA.InsertCommand, a_AckStr);
                    mDA.InsertCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in InsertTwoWayAck: " + ex.Message);
            }
            finally
            {
                Units.Close();
            }

        }

        // Used when receiving a UDP AckType3 (Reply Packet) packet from receiver
        public void InsertTwoWayReply(string a_AccountID, string a_CmdSeqNumber, string a_ReplyCode)
        {
            // Uses the same newest-row lookup by account and command sequence number, and replaces
            // Reply with a_ReplyCode.
            string id = string.Empty;

            try
            {
                Units.Open();

                OleDbCommand select = new OleDbCommand("SELECT [ID] From Commands Where [AccountID] = ? AND [CmdSeqNum] = ? ORDER BY [ID] DESC", Units);
                AddParameter(select, a_AccountID);
                AddParameter(select, a_CmdSeqNumber.TrimStart(new char[]{'0'}));
                OleDbDataAdapter mDA = new OleDbDataAdapter(select);
                OleDbDataReader reader = mDA.SelectCommand.ExecuteReader();

                if (reader.Read())
                {
                    // get ID of the row to update.
                    id = ((int)reader["ID"]).ToString();
                    // Update Reply field
                    mDA.UpdateCommand = new OleDbCommand("UPDATE Commands SET [Reply] = ? WHERE [ID] = " + id, Units);
                    AddParameter(mDA.UpdateCommand, a_ReplyCode);
                    mDA.UpdateCommand.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in InsertTwoWayReply: " + ex.Message);
            }
            finally
            {
                Units.Close();
            }

        }

        // Used when receiving a UDP AckType3 (Reply Packet) packet from receiver (for DATA ack packets)
        public void AddTwoWayReply(string a_AccountID, string a_CmdSeqNumber, string a_ReplyData)
        {
            // Appends a_ReplyData to the Reply of the newest matching command, with ", " in
            // between. An empty or DBNull Reply gets no separator, so "A" then "B" gives "A", then
            // "A, B".
            string id = string.Empty;

            try
            {
                Units.Open();

                OleDbCommand select = new OleDbCommand("SELECT [ID], [Reply] From Commands Where [AccountID] = ? AND [CmdSeqNum] = ? ORDER BY [ID] DESC", Units);
                AddParameter(select, a_AccountID);
                AddParameter(select, a_CmdSeqNumber.TrimStart(new char[]{'0'}));
                OleDbDataAdapter mDA = new OleDbDataAdapter(select);
                OleDbDataReader reader = mDA.SelectCommand.ExecuteReader();

                if (reader.Read())
                {
                    // DBNull.ToString() gives "", so a command with no reply yet takes the
                    // IsNullOrEmpty branch.
                    string currentReply = reader["Reply"].ToString();
                    if(!string.IsNullOrEmpty(currentReply)) {
                        currentReply += ", ";
                    }

                    // get ID of the row to update.
                    id = ((int)reader["ID"]).ToString();
                    currentReply += a_ReplyData;
                    // Update Reply field
                    mDA.UpdateCommand = new OleDbCommand("UPDATE Commands SET [Reply] = ? WHERE [ID] = " + id, Units);
                    AddParameter(mDA.UpdateCommand, currentReply);
                    mDA.UpdateCommand.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in AddTwoWayReply: " + ex.Message);
            }
            finally
            {
                Units.Close();
            }

        }

        /// <summary>
        /// Uses the same newest-row lookup and writes a_RetryCount into the RetryCount column. The
        /// select is built before Open because the connection only has to be open when the command
        /// runs.
        /// </summary>
        public void InsertRetryCount(string a_AccountID, string a_CmdSeqNumber, string a_RetryCount)
        {
            string id = string.Empty;

            try
            {
                OleDbCommand select = new OleDbCommand("SELECT [ID] From Commands Where [AccountID] = ? AND [CmdSeqNum] = ? ORDER BY [ID] DESC", Units);
                AddParameter(select, a_AccountID);
                AddParameter(select, a_CmdSeqNumber.TrimStart(new char[]{'0'}));
                OleDbDataAdapter mDA = new OleDbDataAdapter(select);
                Units.Open();

                OleDbDataReader reader = mDA.SelectCommand.ExecuteReader();

                if (reader.Read())
                {
                    // get ID of the row to update.
                    id = ((int)reader["ID"]).ToString();
                    // Update RetryCount field
                    mDA.UpdateCommand = new OleDbCommand("UPDATE Commands SET [RetryCount] = ? WHERE [ID] = " + id, Units);
                    AddParameter(mDA.UpdateCommand, a_RetryCount.ToString());
                    mDA.UpdateCommand.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in InsertRetryCount: " + ex.Message);
            }
            finally
            {
                Units.Close();
            }

        }

        /// <summary>
        /// Adds the last tblIN ID to the last Commands ID, starting from -1. For example, 120 and
        /// 35 give 155. If only tblIN returns a number, the result is that ID; if only Commands
        /// does, it is that ID minus 1; if neither does, it stays -1.
        /// </summary>
        public int getNextSequenceNumber()
        {
            int seqNumber = -1;
            try
            {
                OleDbDataAdapter mDAUnits = new OleDbDataAdapter("SELECT LAST(ID) From Commands", Units);
                OleDbDataAdapter mDATblIN = new OleDbDataAdapter("SELECT LAST(ID) From tblIN", conn);

                // One ID is read from each file, so both connections are open at once; the finally
                // closes both even if one Open failed.
                Units.Open();
                conn.Open();
                
                // An empty table yields DBNull rather than an int, so the is-int checks leave that
                // side out of the sum.
                object retVal = mDATblIN.SelectCommand.ExecuteScalar();
                if (retVal != null && retVal is int)
                {
                    seqNumber = (int)retVal;
                }

                retVal = mDAUnits.SelectCommand.ExecuteScalar();
                if (retVal != null && retVal is int)
                {
                    seqNumber += (int)retVal;
                }
                
            }
            catch (Exception ex)
            {
                conf.DebugWriteText("Exception in getSequenceNumber: " + ex.Message);
            }
            finally
            {
                Units.Close();
                conn.Close();
            }

            return seqNumber;
        }

        /// <summary>
        /// Returns all units ordered by UnitID, or a DataSet with no tables if the query fails.
        /// </summary>
        public DataSet getAllUnits()
        {
            return getRequestResults("SELECT UnitID, LastConntact, LastEvent, LastIp FROM Units ORDER BY UnitID ASC", Units);
        }

        /// <summary>
        /// The leading % makes LIKE match any UnitID that ends with the given text, so "123"
        /// matches "00000123".
        /// </summary>
        public DataSet getUnitInfo(string a_AccountId)
        {
            return getRequestResults("SELECT UnitID, LastConntact, LastEvent, LastIp FROM Units WHERE UnitID LIKE ?", Units, "%" + a_AccountId);
        }

        /// <summary>
        /// The account is left-padded with zeros to 8 characters, so "123" becomes "00000123". It
        /// therefore only matches rows whose AccountID was stored in that padded form. Up to
        /// a_MaxCommandCount commands are returned, newest first.
        /// </summary>
        public DataSet getCommands(string a_Account, int a_MaxCommandCount)
        {
            return getRequestResults("SELECT TOP " + a_MaxCommandCount + " CmdCode, TimeSent, Ack, Reply FROM Commands WHERE AccountID = ? ORDER BY ID DESC", Units, a_Account.PadLeft(8, '0'));
        }

        /// <summary>
        /// Binds a_Values in order to the '?' placeholders, opens the given connection, fills a new
        /// DataSet and closes the connection again. On error the DataSet comes back with no tables,
        /// so callers must check Tables.Count before indexing.
        /// </summary>
        private DataSet getRequestResults(string a_SqlRequest, OleDbConnection a_Connection, params object[] a_Values)
        {
            OleDbCommand command = new OleDbCommand(a_SqlRequest, a_Connection);
            foreach (object value in a_Values)
            {
                AddParameter(command, value);
            }
            DataSet MasterDs = new DataSet();

            try
            {
                OleDbDataAdapter MasterAdapter = new OleDbDataAdapter(command);
                a_Connection.Open();
                MasterAdapter.Fill(MasterDs);
                a_Connection.Close();
            }
            catch (Exception ex)
            {
                if (a_Connection.State != ConnectionState.Closed)
                    a_Connection.Close();
                conf.DebugWriteText(ex.Message);
            }

            return MasterDs;
        }

        /// <summary>
        /// Returns the last row matching Key, or null when nothing matches or the query fails.
        /// </summary>
        public DataRow GetRow(string TableName, string Key)
        {
            DataRow row = null;
            try
            {
                conn.Open();

                DataSet Ds = new DataSet();
                OleDbDataAdapter MasterAdapter;

                OleDbCommand select = new OleDbCommand("Select * From " + TableName + " Where [key] = ?", conn);
                AddParameter(select, Key);
                MasterAdapter = new OleDbDataAdapter(select);
                MasterAdapter.Fill(Ds);
                conn.Close();

                if (Ds.Tables != null && Ds.Tables.Count > 0 &&
                    Ds.Tables[0].Rows != null && Ds.Tables[0].Rows.Count > 0)
                {
                    row = Ds.Tables[0].Rows[Ds.Tables[0].Rows.Count - 1];
                }
            }
            catch (Exception ex)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
                conf.DebugWriteText("Exception in GetRow: " + ex.Message);
            }
            return row;
        }

    }
}
