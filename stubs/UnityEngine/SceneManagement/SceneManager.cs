// Stand-in for Unity (UnityEngine.SceneManagement): scenes and their events; StandIn.Engine.LoadScene changes them.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement {
    /// <summary>
    /// Only Single is defined in this stub; the LoadSceneMode of Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode {
        Single = 0
    }

    public partial struct Scene : IEquatable<Scene> {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public string name => StandIn.Engine.SceneName(m_Handle);
        public bool isLoaded => StandIn.Engine.SceneLoaded(m_Handle);
        public bool IsValid() => m_Handle != 0 && StandIn.Engine.SceneLoaded(m_Handle);
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name;
    }

    public static partial class SceneManager {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(StandIn.Engine.ActiveSceneHandle);

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) { Raise(() => sceneLoaded?.Invoke(scene, mode)); }
        internal static void RaiseUnloaded(Scene scene) { Raise(() => sceneUnloaded?.Invoke(scene)); }
        internal static void RaiseActiveSceneChanged(Scene from, Scene to) { Raise(() => activeSceneChanged?.Invoke(from, to)); }
        private static void Raise(Action a) {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
