/*
 * Represents one partition of an Analysis Services measure group and creates, checks, processes or
 * removes it through an IAmoServer connection. Callers fill the name and query properties, either
 * directly or through FromDynamic. IsValid then checks that the measure group's template partition
 * query contains a 1=0 placeholder and records the result, which PartitionManager filters on.
 * Create clones that template, swaps the placeholder for PartitionWhereClause and adds the clone
 * to the measure group's Partitions collection. The private MeasureGroup property resolves
 * database, cube and measure group once and caches them, and Create relies on that lookup having
 * filled the cached database.
 */
#region Using Directives

using System;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.AnalysisServices;

#endregion

namespace AmoExtensions
{
    public class Partition : IPartition
    {
        #region Exception message constants

        /// <summary>
        /// Message of the ApplicationException the constructor throws when the server reports that
        /// it is not connected.
        /// </summary>
        public const string SsasServerNotConnected = "SSAS Server not connected";
       
        #endregion

        #region Member Level Private Static

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Constants

        /// <summary>
        /// Matches the placeholder 1=0 with at most one whitespace character on each side of the
        /// equals sign. "1=0" and "1 = 0" match, but "1  =  0" with two spaces on each side does
        /// not. HasValidWhereClause tests it case-insensitively, and Create replaces every match.
        /// </summary>
        private const string RegexMatchWhereOneEqualsZero = @"1\s?=\s?0";
        /// <summary>
        /// Set once by the constructor, which guarantees it is non-null and was connected at
        /// construction time.
        /// </summary>
        private readonly IAmoServer Server;

        #endregion

        #region Properties

        public string DatabaseName { get; set ; }

        public string ModelType { get; set; }

        public string CubeName { get; set; }

        public string MeasureGroupName { get; set; }

        public string PartitionName { get; set; }

        public string PartitionWhereClause { get; set; }

        public string PartitionSlice { get; set; }

        #endregion

        #region Member Level Private Variables

        /// <summary>
        /// Starts false and is set only by a successful IsValid call. Until then PartitionManager
        /// skips this partition in its create, delete and metadata passes.
        /// </summary>
        private bool _isValidPartitionDefinition;
        /// <summary>
        /// Filled as a side effect of the MeasureGroup getter. Create reads its ModelType, so it is
        /// null until that getter has run.
        /// </summary>
        private Database _database;
        private Cube _cube;
        private MeasureGroup _measureGroup;

        #endregion

        #region Public Read Only Property

        /// <summary>
        /// Returns true if where clause in template matches the '... WHERE 1=0 ... TEMPLATE' pattern
        /// </summary>
        public bool IsValidPartitionDefinition
        {
            get { return this._isValidPartitionDefinition; }
        }

        /// <summary>
        /// Same as PartitionName, so Create gives the new partition identical ID and Name.
        /// </summary>
        public string PartitionID
        {
            get { return this.PartitionName; }
        }

        #endregion

        #region Private Read Only Properties

        /// <summary>
        /// Looks the measure group up on first use and caches it along with the database and cube.
        /// A missing database or cube throws ApplicationException. A missing measure group leaves
        /// the field null and returns null without throwing, so the whole lookup is repeated on the
        /// next access.
        /// </summary>
        private MeasureGroup MeasureGroup
        {
            get
            {
                if (this._measureGroup == null)
                {
                    var msg = string.Format(
                        "Error occurred while attempting to find measure group '{0}' in cube '{1}' in database '{2}'.",
                        this.MeasureGroupName, this.CubeName, this.DatabaseName);

                    this._database = Server.Database(this.DatabaseName);

                    if (this._database != null)
                    {
                        this._cube = this._database.Cube(this.CubeName);

                        if (this._cube != null)
                        {
                            this._measureGroup = this._cube.MeasureGroup(this.MeasureGroupName);
                        }
                        else
                        {
                            throw new ApplicationException(msg);
                        }
                    }
                    else
                    {
                        throw new ApplicationException(msg);
                    }
                }

                return this._measureGroup;
            }
        }

        #endregion

        #region Constructor

        public Partition(IAmoServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            if (!server.Connected)
            {
                throw new ApplicationException(SsasServerNotConnected);
            }
            this.Server = server;
        }

        #endregion

        #region Public Methods

        #region IPartition Members

        /// <summary>
        /// A null from FindPartition or an exception counts as absent. A missing measure group also
        /// gives false, because the null dereference throws inside the try.
        /// </summary>
        public bool Exists()
        {
            // The lookup sits outside the try, so a missing database or cube still throws from
            // here instead of returning false.
            var measureGroup = this.MeasureGroup;

            try
            {
                return measureGroup.FindPartition(this.PartitionName) != null;
            }
            catch
            {
                log.DebugFormat("Partition '{0}' in measure group '{1}' in cube '{2}' in database '{3}'.", this.PartitionName, this.MeasureGroupName, this.CubeName, this.DatabaseName);
                return false;
            }
        }

        /// <summary>
        /// Returns true or throws; it never returns false. The measure group comes from
        /// Server.MeasureGroup rather than the cached property, so this call does not fill
        /// _database.
        /// </summary>
        public bool IsValid()
        {
            var measureGroup = Server.MeasureGroup(this.DatabaseName,this.CubeName,this.MeasureGroupName);

            if (this.PartitionWhereClause == null)
            {
                var msg = string.Format("Partition definition '{0}' does not contain a where clause", this.PartitionName);
                throw new ApplicationException(msg);
            }
            else
            {
                // Check template partition has a where clause
                var templatePartition = measureGroup.GetTemplatePartition();

                // The cast throws InvalidCastException when the template's source is not a
                // QueryBinding.
                var sqlString = ((QueryBinding) templatePartition.Source).QueryDefinition;

                // For example, a template query SELECT * FROM Sales WHERE 1 = 0 passes. One ending
                // in WHERE 1=1 fails and leads to the exception below.
                if (this.HasValidWhereClause(sqlString))
                {
                    this._isValidPartitionDefinition = true;
                }
                else
                {
                    var msg = string.Format(
                        "Template partition '{0}' does not contain a where clause in the format WHERE 1=0",
                        templatePartition.Name);
                    throw new ApplicationException(msg);
                }
            }
            return this._isValidPartitionDefinition;
        }

        public bool Create()
        {
            var result = false;

            // If the partition already exists it is left untouched and Create returns false, so
            // repeated runs never add it twice.
            if (!this.Exists())
            {
                // clone the partition
                var templatePartition = this.MeasureGroup.GetTemplatePartition();
                var cloned = templatePartition.Clone();

                cloned.ID = this.PartitionID;
                cloned.Name = this.PartitionName;
                cloned.Description = this.PartitionName;

                var queryBinding = (QueryBinding) cloned.Source;

                // The placeholder is searched for in the template's query text, and the replaced
                // text is written onto the clone's binding.
                var templateDefinition = ((QueryBinding) templatePartition.Source).QueryDefinition;

                if (this.HasValidWhereClause(templateDefinition))
                {
                    // replace the 'where 1=0' with the partitions definition
                    var regex = new Regex(RegexMatchWhereOneEqualsZero);
                    // Worked example: template SELECT * FROM Sales WHERE 1=0 with
                    // PartitionWhereClause RegionId = 5 becomes SELECT * FROM Sales WHERE RegionId
                    // = 5. The WHERE keyword comes from the template, so PartitionWhereClause
                    // supplies only the condition. A null PartitionWhereClause makes Regex.Replace
                    // throw ArgumentNullException.
                    queryBinding.QueryDefinition =
                        regex.Replace(templateDefinition, this.PartitionWhereClause);
                }
                else
                {
                    // No, fail
                    var msg = string.Format("Template partition '{0}' does not contain a where clause " +
                                            "in the format WHERE 1=0.  Partition not created.", templatePartition.Name);
                    throw new ApplicationException(msg);
                }

                // _database was filled by the MeasureGroup getter that Exists ran above. This
                // object's own ModelType string is not consulted here.
                if (this._database.ModelType == Microsoft.AnalysisServices.ModelType.Multidimensional)
                {
                    // A slice is assigned only when the extension reports PartitionSlice as set;
                    // otherwise a warning is logged and creation continues.
                    if (!this.PartitionSlice.IsNullOrEmptyOrWhitespace())
                    {
                        cloned.Slice = this.PartitionSlice;
                    }
                    else
                    {
                        log.WarnFormat("PartitionSlice not set for partition: {0}", this.PartitionName);
                    }

                    // The aggregation design is copied only when the template has one; its absence
                    // is logged but does not stop creation.
                    if (templatePartition.AggregationDesignID != null)
                    {
                        // Copy the template's aggregation id
                        cloned.AggregationDesignID = templatePartition.AggregationDesignID;
                    }
                    else
                    {
                        log.WarnFormat("No aggregations present on template partition: {0}", templatePartition.Name);
                    }
                }

                // Create the new partition on the server
                cloned.State = AnalysisState.Unprocessed;
                // The clone is added to the in-memory measure group in the Unprocessed state.
                // PartitionManager.UpdateCubeMetaData later calls UpdateCube on the server for the
                // affected cubes.
                this.MeasureGroup.Partitions.Add(cloned);
                result = true;
                log.InfoFormat("Added partition: {0}", this.PartitionName);
            }
            return result;
        }

       

        /// <summary>
        /// Both tests scan the whole text, so WHERE and 1=0 need not be adjacent. "where" is found
        /// by lower-casing the text, and the pattern is matched with IgnoreCase. A null argument
        /// throws ArgumentNullException.
        /// </summary>
        public bool HasValidWhereClause(string sql)
        {
            if (sql == null)
            {
                throw new ArgumentNullException("sql");
            }
            return sql.ToLower().Contains("where") &&
                   Regex.IsMatch(sql, RegexMatchWhereOneEqualsZero, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs a full process of the partition. When no partition of that name exists, it does
        /// nothing and reports nothing.
        /// </summary>
        public void Process()
        {
            var partition = this.MeasureGroup.FindPartition(this.PartitionName);
            if (partition != null)
            {
                partition.Process(ProcessType.ProcessFull);
            }
        }

        /// <summary>
        /// Removes the partition from the measure group's collection and returns true, or returns
        /// false when it is not found.
        /// </summary>
        public bool Delete()
        {
            var result = false;
            var partition = this.MeasureGroup.FindPartition(this.PartitionName);

            if (partition != null)
            {
                this.MeasureGroup.Partitions.Remove(partition);
                result = true;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Reads the source's SsasDatabaseName, SsasModelType, SsasCubeName, SsasMeasureGroupName,
        /// PartitionName, PartitionWhereClause and PartitionSlice members by name. A member missing
        /// or not convertible at run time raises RuntimeBinderException, which is rethrown as
        /// ApplicationException carrying only its message. Constructor exceptions for a null or
        /// disconnected server pass through unchanged.
        /// </summary>
        public static IPartition FromDynamic(IAmoServer server, dynamic source)
        {
            try
            {
                return new Partition(server)
                           {
                               DatabaseName = source.SsasDatabaseName,
                               ModelType = source.SsasModelType,
                               CubeName = source.SsasCubeName,
                               MeasureGroupName = source.SsasMeasureGroupName,
                               PartitionName = source.PartitionName,
                               PartitionWhereClause = source.PartitionWhereClause,
                               PartitionSlice = source.PartitionSlice
                           };
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException e)
            {
                throw new ApplicationException("Failed to create partition from dynamic object. Reason: " + e.Message);
            }
        }
        #endregion
    }
}
