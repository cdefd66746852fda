using Microsoft.AnalysisServices;

namespace AmoExtensions
{
    /// <summary>
    /// Connect returns false on failure rather than throwing, so callers must check it before using
    /// the other members.
    /// </summary>
    public interface IAmoServer
    {
        // confirms connection
        bool Connected { get; }

        // returns Server.Name property
        string Name { get; }

        // returns Server.ServerMode property
        string ServerMode { get; }

        // manually clears capture log
        void ClearCaptureLog();

        // returns true if connection succeeds; otherwise returns false
        bool Connect(string serverName);

        // returns an AMO.Cube object, when passed the id or name of a cube
        Cube Cube(string databaseNameOrId, string cubeNameOrId);

        // returns an AMO.Database object, when passed the id or name of a database
        Database Database(string databaseNameOrId);

        // execute capture log
        void ExecuteCaptureLog(bool transactional, bool parallel);

        // execute capture log
        void ExecuteCaptureLog(bool transactional, bool parallel, bool processAffected);

        // returns an AMO.Measuregroup object, when passed the id or name of a measuregroup
        MeasureGroup MeasureGroup(string databaseNameOrId, string cubeNameOrId, string measureGroupNameOrId);

        // start the capture log
        void StartCaptureLog();

        // deploy and rename database
        bool DeployDatabase(string fullPathToAsDatabaseDefinition, string newSsasDatabaseName, string connectionStringForCubeToSourceDataMart);

        // deploy and rename database
        bool DeployDatabase(string fullPathToAsDatabaseDefinition, string newSsasDatabaseName);

        // update cube
        void UpdateCube(string databaseNameOrId, string cubeNameOrId);

        // drop database
        bool DropDatabase(string SsasDatabaseName);

        // process a database
        void ProcessDatabase(string SsasDatabaseName);

        // dispose
        void Dispose();
    }
}
