/*
 * Checks DtRegistry's key and value operations on the file-backed registry set up by
 * RegistryTestBase, in both the 32-bit and 64-bit views of HKEY_LOCAL_MACHINE.
 */
using System.IO;
using prisaTix.Command.RegistryHandler;
using Xunit;

namespace PrisaTix.Tests
{
    public class DtRegistryTests : RegistryTestBase
    {
        [Fact]
        public void CreatesWritesReadsEnumeratesAndDeletesInBothViews()
        {
            IDtRegistry key = DtRegistry.LocalMachine32.CreateSubKey(@"SOFTWARE\prisaTix\Test");
            key.SetValue("s", "abc");
            key.SetValue("d", 5);
            key.SetValue("u", uint.MaxValue);
            key.SetValue("q", 1L << 40);
            key.SetValue("n", null);
            key.CreateSubKey("child").Close();
            key.Close();

            // names are case-insensitive; a missing value gives the default
            IDtRegistry read = DtRegistry.LocalMachine32.OpenSubKey(@"software\PRISATIX\test");
            Assert.Equal("abc", read.GetValue("S"));
            Assert.Equal(5, read.GetValue("d"));
            // A uint comes back as an int, so uint.MaxValue reads as -1. A null value reads back
            // as an empty string.
            Assert.Equal(-1, read.GetValue("u"));
            Assert.Equal(1L << 40, read.GetValue("q"));
            Assert.Equal("", read.GetValue("n"));
            Assert.Equal("x", read.GetValue("missing", "x"));
            // Names come back in the order they were set.
            Assert.Equal(new[] { "s", "d", "u", "q", "n" }, read.GetValueNames());
            Assert.Equal(new[] { "child" }, read.GetSubKeyNames());
            read.DeleteValue("s");
            Assert.Null(read.GetValue("s"));
            read.Close();

            // the 32-bit view lives under Wow6432Node; the 64-bit view does not see it directly
            Assert.Null(DtRegistry.LocalMachine64.OpenSubKey(@"SOFTWARE\prisaTix\Test"));
            IDtRegistry wow = DtRegistry.LocalMachine64.OpenSubKey(@"SOFTWARE\Wow6432Node\prisaTix\Test");
            Assert.Equal(5, wow.GetValue("d"));
            wow.Close();

            IDtRegistry parent = DtRegistry.LocalMachine32.OpenSubKey(@"SOFTWARE\prisaTix");
            // DeleteSubKey refuses a key that still has the subkey child, while DeleteSubKeyTree
            // removes the key together with its children.
            DtRegistryException e = Assert.Throws<DtRegistryException>(() => parent.DeleteSubKey("Test"));
            Assert.Contains("Access is denied", e.Message);
            parent.DeleteSubKeyTree("Test");
            Assert.Null(parent.OpenSubKey("Test"));

            // names longer than 127 characters enumerate whole
            string longName = new string('n', 200);
            IDtRegistry longKey = parent.CreateSubKey(longName);
            longKey.SetValue(longName, "v");
            Assert.Equal(new[] { longName }, longKey.GetValueNames());
            longKey.Close();
            Assert.Equal(new[] { longName }, parent.GetSubKeyNames());
            parent.Close();
        }

        [Fact]
        public void ReadsMultiStringsSeededInTheFile()
        {
            // The file is seeded directly in a .reg-like text form. The multi_sz data reads back
            // as one string in which each part ends in \0, followed by one more \0.
            File.WriteAllText(RegistryFile, "[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Svc]\n\"Environment\"=multi_sz:\"A=1\\0COR_X=2\\0\"\n");

            IDtRegistry svc = DtRegistry.LocalMachine64.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Svc");

            Assert.Equal("A=1\0COR_X=2\0\0", svc.GetValue("Environment"));
            svc.Close();
        }
    }
}
