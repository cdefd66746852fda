/*
 * Brings the partitions of Analysis Services measure groups into line with a supplied list of
 * IPartition definitions. The expected order starts with IsPartitionListValid, which marks each
 * definition valid or not. CreatePartitions and DeletePartitions then act only on valid
 * definitions, and UpdateCubeMetaData runs last. Create and delete set a shared flag, and only
 * when it is set does the last step call UpdateCube for every database and cube named by a valid
 * definition. Each method enumerates ListOfPartitions again, so the validity flags carry over only
 * if that sequence yields the same objects every time.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.AnalysisServices;

#endregion

namespace AmoExtensions
{
    public class PartitionManager : IPartitionManager
    {
        #region Constants

        private const string MustCallGetListOfPartitions = "You must call populate " +
                                                            "ListOfPartitions yourselve or call GetListOfPartitions before invoking {0}";

        private readonly IAmoServer server;


        #endregion

        #region Member Level Private Static Variables

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Properties

        /// <summary>
        /// Checked non-null and non-empty by the constructor. Each entry's
        /// IsValidPartitionDefinition state decides whether later methods use it.
        /// </summary>
        public readonly IEnumerable<IPartition> ListOfPartitions;

        #endregion

        #region Constructor

        public PartitionManager(IAmoServer server, IEnumerable<IPartition> listOfPartitions)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            if (!server.Connected)
            {
                throw new ApplicationException("SSAS Server not connected");
            }
            if (listOfPartitions == null)
            {
                throw new ArgumentNullException("listOfPartitions");
            }
            // Count() enumerates the sequence once here, before any method runs.
            if (listOfPartitions.Count() == 0)
            {
                throw new ApplicationException("No partitions listed in listOfPartitions!");
            }
            this.ListOfPartitions = listOfPartitions;
            this.server = server;
        }

        #endregion

        #region Member Level Variables

        /// <summary>
        /// Set when CreatePartitions adds a partition or DeletePartitions removes one, and read by
        /// UpdateCubeMetaData, which does not clear it.
        /// </summary>
        private bool cubesNeedsUpdating;

        #endregion

        #region Public Methods

        

        /// <summary>
        /// Every entry is checked even after a failure, so each invalid definition is logged. The
        /// result is true only when no IsValid call threw.
        /// </summary>
        public bool IsPartitionListValid()
        {
            if (this.ListOfPartitions == null)
            {
                throw new ApplicationException(string.Format(MustCallGetListOfPartitions, "IsPartitionListValid()"));
            }

            var result = true;

            // The cast to Partition throws InvalidCastException for any other IPartition
            // implementation.
            foreach (Partition partition in this.ListOfPartitions)
            {
                try
                {
                    partition.IsValid();
                }
                catch (Exception e)
                {
                    var msg = string.Format(
                        "Invalid partition definition for database '{0}' cube '{1}' measure group '{2}'. Reason: {3}",
                        partition.DatabaseName,
                        partition.CubeName,
                        partition.MeasureGroupName,
                        e.Message);
                    log.Error(msg);
                    result = false;
                }
            }

            return result;
        }

        public void CreatePartitions()
        {
            if (this.ListOfPartitions == null)
            {
                throw new ApplicationException(string.Format(MustCallGetListOfPartitions, "CreatePartitions()"));
            }

            // Only definitions that passed IsValid are created. An exception from Create ends the
            // loop, and later entries are not tried.
            foreach (Partition partition in this.ListOfPartitions.Where(x => x.IsValidPartitionDefinition))
            {
                if (partition.Create())
                {
                    this.cubesNeedsUpdating = true;
                }
            }
        }

        public void DeletePartitions()
        {
            if (this.ListOfPartitions == null)
            {
                throw new ApplicationException(string.Format(MustCallGetListOfPartitions, "DeletePartitions()"));
            }

            var partitionsToDelete = new List<Microsoft.AnalysisServices.Partition>();

            // Narrows the valid definitions to distinct database names, then cube names, then
            // measure group names, so each server measure group is visited once.
            foreach (var ssasDatabaseName in
                ListOfPartitions.Where(x => x.IsValidPartitionDefinition).Select(x => x.DatabaseName).Distinct())
            {
                foreach (
                    var ssasCubeName in
                        ListOfPartitions
                            .Where(x => x.DatabaseName == ssasDatabaseName && x.IsValidPartitionDefinition)
                            .Select(x => x.CubeName)
                            .Distinct())
                {
                    foreach (
                        var ssasMeasureGroupName in
                            this.ListOfPartitions.Where(
                                x =>
                                x.DatabaseName == ssasDatabaseName && x.CubeName == ssasCubeName &&
                                x.IsValidPartitionDefinition)
                                .Select(x => x.MeasureGroupName)
                                .Distinct())
                    {
                        var mg = this.server.MeasureGroup(ssasDatabaseName, ssasCubeName, ssasMeasureGroupName);

                        // Example: with definitions P1 and P2 for a measure group whose server
                        // partitions are Template_Sales, P1 and P3, Template_Sales is skipped, P1
                        // matches and P3 is queued for deletion.
                        foreach (Microsoft.AnalysisServices.Partition amoPartition in mg.Partitions)
                        {
                            // Any partition whose name contains "template" in any letter case is
                            // kept, so the template that Create clones is not deleted here.
                            if (!amoPartition.Name.ToLower().Contains("template"))
                            {
                                try
                                {
                                    log.DebugFormat("Checking partition {0} is exist in MG: {1} Cube: {2} DB: {3}",
                                                    amoPartition.Name, ssasMeasureGroupName, ssasCubeName,
                                                    ssasDatabaseName);
                                    // First throws InvalidOperationException when no entry
                                    // matches, and the catch treats that as an unlisted partition.
                                    // This match ignores validity and compares names
                                    // case-sensitively, so a server partition named P1 is kept
                                    // only if some entry names exactly P1.
                                    this.ListOfPartitions.Where(
                                        x =>
                                        x.DatabaseName == ssasDatabaseName && x.CubeName == ssasCubeName &&
                                        x.MeasureGroupName == ssasMeasureGroupName &&
                                        x.PartitionName == amoPartition.Name).First();
                                }
                                catch
                                {
                                    // Partition not defined in the list of partitions
                                    partitionsToDelete.Add(amoPartition);
                                }
                            }
                        }
                    }
                }
            }

            // Removal happens only after all enumeration of mg.Partitions has finished, so no
            // collection is modified while it is being walked.
            if (partitionsToDelete.Count > 0)
            {
                log.DebugFormat("Deleting {0} partitions", partitionsToDelete.Count);

                // Each queued partition is removed through its own parent measure group's
                // collection.
                foreach (var p in partitionsToDelete)
                {
                    this.cubesNeedsUpdating = true;
                    log.WarnFormat("Deleting partition {0}", p.Name);

                    // Found a partition in the partitions collection that is not
                    // defined in the list of partitions for this project.
                    p.Parent.Partitions.Remove(p);
                }
            }
        }

        /// <summary>
        /// Calls UpdateCube for every distinct database and cube among the valid definitions, not
        /// only those where a partition was added or removed. When neither create nor delete
        /// changed anything, it only logs a message.
        /// </summary>
        public void UpdateCubeMetaData()
        {
            if (this.ListOfPartitions == null)
            {
                throw new ApplicationException(string.Format(MustCallGetListOfPartitions, "UpdateCubeMetaData()"));
            }

            if (this.cubesNeedsUpdating)
            {
                foreach (var ssasDatabaseName in
                    this.ListOfPartitions.Where(x => x.IsValidPartitionDefinition).Select(x => x.DatabaseName).Distinct
                        ())
                {
                    foreach (var ssasCubeName in
                        this.ListOfPartitions
                            .Where(x => x.IsValidPartitionDefinition && x.DatabaseName == ssasDatabaseName)
                            .Select(x => x.CubeName)
                            .Distinct())
                    {
                        log.InfoFormat("Updating cube metadata for '{0}' in '{1}'. " +
                                       "This may take some time....", ssasCubeName, ssasDatabaseName);
                        this.server.UpdateCube(ssasDatabaseName, ssasCubeName);
                    }
                }
            }
            else
            {
                log.Info("Nothing to do!  All cube partitions match the required definition");
            }
        }

        #endregion
    }

}
