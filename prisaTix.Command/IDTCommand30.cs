/*
 * Extends IDTCommand with a session start that returns a string.
 */
namespace prisaTix.Command
{
    public interface IDTCommand30 : IDTCommand
    {
        string StartSession(string profileName, string sessionName, bool skipTimestamp, string sessionDescription);
    }
}
