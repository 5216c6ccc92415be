// Stand-in for Risk of Rain 2 (RoR2): the game's seeded random number generator.
using System;
using System.Collections.Generic;

namespace RoR2 {
    public partial class Xoroshiro128Plus {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }
        public Xoroshiro128Plus(Xoroshiro128Plus other) { s0 = other.s0; s1 = other.s1; }

        static ulong SplitMix(ref ulong x) {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public void ResetSeed(ulong seed) {
            ulong x = seed;
            s0 = SplitMix(ref x);
            s1 = SplitMix(ref x);
            if (s0 == 0 && s1 == 0) s1 = 1;
        }

        static ulong Rotl(ulong v, int k) { return (v << k) | (v >> (64 - k)); }

        public ulong Next() {
            ulong a = s0, b = s1, result = a + b;
            b ^= a;
            s0 = Rotl(a, 24) ^ b ^ (b << 16);
            s1 = Rotl(b, 37);
            return result;
        }

        public ulong nextUlong { get { return Next(); } }
        public uint nextUint { get { return (uint)(Next() >> 32); } }
        public bool nextBool { get { return (Next() & 1UL) == 1UL; } }
        public float nextNormalizedFloat { get { return (Next() >> 40) * (1f / (1 << 24)); } }

        public float RangeFloat(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat; }

        public int RangeInt(int minInclusive, int maxExclusive) {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (ulong)(maxExclusive - minInclusive));
        }

        public T NextElementUniform<T>(List<T> list) { return list[RangeInt(0, list.Count)]; }
        public T NextElementUniform<T>(T[] array) { return array[RangeInt(0, array.Length)]; }
        public T NextElementUniform<T>(IList<T> list) { return list[RangeInt(0, list.Count)]; }
    }
}
