namespace AmoExtensions
{
    // an interface representing methods and properties to manage and process dynamic AMO partitions
    public interface IPartitionManager
    {
        /// <summary>
        /// Creation, deletion and validation act on the whole partition list rather than on a
        /// single partition.
        /// </summary>
        void CreatePartitions();

        void DeletePartitions();

        bool IsPartitionListValid();

        void UpdateCubeMetaData();
    }
}
