using System;
using System.Collections;
using System.Globalization;
using System.IO;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TorvoNex.Dev
{
    /// <summary>
    /// Scripted-test autoexec. When `TorvoNex.autoexec.txt` sits next to the config, its lines run as
    /// console commands once loading has finished, so a test run can boot, play and grade with no
    /// human at the keyboard. Remove the file and the mod behaves exactly as a normal build.
    ///
    /// Directives (lines starting with @):
    ///   @wait SECONDS        pause, in real time
    ///   @scene NAME          wait for the scene, capped at 120s, then settle
    ///   @run                 wait for an active Run object, capped at 120s
    ///   @norun               wait for no Run object, capped at 120s
    ///   @log TEXT            write TEXT to the log
    ///   @quit                close the game
    ///   `#` prefix, blank lines: comments
    ///   any other line       submitted to the console as it stands
    ///
    /// A command line that throws is logged and skipped instead of aborting the whole run.
    /// </summary>
    internal class AutoExec : MonoBehaviour
    {
        private const string FileName = "TorvoNex.autoexec.txt";
        private string scriptPath;

        internal static void Install()
        {
            string path = Path.Combine(Paths.ConfigPath, FileName);
            // Without the file no object is made and nothing in this class runs.
            if (!File.Exists(path))
            {
                return;
            }
            var go = new GameObject("TorvoNex.AutoExec");
            // The driver must outlive the scene loads the script itself triggers; the hide flags
            // also keep it out of the hierarchy and out of saved scenes.
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            AutoExec driver = go.AddComponent<AutoExec>();
            driver.scriptPath = path;
            Plugin.Log.LogInfo("AutoExec: script found, will run after load: " + path);
        }

        private IEnumerator Start()
        {
            while (!RoR2Application.loadFinished)
            {
                yield return null;
            }
            // Real-time waits are not stretched or stopped by the game's time scale.
            yield return new WaitForSecondsRealtime(3f);

            string[] lines;
            try
            {
                lines = File.ReadAllLines(scriptPath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    "AutoExec: cannot read script: " + e.Message);
                // A read failure ends the script before ScriptedOnly is ever set.
                yield break;
            }
            Plugin.Log.LogInfo("AutoExec: running " +
                         lines.Length + " lines");
            // Cleared only when the last line has run; @quit leaves it set.
            Client.ClientInput.ScriptedOnly = true;

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                if (line[0] != '@')
                {
                    Plugin.Log.LogInfo("AutoExec> " + line);
                    try
                    {
                        RoR2.Console.instance.SubmitCmd(null, line, false);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError(
                            "AutoExec: command failed: " + e);
                    }
                    // One frame passes after each command, so its effects can start before the
                    // next line runs.
                    yield return null;
                    continue;
                }

                // Only the first space splits, so the argument keeps its inner spaces; the
                // directive is matched in lower case.
                string[] parts = line.Split(
                    new[] { ' ' }, 2);
                string directive = parts[0].ToLowerInvariant();
                string arg = parts.Length > 1
                    ? parts[1].Trim()
                    : "";

                // Each case names its own timeout because all switch sections share one scope.
                switch (directive)
                {
                    case "@wait":
                        float seconds;
                        if (!float.TryParse(
                            arg,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out seconds))
                        {
                            // A missing or unreadable number waits 1 second; the invariant culture
                            // makes "0.5" parse on every locale.
                            seconds = 1f;
                        }
                        yield return new WaitForSecondsRealtime(seconds);
                        break;

                    case "@scene":
                        const float sceneTimeout = 120f;
                        float enteredAt = Time.unscaledTime;
                        while (SceneManager.GetActiveScene().name != arg &&
                               Time.unscaledTime - enteredAt <
                               sceneTimeout)
                        {
                            yield return null;
                        }
                        // The actual scene is logged next to the wanted one, so a timeout shows up
                        // in the log; the settle wait follows either way.
                        Plugin.Log.LogInfo(
                            "AutoExec: scene '" +
                            SceneManager.GetActiveScene().name + "' (wanted '" + arg + "')");
                        yield return new WaitForSecondsRealtime(1.5f);
                        break;

                    case "@run":
                        const float runTimeout = 120f;
                        float runStarted = Time.unscaledTime;
                        while (!Run.instance &&
                               Time.unscaledTime - runStarted < runTimeout)
                        {
                            yield return null;
                        }
                        Plugin.Log.LogInfo(
                            "AutoExec: run " +
                            (Run.instance ? "exists: " + Run.instance.name : "did not appear"));
                        break;

                    case "@norun":
                        const float gameOverTimeout = 120f;
                        float gameOverStarted = Time.unscaledTime;
                        while (Run.instance &&
                               Time.unscaledTime - gameOverStarted < gameOverTimeout)
                        {
                            yield return null;
                        }
                        break;

                    case "@log":
                        Plugin.Log.LogInfo("AutoExec: " + arg);
                        break;

                    case "@quit":
                        Plugin.Log.LogInfo("AutoExec: quit");
                        Application.Quit();
                        yield break;

                    default:
                        // An unknown directive is logged and skipped; the script goes on.
                        Plugin.Log.LogWarning(
                            "AutoExec: unknown directive " + directive);
                        break;
                }
            }
            Client.ClientInput.ScriptedOnly = false;
            Plugin.Log.LogInfo("AutoExec: script finished");
        }
    }
}
