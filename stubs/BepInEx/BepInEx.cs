// Stand-in for BepInEx (BepInEx): the plug-in base class, its attributes, paths and plug-in info.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute {
        [Flags]
        public enum DependencyFlags {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public partial class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static partial class Paths {
        /// <summary>
        /// This stub roots the folder at the current working directory and creates it on every
        /// read; BepInEx sets the path once at startup, under its own install folder.
        /// </summary>
        public static string ConfigPath => Folder(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));

        private static string Folder(string path) {
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() {
            Type type = GetType();
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plug-in type " + type.FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo {
                Metadata = metadata,
                Dependencies = type.GetCustomAttributes<BepInDependency>(),
                Location = type.Assembly.Location,
                Instance = this,
            };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Chainloader.PluginInfos[metadata.GUID] = Info;
            Chainloader.Plugins.Add(this);
        }

        // BepInEx's manager object lives across scene loads; so does the object a plug-in is added to.
        private void OnEnable() {
            DontDestroyOnLoad(gameObject);
        }
    }
}
