using System.IO;
using System.Linq;
using System.Reflection;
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
    static TorvoNexRun R => TorvoNexRun.Instance;

    static bool ToastShows(string text) => Host.FramesUntil(() => {
        GameObject toast = GameObject.Find("Toast");
        return toast && toast.GetComponentInChildren<TextMeshProUGUI>().text.Contains(text);
    }, 400);

    [Fact]
    public void RelayedCommandsRunOnTheHostAndReplyAsToasts() {
        Host.EnsureRun();
        Hero hero = R.Army.Heroes.First(h => h.IsAlive);
        try {
            Assert.Contains("relay is ON", Host.Run("hc_netcmds on"));
            Host.Run("hc_gold set 0; hc_kill_heroes " + hero.Id, 5);
            string refused = Host.Run("hc_revive " + hero.Id, 3);
            Assert.Contains("CommandChannel: Revive from", refused);
            Assert.False(hero.IsAlive);
            Assert.True(ToastShows("Not enough gold"), "the refusal did not come back as a toast");

            Host.Run("hc_gold 1000");
            Assert.Contains("Revive from Commander -> Revived: ", Host.Run("hc_revive " + hero.Id, 3));
            Assert.True(hero.IsAlive);
            Assert.True(ToastShows("Revived: " + hero.DisplayName));

            Assert.Contains("CommandChannel: Order from Commander -> ok", Host.Run("hc_select " + hero.Id + "; hc_key R", 4));
            Assert.Equal(OrderKind.Hold, hero.Brain.Current.Kind);
        } finally {
            Host.Run("hc_netcmds off; hc_key E; hc_select all", 4);
        }
    }

    [Fact]
    public void SettingsBindEveryEntryMigrateOnlyOldDefaultsAndHcCfgSaves() {
        Host.EnsureRun();
        string path = Path.Combine(Path.GetTempPath(), "t-dev-old-" + System.Guid.NewGuid() + ".cfg");
        File.WriteAllText(path, "[Dev]\nConfigVersion = 2\n[Camera]\nMinDistance = 10\nMaxDistance = 120\n[Loot]\nItemDropsEnabled = true\n");
        var old = new ConfigFile(path, true);
        try {
            Settings.Init(old);
            Assert.Equal(6f, Settings.CameraMinDistance.Value);   // the old default moves on
            Assert.Equal(120f, Settings.CameraMaxDistance.Value); // a hand-set value stays
            Assert.True(Settings.ItemDropsEnabled.Value);         // version 2 already had the loot change
            Assert.Equal(4, Settings.ConfigVersion.Value);
            string text = File.ReadAllText(path);
            Assert.Contains("ConfigVersion = 4", text);
            foreach (var type in new[] { typeof(Settings), typeof(AiTuning) })
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))) {
                    var entry = (ConfigEntryBase)field.GetValue(null);
                    Assert.True(entry != null && entry.ConfigFile == old, field.Name + " is not bound");
                    Assert.Contains("\n" + entry.Definition.Key + " = ", text);
                }
        } finally {
            Settings.Init(Plugin.Instance.Config);
            File.Delete(path);
        }

        int gold = Settings.StartingGold.Value;
        try {
            Assert.Contains("StartingGold = 1234", Host.Run("hc_cfg StartingGold 1234"));
            Assert.Equal(1234, Settings.StartingGold.Value);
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
        Assert.Contains("Unknown command \"hc_nonsense\"", Host.Run("hc_nonsense"));
        Host.Run("hc_drop Syringe");
        Assert.Contains($"TorvoNex economy: gold={Economy.Gold} ", Host.Run("hc_economy"));
        Assert.Contains($" alive={R.Army.AliveCount}/{R.Army.Count} gold={Economy.Gold} ", Host.Run("hc_flow"));
        Assert.Matches(@"TorvoNex pool:.* Syringex\d", Host.Run("hc_pool"));
        Assert.Equal(R.Army.Count, System.Text.RegularExpressions.Regex.Matches(Host.Run("hc_status"), @"\n  Hero#").Count);
        Assert.Equal(R.Army.Count, System.Text.RegularExpressions.Regex.Matches(Host.Run("hc_inventory"), "TorvoNex inventory Hero#").Count);
        Assert.Contains($"TorvoNex selection: {ClientRoot.Instance.Selection.Count} [", Host.Run("hc_sel"));
        Assert.Contains("TorvoNex interactables: Chest1x", Host.Run("hc_interactables"));
        string rest = Host.Run("hc_loot; hc_cursor; hc_overlay; hc_hunt; hc_netcmds; hc_dump_survivors; hc_dump_gamemodes; hc_dump_scene Teleporter; hc_dump_ai all; hc_dump_fonts; hc_dump_styles; hc_dump_scenes");
        foreach (string head in new[] { "TorvoNex loot: gold=", "TorvoNex cursor:", "TorvoNex overlay: bars=", "TorvoNex hunt: enemies=", "command relay is off",
                 "Commando         body=CommandoBody", "TorvoNexRun              nameToken=TORVONEX_GAMEMODE_NAME", "Teleporter1 [on]", "== CommandoMonsterMaster", "StandIn SDF", "TorvoNex TMP styles:", "scenes without NPC entry" })
            Assert.Contains(head, rest);
        Assert.DoesNotContain("Command failed", rest);
    }

    [Fact]
    public void RunControlCommandsRunAndPrintTheirResult() {
        Host.EnsureRun();
        Hero hero = R.Army.Heroes.First(h => h.IsAlive);
        string[][] lines = {
            new[] { "hc_gold 2000", "gold is now" }, new[] { "hc_recruit Commando", "TorvoNex: recruit" }, new[] { "hc_rule TorvoNex.ArmyLimit Config", "rule TorvoNex.ArmyLimit = Config" },
            new[] { "hc_drop Hoof", "drop granted" }, new[] { "hc_drop_random 2", "dropped 2 random items" }, new[] { "hc_items_auto", "items redistributed" },
            new[] { "hc_items_move 1 2 NoSuchItem", "Unknown hero or item" }, new[] { "hc_upgrade 1", "TorvoNex stats: upgrades=" }, new[] { "hc_veteran " + hero.Id, "rank=" },
            new[] { "hc_ability 2", "ability 2 -> " }, new[] { "hc_invulnerable true", "invulnerable=True" }, new[] { "hc_spawn 1", "spawned 1/1 x LemurianMaster" },
            new[] { "hc_kill_enemies", "killed " }, new[] { "hc_invulnerable false", "invulnerable=False" }, new[] { "hc_ff", "TorvoNex ff: mode=" },
            new[] { "hc_rebalance", "rebalance on recruit is" }, new[] { "hc_sharing", "item sharing is" }, new[] { "hc_name Commando", "U+0043 U+006F" },
            new[] { "hc_kill_heroes " + hero.Id, "killed 1 hero(es)" }, new[] { "hc_revive", "revive -> " }, new[] { "hc_tp", "teleporter action -> " },
            new[] { "hc_tp_charge", "charge set to full" }, new[] { "hc_menu_buttons", "TorvoNex menu buttons:" }, new[] { "hc_menu_extra", "Title menu not found" },
            new[] { "hc_next_stage", "advancing to " },
        };
        string scene = RoR2.Stage.instance.sceneDef.cachedName;
        foreach (string[] line in lines) {
            string printed = Host.Run(line[0], 3);
            Assert.True(printed.Contains(line[1]) && !printed.Contains("Command failed"), line[0] + " printed: " + printed);
        }
        Assert.True(Host.FramesUntil(() => R != null && R.Army.AliveCount > 0 && RoR2.Stage.instance && RoR2.Stage.instance.sceneDef.cachedName != scene), "the next stage did not begin");
    }

    [Fact]
    public void CameraAndScriptedInputCommandsMoveTheCameraPointerAndSelection() {
        Host.EnsureRun();
        RtsCamera cam = RtsCamera.Instance;
        Host.Run("hc_cam at 30 -20", 120);
        Assert.True(Vector2.Distance(new Vector2(cam.Focus.x, cam.Focus.z), new Vector2(30f, -20f)) < 1f, "focus " + cam.Focus);
        Host.Run("hc_cam army; hc_cam dist 30", 120);
        Host.Run("hc_mouse 960 540", 2);
        Assert.Equal(new Vector2(960f, 540f), ClientInput.Mouse);
        float before = cam.Distance;
        Host.Run("hc_scroll -3", 60);
        Assert.True(cam.Distance > before + 1f, $"zoom {before} -> {cam.Distance}");

        Assert.Contains("selected 0 hero(es)", Host.Run("hc_select none"));
        Host.Run("hc_key A ctrl", 3);
        Assert.Equal(R.Army.AliveCount, ClientRoot.Instance.Selection.Count);
        Hero hero = R.Army.Heroes.First(h => h.IsAlive);
        Host.Run("hc_cam hero " + hero.Id, 120);
        Host.Run("hc_click_hero " + hero.Id, 6);
        Assert.Equal(new[] { hero }, ClientRoot.Instance.Selection.Heroes.ToArray());

        Assert.Matches(@"TorvoNex ui: 'CommandCard' 1 at \(\d+,\d+\) size 462x122", Host.Run("hc_ui_where CommandCard"));
        Assert.Contains("No shown piece 'NoSuchPiece' 1", Host.Run("hc_click_ui NoSuchPiece"));
        Assert.Contains("pointer on 'CommandCard' 1", Host.Run("hc_mouse_ui CommandCard"));
        Host.Run("hc_gold set 0"); // idle heroes open no chest with an empty purse
        if (Host.Run("hc_find chest").Contains("no usable")) // all opened by now: a fresh stage has some
        {
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            Host.Run("hc_next_stage");
            Assert.True(Host.FramesUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != scene && R.Army.AliveCount > 0), "no new stage");
            Host.Frames(30);
        }
        Assert.Contains("TorvoNex find: Chest1(Clone) kind=Chest", Host.Run("hc_find chest", 60));
        Assert.Contains("picked=Chest1(Clone)", Host.Run("hc_click_found 1 hover", 2));
        Assert.Contains("interface hidden", Host.Run("hc_ui off"));
        Assert.Contains("interface shown", Host.Run("hc_ui on"));
        Assert.Contains("pause screen was not open", Host.Run("hc_unpause"));
        Assert.Contains("screenshot -> ", Host.Run("hc_screenshot t-dev"));
        Host.Run("hc_input_end", 2);
        Assert.False(ClientInput.Synthetic);
        Host.Run("hc_select all");
    }

    [Fact]
    public void AutoExecRunsItsLinesAndDirectivesAfterLoading() {
        Host.EnsureRun();
        string path = Path.Combine(Paths.ConfigPath, "TorvoNex.autoexec.txt");
        File.WriteAllText(path, "# a comment\n@log t-dev says hi\nhc_gold 7\n@wait 0.5\n@run\n@scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "\n@bogus\nhc_ping\n@quit\nhc_gold 100000\n");
        int mark = Host.Printed.Length;
        try {
            Dev.AutoExec.Install();
            Assert.True(Host.FramesUntil(() => StandIn.Engine.QuitRequested, 900), "@quit was not reached");
            string log = Host.Printed.Substring(mark);
            Assert.Contains("AutoExec: running 10 lines", log);
            Assert.Matches(@"AutoExec: t-dev says hi\n(.|\n)*AutoExec> hc_gold 7\nTorvoNex: gold is now(.|\n)*AutoExec: run exists: TorvoNexRun(.|\n)*AutoExec: scene '(.|\n)*unknown directive @bogus(.|\n)*AutoExec> hc_ping\nTorvoNex 0.17.0(.|\n)*AutoExec: quit", log);
            Assert.DoesNotContain("hc_gold 100000", log);
        } finally {
            StandIn.Engine.QuitRequested = false;
            ClientInput.ScriptedOnly = false;
            File.Delete(path);
        }
    }

    [Fact]
    public void PerfReportsTheWindowFramesAndArmy() {
        Host.EnsureRun();
        Host.Run("hc_spawn 2; hc_kill_enemies", 60);
        Host.Run("hc_perf");
        Host.Frames(119);
        string report = Host.Run("hc_perf");
        Assert.Matches(@"hc_perf: window 2\.0s, 60 fps = 16\.6[67] ms/frame \(worst frame 17 ms\) \| gc0 x\d+, mono [\d.]+ MB \| per second: brains [\d.]+ ms", report);
        Assert.Contains($"| heroes={R.Army.Count} enemies=0", report);
    }
}
