/*
 * Loads every JSON rule and world file through an IDataSource into one object of lookups by id,
 * then derives the road graph from the map's edges. Load reads the files and builds the indexes in
 * an object initializer. Only afterwards does it walk the edges, because road lengths need Nodes
 * to find each endpoint's position. Roads gives step counts and RoadLength gives the drawn
 * distance, and both hold every edge in both directions. A malformed file fails with its path in
 * the message, and a duplicate id fails while indexing.
 */
using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    /// <summary>
    /// The whole data tree: every dictionary is by-id.
    /// </summary>
    public sealed class GameData
    {
        public Rules Rules { get; private set; }
        public IReadOnlyDictionary<string, ClassDef> Classes { get; private set; }
        public IReadOnlyDictionary<string, ItemDef> Items { get; private set; }
        public IReadOnlyDictionary<string, RarityDef> Rarities { get; private set; }
        public IReadOnlyDictionary<string, ItemTypeDef> ItemTypes { get; private set; }
        public IReadOnlyDictionary<string, ProfessionDef> Professions { get; private set; }
        public IReadOnlyDictionary<string, BuildingDef> Buildings { get; private set; }
        public EconomyDef Economy { get; private set; }
        public VisitorGenerationDef Visitors { get; private set; }
        public TraitGenerationRules TraitsGeneration { get; private set; }
        public IReadOnlyDictionary<string, TraitDef> Traits { get; private set; }
        public IReadOnlyDictionary<string, TraitClassPool> TraitClassPools { get; private set; }

        // Rendering: palettes by id, and the environment's keys onto them.
        public IReadOnlyDictionary<string, PaletteDef> Palettes { get; private set; }
        /// <summary>
        /// Taken from the palettes file as is, without indexing.
        /// </summary>
        public IReadOnlyDictionary<string, string> PaletteKeys { get; private set; }

        public WorldMapDef Map { get; private set; }
        public IReadOnlyDictionary<string, MapNodeDef> Nodes { get; private set; }
        public IReadOnlyDictionary<string, DungeonDef> Dungeons { get; private set; }
        public IReadOnlyDictionary<string, DungeonConditionDef> DungeonConditions { get; private set; }
        public ConditionRollWeights ConditionRoll { get; private set; }
        /// <summary>
        /// Defaults to 0.8 through 1.25 when the conditions file has no clamp.
        /// </summary>
        public Range ConditionClamp { get; private set; }
        /// <summary>
        /// Neighbours of a node with their step counts. An unknown or unconnected node gets an
        /// empty list rather than an error.
        /// </summary>
        public IReadOnlyList<(string Node, int Steps)> Roads(string nodeId) =>
            roads.TryGetValue(nodeId, out var list) ? (IReadOnlyList<(string, int)>)list : System.Array.Empty<(string, int)>();

        /// <summary>
        /// Map units between two nodes, or double.MaxValue when they aren't joined.
        /// </summary>
        public double RoadLength(string from, string to) =>
            roadLengths.TryGetValue((from, to), out var length) ? length : double.MaxValue;

        public IReadOnlyList<BuildingDef> BuildingList { get; private set; }
        public IReadOnlyList<ProfessionDef> ProfessionList { get; private set; }

        public static GameData Load(IDataSource source)
        {
            // Professions and buildings are kept both as lists in file order and as indexes by id.
            var professions = Read<ProfessionFile>(source, "professions.json").Professions;
            var buildingList = Read<BuildingFile>(source, "buildings.json").Buildings;
            var map = Read<WorldMapDef>(source, "world/map.json");

            var dungeons = new List<DungeonDef>();
            // Every .json file in the dungeons folder is one dungeon, read in the sorted order the
            // source lists them.
            foreach (var name in source.ListFiles("dungeons", "*.json"))
                dungeons.Add(Read<DungeonDef>(source, name));

            var palettes = Read<PaletteFile>(source, "palettes.json");
            var items = Read<ItemFile>(source, "items.json");
            var traits = Read<TraitsFile>(source, "traits.json");
            var dungeonConditions = Read<DungeonConditionsFile>(source, "dungeon_conditions.json");
            var game = new GameData
            {
                Palettes = Index(palettes.Palettes, p => p.Id),
                PaletteKeys = palettes.Keys,
                Map = map,
                Nodes = Index(map.Nodes, n => n.Id),
                Dungeons = Index(dungeons, d => d.Id),
                DungeonConditions = Index(dungeonConditions.Conditions, c => c.Id),
                ConditionRoll = dungeonConditions.Roll,
                ConditionClamp = dungeonConditions.Clamp ?? new Range { Min = 0.8, Max = 1.25 },
                ItemTypes = Index(Read<ItemTypeFile>(source, "item_types.json").ItemTypes, t => t.Id),
                Professions = Index(professions, p => p.Id),
                Buildings = Index(buildingList, b => b.Id),
                BuildingList = buildingList,
                ProfessionList = professions,
                Economy = Read<EconomyDef>(source, "economy.json"),
                Visitors = Read<VisitorGenerationDef>(source, "visitor_generation.json"),
                TraitsGeneration = traits.Generation,
                Traits = Index(traits.Traits, t => t.Id),
                TraitClassPools = Index(traits.ClassPools, c => c.ClassId),
                Rules = Read<Rules>(source, "rules.json"),
                Classes = Index(Read<ClassFile>(source, "classes.json").Classes, c => c.Id),
                Items = Index(items.Items, i => i.Id),
                Rarities = Index(items.Rarities, r => r.Id),
            };
            foreach (var edge in map.Edges)
            {
                // Added both ways. A duplicate edge adds the neighbour twice, while the length
                // dictionary just overwrites its entry.
                game.AddRoad(edge.From, edge.To, edge.Steps);
                game.AddRoad(edge.To, edge.From, edge.Steps);
                var pts = new List<MapPosition>();
                // The polyline runs from the From node through any Path points to the To node. An
                // edge naming a node id absent from the map throws here.
                pts.Add(game.Nodes[edge.From].Position);
                if (edge.Path != null) pts.AddRange(edge.Path);
                pts.Add(game.Nodes[edge.To].Position);
                double len = 0;
                for (int i = 1; i < pts.Count; i++)
                {
                    // Coordinates shrink by 100 and the vertical by a further 9/16 before
                    // measuring: a step of 100 across is 1 unit, and a step of 160 down is 0.9.
                    double dx = (pts[i].X - pts[i - 1].X) / 100.0,
                           dy = (pts[i].Y - pts[i - 1].Y) / 100.0 * 9.0 / 16.0;
                    len += System.Math.Sqrt(dx * dx + dy * dy);
                }
                game.roadLengths[(edge.From, edge.To)] = game.roadLengths[(edge.To, edge.From)] = len;
            }
            return game;
        }

        private void AddRoad(string from, string to, int steps)
        {
            if (!roads.TryGetValue(from, out var list)) roads[from] = list = new List<(string, int)>();
            list.Add((to, steps));
        }

        private readonly Dictionary<string, List<(string Node, int Steps)>> roads
            = new Dictionary<string, List<(string, int)>>();
        private readonly Dictionary<(string, string), double> roadLengths
            = new Dictionary<(string, string), double>();
        /// <summary>
        /// Dictionary.Add throws on a repeated key, so two definitions with the same id stop the
        /// load.
        /// </summary>
        private static Dictionary<string, T> Index<T>(List<T> list, System.Func<T, string> key)
        {
            var map = new Dictionary<string, T>(list.Count);
            foreach (var item in list) map.Add(key(item), item);
            return map;
        }

        private static T Read<T>(IDataSource source, string path)
        {
            // Wraps JSON errors as InvalidDataException prefixed with the path. Errors from
            // reading the file itself pass through unchanged.
            try { return GameJson.Parse<T>(source.ReadText(path)); }
            catch (Newtonsoft.Json.JsonException e) { throw new System.IO.InvalidDataException($"{path}: {e.Message}", e); }
        }

        /// <summary>
        /// Thin wrappers matching the top-level shape of files that hold a single named list.
        /// </summary>
        private sealed class ClassFile { public List<ClassDef> Classes; }
        private sealed class ItemFile { public List<RarityDef> Rarities; public List<ItemDef> Items; }
        private sealed class ItemTypeFile
        {
            public List<ItemTypeDef> ItemTypes;
        }
        private sealed class ProfessionFile { public List<ProfessionDef> Professions; }
        private sealed class BuildingFile { public List<BuildingDef> Buildings; }
    }
}
