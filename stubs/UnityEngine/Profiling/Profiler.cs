// Stand-in for Unity (UnityEngine.Profiling): memory figures come from the .NET runtime.
namespace UnityEngine.Profiling {
    public static partial class Profiler {
        public static long GetMonoUsedSizeLong() => System.GC.GetTotalMemory(false);
    }
}
