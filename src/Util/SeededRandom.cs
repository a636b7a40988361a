/*
 * A deterministic generator: a 64-bit seed is spread into four 32-bit words, each draw advances
 * them, and State lets the words be saved and restored so the same sequence replays.
 */
using System;

namespace HeroesHaveJobs.Core.Util
{
    // xoshiro128** behind a splitmix64 seed.
    public sealed class SeededRandom : IRandom
    {
        private uint s0, s1, s2, s3;

        public SeededRandom(ulong seed)
        {
            ulong x = seed;
            var a = SplitMix(ref x);
            var b = SplitMix(ref x);
            // Two SplitMix draws give 128 bits, split low half then high half into the four words.
            s0 = (uint)a; s1 = (uint)(a >> 32); s2 = (uint)b; s3 = (uint)(b >> 32);
        }

        /// <summary>
        /// The generator's four words, for saving. Set it back to carry on from here, so
        /// a village resumes on the rolls it would have made anyway.
        /// </summary>
        public uint[] State
        {
            // Returns a new array, so changing it leaves the generator alone.
            get => new[] { s0, s1, s2, s3 };
            set
            {
                // NextUInt only shifts, rotates and xors the words, so all-zero words would stay
                // zero forever.
                if (value == null || value.Length != 4 || (value[0] | value[1] | value[2] | value[3]) == 0)
                    throw new ArgumentException("State needs four words, not all zero.");
                s0 = value[0]; s1 = value[1]; s2 = value[2]; s3 = value[3];
            }
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            return z ^ (z >> 31);
        }

        private static uint Rotl(uint x, int k) => (x << k) | (x >> (32 - k));

        private uint NextUInt()
        {
            uint result = Rotl(s1 * 5, 7) * 9;
            uint t = s1 << 9;
            s2 ^= s0; s3 ^= s1; s1 ^= s2; s0 ^= s3;
            s2 ^= t;
            s3 = Rotl(s3, 11);
            return result;
        }

        /// <summary>
        /// Takes 32 bits of one draw and 21 of the next to form a 53-bit integer, then scales it
        /// into [0, 1), never reaching 1.
        /// </summary>
        public double NextDouble() => ((ulong)NextUInt() << 21 ^ NextUInt() >> 11) * (1.0 / 9007199254740992.0);

        public int Next(int maxExclusive)
        {
            if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive));
            // Truncation maps [0, 1) onto 0..maxExclusive-1. For example, 0.99 * 6 = 5.94 gives 5.
            return (int)(NextDouble() * maxExclusive);
        }
    }
}
