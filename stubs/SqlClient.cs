// Stand-in for the System.Data.SqlClient package: no SQL Server runs here, so SqlConnection is a
// Microsoft.Data.Sqlite connection. "Data Source" names a folder ("." = the current folder) and
// "Initial Catalog" the database, kept there as the SQLite file <catalog>.db; it is opened
// read-write and never created, so an unknown database fails to open as on SQL Server. Other
// keywords are ignored. Against a real server the System.Data.SqlClient package takes its place.

using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        public SqlConnection(string connectionString)
            : base(ToSqlite(connectionString))
        {
        }

        private static string ToSqlite(string connectionString)
        {
            var sqlServer = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return new SqliteConnectionStringBuilder
                       {
                           DataSource = Path.Combine((string) sqlServer["Data Source"], sqlServer["Initial Catalog"] + ".db"),
                           Mode = SqliteOpenMode.ReadWrite
                       }.ToString();
        }
    }
}
