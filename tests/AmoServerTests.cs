/*
 * Checks AmoServer against the XML server file that each test creates through Fixture. A test
 * drives one connection, then reads the result through a second connection or straight from the
 * file, so it sees only what was saved.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AmoExtensions;
using Microsoft.AnalysisServices;
using Xunit;
using static Tests.Fixture;

namespace Tests
{
    public class AmoServerTests
    {
        /// <summary>
        /// Opens and disposes its own connection, so it reports the stored states of the two
        /// Internet Sales partitions in file order.
        /// </summary>
        private static AnalysisState[] States(string serverFile)
        {
            using (var server = Connect(serverFile))
            {
                return server.MeasureGroup("Sales", "Sales", "Internet Sales").Partitions.Select(x => x.State).ToArray();
            }
        }

        [Fact]
        public void ConnectFailsForAServerThatIsNotThere()
        {
            // The folder is new, so the file is absent; Connect catches the load failure and gives
            // false.
            Assert.False(new AmoServer().Connect(Path.Combine(NewFolder(), "missing.xml")));
        }

        [Fact]
        public void DeployRenamesSetsOrKeepsTheDataSourceAndReplacesTheDatabase()
        {
            var folder = NewFolder();
            var serverFile = Path.Combine(folder, "olap.xml");
            var definition = Path.Combine(folder, "Sales.asdatabase");
            using (var server = Connect(serverFile))
            {
                Assert.True(server.DeployDatabase(definition, "Sales2", "Data Source=mart"));
                Assert.Equal("Data Source=mart", Connect(serverFile).Database("Sales2").DataSources.Single().ConnectionString);
                // Without a connection string the redeploy keeps the definition's, which the file
                // check at the end expects.
                Assert.True(server.DeployDatabase(definition, "Sales2"));
                // The definition fails to load before any drop, so Sales3 is never created and the
                // drop below finds nothing.
                Assert.False(server.DeployDatabase(Path.Combine(folder, "missing.asdatabase"), "Sales3"));
                Assert.False(server.DropDatabase("Sales3"));
            }

            var database = XDocument.Load(serverFile).Descendants("Database").Single();
            Assert.Equal("Sales2", (string) database.Element("ID"));
            Assert.Equal("Sales2", (string) database.Element("Name"));
            Assert.StartsWith("Provider=SQLNCLI11.1;", database.Descendants("ConnectionString").Single().Value);
        }

        [Fact]
        public void ProcessDatabaseProcessesEveryPartition()
        {
            var serverFile = NewSalesServer();
            using (var server = Connect(serverFile))
            {
                server.ProcessDatabase("Sales");
            }
            Assert.Equal(new[] { AnalysisState.Processed, AnalysisState.Processed }, States(serverFile));
        }

        [Fact]
        public void CapturedProcessingRunsOnlyWhenTheLogIsExecuted()
        {
            var serverFile = NewSalesServer();
            using (var server = Connect(serverFile))
            {
                var partition = Entry(server, "Internet Sales", "Internet Sales 2010", "1=1");
                server.StartCaptureLog();
                partition.Process();
                Assert.Equal(new[] { AnalysisState.Unprocessed, AnalysisState.Unprocessed }, States(serverFile));
                // Clearing discards the queued call, so executing the log changes nothing.
                server.ClearCaptureLog();
                server.ExecuteCaptureLog(true, true);
                Assert.Equal(new[] { AnalysisState.Unprocessed, AnalysisState.Unprocessed }, States(serverFile));

                server.StartCaptureLog();
                partition.Process();
                server.ExecuteCaptureLog(true, true);
            }
            // Of the two partitions only the second in file order ends Processed.
            Assert.Equal(new[] { AnalysisState.Unprocessed, AnalysisState.Processed }, States(serverFile));
        }
    }
}
