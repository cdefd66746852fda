namespace AmoExtensions
{
    // a Partition representing the id, name, and where clause
    public interface IPartition
    {
        /// <summary>
        /// PartitionID is read-only while the name fields are settable, so changing a name does not
        /// change the ID.
        /// </summary>
        string CubeName { get; set; }
        string DatabaseName { get; set; }
        bool IsValidPartitionDefinition { get; }
        string MeasureGroupName { get; set; }
        string PartitionID { get; }
        string PartitionName { get; set; }
        string PartitionSlice { get; set; }
        string PartitionWhereClause { get; set; }

        // create partition
        bool Create();

        // delete partition
        bool Delete();

        //  verify partition exists
        bool Exists();

        // process partition
        void Process();

        // validate where clause
        bool HasValidWhereClause(string SQL);
    }
}
