/*
 * Finds the shortest road path between two places with a Dijkstra-style search that weighs roads
 * by data.RoadLength, then counts the ticks of that walk. Find returns the places after the start,
 * ending at the target; TravelSteps walks that list and adds each road's own Steps value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town;

/// <summary>The shortest road path between two places.</summary>
public static class Routes
{
    /// <summary>Places to walk, in order, to reach <paramref name="to" />; null if none.</summary>
    public static List<string>? Find(GameData data, string from, string to)
    {
        // Same place: an empty path, not null, so TravelSteps gives 0.
        if (from == to) return [];
        var dist = new Dictionary<string, double> { [from] = 0 };
        var previous = new Dictionary<string, string>();
        var open = new List<string> { from };
        while (open.Count > 0)
        {
            // Ties on distance are broken by ordinal name, so equal-length routes always resolve
            // the same way.
            var shortest = open.OrderBy(n => dist[n]).ThenBy(n => n, StringComparer.Ordinal).First();
            open.Remove(shortest);
            if (shortest == to) break;
            foreach (var (next, _) in data.Roads(shortest))
            {
                var through = dist[shortest] + data.RoadLength(shortest, next);
                // Only a strictly shorter distance replaces a known one.
                if (dist.TryGetValue(next, out var known) && known <= through) continue;
                dist[next] = through;
                previous[next] = shortest;
                if (!open.Contains(next)) open.Add(next);
            }
        }

        // The target gets a predecessor only once some road reaches it.
        if (!previous.ContainsKey(to)) return null;
        var path = new List<string>();
        // The path runs back from the target and excludes the start; e.g. A→B→C yields [B, C].
        for (var at = to; at != from; at = previous[at])
            path.Add(at);
        path.Reverse();
        return path;
    }

    /// <summary>How many game ticks the whole walk takes; -1 if unreachable.</summary>
    public static int TravelSteps(GameData data, string from, string to)
    {
        var path = Find(data, from, to);
        if (path == null) return -1;
        var steps = 0;
        var at = from;
        foreach (var next in path)
        {
            steps += RoadSteps(data, at, next);
            at = next;
        }

        return steps;
    }

    private static int RoadSteps(GameData data, string a, string b)
    {
        return data.Roads(a).First(r => r.Node == b).Steps;
    }
}
