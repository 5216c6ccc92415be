/*
 * Exercises the mod's console commands end to end: each test starts a fresh run with
 * Host.EnsureRun, submits command lines through Host.Run, which steps frames and returns only the
 * text printed meanwhile, then checks that text against live state read from TorvoNexRun.Instance,
 * Settings, Economy and the client objects. The booted game, its settings and its files outlive
 * every test, while EnsureRun only resets the run, so tests that switch the relay, sharing,
 * invulnerability, settings or input put them back in finally blocks. ToastShows polls over frames
 * because a toast appears some frames after the command that caused it.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using TorvoNex.Orders;
using UnityEngine;
using Xunit;

namespace TorvoNex.Tests;

public class DevToolTests {
    /// <summary>
    /// Evaluated on every access, so after EnsureRun starts a new run it yields that run, not one
    /// captured earlier.
    /// </summary>
    static TorvoNexRun R => TorvoNexRun.Instance;

    /// <summary>
    /// Steps frames until a GameObject named Toast exists and its first TextMeshProUGUI child
    /// contains the text, giving up after 400 frames (about 6.7 s at the fixed 1/60 s step); the
    /// `toast &amp;&amp;` test makes a missing toast simply keep waiting.
    /// </summary>
    static bool ToastShows(string text) => Host.FramesUntil(() => {
        GameObject toast = GameObject.Find("Toast");
        return toast && toast.GetComponentInChildren<TextMeshProUGUI>().text.Contains(text);
    }, 400);

    [Fact]
    public void RelayedCommandsRunOnTheHostAndReplyAsToasts() {
        Host.EnsureRun();
        Hero hero = R.Army.Heroes.First(h => h.IsAlive);
        try {
            // The replies asserted below are CommandChannel lines naming the sender, which only
            // appear while the relay is on.
            Assert.Contains("relay is ON", Host.Run("hc_netcmds on"));
            // Emptying the purse first makes the revive below a refusal; the 5 frames let the kill
            // land before IsAlive is read.
            Host.Run("hc_gold set 0; hc_kill_heroes " + hero.Id, 5);
            string refused = Host.Run("hc_revive " + hero.Id, 3);
            Assert.Contains("CommandChannel: Revive from", refused);
            // The refused revive must leave the hero dead.
            Assert.False(hero.IsAlive);
            Assert.True(ToastShows("Not enough gold"), "the refusal did not come back as a toast");

            Host.Run("hc_gold 1000");
            Assert.Contains("Revive from Commander -> Revived: ", Host.Run("hc_revive " + hero.Id, 3));
            Assert.True(hero.IsAlive);
            Assert.True(ToastShows("Revived: " + hero.DisplayName));

            int count = R.Army.Count;
            // Takes the first survivor name that no current hero carries, so the recruit adds a
            // survivor the army lacks.
            string name = StandIn.Game.SurvivorNames.First(n => R.Army.Heroes.All(h => h.Survivor.cachedName != n));
            // Group 1 holds whatever follows the arrow; if the line is missing it is empty, which
            // the assert below rejects before looking for a toast.
            string reply = Regex.Match(Host.Run("hc_gold 1000; hc_recruit " + name, 3), @"CommandChannel: Recruit from Commander -> (.+)").Groups[1].Value;
            Assert.Equal(count + 1, R.Army.Count);
            Assert.True(reply != "" && ToastShows(reply), "no toast for " + reply);

            // Selecting just this hero and pressing R is what gives it the Hold order checked
            // next.
            Assert.Contains("CommandChannel: Order from Commander -> ok", Host.Run("hc_select " + hero.Id + "; hc_key R", 4));
            Assert.Equal(OrderKind.Hold, hero.Brain.Current.Kind);
        } finally {
            // Runs even when an assert throws, so the relay is off and every hero selected again
            // for later tests.
            Host.Run("hc_netcmds off; hc_key E; hc_select all", 4);
        }
    }

    [Fact]
    public void SettingsBindEveryEntryMigrateOnlyOldDefaultsAndHcCfgSaves() {
        Host.EnsureRun();
        // A fresh GUID keeps this throwaway config file from meeting one left by another run.
        string path = Path.Combine(Path.GetTempPath(), "t-dev-old-" + System.Guid.NewGuid() + ".cfg");
        // A version-2 file holding the old camera minimum (10), a hand-set maximum (120) and drops
        // already on, so migration has one value to move and one to keep.
        File.WriteAllText(path, "[Dev]\nConfigVersion = 2\n[Camera]\nMinDistance = 10\nMaxDistance = 120\n[Loot]\nItemDropsEnabled = true\n");
        // Passing true saves on creation; the text read back below is expected to list every bound
        // key and the raised version.
        var old = new ConfigFile(path, true);
        try {
            Settings.Init(old);
            Assert.Equal(6f, Settings.CameraMinDistance.Value);   // the old default moves on
            Assert.Equal(120f, Settings.CameraMaxDistance.Value); // a hand-set value stays
            Assert.True(Settings.ItemDropsEnabled.Value);         // version 2 already had the loot change
            // Migration raises the stored version from 2 to 4.
            Assert.Equal(4, Settings.ConfigVersion.Value);
            string text = File.ReadAllText(path);
            Assert.Contains("ConfigVersion = 4", text);
            // Reflects over every static non-public ConfigEntryBase field of both classes, so an
            // entry that Init does not bind fails here by field name.
            foreach (var type in new[] { typeof(Settings), typeof(AiTuning) })
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))) {
                    var entry = (ConfigEntryBase)field.GetValue(null);
                    // Each entry must be bound to the temporary file, not to the plugin's own
                    // config.
                    Assert.True(entry != null && entry.ConfigFile == old, field.Name + " is not bound");
                    // The leading newline anchors the key to the start of a line, so one key
                    // cannot pass by sitting inside another's text.
                    Assert.Contains("\n" + entry.Definition.Key + " = ", text);
                }
        } finally {
            // Rebinds everything to the plugin's real config so later tests and hc_cfg act on it
            // again.
            Settings.Init(Plugin.Instance.Config);
            File.Delete(path);
        }

        // The current value is kept so the finally block can write it back.
        int gold = Settings.StartingGold.Value;
        try {
            Assert.Contains("StartingGold = 1234", Host.Run("hc_cfg StartingGold 1234"));
            Assert.Equal(1234, Settings.StartingGold.Value);
            // hc_cfg must also persist the value to the plugin's config file on disk.
            Assert.Contains("StartingGold = 1234", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
            Assert.Contains("Unknown setting.", Host.Run("hc_cfg NoSuchThing 1"));
        } finally {
            Host.Run("hc_cfg StartingGold " + gold);
        }
    }

    [Fact]
    public void StateCommandsPrintWhatTheModHolds() {
        Host.EnsureRun();
        Assert.Matches(@"TorvoNex 0\.17\.0 \| game build \S+ \| run=TorvoNexRun \| scene=\w+", Host.Run("hc_ping"));
        // Puts at least one Syringe into the pool so the `Syringex\d` pattern of hc_pool has an
        // entry to match.
        Host.Run("hc_drop Syringe");
        // Arguments run left to right, so the expected text is built from the purse before the
        // command; these commands only print, so it still matches.
        Assert.Contains($"TorvoNex economy: gold={Economy.Gold} ", Host.Run("hc_economy"));
        Assert.Contains($" alive={R.Army.AliveCount}/{R.Army.Count} gold={Economy.Gold} ", Host.Run("hc_flow"));
        Assert.Matches(@"TorvoNex pool:.* Syringex\d", Host.Run("hc_pool"));
        // One indented Hero# line per hero in the army, dead ones included, since the count is
        // compared with Army.Count.
        Assert.Equal(R.Army.Count, Regex.Matches(Host.Run("hc_status"), @"\n  Hero#").Count);
        Assert.Equal(R.Army.Count, Regex.Matches(Host.Run("hc_inventory"), "TorvoNex inventory Hero#").Count);
        Assert.Contains($"TorvoNex selection: {ClientRoot.Instance.Selection.Count} [", Host.Run("hc_sel"));
        // Semicolons chain several commands in one submission; their output comes back as one
        // text, searched for each expected head below.
        string rest = Host.Run("hc_netcmds; hc_dump_survivors; hc_dump_gamemodes; hc_dump_scene Teleporter; hc_dump_ai all; hc_dump_fonts");
        foreach (string head in new[] { "command relay is off", "Commando         body=CommandoBody", "TorvoNexRun              nameToken=TORVONEX_GAMEMODE_NAME",
                 "Teleporter1 [on]", "== CommandoMonsterMaster", "StandIn SDF" })
            Assert.Contains(head, rest);
        Assert.DoesNotContain("Command failed", rest);
    }

    [Fact]
    public void RunControlCommandsActOrSayWhyNot() {
        Host.EnsureRun();
        // A snapshot of the living heroes, used both for the invulnerable count and for the item
        // moves.
        Hero[] heroes = R.Army.Heroes.Where(h => h.IsAlive).ToArray();
        // Lowercased so the finally block can hand it straight back to hc_sharing.
        string sharing = Settings.ItemSharing.Value.ToString().ToLowerInvariant();
        try {
            Assert.Contains($"{heroes.Length} hero(es) invulnerable=True", Host.Run("hc_invulnerable true"));
            Assert.All(heroes, h => Assert.True(h.Health.godMode));
            Host.Run("hc_invulnerable false");
            Assert.All(heroes, h => Assert.False(h.Health.godMode));

            RoR2.ItemIndex hoof = RoR2.ItemCatalog.FindItemIndex("Hoof");
            int Held(Hero h) => h.Master.inventory.GetItemCountPermanent(hoof);
            Host.Run("hc_sharing split; hc_drop Hoof; hc_drop Hoof", 3);
            // Needs at least two living heroes: the holder is the first with any Hoof, the other
            // is any different hero.
            Hero holder = heroes.First(h => Held(h) > 0), other = heroes.First(h => h != holder);
            int held = Held(holder);
            // Exactly one Hoof moves, so the holder's count drops by one.
            Assert.Contains("moved 1 x Hoof", Host.Run($"hc_items_move {holder.Id} {other.Id} Hoof"));
            Assert.Equal(held - 1, Held(holder));
            Assert.Contains("Unknown hero or item", Host.Run("hc_items_move 1 2 NoSuchItem"));
            Host.Run("hc_items_auto", 3);
            Assert.Equal(2, heroes.Count(h => Held(h) == 1)); // dealt out again, the second to another hero

            // hc_name prints the name's characters as Unicode code points, e.g. U+0043 U+006F for
            // the leading "Co" of Commando.
            Assert.Contains("U+0043 U+006F", Host.Run("hc_name Commando"));
            // During a run the title menu is absent, so the command says so instead of acting.
            Assert.Contains("Title menu not found", Host.Run("hc_menu_extra"));
        } finally { Host.Run("hc_invulnerable false; hc_sharing " + sharing); }
    }

    [Fact]
    public void CameraAndScriptedInputCommandsMoveTheCameraPointerAndSelection() {
        Host.EnsureRun();
        RtsCamera cam = RtsCamera.Instance;
        // 120 frames give the camera time to glide to the point before its focus is read.
        Host.Run("hc_cam at 30 -20", 120);
        // Compares on the ground plane (x, z) only, ignoring height, within one unit.
        Assert.True(Vector2.Distance(new Vector2(cam.Focus.x, cam.Focus.z), new Vector2(30f, -20f)) < 1f, "focus " + cam.Focus);
        Host.Run("hc_mouse 960 540", 2);
        Assert.Equal(new Vector2(960f, 540f), ClientInput.Mouse);
        Assert.Contains("selected 0 hero(es)", Host.Run("hc_select none"));

        // Captures the command card's centre; its size is fixed at 462x122.
        Match card = Regex.Match(Host.Run("hc_ui_where CommandCard"), @"TorvoNex ui: 'CommandCard' 1 at \((\d+),(\d+)\) size 462x122");
        Assert.True(card.Success);
        Assert.Contains("No shown piece 'NoSuchPiece' 1", Host.Run("hc_click_ui NoSuchPiece"));
        Host.Run("hc_mouse_ui CommandCard");
        // hc_mouse_ui must put the pointer on the captured centre of the card.
        Assert.True(Vector2.Distance(new Vector2(float.Parse(card.Groups[1].Value), float.Parse(card.Groups[2].Value)), ClientInput.Mouse) < 1f);
        // With the HUD hidden the piece is no longer found; the next line shows it again.
        Assert.Contains("No shown piece 'CommandCard' 1", Host.Run("hc_ui off; hc_ui_where CommandCard"));
        Assert.Contains("TorvoNex ui: 'CommandCard' 1 at", Host.Run("hc_ui on; hc_ui_where CommandCard"));
        Assert.Contains("pause screen was not open", Host.Run("hc_unpause"));
        Assert.Contains("screenshot -> " + Path.Combine(Plugin.PluginDirectory, "screenshots", "t-dev.png"), Host.Run("hc_screenshot t-dev"));
        // Ending scripted input must hand the pointer back, leaving Synthetic false.
        Host.Run("hc_input_end", 2);
        Assert.False(ClientInput.Synthetic);
        Host.Run("hc_select all");
    }

    [Fact]
    public void AutoExecRunsItsLinesAndDirectivesAfterLoading() {
        Host.EnsureRun();
        // The file is written where the mod looks for it, in BepInEx's config folder.
        string path = Path.Combine(Paths.ConfigPath, "TorvoNex.autoexec.txt");
        // Ten lines: a comment, a @log, a command, a @wait, @run, @scene with the active scene's
        // name, an unknown directive, hc_ping, @quit, and one more command after @quit.
        File.WriteAllText(path, "# a comment\n@log t-dev says hi\nhc_gold 7\n@wait 0.5\n@run\n@scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "\n@bogus\nhc_ping\n@quit\nhc_gold 100000\n");
        // Only output printed after this point is examined.
        int mark = Host.Printed.Length;
        try {
            Dev.AutoExec.Install();
            // 900 frames (15 s) is the limit for the script to work through its @wait and reach
            // @quit.
            Assert.True(Host.FramesUntil(() => StandIn.Engine.QuitRequested, 900), "@quit was not reached");
            string log = Host.Printed.Substring(mark);
            // All ten lines of the file are counted here, the comment line included.
            Assert.Contains("AutoExec: running 10 lines", log);
            // The `(.|\n)*` gaps let other output fall between steps while the order of the steps
            // must still hold.
            Assert.Matches(@"AutoExec: t-dev says hi\n(.|\n)*AutoExec> hc_gold 7\nTorvoNex: gold is now(.|\n)*AutoExec: run exists: TorvoNexRun(.|\n)*AutoExec: scene '(.|\n)*unknown directive @bogus(.|\n)*AutoExec> hc_ping\nTorvoNex 0.17.0(.|\n)*AutoExec: quit", log);
            // The line after @quit never runs.
            Assert.DoesNotContain("hc_gold 100000", log);
        } finally {
            // Both flags are cleared whatever the script reached, so later frames step normally.
            StandIn.Engine.QuitRequested = false;
            ClientInput.ScriptedOnly = false;
            File.Delete(path);
        }
    }

    [Fact]
    public void PerfReportsTheWindowFramesAndArmy() {
        Host.EnsureRun();
        Host.Run("hc_spawn 2; hc_kill_enemies", 60);
        // The first hc_perf opens the measuring window that the second one reports on.
        Host.Run("hc_perf");
        // 119 frames plus the one Host.Run steps makes 120 frames of 1/60 s, hence "window 2.0s,
        // 60 fps" and 16.67 ms/frame; 16.66 is accepted for the other rounding, and the fixed step
        // makes the worst frame 17 ms.
        Host.Frames(119);
        string report = Host.Run("hc_perf");
        Assert.Matches(@"hc_perf: window 2\.0s, 60 fps = 16\.6[67] ms/frame \(worst frame 17 ms\) \| gc0 x\d+, mono [\d.]+ MB \| per second: brains [\d.]+ ms", report);
        // The enemies spawned above were all killed, so the report shows none.
        Assert.Contains($"| heroes={R.Army.Count} enemies=0", report);
    }
}
