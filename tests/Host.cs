using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvoNex.Tests;

/// <summary>
/// Boots the stand-in game once, as the example does (the game, then the plug-in on a
/// GameObject), runs its frames and submits console lines, keeping what they print.
/// </summary>
internal static class Host {
    /// <summary>
    /// Everything written to the console since boot; never cleared, so callers read the part after
    /// a mark they took.
    /// </summary>
    static readonly StringBuilder printed = new StringBuilder();
    static bool booted;

    internal static string Printed => printed.ToString();

    internal static void Boot() {
        if (booted)
            return;
        // Set before booting, so a call made during boot returns at once.
        booted = true;
        // Console output goes into the buffer from here on.
        Console.SetOut(new Tee());
        StandIn.Game.RunSeed = 1; // every run rolls the same chests, drops and stages
        StandIn.Game.Boot();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // The plug-in is added only after the game has booted, and is kept across scene loads.
        manager.AddComponent<Plugin>();
        Frames(5);
    }

    internal static void Frames(int count) {
        for (int i = 0; i < count; i++)
            StandIn.Engine.Step(1f / 60f);
    }

    /// <summary>Runs frames until the condition holds (at most <paramref name="max"/>); returns whether it did.</summary>
    internal static bool FramesUntil(Func<bool> condition, int max = 600) {
        for (int i = 0; i < max; i++) {
            if (condition())
                return true;
            StandIn.Engine.Step(1f / 60f);
        }
        // One last check, so that a condition met on the final step still counts.
        return condition();
    }

    /// <summary>
    /// Starts a fresh TorvoNex run with `hc_start` (the one going, if any, ends first), so that each test
    /// finds the same known state whatever ran before it: the starting army (the same survivors, the
    /// random source reseeded), purse, cooldowns, the stage's chests, no enemies, no orders.
    /// </summary>
    internal static void EnsureRun() {
        Boot();
        if (RoR2.Run.instance)
            Run("run_end", 5);
        Run("hc_input_end", 0);
        // Reseeds Unity's random source before the start, so the army rolls the same each time.
        UnityEngine.Random.InitState(1);
        Run("hc_start");
        Assert.True(FramesUntil(() => Mode.TorvoNexRun.IsActive && Mode.TorvoNexRun.Instance.Army.AliveCount > 0), "the run did not start");
        // 40 frames are about 0.67 s, past the 0.5 s rally.
        Frames(40); // past the stage start's rally (after 0.5 s), which clears the heroes' orders
    }

    /// <summary>Submits a console line, runs a frame, and returns what was printed meanwhile.</summary>
    internal static string Run(string line, int frames = 1) {
        Boot();
        int mark = printed.Length;
        RoR2.Console.instance.SubmitCmd(null, line);
        Frames(frames);
        return printed.ToString(mark, printed.Length - mark);
    }

    sealed class Tee : StringWriter {
        /// <summary>
        /// Locked, since the buffer may be written from more than one thread.
        /// </summary>
        public override void Write(char value) { lock (printed) printed.Append(value); }
        public override void Write(string value) { lock (printed) printed.Append(value); }
        public override void WriteLine(string value) { lock (printed) printed.Append(value).Append('\n'); }
    }
}
