// Stand-in for ADOX (Microsoft ADO Ext. for DDL and Security, a COM library) as the receiver uses it
// to make a new .mdb and rename its columns, over the SQLite files of the Jet stand-in (OleDb.cs).
// Also stands in for Marshal.ReleaseComObject on that catalog: the stand-in catalog is no COM object
// (Mono throws for those), so releasing it lets go of the file it holds, as releasing ADOX's does.
using System;
using System.IO;
using System.Data.OleDb;
using Mono.Data.Sqlite;

namespace ADOX
{
    public class Catalog
    {
        internal SqliteConnection Active;

        // Makes the new, empty database file; fails if it is there already, as ADOX does.
        public object Create(string connectString)
        {
            string path = OleDbConnection.DataSource(connectString);
            if (File.Exists(path))
                throw new InvalidOperationException("Database already exists.");
            SqliteConnection.CreateFile(path);
            return null;
        }

        public void let_ActiveConnection(object connection)
        {
            Release();
            Active = OleDbConnection.OpenFile((string)connection);
        }

        public Tables Tables { get { return new Tables(this); } }

        internal void Release()
        {
            if (Active != null)
                Active.Dispose();
            Active = null;
        }
    }

    public class Tables
    {
        Catalog catalog;
        internal Tables(Catalog catalog) { this.catalog = catalog; }
        public Table this[object item] { get { return new Table(catalog, (string)item); } }
    }

    public class Table
    {
        internal Catalog Catalog;
        internal string Name;
        internal Table(Catalog catalog, string name) { Catalog = catalog; Name = name; }
        public Columns Columns { get { return new Columns(this); } }
    }

    public class Columns
    {
        Table table;
        internal Columns(Table table) { this.table = table; }
        public Column this[object item] { get { return new Column(table, (string)item); } }
    }

    public class Column
    {
        Table table;
        string name;
        internal Column(Table table, string name) { this.table = table; this.name = name; }

        // Renaming a column renames it in the file at once.
        public string Name
        {
            get { return name; }
            set
            {
                using (SqliteCommand cmd = table.Catalog.Active.CreateCommand())
                {
                    cmd.CommandText = "ALTER TABLE [" + table.Name + "] RENAME COLUMN [" + name + "] TO [" + value + "]";
                    cmd.ExecuteNonQuery();
                }
                name = value;
            }
        }
    }
}

namespace VideoDispatcher
{
    internal static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            ADOX.Catalog catalog = o as ADOX.Catalog;
            if (catalog == null)
                return System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
            catalog.Release();
            return 0;
        }
    }
}
