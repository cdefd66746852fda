using System.Collections.Generic;

namespace AmoExtensions
{
    // a representation of a source repository to retrieve partition data
    public interface IPartitionRepository
    {
        // a collection of partitions
        IEnumerable<IPartition> GetListOfPartitions(IAmoServer server);

        // the server name
        string SsasServerName(string SsasServerType);
    }
}
