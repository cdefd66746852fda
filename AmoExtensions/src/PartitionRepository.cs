/*
 * Reads server and partition definitions from SQL Server through Dapper, as dynamic rows. Both
 * public methods go through one private helper that opens a new connection per call with the
 * stored connection string and runs one of the two SQL texts given to the constructor.
 * GetListOfPartitions turns each row into a partition bound to the given server and keeps only
 * those whose model type equals the server's mode.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace AmoExtensions
{
    // connecting to the data source to retrieve the list of partitions and their attributes
    public class PartitionRepository : IPartitionRepository
    {
        private readonly string connectionString;
        private readonly string sqlListServers;
        private readonly string sqlListPartitions;

        public PartitionRepository(
            string connectionString,
            string sqlListServers,
            string sqlListPartitions)
        {
            // Each of the three arguments is checked the same way, and a failed check throws
            // ArgumentNullException with that argument's name.
            if (AmoClassExtensions.IsNullOrEmptyOrWhitespace(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            if (AmoClassExtensions.IsNullOrEmptyOrWhitespace(sqlListServers))
            {
                throw new ArgumentNullException("sqlListServers");
            }

            if (AmoClassExtensions.IsNullOrEmptyOrWhitespace(sqlListPartitions))
            {
                throw new ArgumentNullException("sqlListPartitions");
            }

            this.connectionString = connectionString;

            this.sqlListServers = sqlListServers;

            this.sqlListPartitions = sqlListPartitions;
        }

        /// <summary>
        /// Takes the first row, in query order, whose SsasServerType equals the argument.
        /// </summary>
        public string SsasServerName(string SsasServerType)
        {
            return QueryDynamic(sqlListServers)
                .Where(x => x.SsasServerType == SsasServerType)
                .FirstOrDefault()
                .SsasServerName;
        }

        public IEnumerable<IPartition> GetListOfPartitions(IAmoServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            // Every row is converted before the mode filter runs, and ToList fixes the result so
            // later enumeration does not query again.
            return QueryDynamic(sqlListPartitions)
                .Select(x => Partition.FromDynamic(server, x))
                .Cast<Partition>()
                .Where(x => x.ModelType == server.ServerMode)
                .ToList();
        }

        /// <summary>
        /// Dapper's Query buffers rows by default, so the returned rows stay readable after the
        /// using block disposes the connection.
        /// </summary>
        private IEnumerable<dynamic> QueryDynamic(string sql)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return conn.Query(sql);
            }
        }
    }
}
