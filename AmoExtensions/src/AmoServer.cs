/*
 * Wraps one AMO Server: it connects by server name and resolves databases, cubes and measure
 * groups in a chain where a miss at any level gives null. It deploys a database from a definition
 * file, drops and processes databases, and switches XML capture on and off so that calls made in
 * between are queued and run as one batch. Connect and DeployDatabase log failures and return
 * false, while DropDatabase and ProcessDatabase let exceptions through; Program.Run disposes it
 * through a using block.
 */
#region Using Directives

using System;
using System.Reflection;
using System.Xml;
using log4net;
using Microsoft.AnalysisServices;

#endregion

namespace AmoExtensions
{
    /// <summary>
    /// An IAmoServer over one AMO Server. Lookups take a name or an ID and give null when
    /// neither matches.
    /// </summary>
    public class AmoServer : IAmoServer, IDisposable
    {
        #region Member Level Private Static

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Member Level Private Variables

        private readonly Server server = new Server();

        #endregion

        #region Properties

        public bool Connected
        {
            get { return this.server.Connected; }
        }

        public string Name
        {
            get { return this.server.Name; }
        }

        /// <summary>
        /// The ServerMode enum's name, which PartitionRepository compares with each row's model type.
        /// </summary>
        public string ServerMode
        {
            get { return this.server.ServerMode.ToString(); }
        }

        #endregion

        #region IAmoServer Members

        public bool Connect(string serverName)
        {
            try
            {
                this.server.Connect("Data Source=" + serverName);
                return true;
            }
            catch (Exception e)
            {
                // Any exception is logged by its message only and becomes false, leaving the
                // decision to stop to the caller, as Program.Run does.
                log.ErrorFormat("Failed to connect to SSAS server '{0}'. Reason: {1}", serverName, e.Message);
                return false;
            }
        }

        public Database Database(string databaseNameOrId)
        {
            return this.server.Databases.FindByName(databaseNameOrId) ?? this.server.Databases.Find(databaseNameOrId);
        }

        public Cube Cube(string databaseNameOrId, string cubeNameOrId)
        {
            // A missing database gives null before any cube is searched, so an unknown database
            // and an unknown cube look the same to the caller.
            var database = this.Database(databaseNameOrId);
            return database == null ? null : database.Cube(cubeNameOrId);
        }

        public MeasureGroup MeasureGroup(string databaseNameOrId, string cubeNameOrId, string measureGroupNameOrId)
        {
            var cube = this.Cube(databaseNameOrId, cubeNameOrId);
            return cube == null ? null : cube.MeasureGroup(measureGroupNameOrId);
        }

        /// <summary>
        /// Replaces any database of the new name. Every data source gets the given connection
        /// string; null keeps the definition's.
        /// </summary>
        public bool DeployDatabase(string fullPathToAsDatabaseDefinition, string newSsasDatabaseName, string connectionStringForCubeToSourceDataMart)
        {
            try
            {
                // A missing or unreadable definition throws here, before anything on the server
                // changes, and is reported as false below.
                var database = (Database) Utils.Deserialize(XmlReader.Create(fullPathToAsDatabaseDefinition), new Database());

                // The drop looks up the new name, so deploying twice under one name replaces the
                // database; its false for no match is ignored. From here on the old database is
                // gone.
                this.DropDatabase(newSsasDatabaseName);
                // ID and Name both take the new name whatever the definition held, so later
                // lookups by either succeed.
                database.ID = newSsasDatabaseName;
                database.Name = newSsasDatabaseName;

                // Only null keeps the definition's strings; an empty string is applied to every
                // data source.
                if (connectionStringForCubeToSourceDataMart != null)
                {
                    foreach (DataSource dataSource in database.DataSources)
                    {
                        dataSource.ConnectionString = connectionStringForCubeToSourceDataMart;
                    }
                }

                this.server.Databases.Add(database);
                // ExpandFull sends the database together with all its children to the server.
                database.Update(UpdateOptions.ExpandFull);
                log.InfoFormat("Deployed '{0}' as database '{1}'", fullPathToAsDatabaseDefinition, newSsasDatabaseName);
                return true;
            }
            catch (Exception e)
            {
                log.ErrorFormat("Failed to deploy '{0}' as database '{1}'. Reason: {2}", fullPathToAsDatabaseDefinition, newSsasDatabaseName, e.Message);
                return false;
            }
        }

        public bool DeployDatabase(string fullPathToAsDatabaseDefinition, string newSsasDatabaseName)
        {
            return this.DeployDatabase(fullPathToAsDatabaseDefinition, newSsasDatabaseName, null);
        }

        public bool DropDatabase(string SsasDatabaseName)
        {
            var database = this.Database(SsasDatabaseName);

            // No match gives false without touching the server, which lets DeployDatabase call
            // this for a database that is new.
            if (database == null)
            {
                return false;
            }

            database.Drop();
            log.InfoFormat("Dropped database '{0}'", SsasDatabaseName);
            return true;
        }

        public void ProcessDatabase(string SsasDatabaseName)
        {
            var database = this.Database(SsasDatabaseName);

            if (database == null)
            {
                // Program.Main catches this and turns it into exit code 1.
                throw new ApplicationException(string.Format("Database '{0}' not found", SsasDatabaseName));
            }

            log.InfoFormat("Processing database '{0}'", SsasDatabaseName);
            database.Process(ProcessType.ProcessFull);
        }

        public void UpdateCube(string databaseNameOrId, string cubeNameOrId)
        {
            // Both names must resolve, since the found cube is used without a null check.
            this.Cube(databaseNameOrId, cubeNameOrId).Update(UpdateOptions.ExpandFull);
        }

        public void StartCaptureLog()
        {
            // While capture is on, later calls such as a partition's Process are recorded instead
            // of sent.
            this.server.CaptureXml = true;
        }

        public void ExecuteCaptureLog(bool transactional, bool parallel)
        {
            this.ExecuteCaptureLog(transactional, parallel, false);
        }

        public void ExecuteCaptureLog(bool transactional, bool parallel, bool processAffected)
        {
            // Capture is switched off first, so the batch and any later call go straight to the
            // server.
            this.server.CaptureXml = false;
            this.server.ExecuteCaptureLog(transactional, parallel, processAffected);
        }

        public void ClearCaptureLog()
        {
            this.server.CaptureLog.Clear();
        }

        public void Dispose()
        {
            this.server.Disconnect();
        }

        #endregion
    }
}
