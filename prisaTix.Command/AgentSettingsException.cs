/*
 * Exception type that carries only a message for failed agent settings.
 */
using System;

namespace prisaTix.Command
{
  public class AgentSettingsException : Exception
  {
    public AgentSettingsException( String message) : base(message)
    {}
  }
}
