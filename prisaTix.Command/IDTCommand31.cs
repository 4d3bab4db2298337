namespace prisaTix.Command
{
    /// <summary>
    /// Does not derive from IDTCommand, so an implementation has to declare both interfaces itself.
    /// Every OpenPurePath overload uses the same return codes: 0 success, 1 exception, 2 bad
    /// arguments, 3 no beacons found.
    /// </summary>
    public interface IDTCommand31
    {
        /// <summary>
        /// Opens the pure paths with the given id in the portal.
        /// </summary>
        /// <param name="purePathIds">The pure path ids.</param>
        /// <param name="dashboardName">Name of the dashboard.</param>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="serverPort">The server port.</param>
        /// <param name="compress">if set to <c>true</c> [compress].</param>
        /// <returns>
        /// 0 = success;
        /// 1 = execption;
        /// 2 = bad arguments;
        /// 3 = no beacons found
        /// </returns>
        int OpenPurePath(string[] purePathIds, string dashboardName, string serverName, int serverPort, bool compress);

        /// <summary>
        /// Opens the pure path with the given id in the portal.
        /// </summary>
        /// <param name="purePathIds">The pure path ids.</param>
        /// <param name="dashboardName">Name of the dashboard.</param>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="serverPort">The server port.</param>
        /// <param name="compress">if set to <c>true</c> [compress].</param>
        /// <returns>
        /// 0 = success;
        /// 1 = execption;
        /// 2 = bad arguments;
        /// 3 = no beacons found
        /// </returns>
        int OpenPurePath(string purePathId, string dashboardName, string serverName, int serverPort, bool compress);

        /// <summary>
        /// Opens the pure path with the given id in the portal.
        /// </summary>
        /// <param name="purePathId">The pure path id.</param>
        /// <returns>
        /// 0 = success;
        /// 1 = execption;
        /// 2 = bad arguments;
        /// 3 = no beacons found
        /// </returns>
        int OpenPurePath(string purePathId);

        /// <summary>
        /// Opens the pure path with the given id in the portal.
        /// </summary>
        /// <param name="purePathId">The pure path id.</param>
        /// <param name="dashboardName">Name of the dashboard.</param>
        /// <returns>
        /// 0 = success;
        /// 1 = execption;
        /// 2 = bad arguments;
        /// 3 = no beacons found
        /// </returns>
        int OpenPurePath(string purePathId, string dashboardName);
        /// <summary>
        /// Opens the pure paths with the given id in the portal.
        /// </summary>
        /// <param name="purePathIds">The pure path ids.</param>
        /// <returns>
        /// 0 = success;
        /// 1 = execption;
        /// 2 = bad arguments;
        /// 3 = no beacons found
        /// </returns>
        int OpenPurePath(string[] purePathIds);

        /// <summary>
        /// Opens the pure paths with the given id in the portal.
        /// </summary>
        /// <param name="purePathIds">The pure path ids.</param>
        /// <param name="dashboardName">Name of the dashboard.</param>
        /// <returns>
        /// 0 = success;
        /// 1 = execption;
        /// 2 = bad arguments;
        /// 3 = no beacons found
        /// </returns>
        int OpenPurePath(string[] purePathIds, string dashboardName);

        /// <summary>
        /// Generates a report from a template and opens it in Microsoft Internet Explorer.
        /// </summary>
        /// <param name="reporttype">Report type name.</param>
        /// <param name="dashboardName">Name of the dashboard.</param>
        /// <returns>Name of the created report.</returns>
        string GenerateReport(string reporttype, string dashboardName);

        /// <summary>
        /// Stores the file containing current pure paths in the configured folder.
        /// </summary>
        /// <returns>The name of the stored pure path file.</returns>
        string StorePurePaths(string profileName, string sessionName, string recordingOptions, bool sessionLocked);

        /// <summary>
        /// Starts the pure path recording.
        /// </summary>
        /// <param name="profileName">Name of the profile.</param>
        /// <param name="sessionName">Name of the session.</param>
        /// <param name="presentableName">Name of the presentable.</param>
        /// <param name="description">The description.</param>
        /// <param name="recordingOptions">The recording options.</param>
        /// <param name="timestampAlowed">if set to <c>true</c> [timestamp alowed].</param>
        /// <param name="sessionLocked">if set to <c>true</c> [session locked].</param>
        /// <returns></returns>
        string StartRecording(string profileName, string sessionName, string presentableName, string description, string recordingOptions, bool timestampAlowed, bool sessionLocked);

        /// <summary>
        /// Stops the recording.
        /// </summary>
        /// <param name="sessionName">Name of the session.</param>
        /// <returns></returns>
        string StopRecording(string sessionName);

        /// <summary>
        /// Gets the configurations for the specified profile.
        /// </summary>
        /// <param name="profileName">Name of the profile.</param>
        /// <returns></returns>
        string[] GetConfigurations(string profileName);

        /// <summary>
        /// Enables the profile.
        /// </summary>
        /// <param name="profileName">Name of the profile.</param>
        /// <returns></returns>
        bool EnableProfile(string profileName);

        /// <summary>
        /// Disables the profile.
        /// </summary>
        /// <param name="profileName">Name of the profile.</param>
        /// <returns></returns>
        bool DisableProfile(string profileName);

        /// <summary>
        /// Creates the report.
        /// </summary>
        /// <param name="dashboardName">Name of the dashboard.</param>
        /// <param name="source">The source.</param>
        /// <param name="compare">The compare source.</param>
        /// <param name="filter">The filter string.</param>
        /// <param name="includeLayout">if set to <c>true</c> the layout of the dashboard will be stored with the report.</param>
        /// <returns>the name of the just created report</returns>
        string CreateReport(string dashboardName, string source, string compare, string[] filter, bool includeLayout);

        /// <summary>
        /// Creates a new report scheme.
        /// </summary>
        /// <param name="dashboardName">Name of the dashboard.</param>
        /// <param name="includeLayout">if set to <c>true</c> the layout of the dashboard will be stored with the report.</param>
        /// <returns>the name of the just created report scheme</returns>
        string CreateReportScheme(string dashboardName, bool includeLayout);

        /// <summary>
        /// Returns the currently running agents from the last crash peek.
        /// </summary>
        /// <returns>an xml string containing the agent names</returns>
        string GetAgents();

        /// <summary>
        /// Returns the current configured collectors.
        /// </summary>
        /// <returns></returns>
        string GetCollectors();

        /// <summary>
        /// processId is passed as a string. type is the only parameter ThreadDump lacks.
        /// </summary>
        string MemoryDump(string profileName, string agentName, string hostName, string processId, string type, bool isSessionLocked);

        /// <summary>
        /// Takes the profile name and a schedule id, and returns a string.
        /// </summary>
        string MemoryDumpCreated(string profileName, string scheduleId);

        /// <summary>
        /// Same parameters as MemoryDump, except for type.
        /// </summary>
        string ThreadDump(string profileName, string agentName, string hostName, string processId, bool isSessionLocked);

        string ThreadDumpCreated(string profileName, string scheduleId);

    }
}
