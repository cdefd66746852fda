-- The list of SSAS servers and of the partitions each measure group should have.
CREATE TABLE SsasServer (
    SsasServerType VARCHAR(50) NOT NULL PRIMARY KEY,
    SsasServerName VARCHAR(255) NOT NULL
);

CREATE TABLE SsasPartition (
    SsasDatabaseName VARCHAR(100) NOT NULL,
    SsasModelType VARCHAR(50) NOT NULL,
    SsasCubeName VARCHAR(100) NOT NULL,
    SsasMeasureGroupName VARCHAR(100) NOT NULL,
    PartitionName VARCHAR(100) NOT NULL,
    PartitionWhereClause VARCHAR(4000) NULL,
    PartitionSlice VARCHAR(4000) NULL,
    PRIMARY KEY (SsasDatabaseName, SsasCubeName, SsasMeasureGroupName, PartitionName)
);
