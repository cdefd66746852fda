/*
 * Tests the partition list job: given partition entries built against a measure group's template
 * partition, the job creates each listed partition and deletes unlisted ones. RunListJob drives
 * one pass in a fixed order: check the list, create, delete, then write the cube metadata back
 * through the same connection. StoredPartitions reopens the server file so that the assertions see
 * only what was saved. The tests cover template copying, rerunning with no change, mixing bad and
 * good entries, and the where-clause check.
 */
using System;
using System.IO;
using System.Linq;
using AmoExtensions;
using Microsoft.AnalysisServices;
using Xunit;
using static Tests.Fixture;

namespace Tests
{
    public class PartitionJobTests
    {
        /// <summary>
        /// Builds the list inside the open connection so that entries bind to that server;
        /// listIsValid is the expected result of IsPartitionListValid, and the job still runs after
        /// that check.
        /// </summary>
        private static void RunListJob(string serverFile, Func<IAmoServer, IPartition[]> list, bool listIsValid = true)
        {
            using (var server = Connect(serverFile))
            {
                var manager = new PartitionManager(server, list(server));
                Assert.Equal(listIsValid, manager.IsPartitionListValid());
                manager.CreatePartitions();
                manager.DeletePartitions();
                manager.UpdateCubeMetaData();
            }
        }

        /// <summary>
        /// Opens a fresh connection, so the result reflects the saved file rather than objects
        /// changed in memory.
        /// </summary>
        private static Microsoft.AnalysisServices.Partition[] StoredPartitions(string serverFile, string measureGroup = "Internet Sales")
        {
            using (var server = Connect(serverFile))
            {
                return server.MeasureGroup("Sales", "Sales", measureGroup).Partitions.ToArray();
            }
        }

        [Fact]
        public void ListJobCreatesListedPartitionsFromTheTemplateAndDeletesUnlistedOnes()
        {
            var serverFile = NewSalesServer();
            // Every entry is built against the Internet Sales measure group, whose template query
            // ends in WHERE 1=0.
            Func<IAmoServer, IPartition[]> list = server => new IPartition[]
                {
                    Entry(server, "Internet Sales", "Internet Sales 2011", "OrderDateKey >= 20110101", "[Date].&[2011]"),
                    Entry(server, "Internet Sales", "Internet Sales 2012", "OrderDateKey >= 20120101", "[Date].&[2012]")
                };

            RunListJob(serverFile, list);

            var partitions = StoredPartitions(serverFile);
            // The template is kept even though it is not listed, and the created partitions follow
            // it in list order.
            Assert.Equal(new[] { "Internet Sales Template", "Internet Sales 2011", "Internet Sales 2012" }, partitions.Select(x => x.Name));
            Assert.Equal("SELECT * FROM FactInternetSales WHERE 1=0", partitions[0].Source.QueryDefinition);
            var created = partitions[2];
            // The template's WHERE 1=0 is replaced by the entry's clause, so "SELECT * FROM
            // FactInternetSales WHERE 1=0" with "OrderDateKey >= 20120101" becomes the query
            // checked here.
            Assert.Equal("SELECT * FROM FactInternetSales WHERE OrderDateKey >= 20120101", created.Source.QueryDefinition);
            Assert.Equal("[Date].&[2012]", created.Slice);
            Assert.Equal("Internet Sales Aggregations", created.AggregationDesignID);
            Assert.Equal(AnalysisState.Unprocessed, created.State);

            // A second run over the same list must leave the stored file byte for byte unchanged.
            var afterFirstRun = File.ReadAllText(serverFile);
            RunListJob(serverFile, list);
            Assert.Equal(afterFirstRun, File.ReadAllText(serverFile));
        }

        [Fact]
        public void InvalidEntriesMakeTheListInvalidWhileValidEntriesAreStillHandled()
        {
            var serverFile = NewSalesServer();
            using (var server = Connect(serverFile))
            {
                // A measure group whose template lacks WHERE 1=0, with a partition of its own.
                var measureGroup = server.Cube("Sales", "Sales").MeasureGroups.Add(new MeasureGroup { ID = "Reseller Sales", Name = "Reseller Sales" });
                foreach (var name in new[] { "Reseller Sales Template", "Reseller Sales Old" })
                {
                    measureGroup.Partitions.Add(new Microsoft.AnalysisServices.Partition
                        {
                            ID = name, Name = name, Source = new QueryBinding { QueryDefinition = "SELECT * FROM FactResellerSales" }
                        });
                }
                server.UpdateCube("Sales", "Sales");
            }

            IPartition[] entries = null;
            // The lambda stores the entries it builds so that their validity flags can be checked
            // after the job has run.
            RunListJob(serverFile, server => entries = new IPartition[]
                {
                    Entry(server, "Internet Sales", "Internet Sales 2011", "OrderDateKey >= 20110101"),
                    Entry(server, "Internet Sales", "Internet Sales 2012", null),
                    Entry(server, "Reseller Sales", "Reseller Sales 2011", "OrderDateKey >= 20110101")
                }, listIsValid: false);

            // The three entries are expected to be valid, invalid for a null clause, and invalid
            // for a template without WHERE 1=0, in that order.
            Assert.Equal(new[] { true, false, false }, entries.Select(x => x.IsValidPartitionDefinition));
            // Only the valid 2012-less entry is created; the entry with a null clause adds
            // nothing.
            Assert.Equal(new[] { "Internet Sales Template", "Internet Sales 2011" }, StoredPartitions(serverFile).Select(x => x.Name));
            // The unlisted Reseller Sales Old partition is expected to survive the delete step.
            Assert.Equal(new[] { "Reseller Sales Template", "Reseller Sales Old" }, StoredPartitions(serverFile, "Reseller Sales").Select(x => x.Name));
        }

        [Fact]
        public void WhereClauseMustContainWhereAndOneEqualsZero()
        {
            using (var server = Connect(NewSalesServer()))
            {
                var partition = Entry(server, "Internet Sales", "Internet Sales 2011", "1=1");
                // Lower-case "where" and the spaced form "1 = 0" are accepted.
                Assert.True(partition.HasValidWhereClause("SELECT * FROM t where 1 = 0"));
                // Extra spaces around the equals sign make the check fail.
                Assert.False(partition.HasValidWhereClause("SELECT * FROM t WHERE 1  =  0"));
                Assert.False(partition.HasValidWhereClause("SELECT * FROM t WHERE a = b"));
                // 1=0 with no WHERE before it is rejected.
                Assert.False(partition.HasValidWhereClause("SELECT 1=0 FROM t"));
                Assert.Throws<ArgumentNullException>(() => partition.HasValidWhereClause(null));
            }
        }
    }
}
