-- Rows for the README's start on the stand-in server olap.xml with stubs/Sales.asdatabase deployed as Sales.
INSERT INTO SsasServer (SsasServerType, SsasServerName) VALUES ('Multidimensional', 'olap.xml');

INSERT INTO SsasPartition (SsasDatabaseName, SsasModelType, SsasCubeName, SsasMeasureGroupName, PartitionName, PartitionWhereClause, PartitionSlice) VALUES
    ('Sales', 'Multidimensional', 'Sales', 'Internet Sales', 'Internet Sales 2011', 'OrderDateKey BETWEEN 20110101 AND 20111231', '[Date].[Calendar Year].&[2011]'),
    ('Sales', 'Multidimensional', 'Sales', 'Internet Sales', 'Internet Sales 2012', 'OrderDateKey BETWEEN 20120101 AND 20121231', '[Date].[Calendar Year].&[2012]'),
    ('Sales', 'Multidimensional', 'Sales', 'Internet Sales', 'Internet Sales 2013', 'OrderDateKey BETWEEN 20130101 AND 20131231', '[Date].[Calendar Year].&[2013]'),
    ('Sales', 'Tabular', 'Sales', 'Internet Sales', 'Internet Sales Tabular', 'OrderDateKey >= 20110101', NULL);
