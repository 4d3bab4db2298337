using System;
using System.IO;
using System.Reflection;
using Xunit;

// Every test points the registry stand-in at a file of its own, so they must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaTix.Tests
{
    /// <summary>
    /// Gives each test an empty registry stand-in file (PRISATIX_REGISTRY) and a temp folder.
    /// </summary>
    public abstract class RegistryTestBase : IDisposable
    {
        protected readonly string TempDir;
        protected readonly string RegistryFile;

        static RegistryTestBase()
        {
            // xunit's AppDomain reports its BaseDirectory without the trailing separator that the
            // program's own domain has and that the code appends relative folders to.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith("/"))
                setup.ApplicationBase += "/";
        }

        protected RegistryTestBase()
        {
            TempDir = Path.Combine(Path.GetTempPath(), "prisatix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TempDir);
            RegistryFile = Path.Combine(TempDir, "registry.txt");
            Environment.SetEnvironmentVariable("PRISATIX_REGISTRY", RegistryFile);
        }

        /// <summary>The stand-in agent's file under the relative folder SupportedAgents names.</summary>
        protected static string AgentFile(string libDir)
        {
            return AppDomain.CurrentDomain.BaseDirectory + "agent\\" + libDir + "\\dtagent.dll";
        }

        public virtual void Dispose()
        {
            Directory.Delete(TempDir, true);
        }
    }
}
