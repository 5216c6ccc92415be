/*
 * Drives the mod's selection, control groups, minimap, hero profiles and out-of-reach attack
 * handling through scripted keys, clicks and drags, then checks the Selection, camera focus,
 * ProfileStore and hero brains those inputs change. Ready gives most tests the same starting
 * point: a fresh run with no enemies, all heroes selected, the camera over the army, no armed
 * order mode and no camera follow target. Where reads a HUD piece's screen centre and width from
 * hc_ui_where so clicks can aim at it. The profiles test touches only the profile file and
 * restores its earlier contents.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using TorvoNex.Orders;
using UnityEngine;
using Xunit;

namespace TorvoNex.Tests;

/// <summary>Issue 3: the own types (selection, profiles, map, engagement watch) at work.</summary>
public class OwnTypesTests {
    /// <summary>
    /// Recomputed on every access, listing only living heroes whose body exists, so clicks and
    /// orders target something present in the scene.
    /// </summary>
    static Hero[] Heroes => TorvoNexRun.Instance.Army.Heroes.Where(h => h.IsAlive && h.Body).ToArray();

    static void Ready() {
        Host.EnsureRun();
        Host.Run("hc_input_end; hc_kill_enemies; hc_select all; hc_cam army", 2);
        // An armed order mode left over would turn the next click into an order instead of a
        // selection.
        ClientRoot.Instance.Orders.CancelMode();
        // With a follow target set the camera would keep tracking a hero and ignore hc_cam moves.
        RtsCamera.Instance.FollowTarget = null;
    }

    // A piece of the HUD: its centre on screen and its size.
    static (Vector2 at, float size) Where(string name) {
        // Zero frames: the command prints at once; coordinates may be negative when a piece sits
        // off screen.
        var m = Regex.Match(Host.Run("hc_ui_where " + name, 0), @"at \((-?\d+),(-?\d+)\) size (\d+)x");
        Assert.True(m.Success, name);
        // Only the width is returned as the size, so the minimap is treated as square.
        return (new Vector2(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value)), float.Parse(m.Groups[3].Value));
    }

    [Fact]
    public void ControlGroupsKeepAndRecallTheSelection() {
        Ready();
        var sel = ClientRoot.Instance.Selection;
        int n = TorvoNexRun.Instance.Army.Heroes.Count, first = Heroes[0].Id;
        // Ctrl+Alpha1 stores the whole selection, all n heroes, in the group printed as 0.
        Host.Run("hc_key Alpha1 ctrl", 2);
        Host.Run("hc_select " + first, 1);
        Host.Run("hc_key Alpha2 shift", 2); // Shift adds the selection to group 2
        // With n heroes, group 0 holds n and group 1 holds the single hero added by shift, giving
        // "0={n} 1=1".
        Assert.Contains($"selection: 1 [{first} ] groups: 0={n} 1=1", Host.Run("hc_sel", 0));
        // A plain press recalls group 0, selecting all n heroes again.
        Host.Run("hc_key Alpha1", 2);
        Assert.Contains($"selection: {n} [", Host.Run("hc_sel", 0));
        Host.Run("hc_key Alpha2", 2);
        Assert.Equal(1, sel.Count);
        Host.Run("hc_key Alpha5", 2); // an empty group changes nothing
        Assert.Equal(1, sel.Count);

        // A quick second press of a group: the camera jumps to it.
        Host.Run("hc_cam at 60 60", 60);
        // Two presses two frames apart count as a quick double press; the 30 frames after the
        // second let the camera travel within 3 units of the group's centre.
        Host.Run("hc_key Alpha1", 2);
        Host.Run("hc_key Alpha1", 30);
        Assert.True(Vector3.Distance(RtsCamera.Instance.Focus, sel.Center().Value) < 3f);
    }

    [Fact]
    public void MouseAndKeysSelect() {
        Ready();
        var sel = ClientRoot.Instance.Selection;
        Hero a = Heroes[0], b = Heroes[1];
        Host.Run("hc_input_end; hc_select none; hc_cam army", 90); // the camera settles over the army
        // A plain click replaces the selection with just that hero.
        Host.Run($"hc_click_hero {a.Id}", 6);
        Assert.Equal(new[] { a }, sel.Heroes);
        // Shift-click adds the second hero, making two.
        Host.Run($"hc_click_hero {b.Id} 0 shift", 6);
        Assert.Equal(2, sel.Count);
        Host.Run($"hc_click_hero {a.Id} 0 shift", 6); // shift-click takes a selected one out
        Assert.Equal(new[] { b }, sel.Heroes);
        // Tab moves the selection to a hero other than the one selected.
        Host.Run("hc_key Tab", 2);
        Assert.NotEqual(b, sel.Heroes.Single());
        Host.Run("hc_click 1900 600", 6); // empty ground
        Assert.Equal(0, sel.Count);
        // The box from (300,200) to (1600,1000) covers the settled view of the army, so every
        // living hero ends up selected.
        Host.Run("hc_drag 300 200 1600 1000", 10);
        Assert.Equal(Heroes.Length, sel.Count);
        // Ctrl+A selects all living heroes after the selection was emptied.
        Host.Run("hc_select none; hc_key A ctrl", 2);
        Assert.Equal(Heroes.Length, sel.Count);
        Host.Run("hc_input_end", 1);
    }

    [Fact]
    public void ProfilesComeFromTheFileAndABrokenFileFallsBack() {
        Host.Boot();
        string path = ProfileStore.FilePath;
        // The existing file's text is kept so the finally block can put it back, or delete the
        // file if there was none.
        string kept = File.Exists(path) ? File.ReadAllText(path) : null;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The `// mine` comment shows the reader accepts comments in the JSON.
            File.WriteAllText(path, "{ \"version\": 2, // mine\n \"profiles\": [ { \"survivor\": \"Commando\", \"role\": \"Tank\", \"standoff\": 7.5 } ] }");
            int mark = Host.Printed.Length;
            ProfileStore.Reload();
            Assert.Contains("Hero profiles: 1 survivor profile(s)", Host.Printed.Substring(mark));
            Assert.Equal("Tank", ProfileStore.For("Commando").role);
            Assert.Equal(7.5f, ProfileStore.For("Commando").standoff);
            // A survivor missing from the file gets the very same fallback object as "*".
            Assert.Same(ProfileStore.For("*"), ProfileStore.For("Engi")); // not in the file: the fallback

            // A truncated file that cannot parse.
            File.WriteAllText(path, "{ \"version\": 2, \"profiles\": [ { \"survivor\": ");
            mark = Host.Printed.Length;
            ProfileStore.Reload();
            Assert.Contains("is unreadable (JSON:", Host.Printed.Substring(mark));
            // The unreadable text is copied to a .old file beside it, unchanged.
            Assert.Equal("{ \"version\": 2, \"profiles\": [ { \"survivor\": ", File.ReadAllText(path + ".old")); // the edits are kept
            Assert.Equal(ProfileStore.BuiltIn("Commando").standoff, ProfileStore.For("Commando").standoff);
            // After a failed read every survivor gets its built-in profile again.
            Assert.Equal("Summoner", ProfileStore.For("Engi").role);
        } finally {
            if (kept != null) File.WriteAllText(path, kept);
            else File.Delete(path);
            File.Delete(path + ".old");
            ProfileStore.Reload();
        }
    }

    [Fact]
    public void TheMinimapMapsBothWaysAndBoundsTheCamera() {
        Ready();
        // World to map: the view box sits over the camera's focus.
        var (map, size) = Where("Map");
        Host.Run("hc_cam at 40 -20", 90);
        Vector3 focus = RtsCamera.Instance.Focus;
        // Map centre plus the focus's offset from the middle in 0..1 units times the width; e.g. a
        // focus at (0.6, 0.4) on a 200-pixel map lands 20 right and 20 below the axis of the
        // centre.
        Vector2 expect = map + (MapInfo.WorldToMinimap01(focus) - new Vector2(0.5f, 0.5f)) * size;
        Assert.True(Vector2.Distance(expect, Where("ViewBox").at) < 2f);
        // The focus must lie away from the map's centre, or the view box check above would pass
        // trivially.
        Assert.True(Vector2.Distance(map, expect) > 20f);

        // Map to world: a right click there moves the army to that point.
        Host.Run($"hc_click {expect.x} {expect.y} 1", 8);
        Assert.All(Heroes, h => Assert.Equal(OrderKind.Move, h.Brain.Current.Kind));
        // The move's mark lies within 2 units of the camera focus on the ground plane, so the
        // map-to-world mapping undoes the world-to-map one.
        Assert.True(Vector2.Distance(new Vector2(focus.x, focus.z), new Vector2(Heroes[0].Brain.Current.Mark.x, Heroes[0].Brain.Current.Mark.z)) < 2f);
        Host.Run("hc_key Q", 2); // an armed attack-move: a left click there confirms it
        Host.Run($"hc_click {expect.x} {expect.y}", 8);
        Assert.All(Heroes, h => Assert.Equal(OrderKind.AttackMove, h.Brain.Current.Kind));

        Host.Run("hc_cam at 500 0", 90); // the camera stays over the map
        // A focus requested far past the map edge is held at the map's largest x, within half a
        // unit.
        Assert.Equal(MapInfo.Bounds.max.x, RtsCamera.Instance.Focus.x, 0.5f);
        Host.Run("hc_input_end; hc_order stop; hc_cam army", 2);
    }

    [Fact]
    public void AnEnemyOutOfReachIsPassedOverAndTheAttackGivenUp() {
        Ready();
        // Invulnerability keeps the heroes alive through the fight; the Lemurian stands at (0,
        // 12).
        Host.Run("hc_order stop; hc_invulnerable true; hc_spawn_at 1 LemurianMaster 0 12", 5);
        Host.Run("hc_order attack", 2);
        Hero hero = Heroes[0];
        Order attack = hero.Brain.Current;
        Assert.Equal(OrderKind.Attack, attack.Kind);
        // Lifting the target 80 units makes it unreachable while the order stays the same object.
        attack.Target.transform.position += new Vector3(0f, 80f, 0f); // it hangs far above the army
        Assert.True(Host.FramesUntil(() => attack.unreachableStrikes > 0, 600));
        // Up to 1200 more frames for the brain to drop that attack order, giving the reason
        // checked next.
        Assert.True(Host.FramesUntil(() => hero.Brain.Current != attack, 1200));
        Assert.Equal("attack: out of reach", hero.Brain.DebugState);
        Host.Run("hc_kill_enemies; hc_invulnerable false", 2);
    }
}
