/*
 * Registers the mod's developer console commands as static methods that the game's console finds
 * through the ConCommand attribute. Each command reads its arguments from ConCommandArgs and first
 * checks that what it needs exists: a run, the server, the RTS camera or the client root. It
 * reports through Debug.Log, and reports failure by throwing ConCommandException. Most commands
 * only read state and print it. The rest change state through the mod's army, loot, economy and
 * settings services, move the RTS camera, or inject synthetic mouse and key input through
 * ClientInput. The only state shared between commands is foundThing: hc_find sets it, and
 * hc_click_found and hc_move_found read it, so hc_find has to run first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using RoR2;
using RoR2.CharacterAI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace TorvoNex.Dev
{
    /// <summary>Console commands for development, all prefixed hc_.</summary>
    internal static class DevCommands
    {
        /// <summary>
        /// Holds ConVarFlags.None, so the console adds no restriction of its own to any command
        /// that uses it. Whatever limits a command to the host or to a run is the explicit
        /// NetworkServer, Run or TorvoNexRun check inside that command.
        /// </summary>
        private const ConVarFlags HostOnly = ConVarFlags.None;

        /// <summary>
        /// The object picked by the last hc_find, or null when that search matched nothing.
        /// hc_click_found and hc_move_found throw while it is null or its object has been
        /// destroyed, because Unity's boolean test treats both as false. Being static, it keeps its
        /// value until the next hc_find overwrites it.
        /// </summary>
        private static GameObject foundThing;

        // ---------- help / state dump ----------

        [ConCommand(commandName = "hc_ping", flags = HostOnly, helpText = "Prints the TorvoNex version and a short state summary.")]
        private static void CcPing(ConCommandArgs args)
        {
            // Everything goes into one builder so that the whole summary appears as a single log
            // entry instead of several lines spread through the log.
            var sb = new StringBuilder();
            sb.Append("TorvoNex ").Append(Plugin.Version);
            sb.Append(" | game build ").Append(RoR2Application.GetBuildId());
            // Unity's boolean conversion makes a missing run and a destroyed run both print as
            // "none".
            sb.Append(" | run=").Append(Run.instance ? Run.instance.name : "none");
            sb.Append(" | scene=").Append(SceneManager.GetActiveScene().name);
            sb.Append(" | paused=").Append(PauseManager.isPaused);
            var root = ClientRoot.Instance;
            // The UI description is appended only when a ClientRoot exists. Outside a TorvoNex run
            // the summary therefore ends at the pause flag.
            if (root) sb.Append(" | ui: ").Append(root.Describe());
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_dump_survivors", flags = HostOnly,
            helpText = "Lists every survivor with the AI master the game has for it.")]
        private static void CcDumpSurvivors(ConCommandArgs args)
        {
            // Prints one row per survivor that has a body prefab. The builder starts with a header
            // and a newline so that all rows share a single log entry.
            var sb = new StringBuilder("TorvoNex survivors:\n");
            foreach (var def in SurvivorCatalog.allSurvivorDefs)
            {
                // Skips null defs and survivors without a body prefab, because both the body
                // lookup and the printed body name need the prefab.
                if (def == null || !def.bodyPrefab) continue;
                var body = def.bodyPrefab.GetComponent<CharacterBody>();
                // The AI column stays "-" unless the prefab has a CharacterBody and the master
                // catalog holds a valid AI master index for that body's index.
                string ai = "-";
                if (body)
                {
                    var m = MasterCatalog.FindAiMasterIndexForBody(body.bodyIndex);
                    if (m.isValid) ai = MasterCatalog.GetMasterName(m);
                }
                // The negative alignments left-justify each field in a fixed width: 16 characters
                // for the name, 24 for the body and 5 for the hidden flag. This keeps the columns
                // lined up in a monospaced log.
                sb.AppendLine($"  {def.cachedName,-16} body={def.bodyPrefab.name,-24} hidden={def.hidden,-5} aiMaster={ai}");
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_start", flags = HostOnly,
            helpText = "Starts a TorvoNex run (single player, host).")]
        private static void CcStart(ConCommandArgs args)
        {
            // Submits a single console line. transition_command receives the quoted pair "gamemode
            // TorvoNexRun; host 0;", and inside it the semicolons run the game-mode switch before
            // the host command. No sender is passed.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode TorvoNexRun; host 0;\"", false);
        }

        /// <summary>
        /// Dumps what the run prefab is made of: components, Run fields and references, and the live run if any.
        /// </summary>
        [ConCommand(commandName = "hc_dump_run", flags = HostOnly,
            helpText = "Dumps the TorvoNex run prefab (components, key fields) and the live run if any.")]
        private static void CcDumpRun(ConCommandArgs args)
        {
            var sb = new StringBuilder("TorvoNex run prefab:\n");
            // The prefab built by RunPrefabBuilder is described first. When it has not been built
            // yet, only "(not built)" is printed for it.
            var prefab = Mode.RunPrefabBuilder.Prefab;
            if (!prefab) sb.AppendLine("  (not built)");
            else DescribeRun(sb, prefab, "  ");
            // The live run, if one exists, is printed in the same entry after the prefab, so the
            // template and the running copy can be compared line by line.
            if (Run.instance) { sb.AppendLine("Live run:"); DescribeRun(sb, Run.instance.gameObject, "  "); }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Appends a description of go: its activity flags, the full type name of every component,
        /// the selected Run fields when a Run component is present, and the network ids when a
        /// NetworkIdentity is present. Every line starts with indent, so the caller controls the
        /// nesting.
        /// </summary>
        private static void DescribeRun(StringBuilder sb, GameObject go, string indent)
        {
            sb.AppendLine($"{indent}object '{go.name}' activeSelf={go.activeSelf} activeInHierarchy={go.activeInHierarchy}");
            // A component that Unity reports as null, such as one whose script cannot be loaded,
            // prints as "<missing>" instead of throwing on GetType.
            foreach (var c in go.GetComponents<Component>())
                sb.AppendLine($"{indent}  component {(c ? c.GetType().FullName : "<missing>")}");

            var run = go.GetComponent<Run>();
            if (run)
            {
                // References such as the starting scene group, the game-over prefab and the UI
                // prefab are printed by name, or as "null" when they are unset, so that a missing
                // reference shows up in the dump.
                sb.AppendLine($"{indent}Run: type={run.GetType().Name} nameToken={run.nameToken} userPickable={run.userPickable} "
                    + $"gameModeIndex={run.gameModeIndex} startingSceneGroup={(run.startingSceneGroup ? run.startingSceneGroup.name : "null")} "
                    + $"gameOverPrefab={(run.gameOverPrefab ? run.gameOverPrefab.name : "null")} uiPrefab={(run.uiPrefab ? run.uiPrefab.name : "null")}");
            }
            var ni = go.GetComponent<UnityEngine.Networking.NetworkIdentity>();
            // Printed only when the object carries a NetworkIdentity. It shows the assetId that
            // identifies the prefab and the netId of the instance.
            if (ni) sb.AppendLine($"{indent}NetworkIdentity: assetId={ni.assetId} netId={ni.netId}");
        }

        /// <summary>
        /// Walks the scene(s) containing an object by name and prints the hierarchy under it with
        /// components and activity.
        /// Usage: hc_dump_scene &lt;name part&gt; [depth]
        /// </summary>
        [ConCommand(commandName = "hc_dump_scene", flags = HostOnly,
            helpText = "hc_dump_scene <name part> [depth]: prints the hierarchy of scene objects whose name contains the text.")]
        private static void CcDumpScene(ConCommandArgs args)
        {
            // The name fragment is required. Without it the command throws with the usage text and
            // prints nothing.
            if (args.Count < 1) throw new ConCommandException("Usage: hc_dump_scene <name part> [depth]");
            string part = args.GetArgString(0);
            // The depth defaults to 4 and counts levels below each match. With 4, the match itself
            // and up to four generations of children are printed.
            int maxDepth = args.Count > 1 ? args.GetArgInt(1) : 4;
            var sb = new StringBuilder();
            int tops = 0;
            // FindObjectsOfTypeAll also returns inactive objects and assets that belong to no
            // scene. The scene validity test below discards the assets but keeps inactive scene
            // objects.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (!go.scene.IsValid()) continue;
                // The test is a case-insensitive substring match, so "chest" matches
                // "Chest1(Clone)".
                if (go.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // only the outermost match per branch
                var p = go.transform.parent;
                // An object is skipped when one of its ancestors also matches, because that
                // ancestor's walk already prints it. For example, with "Chest" and the path
                // Chests/Chest1, only Chests is printed as a top, and Chest1 appears inside its
                // walk if it lies within the depth.
                bool covered = false;
                while (p) { if (p.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) { covered = true; break; } p = p.parent; }
                if (covered) continue;

                // Stops after six top-level matches so that a very common fragment cannot flood
                // the log.
                tops++;
                sb.AppendLine($"== scene '{go.scene.name}' path '{PathOf(go.transform)}'");
                Walk(sb, go.transform, 0, maxDepth);
                if (tops >= 6) break;
            }
            // The reply is an explicit "(nothing found)" instead of an empty entry, so a failed
            // search is easy to tell from one that was never logged.
            if (tops == 0) sb.AppendLine("(nothing found)");
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Builds the slash-separated path from the root down to t by putting each parent's name in
        /// front. Root &gt; Arena &gt; Door gives "Root/Arena/Door". Only the local copy of t is
        /// moved upward; the caller's transform is unchanged.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string s = t.name;
            while (t.parent) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        /// <summary>
        /// Prints t on one line and then recurses into its children, indenting two spaces per
        /// level. Recursion stops once level reaches maxDepth, so a maxDepth of 0 prints only the
        /// starting object.
        /// </summary>
        private static void Walk(StringBuilder sb, Transform t, int level, int maxDepth)
        {
            var parts = new StringBuilder();
            foreach (var c in t.GetComponents<Component>())
            {
                // Null components and the Transform itself are left out, because every object has
                // a Transform and listing it would add nothing.
                if (!c || c is Transform) continue;
                string n = c.GetType().Name;
                if (parts.Length > 0) parts.Append(',');
                parts.Append(n);
            }
            // Uses activeSelf, not activeInHierarchy, so a child of an inactive parent can still
            // print "on". The flag describes only the object's own switch.
            sb.AppendLine($"{new string(' ', level * 2)}{t.name} [{(t.gameObject.activeSelf ? "on" : "off")}] {parts}");
            if (level >= maxDepth) return;
            for (int i = 0; i < t.childCount; i++) Walk(sb, t.GetChild(i), level + 1, maxDepth);
        }

        [ConCommand(commandName = "hc_status", flags = HostOnly,
            helpText = "Prints the army: every hero, whether it is alive, where it is and what its AI is doing.")]
        private static void CcStatus(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            // Logs and returns instead of throwing when there is no TorvoNex run, so the output
            // reads as a normal status line.
            if (run == null) { UnityEngine.Debug.Log("TorvoNex: no TorvoNex run."); return; }

            var sb = new StringBuilder();
            var stage = RoR2.Stage.instance;
            // The header holds the stage's scene name ("none" without a stage or scene def), the
            // stage clear count, the stopwatch rounded to whole seconds, the difficulty
            // coefficient to two decimals, and the army's total and living hero counts.
            sb.AppendLine($"TorvoNex status: stage={(stage && stage.sceneDef ? stage.sceneDef.cachedName : "none")} "
                + $"cleared={RoR2.Run.instance.stageClearCount} time={RoR2.Run.instance.GetRunStopwatch():0}s "
                + $"difficulty={RoR2.Run.instance.difficultyCoefficient:0.00} heroes={run.Army.Count} alive={run.Army.AliveCount}");

            foreach (var hero in run.Army.Heroes)
            {
                var body = hero.Body;
                string ai = "-";
                // BaseAI is looked up only when the hero has a master. Without one, the AI part
                // stays "-".
                var baseAi = hero.Master ? hero.Master.GetComponent<BaseAI>() : null;
                if (baseAi)
                {
                    // The selected skill driver, the current enemy's object name and the type of
                    // the state machine's state are each replaced by "none" when absent, so every
                    // hero line has the same shape.
                    ai = "driver=" + (string.IsNullOrEmpty(baseAi.selectedSkilldriverName) ? "none" : baseAi.selectedSkilldriverName)
                       + " enemy=" + (baseAi.currentEnemy != null && baseAi.currentEnemy.gameObject ? baseAi.currentEnemy.gameObject.name : "none")
                       + " state=" + (baseAi.stateMachine != null && baseAi.stateMachine.state != null ? baseAi.stateMachine.state.GetType().Name : "none");
                }
                var brain = hero.Master ? hero.Master.GetComponent<Orders.HeroBrain>() : null;
                // Brain details are appended after a bar only when the master carries a HeroBrain.
                // Current order, queue length, stance, stuck flag, anchor and goal then appear
                // next to the BaseAI fields.
                if (brain != null)
                    ai += $" | brain: mode={brain.Mode} {brain.DebugState} order={(brain.Current != null ? brain.Current.ToString() : "-")} queued={brain.QueuedCount} "
                        + $"stance={brain.Stance} stuck={brain.Stuck} anchor={brain.Anchor:0} goal={brain.Goal:0}";
                // Health prints as current/full rounded to whole numbers, for example 87/120, or
                // "-" when the body or its health component is missing.
                string hp = body && body.healthComponent ? $"{body.healthComponent.health:0}/{body.healthComponent.fullHealth:0}" : "-";
                // A hero without a body shows level 0. The cd list reads NetSkillCd entries 0, 1
                // and 2, and the auto mask prints as two hex digits, so a mask of 5 shows as 05
                // and 10 shows as 0A.
                sb.AppendLine($"  {hero} '{hero.DisplayName}' alive={hero.IsAlive} hp={hp} lvl={(body ? body.level : 0f):0} pos={hero.Position:0} "
                    + $"cd=[{hero.NetSkillCd[0]},{hero.NetSkillCd[1]},{hero.NetSkillCd[2]}] auto={hero.NetAutoMask:X2} {ai}");
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Saves a screenshot of the game as rendered (including the mod's own UI) to the plugin's
        /// folder. hc_screenshot &lt;name&gt; [size factor]: a factor of 2 renders 1080p as 4K.
        /// </summary>
        [ConCommand(commandName = "hc_screenshot", flags = HostOnly,
            helpText = "hc_screenshot <name> [size factor]: saves a screenshot (with the mod's UI) to the plugin's folder; a factor of 2 renders 1080p as 4K.")]
        private static void CcScreenshot(ConCommandArgs args)
        {
            // The file name defaults to "shot". The size factor is clamped to 1 through 4, so 8
            // becomes 4 and 0 becomes 1, and it stays 1 when no factor is given.
            string name = args.Count > 0 ? args.GetArgString(0) : "shot";
            int factor = args.Count > 1 ? Mathf.Clamp(args.GetArgInt(1), 1, 4) : 1;
            var dir = System.IO.Path.Combine(Plugin.PluginDirectory, "screenshots");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // screenshot costs nothing.
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, name + ".png");
            // Unity writes the capture after the current frame has rendered, so the log line below
            // can appear before the file exists on disk.
            ScreenCapture.CaptureScreenshot(path, factor);
            UnityEngine.Debug.Log("TorvoNex: screenshot -> " + path);
        }

        /// <summary>Moves the RTS camera by hand (testing): army, hero i, or an exact focus point.</summary>
        [ConCommand(commandName = "hc_cam", flags = HostOnly,
            helpText = "hc_cam army | hero <id|name> | dist <m> | yaw <deg> | at <x> <z>: moves the RTS camera (testing).")]
        private static void CcCam(ConCommandArgs args)
        {
            var cam = Client.RtsCamera.Instance;
            // Every option needs the RTS camera, so the command fails up front when none exists,
            // for example outside a TorvoNex run.
            if (!cam) throw new ConCommandException("No RTS camera (not in a TorvoNex run).");
            // With no option the command falls back to "army", which refocuses on the army.
            string what = args.Count > 0 ? args.GetArgString(0) : "army";
            switch (what)
            {
                case "army":
                    var center = Client.ClientRoot.ArmyCenter(false);
                    // ArmyCenter may return no value, for instance with no army. The camera is
                    // then left where it is without any message.
                    if (center.HasValue) cam.FocusOn(center.Value, false);
                    break;
                case "dist":
                    cam.SetDistance(args.GetArgFloat(1));
                    break;
                case "yaw":
                    // SetAngles receives null for the angle that is not being changed: yaw sets
                    // only the first value and pitch only the second.
                    cam.SetAngles(args.GetArgFloat(1), null);
                    break;
                case "pitch":
                    cam.SetAngles(null, args.GetArgFloat(1));
                    break;
                case "follow":
                    // Assigns a delegate rather than a fixed point, so the army centre is computed
                    // again every time the camera reads FollowTarget.
                    cam.FollowTarget = () => Client.ClientRoot.ArmyCenter(false);
                    break;
                case "hero":
                    var run = TorvoNexRun.Instance;
                    if (run == null) throw new ConCommandException("Not in a TorvoNex run.");
                    string sel = args.GetArgString(1);
                    // A number selects by hero Id, and anything else is a case-insensitive
                    // fragment of the body object's name. For example, "3" matches the hero whose
                    // Id is 3, never a body whose name contains "3".
                    bool byId = int.TryParse(sel, out int id);
                    Army.Hero target = null;
                    foreach (var h in run.Army.Heroes)
                    {
                        // Dead heroes and heroes without a body are skipped, so the chosen target
                        // always has a foot position to focus on.
                        if (!h.IsAlive || !h.Body) continue;
                        if (byId ? h.Id == id : h.Body.name.IndexOf(sel, StringComparison.OrdinalIgnoreCase) >= 0) { target = h; break; }
                    }
                    if (target == null) throw new ConCommandException("No living hero '" + sel + "'.");
                    cam.FocusOn(target.Body.footPosition, false);
                    break;
                case "at":
                    // Only x and z come from the arguments. The height stays at the camera's
                    // current focus height.
                    cam.PanTo(new Vector3(args.GetArgFloat(1), cam.Focus.y, args.GetArgFloat(2)), true);
                    break;
                case "sweep":
                {
                    // hc_cam sweep <dx> <dz> <seconds>: a timed pan away from the current focus
                    Vector3 from = cam.Focus;
                    // The sweep target is an offset from the current focus, so "sweep 10 0 2" pans
                    // 10 m along x over 2 seconds.
                    cam.Sweep(from, from + new Vector3(args.GetArgFloat(1), 0f, args.GetArgFloat(2)), args.GetArgFloat(3));
                    break;
                }
                case "sweep_to":
                {
                    Vector3 from = cam.Focus;
                    // Unlike sweep, the end point is absolute in x and z and keeps the current
                    // focus height.
                    cam.Sweep(from, new Vector3(args.GetArgFloat(1), from.y, args.GetArgFloat(2)), args.GetArgFloat(3));
                    break;
                }
                case "audit":
                    UnityEngine.Debug.Log("TorvoNex camera audit: " + cam.AuditHeights());
                    break;
                case "spot":
                    UnityEngine.Debug.Log("TorvoNex camera: " + cam.GoToSpot(args.GetArgInt(1)));
                    break;
                case "lift":
                    // Values outside 0 and 1 are clamped, so any number at or above 1 selects mode
                    // 1 and any negative number selects mode 0.
                    Client.RtsCamera.LiftMode = Mathf.Clamp(args.GetArgInt(1), 0, 1);
                    UnityEngine.Debug.Log("TorvoNex camera: lift mode " + Client.RtsCamera.LiftMode);
                    break;
                case "rock":
                    // Any nonzero integer turns the option on. The ground data is rebuilt at once
                    // so that the new setting takes effect before the description is printed.
                    Client.CameraGround.RaiseByRock = args.GetArgInt(1) != 0;
                    Client.CameraGround.Rebuild();
                    UnityEngine.Debug.Log("TorvoNex camera: rock " + Client.CameraGround.RaiseByRock + ", " + Client.CameraGround.Describe());
                    break;
                case "info":
                    var ac = Client.ClientRoot.ArmyCenter(false);
                    // Missing parts print as zero: the scene camera's position and far plane
                    // without a scene camera, and the army position without an army. The frame
                    // count and unscaled time let repeated info calls be placed in order.
                    UnityEngine.Debug.Log($"TorvoNex camera: focus={cam.Focus:0} distance={cam.Distance:0.0} yaw={cam.Yaw:0} pitch={cam.Pitch:0.0} "
                        + $"scene camera at {(cam.SceneCam ? cam.SceneCam.transform.position : Vector3.zero):0} army={(ac.HasValue ? ac.Value : Vector3.zero):0} "
                        + $"far={(cam.SceneCam ? cam.SceneCam.farClipPlane : 0f):0} max={Settings.CameraMaxDistance.Value:0} {cam.DebugWanted()} frame={Time.frameCount} t={Time.unscaledTime:0.0}");
                    break;
                default:
                    throw new ConCommandException("Unknown option.");
            }
        }

        [ConCommand(commandName = "hc_gold", flags = HostOnly,
            helpText = "hc_gold <amount> | hc_gold set <amount>: gives the army gold / sets the purse (host).")]
        private static void CcGold(ConCommandArgs args)
        {
            // Changing gold needs both the server and an active TorvoNex run, so a client or a
            // menu session is turned away here.
            if (!NetworkServer.active || !TorvoNexRun.IsActive)
                throw new ConCommandException("Only the host can do this during a TorvoNex run.");
            var run = TorvoNexRun.Instance;
            // The "set" form needs a second argument. Any other first argument is read as an
            // amount to add.
            if (args.Count > 1 && args.GetArgString(0) == "set")
            {
                // The amount is clamped to at least 0 before the cast to uint, because a negative
                // int cast to uint would wrap to a value near four billion. "hc_gold set -5"
                // therefore sets the purse to 0.
                run.State.ServerSetGold((uint)Mathf.Max(0, args.GetArgInt(1)));
                UnityEngine.Debug.Log($"TorvoNex: gold is now {Economy.Gold}.");
                return;
            }
            uint amount = (uint)Mathf.Max(0, args.GetArgInt(0));
            // Adding goes through Economy.Add, while setting goes through the run's state. Both
            // paths print Economy.Gold afterwards, so the two can be compared.
            Economy.Add(amount);
            UnityEngine.Debug.Log($"TorvoNex: gold is now {Economy.Gold}.");
        }

        [ConCommand(commandName = "hc_recruit", flags = HostOnly,
            helpText = "hc_recruit <SurvivorName>: recruits through the normal rules (gold, limit).")]
        private static void CcRecruit(ConCommandArgs args)
        {
            if (!NetworkServer.active || !TorvoNexRun.IsActive)
                throw new ConCommandException("Only the host can do this during a TorvoNex run.");
            // The survivor is looked up by the name typed. An unknown name throws before any gold
            // or limit is touched.
            var def = SurvivorCatalog.FindSurvivorDef(args.GetArgString(0));
            if (!def) throw new ConCommandException("Unknown survivor: " + args.GetArgString(0));
            // The loadout comes from LoadoutFor with a null second argument. The caller reads the
            // result three ways: null means success, CommandChannel.Relayed means the request was
            // sent on, and any other string is an error message.
            string err = Army.ArmyService.TryRecruit(def, Army.ArmyService.LoadoutFor(def, null));
            if (err == Net.CommandChannel.Relayed)
                UnityEngine.Debug.Log($"TorvoNex: recruit request for {def.cachedName} sent to the server.");
            else
                UnityEngine.Debug.Log(err == null ? $"TorvoNex: recruited {def.cachedName}." : $"TorvoNex: recruit failed: {err}");
        }

        [ConCommand(commandName = "hc_pool", flags = HostOnly,
            helpText = "Prints the army's item pool (commander inventory) and equipment pool.")]
        private static void CcPool(ConCommandArgs args)
        {
            // The pool is an inventory whose permanent item counts are read below. Without it
            // there is nothing to list, so the command throws.
            var inv = LootService.Pool;
            if (!inv) throw new ConCommandException("No item pool (not in a TorvoNex run).");
            var sb = new StringBuilder("TorvoNex pool:");
            int items = 0;
            // Walks every item in the catalog and lists only those with a positive permanent
            // count. The total adds up the stack sizes, so 3 of one item and 2 of another give
            // total items=5.
            foreach (var idx in ItemCatalog.allItems)
            {
                int n = inv.GetItemCountPermanent(idx);
                if (n <= 0) continue;
                items += n;
                sb.Append($" {ItemCatalog.GetItemDef(idx).name}x{n}");
            }
            var run = TorvoNexRun.Instance;
            // The equipment count falls back to 0 when no TorvoNex run exists.
            sb.Append($" | total items={items} equipment={(run != null ? run.Army.EquipmentPool.Count : 0)}");
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_drop", flags = HostOnly,
            helpText = "hc_drop <ItemName>: adds an item to the pool as if it dropped.")]
        private static void CcDrop(ConCommandArgs args)
        {
            if (!NetworkServer.active || !TorvoNexRun.IsActive)
                throw new ConCommandException("Only the host can do this during a TorvoNex run.");
            // The name is tried as an item first and as equipment only if no item matches. A name
            // that fits both catalogs always drops the item.
            string name = args.GetArgString(0);
            PickupIndex pickup = PickupIndex.none;
            var item = ItemCatalog.FindItemIndex(name);
            if (item != ItemIndex.None) pickup = PickupCatalog.FindPickupIndex(item);
            else
            {
                var equip = EquipmentCatalog.FindEquipmentIndex(name);
                if (equip != EquipmentIndex.None) pickup = PickupCatalog.FindPickupIndex(equip);
            }
            // The pickup stays PickupIndex.none when neither catalog knows the name, and that case
            // throws before anything reaches the pool.
            if (!pickup.isValid) throw new ConCommandException("Unknown item or equipment: " + name);
            // Grant reports success as a bool, which is logged as "granted" or "failed".
            bool granted = LootService.Grant(new UniquePickup(pickup));
            UnityEngine.Debug.Log("TorvoNex: drop " + (granted ? "granted" : "failed"));
        }

        /// <summary>Drives the open item panel with synthetic input: hc_inv_drag item &lt;hero&gt; &lt;item&gt; &lt;hero&gt; [shift] / equip &lt;hero&gt; &lt;slot&gt; &lt;hero&gt; / spare &lt;index&gt; &lt;hero&gt;.</summary>
        [ConCommand(commandName = "hc_inv_drag", flags = HostOnly,
            helpText = "hc_inv_drag item <fromHeroId> <ItemName> <toHeroId> [shift] | equip <fromHeroId> <slot> <toHeroId> | spare <index> <toHeroId> | hover item <heroId> <ItemName> | hover equip <heroId> <slot> | hover spare <index>: drives the open item panel with synthetic input.")]
        private static void CcInvDrag(ConCommandArgs args)
        {
            var root = ClientRoot.Instance;
            var run = TorvoNexRun.Instance;
            // Needs the client root, a run and the inventory panel, because every form finds its
            // screen points through the panel.
            if (!root || run == null || root.Inventory == null) throw new ConCommandException("Not in a TorvoNex run.");
            // The local lookup throws instead of returning null, so every hero argument either
            // resolves or stops the command with its id in the message.
            Army.Hero Find(int id)
            {
                foreach (var h in run.Army.Heroes)
                    if (h.Id == id) return h;
                throw new ConCommandException("No hero with id " + id);
            }
            // A leading "hover" moves every later argument one place along. For example,
            // "hc_inv_drag hover item 2 Syringe" reads the kind at index 1 and the hero at index
            // 2.
            bool hover = args.GetArgString(0).ToLowerInvariant() == "hover";
            int at = hover ? 1 : 0;
            string kind = args.GetArgString(at).ToLowerInvariant();
            // The target point stays at zero in the hover forms, because only the source cell is
            // needed there.
            Vector2 from, to = Vector2.zero;
            // HasFlag scans from index 1 to the end, so "shift" is recognised in any trailing
            // position, not only as the last argument.
            bool shift = HasFlag(args, 1, "shift");
            if (kind == "item")
            {
                var fromHero = Find(args.GetArgInt(at + 1));
                var item = ItemCatalog.FindItemIndex(args.GetArgString(at + 2));
                // The item form finds the cell by hero and item, with the equipment flag false and
                // no spare index (-1). The panel must be open and updated for the cell to exist.
                if (!root.Inventory.TryFindCell(fromHero, item, false, -1, out from)) throw new ConCommandException("Item cell not found (is the panel open and ticked?).");
                if (!hover && !root.Inventory.TryFindRow(Find(args.GetArgInt(at + 3)), out to)) throw new ConCommandException("Target row not found.");
            }
            else if (kind == "equip")
            {
                var fromHero = Find(args.GetArgInt(at + 1));
                int slot = args.GetArgInt(at + 2);
                // The equipment form passes no item, sets the equipment flag and gives the slot
                // number as the trailing argument.
                if (!root.Inventory.TryFindCell(fromHero, ItemIndex.None, true, -1, out from, slot)) throw new ConCommandException("Equipment cell not found.");
                if (!hover && !root.Inventory.TryFindRow(Find(args.GetArgInt(at + 3)), out to)) throw new ConCommandException("Target row not found.");
            }
            else if (kind == "spare")
            {
                // The spare form passes no hero and identifies the cell only by its spare index.
                if (!root.Inventory.TryFindCell(null, ItemIndex.None, false, args.GetArgInt(at + 1), out from)) throw new ConCommandException("Spare cell not found.");
                if (!hover && !root.Inventory.TryFindRow(Find(args.GetArgInt(at + 2)), out to)) throw new ConCommandException("Target row not found.");
            }
            else throw new ConCommandException("Unknown form.");

            // The hover form sends a button-0 click at the source point without modifiers. The
            // drag form passes shift and true, which hc_drag also passes when hold is absent, so
            // the button is released at the end.
            if (hover) ClientInput.InjectClick(from, 0, false, false);
            else ClientInput.InjectDrag(from, to, 0, shift, true);
            UnityEngine.Debug.Log($"TorvoNex: {(hover ? "hover" : "drag")} {kind} from ({from.x:0},{from.y:0}) to ({to.x:0},{to.y:0})");
        }

        [ConCommand(commandName = "hc_kill_heroes", flags = HostOnly,
            helpText = "hc_kill_heroes [heroId]: kills one hero or the whole army (testing defeat and revival).")]
        private static void CcKillHeroes(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) throw new ConCommandException("Not in a TorvoNex run.");
            // With no argument, "only" is -1 and every hero is included. Any negative id has the
            // same effect, because the filter applies only when the value is 0 or more.
            int only = args.Count > 0 ? args.GetArgInt(0) : -1;
            int killed = 0;
            foreach (var h in run.Army.Heroes)
            {
                if (only >= 0 && h.Id != only) continue;
                // Only living heroes with a health component are killed and counted, so already
                // fallen heroes do not inflate the reported number.
                if (h.Health && h.Health.alive) { h.Health.Suicide(null, null, default); killed++; }
            }
            UnityEngine.Debug.Log($"TorvoNex: killed {killed} hero(es).");
        }

        [ConCommand(commandName = "hc_revive", flags = HostOnly,
            helpText = "hc_revive [heroId]: revives a fallen hero for gold (the first fallen one without an id).")]
        private static void CcRevive(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) throw new ConCommandException("Not in a TorvoNex run.");
            Army.Hero fallen = null;
            // With an id, the loop has no early exit, so the last hero with that Id is chosen. An
            // unknown id leaves fallen null, and that null is still passed to TryRevive, whose
            // reply is printed.
            if (args.Count > 0)
            {
                int id = args.GetArgInt(0);
                foreach (var h in run.Army.Heroes) if (h.Id == id) fallen = h;
            }
            else fallen = ArmyService.FirstFallen(run.Army.Heroes);
            string err = ArmyService.TryRevive(fallen);
            // Three outcomes are printed: null as "ok", the relay marker as "sent", and any other
            // string as it stands.
            UnityEngine.Debug.Log("TorvoNex: revive -> " + (err == null ? "ok" : err == Net.CommandChannel.Relayed ? "sent" : err));
        }

        [ConCommand(commandName = "hc_tp", flags = HostOnly,
            helpText = "hc_tp: the one-button teleporter action (activate / gather / leave).")]
        private static void CcTeleporter(ConCommandArgs args)
        {
            // The result string is printed as it is, and a null result prints as an empty spot
            // after the arrow. The state and charge show how the teleporter action changed the
            // run.
            string err = ArmyService.TryTeleporter();
            var state = HcState.Instance;
            // Without HcState the teleporter state prints "?" and the charge prints 0.00.
            UnityEngine.Debug.Log($"TorvoNex: teleporter action -> {err}; state={(state != null ? state.Teleporter.ToString() : "?")} charge={(state != null ? state.TeleCharge : 0f):0.00}");
        }

        [ConCommand(commandName = "hc_ability", flags = HostOnly,
            helpText = "hc_ability <0-3>: uses a commander ability (strike hits the army's centre, mark hits the nearest enemy).")]
        private static void CcAbility(ConCommandArgs args)
        {
            if (TorvoNexRun.Instance == null) throw new ConCommandException("Not in a TorvoNex run.");
            int index = args.GetArgInt(0);
            Vector3 point = Vector3.zero;
            NetworkInstanceId target = NetworkInstanceId.Invalid;
            // The army centre falls back to the world origin when there is no army, so an ability
            // can still be tried without heroes.
            Vector3 center = Client.ClientRoot.ArmyCenter(false) ?? Vector3.zero;
            // Abilities that need a point aim 10 m along +z from the centre. A centre of (100, 0,
            // 50) gives (100, 0, 60).
            if (Army.CommanderAbilities.NeedsPoint(index)) point = center + Vector3.forward * 10f;
            // Abilities that need a target take the living Monster-team member nearest to the army
            // centre. Its core position then replaces the forward point.
            if (Army.CommanderAbilities.NeedsTarget(index))
            {
                float best = float.MaxValue;
                foreach (var m in TeamComponent.GetTeamMembers(TeamIndex.Monster))
                {
                    if (!m || !m.body || !m.body.healthComponent || !m.body.healthComponent.alive) continue;
                    float d = (m.body.corePosition - center).sqrMagnitude;
                    var ni = m.body.GetComponent<NetworkIdentity>();
                    // Members without a NetworkIdentity cannot be addressed over the network and
                    // are skipped. The target stays Invalid when no candidate has one.
                    if (d < best && ni) { best = d; target = ni.netId; point = m.body.corePosition; }
                }
            }
            string err = ArmyService.TryAbility(index, point, target);
            UnityEngine.Debug.Log($"TorvoNex: ability {index} -> " + (err == null ? "ok" : err));
        }

        [ConCommand(commandName = "hc_spawn", flags = HostOnly,
            helpText = "hc_spawn <count> [MasterName] [distance]: spawns hostile AI around the army, 18-40 m away or about <distance> m (testing / load tests).")]
        private static void CcSpawn(ConCommandArgs args)
        {
            if (!NetworkServer.active || !Run.instance)
                throw new ConCommandException("Only the host can do this, and a run must be in progress.");
            // The count is clamped to 1 through 200 and defaults to 10, and the master defaults to
            // LemurianMaster. A given distance is clamped to 5 through 500, while 0 means no
            // distance was given.
            int count = args.Count > 0 ? Mathf.Clamp(args.GetArgInt(0), 1, 200) : 10;
            string master = args.Count > 1 ? args.GetArgString(1) : "LemurianMaster";
            float distance = args.Count > 2 ? Mathf.Clamp(args.GetArgFloat(2), 5f, 500f) : 0f;
            var prefab = MasterCatalog.FindMasterPrefab(master);
            // The master is checked before the loop, so an unknown name spawns nothing and throws.
            if (!prefab) throw new ConCommandException("Unknown master: " + master);

            Vector3 center = Client.ClientRoot.ArmyCenter(false) ?? Vector3.zero;
            int ok = 0;
            for (int i = 0; i < count; i++)
            {
                // a ring around the army: close enough to find it, far enough not to stand on top of it
                Vector2 rnd = UnityEngine.Random.insideUnitCircle.normalized * (distance > 0f ? UnityEngine.Random.Range(distance * 0.85f, distance) : UnityEngine.Random.Range(18f, 40f));
                // The ring point is built at the army centre's height and then snapped to the
                // ground, so spawns stand on the terrain and not in the air or under it.
                Vector3 at = Orders.Formation.SnapToGround(center + new Vector3(rnd.x, 0f, rnd.y));
                // Every summon goes to the Monster team, ignores the team member limit so large
                // load tests are not capped, and takes the ambient level.
                var summon = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = at,
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                };
                // Only summons that succeed are counted, so the log reports the number that
                // actually spawned out of the number requested.
                if (summon.Perform()) ok++;
            }
            UnityEngine.Debug.Log($"TorvoNex: spawned {ok}/{count} x {master}.");
        }

        /// <summary>hc_ui on|off: hides or shows the whole interface of the mode (for load tests).</summary>
        [ConCommand(commandName = "hc_ui", flags = HostOnly,
            helpText = "hc_ui on|off: shows or hides the whole interface of the mode (load tests).")]
        private static void CcUi(ConCommandArgs args)
        {
            var root = Client.ClientRoot.Instance;
            if (!root) throw new ConCommandException("Not in a TorvoNex run.");
            // Only the exact argument "off" hides the interface. No argument, or any other word,
            // shows it.
            bool hide = args.Count > 0 && args.GetArgString(0) == "off";
            root.SetUiHidden(hide);
            UnityEngine.Debug.Log("TorvoNex: interface " + (hide ? "hidden" : "shown"));
        }

        [ConCommand(commandName = "hc_perf", flags = HostOnly,
            helpText = "Prints the cost of the mod's own work since the last call (ms per second) and the frame rate.")]
        private static void CcPerf(ConCommandArgs args)
        {
            int enemies = 0;
            // Counts the members of the Monster, Lunar and Void teams together as enemies, so the
            // load figure sits beside Perf's timing report.
            foreach (var team in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void })
                enemies += TeamComponent.GetTeamMembers(team).Count;
            var run = TorvoNexRun.Instance;
            UnityEngine.Debug.Log(Perf.Report() + $" | heroes={(run != null ? run.Army.Count : 0)} enemies={enemies}");
        }

        [ConCommand(commandName = "hc_cfg", flags = HostOnly,
            helpText = "hc_cfg <ArmyLimit|IgnoreUnlocks|AllowDuplicates|StartingGold|HeroBasePrice|AutoRetreat> <value>: changes a setting at runtime (testing).")]
        private static void CcCfg(ConCommandArgs args)
        {
            // Both the key and the value are read, so a missing value fails when its argument is
            // read.
            string key = args.GetArgString(0), val = args.GetArgString(1);
            // The key is matched without regard to case. int.Parse and bool.Parse throw on
            // malformed values, and bool.Parse accepts "true" and "false" in any casing.
            switch (key.ToLowerInvariant())
            {
                case "armylimit": Settings.ArmyLimit.Value = int.Parse(val); break;
                case "ignoreunlocks": Settings.IgnoreUnlocks.Value = bool.Parse(val); break;
                case "allowduplicates": Settings.AllowDuplicates.Value = bool.Parse(val); break;
                case "startinggold": Settings.StartingGold.Value = int.Parse(val); break;
                case "herobaseprice": Settings.HeroBasePrice.Value = int.Parse(val); break;
                case "autoretreat": Settings.AutoRetreat.Value = bool.Parse(val); break;
                case "verbose": Settings.VerboseLog.Value = bool.Parse(val); break;
                case "autobarrels": Settings.AutoOpenBarrels.Value = bool.Parse(val); break;
                case "autochests": Settings.AutoOpenChests.Value = bool.Parse(val); break;
                case "hunt": Settings.EnemiesHunt.Value = bool.Parse(val); break;
                // Floats are parsed with the invariant culture, so "1.5" means one and a half
                // whatever the system locale is.
                case "huntrange": Settings.EnemyHuntRange.Value = float.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
                case "uiscale": Settings.UiScale.Value = float.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
                case "allowhidden": Settings.AllowHiddenSurvivors.Value = bool.Parse(val); break;
                case "startingheroes": Settings.StartingHeroes.Value = int.Parse(val); break;
                default: throw new ConCommandException("Unknown setting.");
            }
            // Runs after every change that succeeds, so the published settings follow each edit.
            // An unknown key throws before it is reached.
            PublishSettings();
            UnityEngine.Debug.Log("TorvoNex: " + key + " = " + val);
        }

        /// <summary>
        /// Asks the synced state to publish the current settings. It does nothing when no HcState
        /// exists, for example in the menu.
        /// </summary>
        private static void PublishSettings()
        {
            var state = HcState.Instance;
            if (state) state.ServerPublishSettings();
        }

        [ConCommand(commandName = "hc_tp_charge", flags = HostOnly,
            helpText = "Fully charges the teleporter's holdout zone (testing).")]
        private static void CcTpCharge(ConCommandArgs args)
        {
            var tp = TeleporterInteraction.instance;
            // Both the teleporter and its holdout zone controller are required, because the charge
            // lives on the holdout zone.
            if (!tp || !tp.holdoutZoneController) throw new ConCommandException("No teleporter.");
            tp.holdoutZoneController.FullyChargeHoldoutZone();
            UnityEngine.Debug.Log("TorvoNex: teleporter charge set to full.");
        }

        [ConCommand(commandName = "hc_flow", flags = HostOnly,
            helpText = "Prints the run-flow state: defeat countdown, teleporter, rally point.")]
        private static void CcFlow(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            var state = HcState.Instance;
            // Needs both the run and HcState. The line then combines the defeat timer, teleporter
            // state, rally point, army counts and pricing in one entry.
            if (run == null || state == null) throw new ConCommandException("Not in a TorvoNex run.");
            UnityEngine.Debug.Log($"TorvoNex flow: defeatIn={state.DefeatSeconds:0.0}s canRevive={state.DefeatCanRevive} "
                + $"teleporter={state.Teleporter} charge={state.TeleCharge:0.00} radius={state.TeleRadius:0.0} at={state.TelePosition:0} "
                + $"rally={run.RallyPoint:0} alive={run.Army.AliveCount}/{run.Army.Count} gold={Army.Economy.Gold} revivePrice={state.RevivePrice()} "
                + $"participating={RoR2.Run.instance.participatingPlayerCount} living={RoR2.Run.instance.livingPlayerCount} "
                + $"limit={state.ArmyLimit} priceMult={state.PriceMultiplier:0.00} mirror={state.ItemMirror}");
        }

        /// <summary>Sets a lobby rule's choice outright, as if it had been voted: hc_rule &lt;rule&gt; &lt;choice&gt;.</summary>
        [ConCommand(commandName = "hc_rule", flags = HostOnly,
            helpText = "hc_rule <RuleName> <ChoiceName>: sets a lobby rule choice in the running game (testing), e.g. hc_rule TorvoNex.ArmyLimit 12.")]
        private static void CcRule(ConCommandArgs args)
        {
            if (!Run.instance) throw new ConCommandException("No run.");
            // Both names must resolve: the rule first and then the choice within it, and each
            // failure throws its own message.
            var ruleDef = RuleCatalog.FindRuleDef(args.GetArgString(0));
            if (ruleDef == null) throw new ConCommandException("Unknown rule.");
            var choice = ruleDef.FindChoice(args.GetArgString(1));
            if (choice == null) throw new ConCommandException("Unknown choice.");
            // The choice is applied straight to the live run's rule book and the settings are
            // published again, so rule-driven values take effect without a vote.
            Run.instance.ruleBook.ApplyChoice(choice);
            PublishSettings();
            UnityEngine.Debug.Log($"TorvoNex: rule {ruleDef.globalName} = {choice.localName}");
        }

        /// <summary>hc_drop_random &lt;count&gt; [fly]: adds that many random white/green/red items to the pool
        /// (layout and balance tests); with "fly" they are launched high up from a hero instead, as droplets:
        /// each joins the pool when it lands or when the stage ends while it is still in flight.</summary>
        [ConCommand(commandName = "hc_drop_random", flags = HostOnly,
            helpText = "hc_drop_random <count> [fly]: adds that many random white/green/red items to the pool (layout and balance tests); 'fly' launches them high up from a hero instead, as droplets that join the pool when they land or when the stage ends in flight.")]
        private static void CcDropRandom(ConCommandArgs args)
        {
            if (!NetworkServer.active || !TorvoNexRun.IsActive || !Run.instance)
                throw new ConCommandException("Only the host can do this during a TorvoNex run.");
            // The count is clamped to 1 through 500, and the argument is required because
            // GetArgInt(0) is read without a default.
            int count = Mathf.Clamp(args.GetArgInt(0), 1, 500);
            CharacterBody flyFrom = null;
            // With "fly", the items are launched from the first hero in the list that has a body.
            // If no hero has one, the command throws before anything is dropped.
            if (args.Count > 1 && args.GetArgString(1) == "fly")
            {
                foreach (var h in TorvoNexRun.Instance.Army.Heroes)
                    if (h.Body) { flyFrom = h.Body; break; }
                if (!flyFrom) throw new ConCommandException("No hero with a body to launch the items from.");
            }
            // The three lists are the run's available white, green and red drop lists, in that
            // order, matching the indexes of tierChance.
            var tiers = new[]
            {
                Run.instance.availableTier1DropList,
                Run.instance.availableTier2DropList,
                Run.instance.availableTier3DropList
            };
            // These are cumulative thresholds on a roll in [0, 1): below 0.60 gives tier 1, below
            // 0.90 gives tier 2, and anything else gives tier 3. A roll of 0.75, for example,
            // picks tier 2.
            float[] tierChance = { 0.60f, 0.30f, 0.10f };
            int granted = 0;
            for (int i = 0; i < count; i++)
            {
                float roll = UnityEngine.Random.value;
                int t = roll < tierChance[0] ? 0 : (roll < tierChance[0] + tierChance[1] ? 1 : 2);
                var list = tiers[t];
                // A roll that lands on a missing or empty list is skipped without a reroll, so
                // fewer than count items can result.
                if (list == null || list.Count == 0) continue;
                // Within the chosen tier every pickup is equally likely.
                var pickup = list[UnityEngine.Random.Range(0, list.Count)];
                if (flyFrom)
                {
                    // launched high up, falling with a little sideways motion like a boss drop
                    var vel = new Vector3(UnityEngine.Random.Range(-6f, 6f), 80f, UnityEngine.Random.Range(-6f, 6f));
                    // Droplets start 3 m above the hero's core. Each one counts as granted as soon
                    // as it is launched, before it lands.
                    PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), flyFrom.corePosition + Vector3.up * 3f, vel);
                    granted++;
                }
                else if (LootService.Grant(new UniquePickup(pickup))) granted++;
            }
            UnityEngine.Debug.Log($"TorvoNex: {(flyFrom ? "launched" : "dropped")} {granted} random items.");
        }

        /// <summary>
        /// hc_name &lt;Survivor&gt;: prints the survivor's display name with its code points, to check
        /// which glyphs have to come from the mod's own font asset.
        /// </summary>
        [ConCommand(commandName = "hc_name", flags = HostOnly,
            helpText = "hc_name <SurvivorName>: prints the survivor's display name as code points (font / localisation checks).")]
        private static void CcName(ConCommandArgs args)
        {
            var def = SurvivorCatalog.FindSurvivorDef(args.GetArgString(0));
            if (!def) throw new ConCommandException("Unknown survivor.");
            string token = def.displayNameToken;
            // Resolves the display name token through the current language, so the code points
            // printed are those of the text shown on screen.
            string name = RoR2.Language.GetString(token);
            var sb = new System.Text.StringBuilder();
            // Each UTF-16 unit is printed as U+ with four hex digits. A character outside the
            // Basic Multilingual Plane appears as two surrogate units, and length counts units,
            // not characters.
            foreach (char c in name) sb.Append($"U+{(int)c:X4} ");
            UnityEngine.Debug.Log($"TorvoNex name: token={token} length={name.Length} -> {sb}");
        }

        [ConCommand(commandName = "hc_rebalance", flags = HostOnly,
            helpText = "hc_rebalance on|off: a new recruit takes a share of the army's items (changes the config value).")]
        private static void CcRebalance(ConCommandArgs args)
        {
            if (args.Count > 0)
                Settings.RebalanceOnRecruit.Value = args.GetArgString(0).ToLowerInvariant() != "off";
            UnityEngine.Debug.Log("TorvoNex: rebalance on recruit is " + Settings.RebalanceOnRecruit.Value);
        }

        [ConCommand(commandName = "hc_sharing", flags = HostOnly,
            helpText = "hc_sharing split|mirror: how the pool's items are shared between heroes (changes the config value).")]
        private static void CcSharing(ConCommandArgs args)
        {
            // "mirror" selects Mirror and any other word selects Split. The settings are published
            // so that the new mode reaches the synced state.
            if (args.Count > 0) { Settings.ItemSharing.Value = args.GetArgString(0).ToLowerInvariant() == "mirror" ? ItemDistributor.SharingMode.Mirror : ItemDistributor.SharingMode.Split; PublishSettings(); }
            UnityEngine.Debug.Log("TorvoNex: item sharing is " + Settings.ItemSharing.Value);
        }

        /// <summary>hc_netcmds [on|off]: send orders/recruiting/items through the network command channel
        /// even on the host, so the transport is testable in single player.</summary>
        [ConCommand(commandName = "hc_netcmds", flags = HostOnly,
            helpText = "hc_netcmds [on|off]: send orders / recruiting / item moves through the network command channel even on the host (transport test).")]
        private static void CcNetCmds(ConCommandArgs args)
        {
            // Only the exact word "on" enables forced relay, and any other argument disables it.
            // With no argument the current value is only printed.
            if (args.Count > 0) Net.CommandChannel.ForceRelay = args.GetArgString(0).ToLowerInvariant() == "on";
            UnityEngine.Debug.Log("TorvoNex: command relay is " + (Net.CommandChannel.ForceRelay ? "ON" : "off") + ".");
        }

        [ConCommand(commandName = "hc_inventory", flags = HostOnly,
            helpText = "Prints what every hero carries (items and equipment).")]
        private static void CcInventory(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) throw new ConCommandException("Not in a TorvoNex run.");
            foreach (var hero in run.Army.Heroes)
            {
                // Each hero gets its own log entry. A hero without a master prints only its
                // header.
                var inv = hero.Master ? hero.Master.inventory : null;
                var sb = new StringBuilder($"TorvoNex inventory {hero}:");
                int count = 0;
                if (inv)
                {
                    // Items are listed in the order the inventory acquired them. Zero counts,
                    // unknown defs, hidden items and items without a tier are left out of both the
                    // list and the total.
                    foreach (var i in inv.itemAcquisitionOrder)
                    {
                        int n = inv.GetItemCountPermanent(i);
                        var def = ItemCatalog.GetItemDef(i);
                        if (n <= 0 || def == null || def.hidden || def.tier == ItemTier.NoTier) continue;
                        count += n;
                        sb.Append($" {def.name}x{n}");
                    }
                    var equip = new StringBuilder();
                    // Equipment is read slot by slot through HeroEquipment. Empty slots print
                    // "None", and the entries are separated by commas.
                    int slots = HeroEquipment.SlotCount(inv);
                    for (int s = 0; s < slots; s++)
                    {
                        var e = HeroEquipment.InSlot(inv, s);
                        equip.Append(s > 0 ? "," : "").Append(e == EquipmentIndex.None ? "None" : EquipmentCatalog.GetEquipmentDef(e).name);
                    }
                    sb.Append($" | total={count} equipment=[{equip}] active={inv.activeEquipmentSlot}");
                }
                UnityEngine.Debug.Log(sb.ToString());
            }
        }

        /// <summary>hc_items_move &lt;fromHeroId&gt; &lt;toHeroId&gt; &lt;ItemName&gt; [count]: hands items to another hero.</summary>
        [ConCommand(commandName = "hc_items_move", flags = HostOnly,
            helpText = "hc_items_move <fromHeroId> <toHeroId> <ItemName> [count]: hands items from one hero to another.")]
        private static void CcItemsMove(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null || !NetworkServer.active) throw new ConCommandException("Only the host can do this during a TorvoNex run.");
            Army.Hero from = null, to = null;
            int fromId = args.GetArgInt(0), toId = args.GetArgInt(1);
            // One pass finds both heroes. The same id may be given for both, and then from and to
            // refer to the same hero.
            foreach (var h in run.Army.Heroes) { if (h.Id == fromId) from = h; if (h.Id == toId) to = h; }
            var item = ItemCatalog.FindItemIndex(args.GetArgString(2));
            if (from == null || to == null || item == ItemIndex.None) throw new ConCommandException("Unknown hero or item.");
            // The count is at least 1 and defaults to 1, so a zero or negative count still moves
            // one item.
            int count = args.Count > 3 ? Mathf.Max(1, args.GetArgInt(3)) : 1;
            string err = ArmyService.TryMoveItem(from, to, item, count);
            // CommandChannel.Relayed means the request went to the server. Otherwise null means
            // the move was done, and any other string is the reason it failed.
            if (err == Net.CommandChannel.Relayed)
                UnityEngine.Debug.Log("TorvoNex: move request sent to the server.");
            else
                UnityEngine.Debug.Log(err == null ? $"TorvoNex: moved {count} x {args.GetArgString(2)} {from} -> {to}." : "TorvoNex: move failed: " + err);
        }

        [ConCommand(commandName = "hc_items_auto", flags = HostOnly,
            helpText = "Takes all pooled items back and deals them out again by role.")]
        private static void CcItemsAuto(ConCommandArgs args)
        {
            // Uses the same three-way result as the other army calls: relayed, success (null) or
            // an error message.
            string err = ArmyService.RedistributeItems();
            if (err == Net.CommandChannel.Relayed)
                UnityEngine.Debug.Log("TorvoNex: redistribute request sent to the server.");
            else
                UnityEngine.Debug.Log(err == null ? "TorvoNex: items redistributed." : "TorvoNex: " + err);
        }

        [ConCommand(commandName = "hc_interactables", flags = HostOnly,
            helpText = "Counts interactables on the map by name.")]
        private static void CcInteractables(ConCommandArgs args)
        {
            var counts = new Dictionary<string, int>();
            // FindObjectsOfType returns only active objects, so disabled interactables are not
            // counted.
            foreach (var po in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
            {
                // Removing "(Clone)" groups the copies of one prefab under one key, so two
                // "Chest1(Clone)" objects print as Chest1x2. Entries print in dictionary order,
                // not sorted.
                string key = po.gameObject.name.Replace("(Clone)", "");
                counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
            }
            var sb = new StringBuilder("TorvoNex interactables:");
            foreach (var kv in counts) sb.Append($" {kv.Key}x{kv.Value}");
            if (counts.Count == 0) sb.Append(" (none)");
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>hc_find &lt;name part | kind:&lt;kind&gt;&gt;: the nearest usable object to the army. The camera flies to it (testing).</summary>
        [ConCommand(commandName = "hc_find", flags = HostOnly,
            helpText = "hc_find <name or kind fragment>: the nearest usable object of that kind (chest, shrine, barrel ...) to the army; the camera flies to it (testing).")]
        private static void CcFind(ConCommandArgs args)
        {
            // With no argument the search looks for chests. Distances are measured from the army
            // centre, or from the world origin when there is no army.
            string what = args.Count > 0 ? args.GetArgString(0) : "chest";
            Vector3 from = Client.ClientRoot.ArmyCenter(false) ?? Vector3.zero;
            GameObject best = null;
            float bestSq = float.MaxValue;
            // Walks every registered IInteractable. Entries that are not MonoBehaviours, or are
            // inactive, disabled or unusable, are dropped before any name test.
            foreach (var io in InterfaceInstanceTracker<IInteractable>.GetInstancesList())
            {
                var mb = io as MonoBehaviour;
                if (!mb || !mb.isActiveAndEnabled || !Army.Interactables.Usable(mb.gameObject)) continue;
                // Objects already targeted by a hero's current or queued order are skipped, so
                // calling hc_find again after ordering a hero reaches the next object instead.
                if (Targeted(mb.gameObject)) continue;
                // 'kind:<name>' matches the classification exactly; a plain part matches the name or the kind
                string kind = Army.Interactables.KindOf(mb.gameObject).ToString();
                if (what.StartsWith("kind:", StringComparison.OrdinalIgnoreCase))
                { if (!string.Equals(kind, what.Substring(5), StringComparison.OrdinalIgnoreCase)) continue; }
                else if (mb.gameObject.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) < 0
                         && kind.IndexOf(what, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Candidates are compared by squared distance, and the square root is taken only
                // once for the printed value.
                float sq = (mb.transform.position - from).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = mb.gameObject; }
            }
            // Stored even when the search found nothing, so a failed hc_find clears the previous
            // find instead of leaving a stale target.
            foundThing = best;
            if (!best) { UnityEngine.Debug.Log("TorvoNex find: no usable '" + what + "'"); return; }
            // The bool result is ignored. The currency and price are printed with whatever
            // TryGetPrice leaves in them, next to the affordability check.
            Army.Interactables.TryGetPrice(best, out var t, out int price);
            UnityEngine.Debug.Log($"TorvoNex find: {best.name} kind={Army.Interactables.KindOf(best)} at {best.transform.position:0} "
                + $"dist={Mathf.Sqrt(bestSq):0} price={t}:{price} affordable={Army.Interactables.Affordable(best)}");
            var cam = Client.RtsCamera.Instance;
            // The camera moves only when an RTS camera exists. The log line above is written in
            // either case.
            if (cam) cam.FocusOn(best.transform.position, true);
        }

        /// <summary>
        /// Tells whether any hero's brain has this object as the target of its current order or of
        /// a queued order. Returns false without a run, and heroes without a brain are skipped.
        /// </summary>
        private static bool Targeted(GameObject thing)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) return false;
            foreach (var h in run.Army.Heroes)
            {
                var brain = h.Brain;
                if (brain == null) continue;
                if (brain.Current != null && brain.Current.Target == thing) return true;
                foreach (var o in brain.Queue) if (o.Target == thing) return true;
            }
            return false;
        }

        [ConCommand(commandName = "hc_click_found", flags = HostOnly,
            helpText = "hc_click_found [button] [shift] [hover]: clicks on the object found by hc_find (right button by default); hover only puts the pointer on it.")]
        private static void CcClickFound(ConCommandArgs args)
        {
            if (!foundThing) throw new ConCommandException("Nothing found (hc_find first).");
            // The button defaults to 1, and HasFlag below scans from index 1 for "shift" and
            // "hover", so the flags follow the button.
            int button = args.Count > 0 ? args.GetArgInt(0) : 1;
            // This point, 0.8 m above the object's pivot, is used only when the object has no
            // enabled collider.
            Vector3 aim = foundThing.transform.position + Vector3.up * 0.8f;
            var bounds = default(Bounds);
            bool any = false;
            // Merges the bounds of every enabled collider on the object and its children. The
            // first collider seeds the box and the rest are encapsulated, so the aim lands on the
            // centre of the visible shape instead of its pivot.
            foreach (var col in foundThing.GetComponentsInChildren<Collider>())
            {
                if (!col || !col.enabled) continue;
                if (!any) { bounds = col.bounds; any = true; }
                else bounds.Encapsulate(col.bounds);
            }
            if (any) aim = bounds.center;
            // Projection fails when the point lies behind the camera. The command throws then
            // instead of clicking at a meaningless screen position.
            if (!Client.WorldPicker.Project(aim, 1f, out Vector2 screen, out float _))
                throw new ConCommandException("The object is behind the camera.");
            // The pick result is only logged, so a mismatch between the aimed object and what the
            // picker would choose shows up. It does not change where the click goes.
            var picked = Client.WorldPicker.PickInteractable(screen);
            UnityEngine.Debug.Log($"TorvoNex: pointer on {foundThing.name} at ({screen.x:0},{screen.y:0}); picked={(picked ? picked.name : "nothing")}");
            if (HasFlag(args, 1, "hover"))
            {
                // Hover only moves the synthetic pointer and returns without a click, so the
                // cursor feedback can be inspected.
                ClientInput.InjectMove(screen, HasFlag(args, 1, "shift"));
                return;
            }
            ClientInput.InjectClick(screen, button, HasFlag(args, 1, "shift"), false);
        }

        [ConCommand(commandName = "hc_move_found", flags = HostOnly,
            helpText = "hc_move_found <heroId>: orders the hero to stand 6 m beside the object found by hc_find (testing what heroes do near it).")]
        private static void CcMoveFound(ConCommandArgs args)
        {
            if (!foundThing) throw new ConCommandException("Nothing found (hc_find first).");
            // The point is 6 m along world +x from the found object's pivot and snapped to the
            // ground.
            Vector3 point = Orders.Formation.SnapToGround(foundThing.transform.position + new Vector3(6f, 0f, 0f));
            // Builds a Move order for the single hero id given and hands it to OrderService as any
            // order would be.
            var order = new Orders.OrderCommand
            {
                HeroIds = new[] { args.GetArgInt(0) },
                Kind = Orders.OrderKind.Move,
                Point = point
            };
            Orders.OrderService.Execute(order);
            UnityEngine.Debug.Log($"TorvoNex: hero {args.GetArgInt(0)} sent beside {foundThing.name} at {point:0}");
        }

        [ConCommand(commandName = "hc_invulnerable", flags = HostOnly,
            helpText = "hc_invulnerable <true|false>: heroes take no damage (a test that must not be cut short by a death).")]
        private static void CcInvulnerable(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) throw new ConCommandException("Not in a TorvoNex run.");
            // With no argument invulnerability is switched on. A given value must parse as a bool.
            bool on = args.Count == 0 || bool.Parse(args.GetArgString(0));
            int count = 0;
            foreach (var h in run.Army.Heroes)
            {
                if (!h.Body || !h.Body.healthComponent) continue;
                // Sets godMode on each hero's health component. Heroes without a body or health
                // component are not touched and not counted.
                h.Body.healthComponent.godMode = on;
                count++;
            }
            UnityEngine.Debug.Log($"TorvoNex: {count} hero(es) invulnerable={on}.");
        }

        [ConCommand(commandName = "hc_loot", flags = HostOnly,
            helpText = "Prints the purse, the pool, the stage's chests and what every hero is doing.")]
        private static void CcLoot(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            var state = HcState.Instance;
            // Needs both the run and HcState, because the gold and the hero orders come from
            // different objects.
            if (run == null || !state) throw new ConCommandException("Not in a TorvoNex run.");
            Army.Interactables.CountChests(out int chestsOpened, out int chestsTotal);
            var pool = LootService.Pool;
            int poolItems = 0;
            // The pool total adds up the permanent counts over the pool's acquisition order and
            // stays 0 when no pool exists.
            if (pool)
                foreach (var i in pool.itemAcquisitionOrder) poolItems += pool.GetItemCountPermanent(i);
            int barrels = 0, barrelsOpened = 0;
            // Counts all tracked barrels and how many of them are already open, printed as
            // opened/total.
            foreach (var barrel in InstanceTracker.GetInstancesList<BarrelInteraction>())
            {
                if (!barrel) continue;
                barrels++;
                if (barrel.Networkopened) barrelsOpened++;
            }
            var sb = new StringBuilder($"TorvoNex loot: gold={state.Gold} poolItems={poolItems} chests={chestsOpened}/{chestsTotal} "
                + $"barrels={barrelsOpened}/{barrels} known={Client.Scouting.KnownCount} droplets={InstanceTracker.GetInstancesList<PickupDropletController>().Count}");
            foreach (var hero in run.Army.Heroes)
            {
                var brain = hero.Brain;
                if (!brain) continue;
                // A "*" after an order marks it as an errand, both for the current order and for
                // each queued one.
                sb.Append($"\n  {hero} order={(brain.Current != null ? brain.Current.ToString() + (brain.Current.Errand ? "*" : "") : "-")} queue=[");
                foreach (var o in brain.Queue) sb.Append(o).Append(o.Errand ? "* " : " ");
                sb.Append($"] state={brain.DebugState} pos={hero.Position:0} anchor={brain.Anchor:0}");
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_economy", flags = HostOnly,
            helpText = "Prints gold, income and prices.")]
        private static void CcEconomy(ConCommandArgs args)
        {
            var state = HcState.Instance;
            if (!state) throw new ConCommandException("Not in a TorvoNex run.");
            // The prices come from HcState methods, so the next-hero and revive prices are those
            // of the current state.
            UnityEngine.Debug.Log($"TorvoNex economy: gold={state.Gold} bought={state.Bought} nextHero=${state.NextHeroPrice()} revive=${state.RevivePrice()} "
                + $"income/min={Economy.IncomePerMinute():0} limit={state.ArmyLimit} heroes={state.Heroes.Count}");
        }

        [ConCommand(commandName = "hc_sel", flags = HostOnly,
            helpText = "Prints the current selection and control groups.")]
        private static void CcSel(ConCommandArgs args)
        {
            var root = ClientRoot.Instance;
            if (!root) throw new ConCommandException("Not in a TorvoNex run.");
            var sb = new StringBuilder($"TorvoNex selection: {root.Selection.Count} [");
            foreach (var h in root.Selection.Heroes) sb.Append(h.Id).Append(' ');
            sb.Append("] groups:");
            // Checks control groups 0 through 9 and prints only the groups that contain heroes.
            for (int g = 0; g < 10; g++)
                if (root.Selection.Group(g).Count > 0) sb.Append($" {g}={root.Selection.Group(g).Count}");
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_select", flags = HostOnly,
            helpText = "hc_select all | none | <heroId>: changes the selection (testing).")]
        private static void CcSelect(ConCommandArgs args)
        {
            var root = ClientRoot.Instance;
            var run = TorvoNexRun.Instance;
            if (!root || run == null) throw new ConCommandException("Not in a TorvoNex run.");
            // Defaults to "all". "none" clears the selection and "all" selects every hero in the
            // army.
            string which = args.Count > 0 ? args.GetArgString(0) : "all";
            if (which == "none") root.Selection.Clear();
            else if (which == "all") root.Selection.Set(run.Army.Heroes);
            else
            {
                // Any other argument must be an integer id. An id that matches no hero leaves the
                // selection unchanged, and the count printed shows that.
                int id = args.GetArgInt(0);
                foreach (var h in run.Army.Heroes)
                    if (h.Id == id) { root.Selection.SetSingle(h); break; }
            }
            UnityEngine.Debug.Log($"TorvoNex: selected {root.Selection.Count} hero(es).");
        }

        [ConCommand(commandName = "hc_click", flags = HostOnly,
            helpText = "hc_click <x> <y> [button 0/1/2] [shift] [ctrl]: injects a mouse click (screen pixels, origin bottom-left).")]
        private static void CcClick(ConCommandArgs args)
        {
            // Coordinates are screen pixels. The button defaults to 0, and the shift and ctrl
            // flags are searched from index 3, after the button.
            float x = args.GetArgFloat(0), y = args.GetArgFloat(1);
            int button = args.Count > 2 ? args.GetArgInt(2) : 0;
            bool shift = HasFlag(args, 3, "shift");
            bool ctrl = HasFlag(args, 3, "ctrl");
            ClientInput.InjectClick(new Vector2(x, y), button, shift, ctrl);
        }

        [ConCommand(commandName = "hc_drag", flags = HostOnly,
            helpText = "hc_drag <x1> <y1> <x2> <y2> [shift] [hold] [mid]: injects a left-button drag (mid: the middle button, which turns / tilts the camera); with hold the button stays down until hc_input_end.")]
        private static void CcDrag(ConCommandArgs args)
        {
            // "mid" drags with button 2 instead of 0. The last argument is false when "hold" is
            // given, which leaves the button down until hc_input_end.
            ClientInput.InjectDrag(new Vector2(args.GetArgFloat(0), args.GetArgFloat(1)), new Vector2(args.GetArgFloat(2), args.GetArgFloat(3)),
                HasFlag(args, 4, "mid") ? 2 : 0, HasFlag(args, 4, "shift"), !HasFlag(args, 4, "hold"));
        }

        [ConCommand(commandName = "hc_scroll", flags = HostOnly,
            helpText = "hc_scroll <notches>: injects a mouse wheel turn (negative = zoom out); needs hc_mouse first.")]
        private static void CcScroll(ConCommandArgs args)
        {
            ClientInput.InjectScroll(args.GetArgFloat(0));
        }

        [ConCommand(commandName = "hc_key", flags = HostOnly,
            helpText = "hc_key <KeyCode> [ctrl] [shift] [alt]: injects a key press.")]
        private static void CcKey(ConCommandArgs args)
        {
            // Parses the key name case-insensitively. An unknown name throws from Enum.Parse.
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), args.GetArgString(0), true);
            ClientInput.InjectKey(key, HasFlag(args, 1, "ctrl"), HasFlag(args, 1, "shift"), HasFlag(args, 1, "alt"));
        }

        [ConCommand(commandName = "hc_click_hero", flags = HostOnly,
            helpText = "hc_click_hero <heroId> [button] [shift]: clicks on the hero's body on screen.")]
        private static void CcClickHero(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) throw new ConCommandException("Not in a TorvoNex run.");
            // The button defaults to 0. HasFlag scans from index 2 for "shift".
            int id = args.GetArgInt(0);
            int button = args.Count > 1 ? args.GetArgInt(1) : 0;
            foreach (var h in run.Army.Heroes)
            {
                if (h.Id != id) continue;
                if (!h.Body) throw new ConCommandException("Hero has no body.");
                // The body's core position is projected to the screen. A hero behind the camera
                // throws instead of producing a click.
                if (!Client.WorldPicker.Project(h.Body.corePosition, 1f, out Vector2 screen, out float _))
                    throw new ConCommandException("Hero is behind the camera.");
                ClientInput.InjectClick(screen, button, HasFlag(args, 2, "shift"), false);
                return;
            }
            // Reached only when no hero has the given id, because the matching case always returns
            // or throws inside the loop.
            throw new ConCommandException("No such hero.");
        }

        [ConCommand(commandName = "hc_click_enemy", flags = HostOnly,
            helpText = "hc_click_enemy [button] [shift]: clicks on the enemy nearest to the camera focus.")]
        private static void CcClickEnemy(ConCommandArgs args)
        {
            var cam = Client.RtsCamera.Instance;
            if (!cam) throw new ConCommandException("No camera.");
            int button = args.Count > 0 ? args.GetArgInt(0) : 1;
            CharacterBody nearest = null;
            float bestSq = float.MaxValue;
            // Searches the living members of the Monster, Lunar and Void teams whose projected
            // core lies on screen, with the margin of -60 passed to IsOnScreen. The nearest to the
            // camera focus, not to the army, wins.
            foreach (var team in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void })
                foreach (var m in TeamComponent.GetTeamMembers(team))
                {
                    if (!m || !m.body || !m.body.healthComponent || !m.body.healthComponent.alive) continue;
                    if (!Client.WorldPicker.Project(m.body.corePosition, 1f, out Vector2 p, out float _) || !Client.WorldPicker.IsOnScreen(p, -60f)) continue;
                    float sq = (m.body.corePosition - cam.Focus).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; nearest = m.body; }
                }
            if (!nearest) throw new ConCommandException("No enemy on screen.");
            // Projects again to get the screen point of the winner. The projection already passed
            // in the loop, so its result is not checked again.
            Client.WorldPicker.Project(nearest.corePosition, 1f, out Vector2 screen, out float _);
            UnityEngine.Debug.Log($"TorvoNex: clicking enemy {nearest.name} at ({screen.x:0},{screen.y:0})");
            ClientInput.InjectClick(screen, button, HasFlag(args, 1, "shift"), false);
        }

        [ConCommand(commandName = "hc_click_teleporter", flags = HostOnly,
            helpText = "hc_click_teleporter [button]: clicks on the teleporter if it is on screen.")]
        private static void CcClickTeleporter(ConCommandArgs args)
        {
            var tp = TeleporterInteraction.instance;
            if (!tp) throw new ConCommandException("No teleporter.");
            int button = args.Count > 0 ? args.GetArgInt(0) : 1;
            if (!Client.WorldPicker.Project(tp.transform.position + Vector3.up, 1f, out Vector2 screen, out float _))
                throw new ConCommandException("Teleporter is behind the camera.");
            var picked = Client.WorldPicker.PickInteractable(screen);
            UnityEngine.Debug.Log($"TorvoNex: clicking teleporter at ({screen.x:0},{screen.y:0}); picked={(picked ? picked.name : "nothing")}");
            ClientInput.InjectClick(screen, button, false, false);
        }

        [ConCommand(commandName = "hc_mouse", flags = HostOnly,
            helpText = "hc_mouse <x> <y> [shift]: moves the synthetic pointer there and leaves it (hc_input_end releases it).")]
        private static void CcMouse(ConCommandArgs args)
        {
            ClientInput.InjectMove(new Vector2(args.GetArgFloat(0), args.GetArgFloat(1)), HasFlag(args, 2, "shift"));
        }

        [ConCommand(commandName = "hc_mouse_enemy", flags = HostOnly,
            helpText = "hc_mouse_enemy [shift]: moves the synthetic pointer onto the enemy nearest to the camera focus.")]
        private static void CcMouseEnemy(ConCommandArgs args)
        {
            var cam = Client.RtsCamera.Instance;
            if (!cam) throw new ConCommandException("No camera.");
            CharacterBody nearest = null;
            float bestSq = float.MaxValue;
            foreach (var team in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void })
                foreach (var m in TeamComponent.GetTeamMembers(team))
                {
                    if (!m || !m.body || !m.body.healthComponent || !m.body.healthComponent.alive) continue;
                    if (!Client.WorldPicker.Project(m.body.corePosition, 1f, out Vector2 p, out float _) || !Client.WorldPicker.IsOnScreen(p, -60f)) continue;
                    float sq = (m.body.corePosition - cam.Focus).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; nearest = m.body; }
                }
            if (!nearest) throw new ConCommandException("No enemy on screen.");
            Client.WorldPicker.Project(nearest.corePosition, 1f, out Vector2 screen, out float _);
            UnityEngine.Debug.Log($"TorvoNex: pointer on enemy {nearest.name} at ({screen.x:0},{screen.y:0})");
            // The pointer tracks the enemy through a delegate that is evaluated again each time it
            // is read, so it follows the body as it moves. TrackBody returns null once the enemy
            // dies or goes behind the camera.
            ClientInput.InjectTrack(() => TrackBody(nearest), HasFlag(args, 0, "shift"));
        }

        /// <summary>
        /// Gives the body's current screen point, or null when the body is gone, dead or behind the
        /// camera. The mouse-tracking commands use it as their pointer source.
        /// </summary>
        private static Vector2? TrackBody(CharacterBody body)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) return null;
            if (!Client.WorldPicker.Project(body.corePosition, 1f, out Vector2 screen, out float _)) return null;
            return screen;
        }

        [ConCommand(commandName = "hc_mouse_hero", flags = HostOnly,
            helpText = "hc_mouse_hero <heroId>: moves the synthetic pointer onto the hero's body.")]
        private static void CcMouseHero(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) throw new ConCommandException("Not in a TorvoNex run.");
            int id = args.GetArgInt(0);
            foreach (var h in run.Army.Heroes)
            {
                if (h.Id != id) continue;
                if (!h.Body) throw new ConCommandException("Hero has no body.");
                // This projection only checks that the hero is in front of the camera right now.
                // The screen point itself is discarded.
                if (!Client.WorldPicker.Project(h.Body.corePosition, 1f, out Vector2 _, out float _))
                    throw new ConCommandException("Hero is behind the camera.");
                // The foreach variable is a fresh variable on each iteration, so the closure
                // captures this hero. Body is read again on every evaluation, so a new body is
                // followed too.
                ClientInput.InjectTrack(() => TrackBody(h.Body), false);
                return;
            }
            throw new ConCommandException("No such hero.");
        }

        [ConCommand(commandName = "hc_cursor", flags = HostOnly,
            helpText = "Prints what the pointer badge shows now.")]
        private static void CcCursor(ConCommandArgs args)
        {
            var root = ClientRoot.Instance;
            if (!root) throw new ConCommandException("Not in a TorvoNex run.");
            var info = root.CursorInfo;
            UnityEngine.Debug.Log($"TorvoNex cursor: show={info.Show} glyph={info.Glyph} label='{info.Label}' preview={info.Preview} "
                + $"point={info.Point:0} queued={info.Queued} mouse={ClientInput.Mouse:0}");
        }

        [ConCommand(commandName = "hc_input_end", flags = HostOnly,
            helpText = "Ends synthetic input; the real mouse works again.")]
        private static void CcInputEnd(ConCommandArgs args)
        {
            ClientInput.EndSynthetic();
        }

        [ConCommand(commandName = "hc_unpause", flags = HostOnly,
            helpText = "Closes the game's pause screen if it is open (scripts that change the window).")]
        private static void CcUnpause(ConCommandArgs args)
        {
            // Closes the pause screen only when it is open, and reports which of the two cases
            // applied.
            bool open = PauseManager.PauseScreenIsOpen();
            if (open) PauseManager.ClosePauseScreen(true);
            UnityEngine.Debug.Log("TorvoNex: pause screen " + (open ? "closed" : "was not open"));
        }

        /// <summary>
        /// Returns true if any argument from fromIndex to the end equals flag, ignoring case.
        /// Positional values are scanned too, so "hc_click 10 20 1 SHIFT" finds shift at index 3.
        /// </summary>
        private static bool HasFlag(ConCommandArgs args, int fromIndex, string flag)
        {
            for (int i = fromIndex; i < args.Count; i++)
                if (string.Equals(args.GetArgString(i), flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Diagnostics for the world overlay: routes, route beacons, bars and rings, and where each
        /// hero lands on screen. Lets scripted tests see that the overlay exists without reading pixels.
        /// </summary>
        [ConCommand(commandName = "hc_overlay", flags = HostOnly,
            helpText = "Prints diagnostics of the world overlay (rings, bars).")]
        private static void CcOverlay(ConCommandArgs args)
        {
            var cam = Client.RtsCamera.Instance;
            var sb = new System.Text.StringBuilder();
            // The first line reports the route cache's last counts and search time together with
            // the overlay's route vertex and beacon counts, as recorded by the last overlay
            // update.
            sb.AppendLine($"TorvoNex overlay: routes={UI.RouteCache.LastCount} searched={UI.RouteCache.LastComputed} "
                + $"found={UI.RouteCache.LastFound} searchMs={UI.RouteCache.LastMs:0.00} routeVerts={UI.WorldOverlay.LastRouteVertices} "
                + $"beacons={UI.WorldOverlay.LastBeacons}");
            // The second line reports bar and ring counts and the camera state, with zero focus
            // and distance when no RTS camera exists.
            sb.AppendLine($"TorvoNex overlay: bars={UI.WorldOverlay.LastBars} rings={UI.WorldOverlay.LastRings} "
                + "camera=" + (cam ? "yes" : "no") + " sceneCam=" + (cam && cam.SceneCam ? cam.SceneCam.name : "none") + " "
                + $"focus={(cam ? cam.Focus : Vector3.zero):0.0} dist={(cam ? cam.Distance : 0f):0.0}");
            var run = TorvoNexRun.Instance;
            // The per-hero projection lines need a run, the RTS camera and its scene camera.
            if (run != null && cam && cam.SceneCam)
            {
                foreach (var h in run.Army.Heroes)
                {
                    var b = h.Body;
                    if (!b) { sb.AppendLine($"  {h}: no body"); continue; }
                    // WorldToScreenPoint gives pixels in x and y and the distance in front of the
                    // camera in z. A negative depth means the hero is behind the camera.
                    var sp = cam.SceneCam.WorldToScreenPoint(b.corePosition);
                    sb.AppendLine($"  {h}: world={b.corePosition:0.0} screen=({sp.x:0},{sp.y:0}) depth={sp.z:0.0} screenSize={Screen.width}x{Screen.height}");
                }
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>Lists the TMP font assets the game has loaded.</summary>
        [ConCommand(commandName = "hc_dump_fonts", flags = HostOnly,
            helpText = "Lists TextMeshPro font assets the game has loaded.")]
        private static void CcDumpFonts(ConCommandArgs args)
        {
            var sb = new System.Text.StringBuilder("TMP fonts:\n");
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                sb.AppendLine($"  {f.name}  glyphs={f.characterTable?.Count}  fallbacks={f.fallbackFontAssetTable?.Count}");
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_next_stage", flags = HostOnly,
            helpText = "Host: hc_next_stage [scene]: advances the run to the next stage (or to the named scene, e.g. bazaar) immediately.")]
        private static void CcNextStage(ConCommandArgs args)
        {
            if (!NetworkServer.active || !Run.instance)
                throw new ConCommandException("Only the host can do this, and a run must be in progress.");
            // A named scene must exist in the scene catalog.
            SceneDef scene = null;
            if (args.Count > 0)
            {
                scene = SceneCatalog.FindSceneDef(args.GetArgString(0));
                if (!scene) throw new ConCommandException("No such scene: " + args.GetArgString(0));
            }
            else
            {
                // Without a name, the next scene is picked from the current scene's destinations
                // only when the run has not chosen one yet, so an earlier choice is kept.
                if (!Run.instance.nextStageScene) Run.instance.PickNextStageSceneFromCurrentSceneDestinations();
                scene = Run.instance.nextStageScene;
            }
            if (!scene) throw new ConCommandException("No next stage is known.");
            UnityEngine.Debug.Log("TorvoNex: advancing to " + scene.cachedName);
            // Moves the run on to the chosen scene at once, without waiting for the teleporter.
            Run.instance.AdvanceStage(scene);
        }

        /// <summary>hc_upgrade &lt;0-3&gt;: buys an army upgrade; hc_upgrade alone prints the hero stats.</summary>
        [ConCommand(commandName = "hc_upgrade", flags = HostOnly,
            helpText = "hc_upgrade [0-3]: buys an army upgrade (0 weapons, 1 armor, 2 medicine, 3 logistics) and prints the heroes' stats.")]
        private static void CcUpgrade(ConCommandArgs args)
        {
            if (args.Count > 0)
            {
                // Buy returns null on success, which prints as "ok", and otherwise returns the
                // reason the purchase was refused.
                string err = Army.ArmyUpgrades.Buy(args.GetArgInt(0));
                UnityEngine.Debug.Log("TorvoNex: upgrade -> " + (err ?? "ok"));
            }
            // The stats are printed with or without a purchase, so the command alone shows the
            // current values.
            PrintHeroStats();
        }

        [ConCommand(commandName = "hc_veteran", flags = HostOnly,
            helpText = "hc_veteran <hero id>: gives the hero the kills for its next veteran rank.")]
        private static void CcVeteran(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (run == null) throw new ConCommandException("No TorvoNex run.");
            int id = args.GetArgInt(0);
            foreach (var hero in run.Army.Heroes)
            {
                // Skips heroes with a different id and heroes whose rank has no further threshold.
                // The loop has no break, so every hero with that id is handled.
                if (hero.Id != id || hero.Rank >= Army.ArmyUpgrades.RankKills.Length) continue;
                // Sets the kills one below the threshold of the next rank, so the single kill
                // reported next reaches it. If RankKills[Rank] is 10, Kills becomes 9 and the
                // reported kill brings it to 10.
                hero.Kills = Army.ArmyUpgrades.RankKills[hero.Rank] - 1;
                // the kill path promotes, as a real kill would
                Army.ArmyUpgrades.CountKill(new DamageReport(new DamageInfo { attacker = hero.BodyObject }, null, 0f, 0f));
            }
            PrintHeroStats();
        }

        /// <summary>
        /// Prints the upgrade levels followed by rank, kills and key stats for every hero with a
        /// body. Without a run it prints nothing.
        /// </summary>
        private static void PrintHeroStats()
        {
            var run = TorvoNexRun.Instance;
            if (run == null) return;
            var sb = new StringBuilder("TorvoNex stats: upgrades=" + string.Join(",", Army.ArmyUpgrades.Levels));
            foreach (var hero in run.Army.Heroes)
            {
                var b = hero.Body;
                if (!b) continue;
                // Stats are recalculated before they are read, so an upgrade or promotion made by
                // the calling command already shows in the figures.
                b.RecalculateStats();
                sb.Append($"\n  {hero} rank={hero.Rank} kills={hero.Kills} damage={b.damage:0.0} armor={b.armor:0} regen={b.regen:0.00} speed={b.moveSpeed:0.0}");
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>hc_dump_scenes: scenes where the game refuses to send allies along.</summary>
        [ConCommand(commandName = "hc_dump_scenes", flags = HostOnly,
            helpText = "Lists the scenes where the game does not bring allied AI along (suppressNpcEntry).")]
        private static void CcDumpScenes(ConCommandArgs args)
        {
            var sb = new StringBuilder("TorvoNex scenes without NPC entry:");
            // Lists every catalog scene that has suppressNpcEntry set, with its scene type in
            // brackets.
            foreach (var s in SceneCatalog.allSceneDefs)
                if (s && s.suppressNpcEntry) sb.Append(' ').Append(s.cachedName).Append('(').Append(s.sceneType).Append(')');
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_ff", flags = HostOnly,
            helpText = "hc_ff [chaos on|off] | [hit]: friendly fire check - blocked hero-to-ally hits so far; 'chaos on' turns the game's friendly fire on (as the Chaos artifact does); 'hit' makes hero 1 hit hero 2 for 30 damage.")]
        private static void CcFriendlyFire(ConCommandArgs args)
        {
            // The first argument picks the subcommand. With no argument, or an unknown one, only
            // the closing status line is printed.
            string sub = args.Count > 0 ? args.GetArgString(0) : "";
            var run = TorvoNexRun.Instance;
            if (sub == "chaos")
            {
                // "chaos" turns friendly fire on unless its second argument is exactly "off".
                FriendlyFireManager.friendlyFireMode = args.Count < 2 || args.GetArgString(1) != "off" ? FriendlyFireManager.FriendlyFireMode.FriendlyFire : FriendlyFireManager.FriendlyFireMode.Off;
            }
            else if (sub == "hit")
            {
                // The hit form needs at least two heroes and uses the first two in list order: the
                // first attacks the second.
                if (run == null || run.Army.Count < 2) throw new ConCommandException("Needs two heroes.");
                var a = run.Army.Heroes[0].Body;
                var b = run.Army.Heroes[1].Body;
                if (!a || !b) throw new ConCommandException("A hero has no body.");
                // Health before the hit is kept so the log can show whether the 30 damage got
                // through or was blocked.
                float before = b.healthComponent.health;
                // plainly the shape of a skill hit: attacker, inflictor, no proc marker
                b.healthComponent.TakeDamage(new RoR2.DamageInfo
                {
                    attacker = a.gameObject, inflictor = a.gameObject, damage = 30f,
                    position = b.corePosition, procCoefficient = 1f, damageColorIndex = RoR2.DamageColorIndex.Default, crit = false
                });
                UnityEngine.Debug.Log($"TorvoNex ff: hero {run.Army.Heroes[0].Id} hit hero {run.Army.Heroes[1].Id} for 30: health {before:0} -> {b.healthComponent.health:0}");
            }
            // Printed after every form, so each call reports the current mode and the block
            // counter kept by the NoFriendlyFire patch.
            UnityEngine.Debug.Log($"TorvoNex ff: mode={FriendlyFireManager.friendlyFireMode} blocked={Mode.RunPatches.NoFriendlyFire.Blocked}");
        }

        /// <summary>hc_hunt: how many enemies hunt and how many stand idle.</summary>
        [ConCommand(commandName = "hc_hunt", flags = HostOnly,
            helpText = "Prints how many enemies have a target, how many stand idle and how far the idle ones are from the army.")]
        private static void CcHunt(ConCommandArgs args)
        {
            UnityEngine.Debug.Log("TorvoNex hunt: " + Mode.EnemyHunt.Describe());
        }

        /// <summary>hc_kill_enemies: kills every enemy on the map.</summary>
        [ConCommand(commandName = "hc_kill_enemies", flags = HostOnly,
            helpText = "Host: kills every enemy on the map (monster and lunar teams).")]
        private static void CcKillEnemies(ConCommandArgs args)
        {
            if (!NetworkServer.active) throw new ConCommandException("Only the host can do this.");
            int killed = 0;
            foreach (var team in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void })
                foreach (var member in new List<TeamComponent>(TeamComponent.GetTeamMembers(team)))
                    if (member && member.body && member.body.healthComponent)
                    { member.body.healthComponent.Suicide(); killed++; }
            UnityEngine.Debug.Log($"TorvoNex: killed {killed} enemies.");
        }

        /// <summary>
        /// Presses the title menu's Extra Game Mode button, so the game enters TorvoNexRun through
        /// its own selection path.
        /// </summary>
        [ConCommand(commandName = "hc_menu_extra", flags = HostOnly,
            helpText = "Presses the title menu's Extra Game Mode button (and, with an argument 'click', the TorvoNex button).")]
        private static void CcMenuExtra(ConCommandArgs args)
        {
            // Three forms: "real" presses the actual title button, "click" presses the TorvoNex
            // button, and anything else, including no argument, calls the title menu controller
            // directly.
            string how = args.Count > 0 ? args.GetArgString(0) : "";
            bool click = how == "click";
            if (how == "real")
            {
                foreach (var b in Resources.FindObjectsOfTypeAll<RoR2.UI.HGButton>())
                {
                    // Only active buttons in a loaded scene are considered. Each one is identified
                    // by the token of its child label, so the match does not depend on the
                    // button's object name.
                    if (!b.gameObject.scene.IsValid() || !b.gameObject.activeInHierarchy) continue;
                    var lbl = b.GetComponentInChildren<RoR2.UI.LanguageTextMeshController>(true);
                    if (lbl && lbl.token == "TITLE_EXTRAGAMEMODE")
                    {
                        UnityEngine.Debug.Log("TorvoNex: invoking the real title button " + b.name);
                        b.onClick.Invoke();
                        return;
                    }
                }
                throw new ConCommandException("The title menu's Extra Game Mode button was not found.");
            }
            // This path calls OnExtraGameModeButtonPressed on the first title menu controller that
            // lives in a scene, bypassing the button itself.
            if (!click)
            {
                RoR2.UI.MainMenu.TitleMenuController tm = null;
                foreach (var t in Resources.FindObjectsOfTypeAll<RoR2.UI.MainMenu.TitleMenuController>())
                    if (t.gameObject.scene.IsValid()) { tm = t; break; }
                if (!tm) throw new ConCommandException("Title menu not found (not in the title scene?).");
                tm.OnExtraGameModeButtonPressed();
                return;
            }
            // The "click" form takes the first HGButton whose name contains "TorvoNex", out of
            // everything FindObjectsOfTypeAll returns. It skips the scene and activity filter used
            // by the "real" form.
            foreach (var b in Resources.FindObjectsOfTypeAll<RoR2.UI.HGButton>())
            {
                if (b.name.Contains("TorvoNex"))
                {
                    UnityEngine.Debug.Log("TorvoNex: clicking " + b.name);
                    b.onClick.Invoke();
                    return;
                }
            }
            throw new ConCommandException("TorvoNex button not found.");
        }

        /// <summary>Lists the visible menu buttons and what their click runs, so titles can be matched.</summary>
        [ConCommand(commandName = "hc_menu_buttons", flags = HostOnly,
            helpText = "Lists the visible menu buttons with their label token and what their click runs.")]
        private static void CcMenuButtons(ConCommandArgs args)
        {
            var sb = new System.Text.StringBuilder("TorvoNex menu buttons:\n");
            foreach (var b in Resources.FindObjectsOfTypeAll<RoR2.UI.HGButton>())
            {
                // Only active buttons in a loaded scene are listed, so buttons on prefabs and
                // hidden screens stay out of the list.
                if (!b.gameObject.scene.IsValid() || !b.gameObject.activeInHierarchy) continue;
                var lbl = b.GetComponentInChildren<RoR2.UI.LanguageTextMeshController>(true);
                sb.Append("  " + b.name + " [parent " + (b.transform.parent ? b.transform.parent.name : "-") + "] token=" + (lbl ? lbl.token : "-") + " click=");
                // Only persistent listeners, the ones set in the inspector, are counted and named.
                // Listeners added at runtime do not appear.
                int n = b.onClick.GetPersistentEventCount();
                for (int i = 0; i < n; i++)
                {
                    var tgt = b.onClick.GetPersistentTarget(i);
                    sb.Append("[" + (tgt ? tgt.GetType().Name : "null") + "." + b.onClick.GetPersistentMethodName(i) + "] ");
                }
                sb.AppendLine();
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// hc_dump_ai &lt;MasterName|all&gt;: prints the skill drivers of a master prefab in evaluation
        /// order, with their conditions.
        /// </summary>
        [ConCommand(commandName = "hc_dump_ai", flags = HostOnly,
            helpText = "hc_dump_ai <MasterName|all>: prints the AI skill drivers of a master prefab (in evaluation order).")]
        private static void CcDumpAi(ConCommandArgs args)
        {
            // The master name defaults to CommandoMonsterMaster, and "all" prints every master
            // found.
            string which = args.Count > 0 ? args.GetArgString(0) : "CommandoMonsterMaster";
            var sb = new StringBuilder();
            // Only AI masters linked to a survivor's body are reachable here. A monster-only
            // master name therefore ends in "no such master".
            foreach (var def in SurvivorCatalog.allSurvivorDefs)
            {
                if (!def || !def.bodyPrefab) continue;
                var body = def.bodyPrefab.GetComponent<CharacterBody>();
                if (!body) continue;
                var m = MasterCatalog.FindAiMasterIndexForBody(body.bodyIndex);
                if (!m.isValid) continue;
                string name = MasterCatalog.GetMasterName(m);
                if (which != "all" && !string.Equals(name, which, StringComparison.OrdinalIgnoreCase)) continue;
                var prefab = MasterCatalog.GetMasterPrefab(m);
                var ai = prefab.GetComponent<BaseAI>();
                // The drivers are listed in the order GetComponents returns them, which the output
                // presents as evaluation order.
                var drivers = prefab.GetComponents<AISkillDriver>();
                // A missing BaseAI prints "-" for the scan state. fullVision prints empty through
                // the null-conditional.
                sb.AppendLine($"== {name}  scanState={(ai ? ai.scanState.stateType?.Name : "-")} fullVision={ai?.fullVision} drivers={drivers.Length}");
                foreach (var d in drivers)
                    sb.AppendLine($"  [{d.customName}] slot={d.skillSlot} ready={d.requireSkillReady} range={d.minDistance:0}-{d.maxDistance:0} "
                        + $"los={d.selectionRequiresTargetLoS}/{d.activationRequiresTargetLoS} target={d.moveTargetType} aim={d.aimType} "
                        + $"move={d.movementType} press={d.buttonPressType} sprint={d.shouldSprint} jump={d.shouldJump} equip={d.shouldFireEquipment} "
                        + $"userHp={d.minUserHealthFraction:0.##}-{d.maxUserHealthFraction:0.##} targetHp={d.minTargetHealthFraction:0.##}-{d.maxTargetHealthFraction:0.##} "
                        + $"skill={(d.requiredSkill ? d.requiredSkill.skillName : "-")} enabled={d.enabled}");
            }
            // An empty builder means no master matched, so a clear message is printed instead of a
            // blank entry.
            if (sb.Length == 0) sb.Append("no such master");
            UnityEngine.Debug.Log(sb.ToString());
        }

        [ConCommand(commandName = "hc_dump_gamemodes", flags = HostOnly,
            helpText = "Lists the registered game modes.")]
        private static void CcDumpGameModes(ConCommandArgs args)
        {
            var sb = new StringBuilder("TorvoNex game modes:\n");
            // Walks every game mode index up to gameModeCount and skips indexes that have no
            // prefab component.
            for (int i = 0; i < GameModeCatalog.gameModeCount; i++)
            {
                var prefab = GameModeCatalog.GetGameModePrefabComponent((GameModeIndex)i);
                if (!prefab) continue;
                sb.AppendLine($"  [{i}] {prefab.name,-24} nameToken={prefab.nameToken,-32} userPickable={prefab.userPickable} type={prefab.GetType().Name}");
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// hc_dump_asset &lt;addressable key&gt; [save]: prints what a prefab is made of (hierarchy,
        /// renderers, materials, shader properties, sprites). With 'save', the assets' textures are
        /// written as PNG to screenshots\assets so they can be looked at.
        /// </summary>
        [ConCommand(commandName = "hc_dump_asset", flags = HostOnly,
            helpText = "hc_dump_asset <addressable key> [save]: prints a prefab's hierarchy with renderers, materials and sprites; 'save' writes its textures as PNG to screenshots\\assets.")]
        private static void CcDumpAsset(ConCommandArgs args)
        {
            if (args.Count < 1) throw new ConCommandException("Usage: hc_dump_asset <addressable key> [save]");
            string key = args.GetArgString(0);
            bool save = args.Count > 1 && args.GetArgString(1) == "save";
            var sb = new StringBuilder($"TorvoNex asset '{key}':\n");
            // A set keeps each texture once, even when several materials or sprites share it, so
            // saving writes each one only once.
            var textures = new HashSet<Texture>();

            // The key's extension decides what to load: .png and .asset load a texture, .mat loads
            // a material, and any other key loads a GameObject prefab.
            if (key.EndsWith(".png") || key.EndsWith(".asset"))
            {
                Texture tex = null;
                // WaitForCompletion blocks until the load finishes. A failure is recorded in the
                // output instead of ending the command.
                try { tex = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Texture2D>(key).WaitForCompletion(); }
                catch (Exception e) { sb.AppendLine("  texture load failed: " + e.Message); }
                // When the key did not load as a Texture2D, it is tried again as a Sprite and the
                // sprite's texture is used.
                if (!tex)
                {
                    try
                    {
                        var sprite = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Sprite>(key).WaitForCompletion();
                        if (sprite) tex = sprite.texture;
                    }
                    catch (Exception e) { sb.AppendLine("  sprite load failed: " + e.Message); }
                }
                if (tex) { textures.Add(tex); sb.AppendLine($"  texture {tex.name} {tex.width}x{tex.height}"); }
            }
            else if (key.EndsWith(".mat"))
            {
                var mat = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(key).WaitForCompletion();
                // DescribeMaterial handles a null material itself, so a failed load prints
                // "material null".
                DescribeMaterial(sb, mat, "  ", textures);
            }
            else
            {
                var go = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
                if (!go) { sb.AppendLine("  (not found)"); }
                else WalkAsset(sb, go.transform, 0, textures);
            }

            if (save)
            {
                var dir = System.IO.Path.Combine(Plugin.PluginDirectory, "screenshots", "assets");
                System.IO.Directory.CreateDirectory(dir);
                foreach (var tex in textures)
                {
                    try
                    {
                        // render into a readable temp and dump that; textures need not be readable themselves
                        var tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                        Graphics.Blit(tex, tmp);
                        // The previously active render texture is saved and restored afterwards,
                        // so the copy leaves the game's rendering setup as it found it.
                        var prev = RenderTexture.active;
                        RenderTexture.active = tmp;
                        var shot = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                        shot.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                        shot.Apply();
                        RenderTexture.active = prev;
                        RenderTexture.ReleaseTemporary(tmp);
                        // Each file is named after its texture, so two textures with the same name
                        // write to the same file.
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, tex.name + ".png"), shot.EncodeToPNG());
                        // The readback texture is destroyed once it has been encoded, so repeated
                        // saves do not leave textures behind.
                        UnityEngine.Object.Destroy(shot);
                    }
                    catch (Exception e) { sb.AppendLine("  save " + tex.name + " failed: " + e.Message); }
                }
                // The count is the size of the set, which includes textures whose save failed.
                sb.AppendLine($"  saved {textures.Count} textures to {dir}");
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Prints each transform with its local transform values and layer name. Each component
        /// follows with details for the types handled below, and every renderer's materials follow
        /// its component line. Recursion goes to every child with no depth limit.
        /// </summary>
        private static void WalkAsset(StringBuilder sb, Transform t, int level, HashSet<Texture> textures)
        {
            string pad = new string(' ', level * 2);
            sb.AppendLine($"{pad}{t.name} [{(t.gameObject.activeSelf ? "on" : "off")}] pos={t.localPosition} rot={t.localEulerAngles} scale={t.localScale} layer={LayerMask.LayerToName(t.gameObject.layer)}");
            foreach (var c in t.GetComponents<Component>())
            {
                if (!c || c is Transform) continue;
                sb.Append(pad + "  + " + c.GetType().Name);
                switch (c)
                {
                    case SpriteRenderer sr:
                        sb.Append($" sprite={(sr.sprite ? sr.sprite.name : "null")} color={sr.color} size={sr.size}");
                        // The sprite's texture is added to the set, so with "save" the atlas
                        // behind the sprite is written out.
                        if (sr.sprite) textures.Add(sr.sprite.texture);
                        break;
                    case ParticleSystem ps:
                        var mm = ps.main;
                        // Start lifetime and start size print both their constant and constantMax,
                        // which covers constant curves and random-between-two-constants curves.
                        sb.Append($" life={mm.startLifetime.constant}/{mm.startLifetime.constantMax} size={mm.startSize.constant}/{mm.startSize.constantMax} speed={mm.startSpeed.constant} color={mm.startColor.color} loop={mm.loop} dur={mm.duration} max={mm.maxParticles} space={mm.simulationSpace}");
                        break;
                    case LineRenderer lr:
                        sb.Append($" width={lr.startWidth}->{lr.endWidth} color={lr.startColor}->{lr.endColor} points={lr.positionCount}");
                        break;
                    case MeshFilter mf:
                        sb.Append(" mesh=" + (mf.sharedMesh ? mf.sharedMesh.name : "null"));
                        break;
                    case TMPro.TMP_Text tmp:
                        sb.Append($" text='{tmp.text}' size={tmp.fontSize} color={tmp.color}");
                        break;
                    case RoR2.UI.PingIndicator pi:
                        sb.Append($" defaultColor={pi.defaultPingColor} enemyColor={pi.enemyPingColor} interColor={pi.interactablePingColor} textBase={pi.textBaseColor} defaultDur={pi.defaultPingDuration}");
                        break;
                    case RoR2.ObjectScaleCurve osc:
                        sb.Append($" time={osc.timeMax} uniform={osc.useOverallCurveOnly}");
                        break;
                }
                sb.AppendLine();
                // Materials are printed after the component's own line and four spaces deeper, so
                // they read as part of that renderer.
                if (c is Renderer rend)
                    foreach (var m in rend.sharedMaterials)
                        DescribeMaterial(sb, m, pad + "    ", textures);
            }
            for (int i = 0; i < t.childCount; i++) WalkAsset(sb, t.GetChild(i), level + 1, textures);
        }

        /// <summary>
        /// Appends one line per material: its shader and render queue, then each texture, colour
        /// and float property by name. Every texture it finds goes into the shared set.
        /// </summary>
        private static void DescribeMaterial(StringBuilder sb, Material m, string pad, HashSet<Texture> textures)
        {
            // A null material gets its own line, so missing slots stay visible in the dump.
            if (!m) { sb.AppendLine(pad + "material null"); return; }
            sb.Append($"{pad}material {m.name} shader={(m.shader ? m.shader.name : "null")} queue={m.renderQueue}");
            var shader = m.shader;
            if (shader)
            {
                // Walks the shader's declared properties. Texture, colour, float and range types
                // are printed, and every other property type is left out.
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    string pname = shader.GetPropertyName(i);
                    switch (shader.GetPropertyType(i))
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Texture:
                            var tex = m.GetTexture(pname);
                            // An empty texture slot is skipped through continue, which moves the
                            // loop to the next property without printing the name.
                            if (!tex) continue;
                            sb.Append(" " + pname + "=" + tex.name);
                            textures.Add(tex);
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                            sb.Append($" {pname}={m.GetColor(pname)}");
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Float:
                        case UnityEngine.Rendering.ShaderPropertyType.Range:
                            // Float and Range properties are printed the same way, with at most
                            // two decimals, so 0.5 prints as 0.5 and 1.0 prints as 1.
                            sb.Append($" {pname}={m.GetFloat(pname):0.##}");
                            break;
                    }
                }
            }
            sb.AppendLine();
        }
    }
}
