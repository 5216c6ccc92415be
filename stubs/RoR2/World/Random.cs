// Stand-in for Risk of Rain 2 (RoR2): the game's seeded random number generator.
using System;
using System.Collections.Generic;

namespace RoR2 {
    public partial class Xoroshiro128Plus {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }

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
        public float nextNormalizedFloat { get { return (Next() >> 40) * (1f / (1 << 24)); } }

        public float RangeFloat(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat; }

        public int RangeInt(int minInclusive, int maxExclusive) {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (ulong)(maxExclusive - minInclusive));
        }

        public T NextElementUniform<T>(List<T> list) { return list[RangeInt(0, list.Count)]; }
    }
}
