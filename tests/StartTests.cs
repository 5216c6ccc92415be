/*
 * Boots via Host, then checks the printed log for 26 applied patches, no failures and the version
 * line, plus a config file named after Plugin.Guid.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Xunit;

namespace TorvoNex.Tests;

public class StartTests {
    [Fact]
    public void AwakeAppliesEveryPatchAndWritesTheConfig() {
        Host.Boot();
        // Adding or removing a patch changes this exact count.
        Assert.Equal(26, Regex.Matches(Host.Printed, "Patch applied: ").Count);
        Assert.DoesNotContain("Patch FAILED", Host.Printed);
        Assert.Contains("TorvoNex 0.17.0 loaded", Host.Printed);
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")));
    }
}
