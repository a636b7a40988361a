/*
 * World map data: nodes with type, position, region and level range; edges that join nodes by id,
 * with optional waypoints and a step count; and the node the map starts from.
 */
using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    public enum NodeType
    {
        Village,
        Wilderness,
        Resource,
        Dungeon,
        Poi
    }

    public sealed class MapPosition
    {
        public double X;
        public double Y;
    }

    public sealed class MapNodeDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Sprite;
        public string Region;

        /// <summary>Set only on dungeon nodes.</summary>
        public string Dungeon;
        public NodeType Type;
        public MapPosition Position;
        public IntRange Level;

        /// <summary>
        /// True exactly when Dungeon is set, whatever Type says, so a node counts as a destination
        /// only by carrying a dungeon id.
        /// </summary>
        public bool IsDestination { get { return Dungeon != null; } }
    }

    public sealed class MapEdgeDef
    {
        public string From;
        public string To;

        /// <summary>Road waypoints between the endpoints. Absent for a straight hop.</summary>
        public List<MapPosition> Path;

        /// <summary>Defaults to 1.</summary>
        public int Steps = 1;
    }

    public sealed class WorldMapDef
    {
        public string StartNode;
        public List<MapNodeDef> Nodes;
        public List<MapEdgeDef> Edges;
    }
}
