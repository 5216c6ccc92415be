// Stand-in for Unity (UnityEngine.Profiling): samples are no-ops; memory figures come from the .NET runtime.
namespace UnityEngine.Profiling {
    public static partial class Profiler {
        public static bool enabled { get; set; }
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static long GetMonoUsedSizeLong() => System.GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => System.GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetTotalAllocatedMemoryLong() => System.GC.GetTotalAllocatedBytes(false);
        public static long GetTotalReservedMemoryLong() => System.GC.GetGCMemoryInfo().TotalCommittedBytes;
    }
}
