/*
 * Runs the partition tool from the command line. Main parses the arguments into a CommandObject.
 * Run reads the config database's connection string and queries from App.config, connects to the
 * server that PartitionRepository names and optionally deploys a database. It then has
 * PartitionManager check and apply the partition list before the chosen processing.
 */
#region Using Directives

using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AmoExtensions;
using log4net;
using log4net.Config;

#endregion

namespace SsasPartitionManager
{
    /// <summary>
    /// Reads the partition list named in App.config, optionally deploys a database first, brings
    /// the cubes' partitions in line with the list and optionally processes them. Exits 0 when
    /// every step ran and the list was valid, else 1.
    /// </summary>
    public class Program
    {
        #region Constants

        private const string Usage = "Usage: SsasPartitionManager [/AsDatabaseFilePath:<file.asdatabase> /DatabaseName:<name> " +
                                     "[/ConnectionStringToDataMart:<connection string>]] [/ProcessOptions:ProcessDatabase|ProcessPartitions]";

        #endregion

        #region Member Level Private Static

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Public Methods

        public static int Main(string[] args)
        {
            // BasicConfigurator sends log messages, AmoServer's included, to the console.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            var command = ParseArguments(args);

            if (command == null)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            try
            {
                // Exceptions from any step, such as ProcessDatabase's unknown-database error, are
                // logged by message and give 1.
                return Run(command) ? 0 : 1;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return 1;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each argument is /Name:value for one of CommandObject's properties, in any case. Returns
        /// null for any other argument or an unknown ProcessOptions.
        /// </summary>
        private static CommandObject ParseArguments(string[] args)
        {
            var command = new CommandObject();

            foreach (var arg in args)
            {
                // The name stops at the first colon and the value takes the rest:
                // '/ConnectionStringToDataMart:Data Source=x;a:b' gives ConnectionStringToDataMart
                // and 'Data Source=x;a:b'.
                var match = Regex.Match(arg, @"^/(\w+):(.*)$");
                var property = typeof(CommandObject).GetProperty(
                    match.Groups[1].Value, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);

                // IgnoreCase lets /databasename:Sales set DatabaseName; an argument not in
                // slash-name-colon form, or with an unknown name, rejects the whole command line.
                if (!match.Success || property == null)
                {
                    return null;
                }

                // A repeated argument overwrites the earlier one, so the last wins.
                property.SetValue(command, match.Groups[2].Value);
            }

            // null lets /ProcessOptions be left out; unlike names, the value is compared
            // case-sensitively, so 'processdatabase' is rejected.
            return new[] { null, "ProcessDatabase", "ProcessPartitions" }.Contains(command.ProcessOptions) ? command : null;
        }

        private static bool Run(CommandObject command)
        {
            var settings = ConfigurationManager.AppSettings;
            // A missing SsasPartitionManager connection string entry throws here, which Main turns
            // into exit code 1.
            var repository = new PartitionRepository(
                ConfigurationManager.ConnectionStrings["SsasPartitionManager"].ConnectionString,
                settings["SqlListServers"],
                settings["SqlListPartitions"]);

            // The using block disconnects on every return below.
            using (var server = new AmoServer())
            {
                if (!server.Connect(repository.SsasServerName(settings["SsasServerType"])))
                {
                    return false;
                }

                if (command.AsDatabaseFilePath != null)
                {
                    // A null connection string keeps the definition's.
                    if (!server.DeployDatabase(command.AsDatabaseFilePath, command.DatabaseName, command.ConnectionStringToDataMart))
                    {
                        return false;
                    }
                }

                // The order matters: see PartitionManager.
                var manager = new PartitionManager(server, repository.GetListOfPartitions(server));
                // The validity result is kept for the exit code only: creation, deletion and
                // processing go ahead even when it is false.
                var result = manager.IsPartitionListValid();
                manager.CreatePartitions();
                manager.DeletePartitions();
                manager.UpdateCubeMetaData();

                if (command.ProcessOptions == "ProcessDatabase")
                {
                    // The database processed is the one named by /DatabaseName.
                    server.ProcessDatabase(command.DatabaseName);
                }
                else if (command.ProcessOptions == "ProcessPartitions")
                {
                    // Capture surrounds only the loop, so each valid partition's processing is
                    // queued and all of them run in one transactional, parallel batch; invalid
                    // definitions are skipped.
                    server.StartCaptureLog();
                    foreach (var partition in manager.ListOfPartitions.Where(x => x.IsValidPartitionDefinition))
                    {
                        partition.Process();
                    }
                    server.ExecuteCaptureLog(true, true);
                }

                return result;
            }
        }

        #endregion
    }
}
