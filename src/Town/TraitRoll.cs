/*
 * Rolls a newcomer's trait ids for a class. It picks a target count, builds a pool from common
 * traits plus the class's special ones minus its forbidden ones, shuffles it with the given
 * generator, then takes traits in shuffled order, skipping any that conflicts with one already
 * taken. Conflicts come from group lists in the generation rules and from each trait's own list,
 * linked both ways.
 */
using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Util;

namespace HeroesHaveJobs.Core.Town;

/// <summary>Picks a newcomer's traits from per-class pools + conflict rules.</summary>
public static class TraitRoll
{
    public static List<string> Roll(GameData data, string classId, IRandom rng)
    {
        var gen = data.TraitsGeneration;
        if (gen == null || data.Traits == null || data.Traits.Count == 0)
            return new List<string>();

        // The count is drawn before the pool is built.
        var count = Count(gen, rng);
        var pool = Pool(data, classId);
        if (pool.Count == 0) return new List<string>();

        var blocked = BuildConflictMap(data);
        rng.Shuffle(pool);

        var picked = new List<string>();
        // The result can be shorter than count when the pool is small or conflicts skip traits.
        foreach (var id in pool)
        {
            if (picked.Count >= count) break;
            if (ConflictsWith(id, picked, blocked)) continue;
            picked.Add(id);
        }

        return picked;
    }

    private static int Count(TraitGenerationRules gen, IRandom rng)
    {
        var min = gen.MinTraits;
        var max = gen.MaxTraits;
        var weights = gen.CountWeights;
        // Weights apply only with exactly one per count from min to max; otherwise each count in
        // that inclusive range is equally likely.
        if (weights == null || weights.Count != max - min + 1)
            return min + rng.Next(max - min + 1);

        var total = 0.0;
        foreach (var w in weights)
            total += w;
        // E.g. min 1, weights [1, 3], total 4, roll 2.5: minus 1 leaves 1.5, minus 3 leaves -1.5,
        // so 2 traits.
        var roll = rng.NextDouble() * total;
        for (var i = 0; i < weights.Count; i++)
        {
            roll -= weights[i];
            if (roll <= 0)
                return min + i;
        }

        // Reached only if subtraction never drops to zero or below.
        return max;
    }

    private static List<string> Pool(GameData data, string classId)
    {
        var forbidden = new HashSet<string>();
        var special = new List<string>();
        if (data.TraitClassPools != null && data.TraitClassPools.TryGetValue(classId, out var cp))
        {
            foreach (var f in cp.Forbidden)
                forbidden.Add(f);
            special.AddRange(cp.Special);
        }

        var pool = new List<string>();
        // Every common trait the class does not forbid is a candidate.
        foreach (var td in data.Traits.Values)
            if (td.Pool == "common" && !forbidden.Contains(td.Id))
                pool.Add(td.Id);

        // Special ids must exist in data.Traits, and ids already in the pool are not added twice.
        foreach (var sid in special)
            if (!forbidden.Contains(sid) && data.Traits.ContainsKey(sid) && !pool.Contains(sid))
                pool.Add(sid);

        return pool;
    }

    private static Dictionary<string, HashSet<string>> BuildConflictMap(GameData data)
    {
        var map = new Dictionary<string, HashSet<string>>();

        void Link(string a, string b)
        {
            // Self-links and empty ids are ignored.
            if (a == b || string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return;
            if (!map.TryGetValue(a, out var setA)) map[a] = setA = new HashSet<string>();
            if (!map.TryGetValue(b, out var setB)) map[b] = setB = new HashSet<string>();
            setA.Add(b);
            setB.Add(a);
        }

        var gen = data.TraitsGeneration;
        if (gen?.Conflicts != null)
            foreach (var group in gen.Conflicts)
            {
                if (group == null || group.Count < 2) continue;
                // Every pair in a group conflicts, so a group of 3 gives 3 links.
                for (var i = 0; i < group.Count; i++)
                for (var j = i + 1; j < group.Count; j++)
                    Link(group[i], group[j]);
            }

        foreach (var td in data.Traits.Values)
        {
            if (td.Conflicts == null) continue;
            foreach (var other in td.Conflicts)
                Link(td.Id, other);
        }

        return map;
    }

    private static bool ConflictsWith(string id, List<string> picked, Dictionary<string, HashSet<string>> blocked)
    {
        // A trait with no conflict entry never blocks.
        if (!blocked.TryGetValue(id, out var set) || set.Count == 0) return false;
        foreach (var p in picked)
            if (set.Contains(p))
                return true;
        return false;
    }
}
