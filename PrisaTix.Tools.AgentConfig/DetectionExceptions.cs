using System;

namespace PrisaTix.Tools.AgentConfig
{
    /// <summary>
    /// Thrown by AgentDetector.DetectAgents when the process could not be found.
    /// </summary>
    public class ProcessNullException : Exception
    {
    }

    /// <summary>
    /// Thrown by AgentDetector.DetectAgents when the process has no start info.
    /// </summary>
    public class StartInfoNullException : Exception
    {
    }

    /// <summary>
    /// Thrown by AgentDetector.DetectAgents when the process's environment could not be read.
    /// </summary>
    public class EnvironmentVarsNullException : Exception
    {
    }
}
