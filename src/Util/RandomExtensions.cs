/*
 * Common rolls built only from Next and NextDouble. How many draws each helper makes depends only
 * on its input (Round draws nothing for amounts at or below zero), which keeps seeded sequences
 * aligned.
 */
using System;
using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Util
{
    /// <summary>
    /// Rolls that recur across the game, built on Next and NextDouble, so a seeded run
    /// replays.
    /// </summary>
    public static class RandomExtensions
    {
        public static double Uniform(this IRandom rng, double min, double max)
            => min + (max - min) * rng.NextDouble();

        public static T Choice<T>(this IRandom rng, IReadOnlyList<T> list)
            => list[rng.Next(list.Count)];

        /// <summary>min through max, both included.</summary>
        public static int Between(this IRandom rng, int min, int max)
            => min + rng.Next(max - min + 1);

        public static bool Chance(this IRandom rng, double probability)
            => rng.NextDouble() < probability;

        public static T Weighted<T>(this IRandom rng, IReadOnlyList<WeightedEntry<T>> entries)
        {
            // Subtracts each weight from a roll in [0, total) and takes the entry that drives it
            // below zero. With weights 1 and 3 and a roll of 2.5, the roll goes to 1.5, then -1.5,
            // picking the second. A zero-weight entry is never picked this way.
            double total = 0;
            foreach (var entry in entries) total += entry.Weight;
            double roll = rng.NextDouble() * total;
            foreach (var entry in entries)
            {
                roll -= entry.Weight;
                if (roll < 0) return entry.Value;
            }
            // Reached when rounding keeps the roll from going negative or the total is zero. An
            // empty list indexes at -1.
            return entries[entries.Count - 1].Value;
        }

        /// <summary>
        /// Picks an entry with odds in proportion to the weight the function gives it.
        /// </summary>
        public static T WeightedBy<T>(this IRandom rng, IReadOnlyList<T> list, Func<T, double> weight)
        {
            double total = 0;
            // Calls weight twice per entry, so it must return the same value both times.
            foreach (var entry in list) total += weight(entry);
            double roll = rng.NextDouble() * total;
            foreach (var entry in list)
            {
                roll -= weight(entry);
                if (roll < 0) return entry;
            }
            return list[list.Count - 1];
        }

        /// <summary>Rounds an amount to a whole number by also rolling the remainder.</summary>
        public static int Round(this IRandom rng, double amount)
        {
            if (amount <= 0) return 0;
            int whole = (int)System.Math.Floor(amount);
            // The fraction becomes the chance of one extra: 2.3 gives 3 thirty percent of the time
            // and 2 otherwise.
            return whole + (rng.Chance(amount - whole) ? 1 : 0);
        }

        /// <summary>
        /// In place, Fisher-Yates.
        /// </summary>
        public static void Shuffle<T>(this IRandom rng, IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j ranges over 0..i, including i itself, so an element may stay where it is.
                int j = rng.Next(i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }
}
