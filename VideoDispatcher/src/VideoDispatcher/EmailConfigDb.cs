/*
 * Reads and writes per-account e-mail notification settings in the Config.mdb Access file beside
 * the executable, through the Jet OLE DB provider. Every method opens its own connection, runs
 * parameterized commands and closes the connection in finally. Failures are logged through
 * ConfigDB.DebugWriteText and become a neutral result instead of an exception. Contacts are stored
 * with a 1-based ContactNo that maps to the 0-based Contacts array, so reading and saving use the
 * same numbering.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;

namespace VideoDispatcher
{
    /// <summary>
    /// Per-account e-mail settings, kept in Config.mdb beside the receiver settings:
    /// EmailAccounts (one row per account), EmailContacts (ContactsCount rows per account) and
    /// EmailEventGroups (the report group of each Contact-ID code).
    /// </summary>
    public class EmailConfigDb
    {
        /// <summary>
        /// Contacts per account, one for each contact box of EmailForm.
        /// </summary>
        public static int ContactsCount = 6;

        /// <summary>
        /// Built from Application.StartupPath, so the file is looked up in the executable's folder,
        /// not the working directory.
        /// </summary>
        string conString = "Provider=Microsoft.JET.OLEDB.4.0;data source=" + Application.StartupPath + "\\Config.mdb";
        ConfigDB conf;

        public EmailConfigDb(ConfigDB a_conf)
        {
            conf = a_conf;
        }

        /// <summary>
        /// Reads the account's settings and contacts. AccountId stays null when the account has no
        /// record; Contacts always holds ContactsCount entries.
        /// </summary>
        public EmailAccountData getAccountData(string a_AccountId)
        {
            EmailAccountData account = new EmailAccountData();
            // The array is sized before any query, so callers always get ContactsCount contacts
            // with empty e-mails, even when the account row or the database is missing.
            account.Contacts = new EmailContactData[ContactsCount];
            for (int i = 0; i < ContactsCount; i++)
            {
                account.Contacts[i].Email = string.Empty;
            }

            OleDbConnection conn = new OleDbConnection(conString);
            try
            {
                conn.Open();
                OleDbCommand cmd = new OleDbCommand("SELECT * FROM EmailAccounts WHERE [AccountId]=?", conn);
                // OLE DB uses positional ? markers: parameter names are ignored, and the order of
                // the AddWithValue calls must match the markers.
                cmd.Parameters.AddWithValue("?", a_AccountId);
                OleDbDataReader reader = cmd.ExecuteReader();
                // Only the first matching row is used. With no row, AccountId stays null and the
                // flags keep their default values.
                if (reader.Read())
                {
                    account.AccountId = reader["AccountId"].ToString();
                    account.sendEmails = Convert.ToBoolean(reader["SendEmails"]);
                    account.sendAlarmReport = Convert.ToBoolean(reader["SendAlarm"]);
                    account.sendAlarmRestoreReport = Convert.ToBoolean(reader["SendAlarmRestore"]);
                    account.sendArmDisarmReport = Convert.ToBoolean(reader["SendArmDisarm"]);
                    account.sendPowerReport = Convert.ToBoolean(reader["SendPower"]);
                    account.sendServiceReport = Convert.ToBoolean(reader["SendService"]);
                }
                reader.Close();

                cmd = new OleDbCommand("SELECT * FROM EmailContacts WHERE [AccountId]=?", conn);
                cmd.Parameters.AddWithValue("?", a_AccountId);
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // ContactNo 1 maps to index 0. A number outside 1..ContactsCount throws; the
                    // exception is logged and the contacts read before it are returned.
                    int i = Convert.ToInt32(reader["ContactNo"]) - 1;
                    account.Contacts[i].Email = reader["Email"].ToString();
                    account.Contacts[i].sendEventReport = Convert.ToBoolean(reader["SendEventReport"]);
                    account.Contacts[i].sendVisualReport = Convert.ToBoolean(reader["SendVisualReport"]);
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // The partly filled account is still returned to the caller.
                conf.DebugWriteText("EmailConfigDb.getAccountData throwed an exception: " + e.Message);
            }
            finally
            {
                conn.Close();
            }
            return account;
        }

        /// <summary>
        /// Replaces the account's record and its contacts. True when all was saved.
        /// </summary>
        public bool saveAccountData(EmailAccountData a_Account)
        {
            bool bSaveStatus = false;
            OleDbConnection conn = new OleDbConnection(conString);
            try
            {
                conn.Open();
                // The contact rows are deleted first, then the account row, and everything is
                // inserted again. Each statement commits on its own, so after an exception the
                // steps already done stay applied and false is returned.
                OleDbCommand cmd = new OleDbCommand("DELETE FROM EmailContacts WHERE [AccountId]=?", conn);
                cmd.Parameters.AddWithValue("?", a_Account.AccountId);
                cmd.ExecuteNonQuery();

                // Only the text changes, so the AccountId parameter from the previous DELETE is
                // reused.
                cmd.CommandText = "DELETE FROM EmailAccounts WHERE [AccountId]=?";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "INSERT INTO EmailAccounts ([AccountId],[SendEmails],[SendAlarm],[SendAlarmRestore],[SendArmDisarm],[SendPower],[SendService]) VALUES (?,?,?,?,?,?,?)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("?", a_Account.AccountId);
                cmd.Parameters.AddWithValue("?", a_Account.sendEmails);
                cmd.Parameters.AddWithValue("?", a_Account.sendAlarmReport);
                cmd.Parameters.AddWithValue("?", a_Account.sendAlarmRestoreReport);
                cmd.Parameters.AddWithValue("?", a_Account.sendArmDisarmReport);
                cmd.Parameters.AddWithValue("?", a_Account.sendPowerReport);
                cmd.Parameters.AddWithValue("?", a_Account.sendServiceReport);
                cmd.ExecuteNonQuery();

                cmd.CommandText = "INSERT INTO EmailContacts ([AccountId],[ContactNo],[Email],[SendEventReport],[SendVisualReport]) VALUES (?,?,?,?,?)";
                // Every array entry is written, including ones with an empty e-mail. ContactNo i +
                // 1 matches the - 1 applied when reading.
                for (int i = 0; i < a_Account.Contacts.Length; i++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("?", a_Account.AccountId);
                    cmd.Parameters.AddWithValue("?", i + 1);
                    cmd.Parameters.AddWithValue("?", a_Account.Contacts[i].Email);
                    cmd.Parameters.AddWithValue("?", a_Account.Contacts[i].sendEventReport);
                    cmd.Parameters.AddWithValue("?", a_Account.Contacts[i].sendVisualReport);
                    cmd.ExecuteNonQuery();
                }
                bSaveStatus = true;
            }
            catch (Exception e)
            {
                conf.DebugWriteText("EmailConfigDb.saveAccountData throwed an exception: " + e.Message);
            }
            finally
            {
                conn.Close();
            }
            return bSaveStatus;
        }

        /// <summary>
        /// The report group of a Contact-ID code: "Alarm", "Restore", "Arm/Disarm", "Power" or
        /// "Service"; an empty string when the code has no group.
        /// </summary>
        public string getEventGroup(string a_EventId)
        {
            string group = string.Empty;
            OleDbConnection conn = new OleDbConnection(conString);
            try
            {
                conn.Open();
                OleDbCommand cmd = new OleDbCommand("SELECT [GroupName] FROM EmailEventGroups WHERE [Code]=?", conn);
                cmd.Parameters.AddWithValue("?", a_EventId);
                object value = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches and DBNull when GroupName is
                // empty in the row; both leave the empty string. Errors also return the empty
                // string.
                if (value != null && value != DBNull.Value)
                    group = value.ToString();
            }
            catch (Exception e)
            {
                conf.DebugWriteText("EmailConfigDb.getEventGroup throwed an exception: " + e.Message);
            }
            finally
            {
                conn.Close();
            }
            return group;
        }
    }
}
