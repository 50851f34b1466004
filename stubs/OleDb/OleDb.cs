// Stand-in for the Jet OLE DB provider (System.Data.OleDb is Windows-only and there is no Jet
// engine here). It holds only what AccessHelper calls: the connection string's "data source" file
// is opened as an existing SQLite database; the password is not checked.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Mode=ReadWrite: like Jet, a missing file is an error, not a new database.
            Connection = new SqliteConnection("Data Source=" + builder["data source"] + ";Mode=ReadWrite");
        }

        public void Open() => Connection.Open();

        public void Dispose() => Connection.Dispose();
    }

    public class OleDbDataAdapter
    {
        private readonly string sql;
        private readonly OleDbConnection connection;

        public OleDbDataAdapter(string sql, OleDbConnection connection)
        {
            this.sql = sql;
            this.connection = connection;
        }

        public int Fill(DataTable dataTable)
        {
            using (var command = new SqliteCommand(sql, connection.Connection))
            using (var reader = command.ExecuteReader())
            {
                dataTable.Load(reader);
                return dataTable.Rows.Count;
            }
        }
    }
}
