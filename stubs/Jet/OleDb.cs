// Stand-in for the Jet engine behind System.Data.OleDb (Provider=Microsoft.JET.OLEDB.4.0, Access .mdb
// files): the OleDb classes the receiver calls, handing the work to SQLite through Mono.Data.Sqlite.
// The .mdb files are SQLite databases. What Jet does that the receiver relies on is done here: ?
// parameters bound in order whatever their names, TOP n, LAST(col), Now(), AUTOINCREMENT(1, 1),
// text(n), MEMO, ALTER TABLE .. ALTER COLUMN, SELECT * INTO, text compares that ignore case (the
// columns are made COLLATE NOCASE), Date/Time columns read back as DateTime, counters as Int32, and
// saved queries run by name (CommandType.StoredProcedure) from the file's SavedQueries table.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Opens the .mdb named by the connection string as SQLite and sends every command through
    /// JetSql; readers enlist with their connection so that Close ends them before the file is
    /// shut.
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(JetLast));
            SqliteFunction.RegisterFunction(typeof(JetNow));
        }

        string connectionString;
        internal SqliteConnection Sqlite;
        internal List<OleDbDataReader> Readers = new List<OleDbDataReader>();

        public OleDbConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public ConnectionState State
        {
            get { return Sqlite == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        // "data source=" of the connection string, with Windows separators mapped.
        internal static string DataSource(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("data source", StringComparison.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim().Replace('\\', '/');
            }
            throw new ArgumentException("No data source in the connection string.");
        }

        internal static SqliteConnection OpenFile(string connectionString)
        {
            string path = DataSource(connectionString);
            if (!File.Exists(path))
                throw new InvalidOperationException("Could not find file '" + path + "'.");
            SqliteConnection c = new SqliteConnection("Data Source=" + path + ";FailIfMissing=True");
            c.Open();
            return c;
        }

        public void Open()
        {
            if (Sqlite != null)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            Sqlite = OpenFile(connectionString);
        }

        public void Close()
        {
            foreach (OleDbDataReader r in Readers.ToArray())
                r.Close();
            if (Sqlite != null)
                Sqlite.Dispose();
            Sqlite = null;
        }

        public void Dispose()
        {
            Close();
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(null, this);
        }
    }

    public class OleDbParameter
    {
        public string ParameterName;
        public object Value;
    }

    public class OleDbParameterCollection
    {
        internal List<OleDbParameter> List = new List<OleDbParameter>();

        public int Count { get { return List.Count; } }

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter p = new OleDbParameter();
            p.ParameterName = parameterName;
            p.Value = value;
            List.Add(p);
            return p;
        }

        public void Clear()
        {
            List.Clear();
        }
    }

    public class OleDbCommand : IDisposable
    {
        public string CommandText;
        public CommandType CommandType = CommandType.Text;
        public OleDbConnection Connection;
        OleDbParameterCollection parameters = new OleDbParameterCollection();

        public OleDbCommand() { }
        public OleDbCommand(string cmdText) { CommandText = cmdText; }
        public OleDbCommand(string cmdText, OleDbConnection connection) { CommandText = cmdText; Connection = connection; }

        public OleDbParameterCollection Parameters { get { return parameters; } }

        // Jet SQL to SQLite: the command and the values of its ? marks, in order.
        SqliteCommand Prepare()
        {
            if (Connection == null || Connection.Sqlite == null)
                throw new InvalidOperationException("The command requires an open and available Connection.");
            string sql = CommandText;
            List<object> values = new List<object>();
            foreach (OleDbParameter p in parameters.List)
                values.Add(p.Value);
            if (CommandType == CommandType.StoredProcedure)
                sql = JetSql.SavedQuery(Connection.Sqlite, CommandText, ref values);
            SqliteCommand cmd = Connection.Sqlite.CreateCommand();
            cmd.CommandText = JetSql.Translate(sql);
            foreach (object v in values)
            {
                SqliteParameter sp = new SqliteParameter();
                sp.Value = v ?? DBNull.Value;
                cmd.Parameters.Add(sp);
            }
            return cmd;
        }

        public int ExecuteNonQuery()
        {
            Match alter = JetSql.AlterColumn.Match(CommandText ?? "");
            if (alter.Success && Connection != null && Connection.Sqlite != null)
                return JetSql.AlterColumnType(Connection.Sqlite, alter);
            using (SqliteCommand cmd = Prepare())
                return cmd.ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            SqliteCommand cmd = Prepare();
            return new OleDbDataReader(cmd, cmd.ExecuteReader(), Connection);
        }

        public object ExecuteScalar()
        {
            using (OleDbDataReader r = ExecuteReader())
                return r.Read() ? r.GetValue(0) : null;
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the real OleDbCommand releases its resources.
        /// Here each SqliteCommand is instead disposed by ExecuteNonQuery's using block or by its
        /// reader's Close.
        /// </summary>
        public void Dispose() { }
    }

    public class OleDbDataReader : IDisposable
    {
        SqliteCommand command;
        SqliteDataReader reader;
        OleDbConnection connection;

        internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader, OleDbConnection connection)
        {
            this.command = command;
            this.reader = reader;
            this.connection = connection;
            connection.Readers.Add(this);
        }

        public int FieldCount { get { return reader.FieldCount; } }
        public bool Read() { return reader.Read(); }
        public string GetName(int i) { return reader.GetName(i); }

        public int GetOrdinal(string name)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            throw new IndexOutOfRangeException(name);
        }

        public object this[int i] { get { return GetValue(i); } }
        public object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        // The column's Jet type: Date/Time, Long/counter (Int32), Double or Text.
        internal Type JetType(int i)
        {
            string decl = reader.GetDataTypeName(i).ToUpperInvariant();
            if (decl.Contains("DATE") || decl.Contains("TIME")) return typeof(DateTime);
            if (decl.Contains("INT")) return typeof(int);
            if (decl.Contains("REAL") || decl.Contains("FLOA") || decl.Contains("DOUB")) return typeof(double);
            if (decl.Contains("TEXT") || decl.Contains("CHAR") || decl == "STRING") return typeof(string);
            return typeof(object);
        }

        public object GetValue(int i)
        {
            if (reader.IsDBNull(i))
                return DBNull.Value;
            if (JetType(i) == typeof(DateTime))
            {
                // Jet keeps dates as dates; the receiver writes them as text of its culture.
                string text = reader.GetString(i);
                DateTime dt;
                if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                    return dt;
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            }
            object v = reader.GetValue(i);
            if (v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue)
                return (int)(long)v;
            return v;
        }

        public void Close()
        {
            if (!connection.Readers.Remove(this))
                return;
            reader.Dispose();
            command.Dispose();
        }

        public void Dispose() { Close(); }
    }

    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand;
        public OleDbCommand InsertCommand;
        public OleDbCommand UpdateCommand;

        public OleDbDataAdapter() { }
        public OleDbDataAdapter(OleDbCommand selectCommand) { SelectCommand = selectCommand; }
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            SelectCommand = new OleDbCommand(selectCommandText, selectConnection);
        }

        public int Fill(DataSet dataSet)
        {
            return Fill(dataSet, "Table");
        }

        // As with ADO.NET, a closed connection is opened for the fill and closed again.
        public int Fill(DataSet dataSet, string srcTable)
        {
            OleDbConnection c = SelectCommand.Connection;
            bool wasClosed = c.State == ConnectionState.Closed;
            if (wasClosed)
                c.Open();
            try
            {
                DataTable table = dataSet.Tables.Contains(srcTable) ? dataSet.Tables[srcTable] : dataSet.Tables.Add(srcTable);
                int rows = 0;
                using (OleDbDataReader r = SelectCommand.ExecuteReader())
                {
                    int[] ordinals = new int[r.FieldCount];
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        string name = r.GetName(i);
                        if (!table.Columns.Contains(name))
                            table.Columns.Add(name, r.JetType(i));
                        ordinals[i] = table.Columns.IndexOf(name);
                    }
                    while (r.Read())
                    {
                        DataRow row = table.NewRow();
                        for (int i = 0; i < ordinals.Length; i++)
                            row[ordinals[i]] = r.GetValue(i);
                        table.Rows.Add(row);
                        rows++;
                    }
                }
                table.AcceptChanges();
                return rows;
            }
            finally
            {
                if (wasClosed)
                    c.Close();
            }
        }
    }

    // Jet's SQL dialect, as far as the receiver writes it, put into SQLite's.
    static class JetSql
    {
        const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        internal static readonly Regex AlterColumn = new Regex(@"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ALTER\s+COLUMN\s+\[?(\w+)\]?\s+(.+?)\s*;?\s*$", Opt);
        static readonly Regex SelectInto = new Regex(@"^\s*SELECT\s+(.+?)\s+INTO\s+(\[?\w+\]?)\s+FROM\s+(.+)$", Opt);
        static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.+)$", Opt);
        static readonly Regex Ddl = new Regex(@"^\s*(CREATE|ALTER)\s+TABLE\b", Opt);
        static readonly Regex Params = new Regex(@"^\s*PARAMETERS\s+(.+?);\s*(.+)$", Opt);

        internal static string Translate(string sql)
        {
            sql = sql.Trim().TrimEnd(';').Trim();
            Match m = SelectInto.Match(sql);
            if (m.Success)
                return "CREATE TABLE " + m.Groups[2].Value + " AS SELECT " + m.Groups[1].Value + " FROM " + m.Groups[3].Value;
            m = Top.Match(sql);
            if (m.Success)
                return "SELECT " + m.Groups[2].Value + " LIMIT " + m.Groups[1].Value;
            if (Ddl.IsMatch(sql))
                return ColumnTypes(sql);
            return sql;
        }

        static string ColumnTypes(string ddl)
        {
            // Unlike Jet, this stub ignores the (seed, increment) pair, so AUTOINCREMENT(5, 2)
            // still counts from 1 by 1. It also makes the counter the table's primary key, which
            // Jet does not.
            ddl = Regex.Replace(ddl, @"\b(AUTOINCREMENT|COUNTER)\s*(\(\s*\d+\s*,\s*\d+\s*\))?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            // SQLite does not enforce the n of TEXT(n), so a longer value is stored whole, while
            // Jet refuses text too long for the field.
            ddl = Regex.Replace(ddl, @"\bTEXT\s*\(\s*(\d+)\s*\)", "TEXT($1) COLLATE NOCASE", RegexOptions.IgnoreCase);
            return Regex.Replace(ddl, @"\bMEMO\b", "TEXT COLLATE NOCASE", RegexOptions.IgnoreCase);
        }

        // A saved query's SQL as Access keeps it: "PARAMETERS a Text ( 255 ), b Long; <statement>"
        // whose [a], [b] take the command's values by position in the PARAMETERS list.
        internal static string SavedQuery(SqliteConnection c, string name, ref List<object> values)
        {
            string sql;
            using (SqliteCommand q = c.CreateCommand())
            {
                q.CommandText = "SELECT SQL FROM SavedQueries WHERE Name = ?";
                q.Parameters.Add(new SqliteParameter(DbType.String, (object)name));
                sql = q.ExecuteScalar() as string;
            }
            if (sql == null)
                throw new InvalidOperationException("The Microsoft Jet database engine cannot find the input table or query '" + name + "'.");
            Match m = Params.Match(sql);
            if (!m.Success)
                return sql;
            List<string> names = new List<string>();
            foreach (string decl in m.Groups[1].Value.Split(','))
                names.Add(decl.Trim().Split(' ')[0]);
            List<object> given = values, ordered = new List<object>();
            string body = Regex.Replace(m.Groups[2].Value, @"\[(\w+)\]", delegate(Match p)
            {
                int i = names.FindIndex(delegate(string n) { return n.Equals(p.Groups[1].Value, StringComparison.OrdinalIgnoreCase); });
                if (i < 0)
                    return p.Value;
                // A parameter with no value at its position is bound as null here, while Jet
                // refuses to run the query for want of a value.
                ordered.Add(i < given.Count ? given[i] : null);
                return "?";
            });
            values = ordered;
            return body;
        }

        // ALTER COLUMN to a new type: SQLite keeps any value in any column, so only the declared type
        // in the table's schema changes (SQLite's documented writable_schema procedure).
        internal static int AlterColumnType(SqliteConnection c, Match alter)
        {
            string table = alter.Groups[1].Value, column = alter.Groups[2].Value;
            string type = ColumnTypes(alter.Groups[3].Value);
            using (SqliteCommand cmd = c.CreateCommand())
            using (SqliteTransaction tr = c.BeginTransaction())
            {
                cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = ? COLLATE NOCASE";
                cmd.Parameters.Add(new SqliteParameter(DbType.String, (object)table));
                string create = cmd.ExecuteScalar() as string;
                if (create == null)
                    throw new InvalidOperationException("Cannot find table '" + table + "'.");
                int open = create.IndexOf('(');
                List<string> defs = new List<string>();
                int depth = 0, start = open + 1;
                for (int i = start; i < create.Length; i++)
                {
                    if (create[i] == '(') depth++;
                    else if (create[i] == ')' && depth-- == 0) { defs.Add(create.Substring(start, i - start)); break; }
                    else if (create[i] == ',' && depth == 0) { defs.Add(create.Substring(start, i - start)); start = i + 1; }
                }
                bool found = false;
                for (int i = 0; i < defs.Count; i++)
                {
                    string def = defs[i].Trim();
                    string name = Regex.Match(def, "^(\\[[^\\]]+\\]|\"[^\"]+\"|`[^`]+`|\\S+)").Value;
                    if (name.Trim('[', ']', '"', '`').Equals(column, StringComparison.OrdinalIgnoreCase))
                    {
                        defs[i] = " " + name + " " + type;
                        found = true;
                    }
                }
                if (!found)
                    throw new InvalidOperationException("Cannot find column '" + column + "'.");
                cmd.Parameters.Clear();
                cmd.CommandText = "PRAGMA schema_version";
                long version = (long)cmd.ExecuteScalar();
                cmd.CommandText = "PRAGMA writable_schema = ON";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "UPDATE sqlite_master SET sql = ? WHERE type = 'table' AND name = ? COLLATE NOCASE";
                cmd.Parameters.Add(new SqliteParameter(DbType.String, (object)(create.Substring(0, open + 1) + string.Join(",", defs.ToArray()) + ")")));
                cmd.Parameters.Add(new SqliteParameter(DbType.String, (object)table));
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                cmd.CommandText = "PRAGMA schema_version = " + (version + 1);
                cmd.ExecuteNonQuery();
                cmd.CommandText = "PRAGMA writable_schema = OFF";
                cmd.ExecuteNonQuery();
                tr.Commit();
            }
            return 0;
        }
    }

    // Jet's LAST(col): the value from the last row read.
    [SqliteFunction(Name = "LAST", Arguments = 1, FuncType = FunctionType.Aggregate)]
    class JetLast : SqliteFunction
    {
        public override void Step(object[] args, int stepNumber, ref object contextData) { contextData = args[0]; }
        public override object Final(object contextData) { return contextData; }
    }

    // Jet's Now(): the local date and time.
    [SqliteFunction(Name = "NOW", Arguments = 0, FuncType = FunctionType.Scalar)]
    class JetNow : SqliteFunction
    {
        /// <summary>
        /// Now() gives text in this stub, where Jet gives a Date/Time value. GetValue turns it back
        /// into a DateTime only when JetType finds DATE or TIME in the column's declared type.
        /// </summary>
        public override object Invoke(object[] args) { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
    }
}
