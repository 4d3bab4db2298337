/*
 * Declares one command that starts a test run, taking version parts, agent group, system profile
 * and other test labels as strings, plus extra properties in a Hashtable.
 */
using System.Collections;

namespace prisaTix.Command
{
    public interface IDTCommand61
    {
        string startTest(
            string versionMajor,
            string versionMinor,
            string versionRevision,
            string versionBuild,
            string versionMilestone,
            string agentGroup,
            string systemProfileName,
            string marker,
            string category,
            string platform,
            string loadTestName,
            Hashtable additionalProperties);
    }
}
