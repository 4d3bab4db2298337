// Stand-in for the native profiling agent: it holds no code; only its version resource is read.
namespace PrisaTix.Agent
{
    internal static class Agent
    {
    }
}
