/*
 * Checks that grantWorldAccess adds access that checkWorldAccess then reports, and that both
 * return false for a file that does not exist.
 */
using System.IO;
using prisaTix.Command;
using Xunit;

namespace PrisaTix.Tests
{
    public class FileAccessControlTests : RegistryTestBase
    {
        [Fact]
        public void GrantWorldAccessGivesEveryoneFullControl()
        {
            string file = Path.Combine(TempDir, "web.config");
            File.WriteAllText(file, "");
            // A freshly written file starts without that access.
            Assert.False(FileAccessControl.checkWorldAccess(file));

            Assert.True(FileAccessControl.grantWorldAccess(file));

            Assert.True(FileAccessControl.checkWorldAccess(file));
        }

        [Fact]
        public void AMissingFileHasNoAccessAndCannotBeGranted()
        {
            string file = Path.Combine(TempDir, "missing.config");

            Assert.False(FileAccessControl.grantWorldAccess(file));
            Assert.False(FileAccessControl.checkWorldAccess(file));
        }
    }
}
