// Stand-in for Risk of Rain 2 (RoR2): the developer console that runs [ConCommand] methods and convars.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2.ConVar;
using UnityEngine;

namespace RoR2 {
    public partial class Console : MonoBehaviour {
        private static Console _instance;

        public static Console instance {
            get {
                if (!_instance) {
                    var go = new GameObject("Console");
                    DontDestroyOnLoad(go);
                    Console console = go.AddComponent<Console>();
                    if (!_instance) _instance = console;
                }
                return _instance;
            }
        }

        private static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConCommandAttribute> commandInfo = new Dictionary<string, ConCommandAttribute>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, BaseConVar> conVars = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        private static int scannedAssemblyCount = -1;

        private void Awake() {
            _instance = this;
            Scan();
        }

        private void OnDestroy() {
            if (_instance == this) _instance = null;
        }

        public BaseConVar FindConVar(string name) {
            Scan();
            return name != null && conVars.TryGetValue(name, out BaseConVar v) ? v : null;
        }

        /// <summary>
        /// recordSubmit is ignored in this stub, while the game adds the line to the console's
        /// submit history.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false) {
            if (string.IsNullOrEmpty(cmd)) return;
            foreach (List<string> tokens in Parse(cmd)) {
                if (tokens.Count == 0) continue;
                RunCmd(sender, tokens[0], tokens.GetRange(1, tokens.Count - 1));
            }
        }

        /// <summary>
        /// This stub runs every command locally and never reads the stored flags, unlike the game,
        /// which forwards ExecuteOnServer commands to the server and refuses Cheat commands unless
        /// cheats are enabled.
        /// </summary>
        public void RunCmd(NetworkUser sender, string concommandName, List<string> userArgs) {
            Scan();
            if (commands.TryGetValue(concommandName, out MethodInfo method)) {
                var args = new ConCommandArgs {
                    sender = sender,
                    commandName = concommandName,
                    userArgs = userArgs ?? new List<string>(),
                };
                try {
                    method.Invoke(null, new object[] { args });
                } catch (TargetInvocationException e) when (e.InnerException != null) {
                    Report(e.InnerException);
                } catch (Exception e) {
                    Report(e);
                }
                return;
            }
            if (conVars.TryGetValue(concommandName, out BaseConVar conVar)) {
                if (userArgs != null && userArgs.Count > 0) {
                    try {
                        conVar.SetString(userArgs[0]);
                    } catch (Exception e) {
                        Report(e);
                    }
                } else {
                    Debug.Log($"\"{conVar.name}\" = \"{conVar.GetString()}\"\n{conVar.helpText}");
                }
                return;
            }
            Debug.Log($"Unknown command \"{concommandName}\"");
        }

        private static void Report(Exception e) {
            if (e is ConCommandException) Debug.Log(e.Message);
            else Debug.Log($"Command failed: {e}");
        }

        // Splits a line into commands on ';' outside quotes, and each command into words; quotes group words.
        public static List<List<string>> Parse(string line) {
            var result = new List<List<string>>();
            var tokens = new List<string>();
            var word = new StringBuilder();
            bool inQuotes = false, hasWord = false;
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (inQuotes) {
                    if (c == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\')) {
                        word.Append(line[++i]);
                    } else if (c == '"') {
                        inQuotes = false;
                    } else {
                        word.Append(c);
                    }
                    continue;
                }
                if (c == '"') {
                    inQuotes = true;
                    hasWord = true;
                } else if (c == ';' || c == '\n' || c == '\r') {
                    EndWord(tokens, word, ref hasWord);
                    if (tokens.Count > 0) result.Add(tokens);
                    tokens = new List<string>();
                } else if (char.IsWhiteSpace(c)) {
                    EndWord(tokens, word, ref hasWord);
                } else {
                    word.Append(c);
                    hasWord = true;
                }
            }
            EndWord(tokens, word, ref hasWord);
            if (tokens.Count > 0) result.Add(tokens);
            return result;
        }

        private static void EndWord(List<string> tokens, StringBuilder word, ref bool hasWord) {
            if (hasWord) tokens.Add(word.ToString());
            word.Clear();
            hasWord = false;
        }

        private static void Scan() {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies.Length == scannedAssemblyCount) return;
            scannedAssemblyCount = assemblies.Length;
            foreach (Assembly assembly in assemblies) {
                if (!scanned.Add(assembly) || Skip(assembly)) continue;
                Type[] types;
                try {
                    types = assembly.GetTypes();
                } catch (ReflectionTypeLoadException e) {
                    types = e.Types.Where(t => t != null).ToArray();
                } catch (Exception) {
                    continue;
                }
                foreach (Type type in types) ScanType(type);
            }
        }

        private static bool Skip(Assembly assembly) {
            if (assembly.IsDynamic) return true;
            string name = assembly.GetName().Name ?? "";
            return name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
                || name == "mscorlib" || name == "netstandard" || name == "0Harmony" || name.StartsWith("Mono.", StringComparison.Ordinal)
                || name.StartsWith("MonoMod", StringComparison.Ordinal) || name.StartsWith("xunit", StringComparison.Ordinal)
                || name.StartsWith("testhost", StringComparison.Ordinal) || name.StartsWith("NuGet", StringComparison.Ordinal);
        }

        private static void ScanType(Type type) {
            const BindingFlags All = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            MethodInfo[] methods;
            FieldInfo[] fields;
            try {
                methods = type.GetMethods(All);
                fields = type.GetFields(All);
            } catch (Exception) {
                return;
            }
            foreach (MethodInfo method in methods) {
                IEnumerable<ConCommandAttribute> attributes;
                try {
                    attributes = method.GetCustomAttributes<ConCommandAttribute>(false);
                } catch (Exception) {
                    continue;
                }
                foreach (ConCommandAttribute attribute in attributes) {
                    if (string.IsNullOrEmpty(attribute.commandName)) continue;
                    ParameterInfo[] ps = method.GetParameters();
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(ConCommandArgs)) continue;
                    commands[attribute.commandName] = method;
                    commandInfo[attribute.commandName] = attribute;
                }
            }
            foreach (FieldInfo field in fields) {
                if (!typeof(BaseConVar).IsAssignableFrom(field.FieldType) || field.FieldType.ContainsGenericParameters) continue;
                try {
                    if (field.GetValue(null) is BaseConVar conVar && conVar.name != null) conVars[conVar.name] = conVar;
                } catch (Exception) { }
            }
        }
    }

    internal static partial class ConsoleBuiltins {
        private static readonly IntConVar hudScale = new IntConVar("hud_scale", ConVarFlags.Archive, "100", "Scale of the HUD, in percent.");

        [ConCommand(commandName = "quit", flags = ConVarFlags.None, helpText = "Closes the game.")]
        private static void CCQuit(ConCommandArgs args) {
            Application.Quit();
        }

        [ConCommand(commandName = "echo", flags = ConVarFlags.None, helpText = "Prints its arguments.")]
        private static void CCEcho(ConCommandArgs args) {
            Debug.Log(string.Join(" ", args.userArgs));
        }
    }
}
