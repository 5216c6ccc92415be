using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using Xunit;
using Xunit.Abstractions;

namespace TorvoNex.Tests;

public class DevToolTests {
    readonly ITestOutputHelper o;
    public DevToolTests(ITestOutputHelper o) { this.o = o; }
    [Fact]
    public void Explore() {
        Host.Boot();
        string text = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (var t in new[] { typeof(Settings), typeof(TorvoNex.Orders.AiTuning) })
        foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))) {
            var e = (ConfigEntryBase)f.GetValue(null);
            if (e == null) o.WriteLine("NULL " + t.Name + "." + f.Name);
            else if (!text.Contains("\n" + e.Definition.Key + " = ")) o.WriteLine("NOT IN FILE " + e.Definition);
        }
        o.WriteLine("done " + typeof(TorvoNex.Orders.AiTuning).FullName);
    }
}
