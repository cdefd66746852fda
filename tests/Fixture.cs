/*
 * Helpers that give each test its own temp folder with an empty server file and the sample
 * definition. They deploy that sample as Sales, open checked connections, build partition-list
 * entries for the Sales cube and fill a SQLite config database from the schema script.
 */
using System;
using System.IO;
using AmoExtensions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests
{
    internal static class Fixture
    {
        // A temp folder holding an empty stand-in server file olap.xml and the sample definition.
        internal static string NewFolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Server.Connect reads the ServerMode attribute; the file starts with no databases.
            File.WriteAllText(Path.Combine(folder, "olap.xml"), "<Server ServerMode=\"Multidimensional\" />");
            // The sample must sit in the test output folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Sales.asdatabase"), Path.Combine(folder, "Sales.asdatabase"));
            return folder;
        }

        // A stand-in server with the sample deployed as Sales; returns the server file's path.
        internal static string NewSalesServer()
        {
            var folder = NewFolder();
            // Disposing disconnects before the path is returned, so each test reconnects and reads
            // the saved file.
            using (var server = Connect(Path.Combine(folder, "olap.xml")))
            {
                Assert.True(server.DeployDatabase(Path.Combine(folder, "Sales.asdatabase"), "Sales"));
            }
            return Path.Combine(folder, "olap.xml");
        }

        internal static AmoServer Connect(string serverFile)
        {
            var server = new AmoServer();
            Assert.True(server.Connect(serverFile));
            return server;
        }

        internal static Partition Entry(IAmoServer server, string measureGroup, string name, string whereClause, string slice = null)
        {
            // DatabaseName and CubeName are fixed to Sales, matching NewSalesServer's deployment;
            // slice is null unless given.
            return new Partition(server)
                       {
                           DatabaseName = "Sales", CubeName = "Sales", MeasureGroupName = measureGroup,
                           PartitionName = name, PartitionWhereClause = whereClause, PartitionSlice = slice
                       };
        }

        // The config database SsasPartitionManager.db in the folder, made from the schema file;
        // each row is SsasServerType, SsasServerName or the seven SsasPartition columns.
        internal static void NewConfigDatabase(string folder, params object[][] rows)
        {
            // Microsoft.Data.Sqlite's default open mode creates a missing file, so this is where
            // the database comes into being.
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "SsasPartitionManager.db")))
            {
                connection.Open();
                var schema = connection.CreateCommand();
                schema.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SsasPartitionManager.sql"));
                schema.ExecuteNonQuery();
                foreach (var row in rows)
                {
                    var insert = connection.CreateCommand();
                    // Example: a row of two values, such as server type and name, goes to
                    // SsasServer; a row of any other length is taken as seven SsasPartition
                    // values.
                    insert.CommandText = row.Length == 2
                        ? "INSERT INTO SsasServer VALUES (@p0, @p1)"
                        : "INSERT INTO SsasPartition VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)";
                    for (var i = 0; i < row.Length; i++)
                    {
                        // null becomes DBNull.Value so that it is stored as SQL NULL.
                        insert.Parameters.AddWithValue("@p" + i, row[i] ?? DBNull.Value);
                    }
                    insert.ExecuteNonQuery();
                }
            }
        }
    }
}
