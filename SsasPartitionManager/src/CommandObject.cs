/*
 * A plain holder of four settable string properties, each null until assigned, with no logic.
 */
using System;

namespace SsasPartitionManager
{
    public class CommandObject
    {
        public String AsDatabaseFilePath { get; set; }
        public String ConnectionStringToDataMart { get; set; }
        public String DatabaseName { get; set; }
        public String ProcessOptions { get; set; }
    }
}
