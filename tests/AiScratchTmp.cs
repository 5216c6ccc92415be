using Xunit;
using Xunit.Abstractions;
namespace TorvoNex.Tests;
public class AiScratchTmp {
    readonly ITestOutputHelper o; public AiScratchTmp(ITestOutputHelper o) { this.o = o; }
    [Fact] public void Zz() {
        new AiEconomyTests().GameOverWritesTheArmyStatistics();
        o.WriteLine($"active={Mode.TorvoNexRun.IsActive} run={RoR2.Run.instance} ");
        int mark = Host.Printed.Length;
        Host.Run("run_end", 5);
        Host.Run("hc_start", 300);
        o.WriteLine(Host.Printed.Substring(mark));
        o.WriteLine($"active={Mode.TorvoNexRun.IsActive} run={RoR2.Run.instance} alive={Mode.TorvoNexRun.Instance?.Army.AliveCount}");
    }
}
