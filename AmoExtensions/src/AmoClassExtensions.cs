/*
 * Extension methods that walk the AMO tree from database to cube, measure group and partition,
 * each level trying the collection's name lookup before its ID lookup, plus a whitespace test for
 * strings and the search for a measure group's template partition.
 */
#region Using Directives

using System;
using System.Linq;
using Microsoft.AnalysisServices;

#endregion

namespace AmoExtensions
{
    /// <summary>
    /// Lookups by name, else by ID; each gives null when neither matches.
    /// </summary>
    public static class AmoClassExtensions
    {
        public static bool IsNullOrEmptyOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static Cube Cube(this Database database, string cubeNameOrId)
        {
            // Example: a cube named 'Sales' with ID 'Cube 1' is found by either string; when one
            // cube's name equals another cube's ID, the name match wins.
            return database.Cubes.FindByName(cubeNameOrId) ?? database.Cubes.Find(cubeNameOrId);
        }

        public static MeasureGroup MeasureGroup(this Cube cube, string measureGroupNameOrId)
        {
            return cube.MeasureGroups.FindByName(measureGroupNameOrId) ?? cube.MeasureGroups.Find(measureGroupNameOrId);
        }

        public static Microsoft.AnalysisServices.Partition FindPartition(this MeasureGroup measureGroup, string partitionNameOrId)
        {
            return measureGroup.Partitions.FindByName(partitionNameOrId) ?? measureGroup.Partitions.Find(partitionNameOrId);
        }

        /// <summary>
        /// The partition whose name contains "template" in any case, the rule by which
        /// PartitionManager.DeletePartitions keeps it.
        /// </summary>
        public static Microsoft.AnalysisServices.Partition GetTemplatePartition(this MeasureGroup measureGroup)
        {
            // ToLower makes 'Internet Sales TEMPLATE' match; when several names match, the first
            // in collection order is taken.
            var template = measureGroup.Partitions.Cast<Microsoft.AnalysisServices.Partition>()
                .FirstOrDefault(x => x.Name.ToLower().Contains("template"));

            if (template == null)
            {
                throw new ApplicationException(string.Format("Measure group '{0}' has no template partition", measureGroup.Name));
            }

            return template;
        }
    }
}
