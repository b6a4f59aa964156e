/*
 * Checks that HexConfigurationMigration.Complete drops entries no code binds and orders the bound
 * ones, and that it reports a change on the first call only.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HexDvergrAllies.Core;
using Xunit;

namespace HexDvergrAllies.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void CompleteDropsUnboundEntriesAndOrdersBoundOnes()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "test.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[B]\nOld = 1\nx = true\n");
            // With SaveOnConfigSet off, nothing is written until the explicit Save, so the file
            // reflects only what Complete did.
            ConfigFile config = new ConfigFile(path, false) { SaveOnConfigSet = false };
            config.Bind("B", "x", false, new ConfigDescription("", null, new ConfigurationManagerAttributes { Order = 5 }));
            config.Bind("B", "a", false, new ConfigDescription("", null, new ConfigurationManagerAttributes { Order = 1 }));
            config.Bind("A", "y", false, new ConfigDescription(""));
            config.Bind("B", "b", false, new ConfigDescription("", null, new ConfigurationManagerAttributes { Order = 5 }));

            Assert.True(HexConfigurationMigration.Complete(config));
            Assert.False(HexConfigurationMigration.Complete(config));
            config.Save();

            string[] keys = File.ReadAllLines(path).Where(line => line.Contains(" = ")).Select(line => line.Split(' ')[0]).ToArray();
            // Section A comes first, then B by descending Order with the tie broken by key: b and
            // x (both 5) come before a (1), and the unbound Old entry is gone.
            Assert.Equal(new[] { "y", "b", "x", "a" }, keys);
            // The value read from the old file survives even though Bind's default is false.
            Assert.Contains("x = true", File.ReadAllLines(path));
        }
    }
}
