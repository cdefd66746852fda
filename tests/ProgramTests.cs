/*
 * Runs the SsasPartitionManager program end to end and checks its repository against a config
 * database built from Rows. The program is started as a separate dotnet process in a fresh folder,
 * then the saved server file is read back to check partitions, processing state and the data
 * source. The repository test reads the SQL queries from the program's own app config and checks
 * how server rows and partition rows are resolved.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AmoExtensions;
using Microsoft.AnalysisServices;
using SsasPartitionManager;
using Xunit;
using static Tests.Fixture;

namespace Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The first two rows map a model type to a server file. The others, as the repository test
        /// reads them, hold database, model type, cube, measure group, partition name, where clause
        /// and slice.
        /// </summary>
        private static readonly object[][] Rows =
            {
                new object[] { "Tabular", "tabular.xml" },
                new object[] { "Multidimensional", "olap.xml" },
                new object[] { "Sales", "Multidimensional", "Sales", "Internet Sales", "Internet Sales 2011", "OrderDateKey >= 20110101", "[Date].&[2011]" },
                new object[] { "Sales", "Multidimensional", "Sales", "Internet Sales", "Internet Sales 2012", "OrderDateKey >= 20120101", null },
                new object[] { "Sales", "Tabular", "Sales", "Internet Sales", "Internet Sales Tabular", "OrderDateKey >= 20110101", null }
            };

        private static int Start(string folder, out string output, params string[] args)
        {
            // The working directory is the test folder, so the program finds the config database
            // and server files there.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            args.ToList().ForEach(start.ArgumentList.Add);
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child process while the test waits.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ProgramDeploysKeepsThePartitionsInLineWithTheListAndProcessesThem()
        {
            var folder = NewFolder();
            NewConfigDatabase(folder, Rows);

            Assert.Equal(0, Start(folder, out _, "/AsDatabaseFilePath:Sales.asdatabase", "/databasename:Sales",
                                  "/ConnectionStringToDataMart:Data Source=mart", "/ProcessOptions:ProcessPartitions"));

            using (var server = Connect(Path.Combine(folder, "olap.xml")))
            {
                var partitions = server.MeasureGroup("Sales", "Sales", "Internet Sales").Partitions;
                Assert.Equal(new[] { "Internet Sales Template", "Internet Sales 2011", "Internet Sales 2012" }, partitions.Select(x => x.Name));
                // The two listed partitions are processed, while the template is created but left
                // unprocessed.
                Assert.Equal(new[] { AnalysisState.Unprocessed, AnalysisState.Processed, AnalysisState.Processed }, partitions.Select(x => x.State));
                // The data source connection string is replaced by the value passed as
                // ConnectionStringToDataMart.
                Assert.Equal("Data Source=mart", server.Database("Sales").DataSources.Single().ConnectionString);
            }

            // An unknown switch makes the program print usage and exit with code 1.
            Assert.Equal(1, Start(folder, out var output, "/Unknown:x"));
            Assert.StartsWith("Usage:", output);
        }

        [Fact]
        public void RepositoryReadsTheServerOfItsTypeAndThePartitionsOfTheServersModel()
        {
            var folder = NewFolder();
            NewConfigDatabase(folder, Rows);
            // The same SQL settings that the program uses are read from its own config file.
            var settings = ConfigurationManager.OpenExeConfiguration(typeof(Program).Assembly.Location).AppSettings.Settings;
            var repository = new PartitionRepository("Data Source=" + folder + ";Initial Catalog=SsasPartitionManager",
                                                     settings["SqlListServers"].Value, settings["SqlListPartitions"].Value);

            Assert.Equal("olap.xml", repository.SsasServerName("Multidimensional"));
            using (var server = Connect(Path.Combine(folder, "olap.xml")))
            {
                var partitions = repository.GetListOfPartitions(server).Cast<AmoExtensions.Partition>().ToArray();
                // Only the two Multidimensional rows are returned; the Tabular row is left out for
                // this server.
                Assert.Equal(2, partitions.Length);
                var first = partitions[0];
                Assert.Equal(Rows[2], new object[] { first.DatabaseName, first.ModelType, first.CubeName, first.MeasureGroupName,
                                                     first.PartitionName, first.PartitionWhereClause, first.PartitionSlice });
            }
        }
    }
}
