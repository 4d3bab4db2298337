/*
 * Defines the event log source name as a shared read-only string.
 */
namespace PrisaTix.Tools.AgentConfig
{
	public static class Constants
	{
		public static readonly string EVTLOG_SOURCE = @"dT .NET Agent Config";
	}
}
