// Stand-in for Unity (UnityEngine.SceneManagement): scenes and their events; StandIn.Engine.LoadScene changes them.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode {
        Single = 0,
        Additive = 1
    }

    public partial struct Scene : IEquatable<Scene> {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => StandIn.Engine.SceneName(m_Handle);
        public string path => m_Handle > 0 ? "Assets/RoR2/Scenes/" + name + ".unity" : "";
        public bool isLoaded => StandIn.Engine.SceneLoaded(m_Handle);
        public int buildIndex => m_Handle > 0 ? m_Handle : -1;
        public int rootCount => GetRootGameObjects().Length;
        public bool isDirty => false;
        public bool IsValid() => m_Handle != 0 && StandIn.Engine.SceneLoaded(m_Handle);
        public GameObject[] GetRootGameObjects() => StandIn.Engine.RootObjects(m_Handle);
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name;
    }

    public static partial class SceneManager {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => new Scene(StandIn.Engine.ActiveSceneHandle);
        public static Scene GetSceneAt(int index) => GetActiveScene();
        public static Scene GetSceneByName(string name) => GetActiveScene().name == name ? GetActiveScene() : default(Scene);
        public static bool SetActiveScene(Scene scene) => scene == GetActiveScene();
        public static void LoadScene(string sceneName) { StandIn.Engine.LoadScene(sceneName); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { StandIn.Engine.LoadScene(sceneName); }
        public static AsyncOperation LoadSceneAsync(string sceneName) { StandIn.Engine.LoadScene(sceneName); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { StandIn.Engine.LoadScene(sceneName); return new AsyncOperation(); }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) {
            if (go && go.transform.parent == null) go.m_Scene = scene.handle;
        }

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) { Raise(() => sceneLoaded?.Invoke(scene, mode)); }
        internal static void RaiseUnloaded(Scene scene) { Raise(() => sceneUnloaded?.Invoke(scene)); }
        internal static void RaiseActiveSceneChanged(Scene from, Scene to) { Raise(() => activeSceneChanged?.Invoke(from, to)); }
        private static void Raise(Action a) {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
