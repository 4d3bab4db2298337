using System;
using System.Xml.Serialization;

namespace prisaTix.Command
{
    /// <summary>
    /// Section with log level definitions.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// log nothing
        /// </summary>
        LOG_NONE = 0x00,
        /// <summary>
        /// severe errors that cause premature termination
        /// </summary>
        LOG_SEVERE = 0x01,
        /// <summary>
        /// other runtime errors or unexpected conditions
        /// </summary>
        LOG_WARNING = 0x02,
        /// <summary>
        /// runtime details
        /// </summary>
        LOG_INFO = 0x03,
        /// <summary>
        /// detailed tracing (function calls etc.)
        /// </summary>
        LOG_FINE = 0x04,
        /// <summary>
        /// more detailed tracing: includes parameters
        /// </summary>
        LOG_FINER = 0x05,
        /// <summary>
        /// in depth tracing: includes this pointer
        /// </summary>
        LOG_FINEST = 0x06
    }

    /// <summary>
    /// This interface defines all commands that are available to install prisaTix onto a machine.
    /// </summary>
    public interface IDTCommand
    {
        #region Properties

        string UserName
        {
            get;
            set;
        }

        string PassWord
        {
            get;
            set;
        }

        string InstallationDirectory
        {
            get;
            set;
        }

        string ServerName 
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Gets a LastErrorMessage, wich can be null
        /// </summary>
        string LastErrorMessage
        {
            get;
        }

        #region Commands

        /// <summary>
        /// Restarts the prisatix service.
        /// In case of a not running service, it will try to start the service.
        /// </summary>
        /// <returns>true, if the service is restarted. false, if the restart did not succeed.</returns>
        bool Restart();

        /// <summary>
        /// Starts the prisatix service.
        /// </summary>
        /// <param name="noservice">Use this parameter, when is outside a service process. For instance in a process with the java collector</param>
        /// <returns>True, if the service is started. False, if the start does not succeed. That means, the service was already running!!!</returns>
        bool Startup(bool noservice);

        /// <summary>
        /// Shuts the prisatix service down.
        /// </summary>
        /// <returns>True, if the service is stopped. False, if the stop does not succeed.
        /// That means,the service was not running! </returns>
        bool Shutdown();


        /// <summary>
        /// Dumps the live session.
        /// </summary>
        /// <param name="profileName">The profile name.</param>
        /// <returns></returns>
        bool DumpLiveSession(string profileName);

        /// <summary>
        /// Hots the update.
        /// </summary>
        /// <param name="profileName">The profile name.</param>
        /// <returns></returns>
        bool HotUpdate(string profileName);

        /// <summary>
        /// Changes the active configuration.
        /// </summary>
        /// <param name="profileName">The profile name.</param>
        /// <param name="configurationName">The configuration name.</param>
        /// <returns></returns>
        bool ChangeActiveConfiguration(string profileName, string configurationName);

        /// <summary>
        /// Starts the session.
        /// </summary>
        /// <param name="profileName">Name of the profile.</param>
        /// <param name="sessionName">Name of the session.</param>
        /// <returns></returns>
        bool StartSession(string profileName, string sessionName);

        /// <summary>
        /// Stops the session.
        /// </summary>
        /// <returns></returns>
        bool StopSession(string profileName);

        /// <summary>
        /// Gets the profiles.
        /// </summary>
        /// <returns>return a string collection of all profiles available</returns>
        string[] GetProfiles();

        /// <summary>
        /// Configures the application.
        /// Passes the application name executable, agent name and command line to prisaTix
        /// core, so the agent will initialize on startup of the application correctly and 
        /// load the configuration for the given agent name.
        /// </summary>
        /// <param name="executable">The executable.</param>
        /// <param name="agentname">The agentname.</param>
        /// <param name="cmdline">The cmdline.</param>
        /// <returns>true on success, false otherwise</returns>
        bool ConfigureApplication(string executable, string agentName, string cmdLine,
                                     Boolean active);

        /// <summary>
        /// Each overload keeps the previous parameters in order and adds trailing ones.
        /// </summary>
        bool ConfigureApplication(string executable, string agentName, string cmdLine,
                                     Boolean active, string server, int port);

         /// <summary>
         /// console and file take LogLevel values from 0 (LOG_NONE) to 6 (LOG_FINEST).
         /// </summary>
         bool ConfigureApplication(string executable, string agentName, string cmdLine,
                                     Boolean active, string server, int port, string logFile,
                                     LogLevel console, LogLevel file);

        bool ConfigureApplication(string executable, string agentName, string cmdLine,
                                     Boolean active, string server, int port, string logFile,
                                     LogLevel console, LogLevel file, string debugFlags);

        bool ConfigureApplication(string executable, string agentName, string cmdLine,
                                     Boolean active, string server, int port, string logFile,
                                     LogLevel console, LogLevel file, string debugFlags, 
                                     bool measureOverhead);

        bool ConfigureApplication(string executable, string agentName, string cmdLine,
                                     Boolean active, string server, int port, string logFile,
                                     LogLevel console, LogLevel file, string debugFlags,
                                     bool measureOverhead, String storage);

        /// <summary>
        /// Deletes the application.
        /// </summary>
        /// <param name="executable">The executable.</param>
        /// <param name="agentname">The agentname.</param>
        /// <param name="cmdline">The cmdline.</param>
        /// <returns></returns>
        bool DeleteApplication(string executable, string agentName, string cmdLine);

        /// <summary>
        /// Excludeds the assemblies.
        /// </summary>
        /// <param name="executable">The executable.</param>
        /// <param name="agentname">The agentname.</param>
        /// <param name="cmdline">The cmdline.</param>
        /// <param name="excludedAssemblies">The excluded assemblies.</param>
        /// <returns></returns>
        bool ExecludedAssemblies(string executable, string agentName, string cmdLine, string execludedAssemblies);

        /// <summary>
        /// Launches and diagnose process.
        /// </summary>
        /// <param name="executable">Name of the executable.</param>
        /// <param name="dir">The dir.</param>
        /// <param name="cmdline">The cmdline.</param>
        /// <returns></returns>
        bool LaunchAndDiagnoseProcess(string executable,
                                 string directory,
                                 string cmdLine);

        /// <summary>
        /// Overloads extend the three-argument form with trailing agentName, then server and port,
        /// then excludeAssemblies.
        /// </summary>
        bool LaunchAndDiagnoseProcess(string executable,
                                 string directory,
                                 string cmdLine,
                                 string agentName);

        bool LaunchAndDiagnoseProcess(string executable, 
                                 string directory, 
                                 string cmdLine,
                                 string agentName,
                                 string server,
                                 int port);

        bool LaunchAndDiagnoseProcess(string executable,
                                 string directory,
                                 string cmdLine,
                                 string agentName,
                                 string server,
                                 int port,
                                 string excludeAssemblies);

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns></returns>
        string GetVersion();

        #endregion

    }
}
