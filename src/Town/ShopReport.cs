/*
 * Collects what one shop tick made and used, then ToEvent turns it into one log event whose
 * sentence groups the output by item type and gives any reason production stopped.
 */
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    // What one shop tick did, so the side panel can say something about it.
    internal sealed class ShopReport
    {
        /// <summary>
        /// Item id to quantity made this tick; a zero total, including an empty dictionary, reads
        /// as "nothing".
        /// </summary>
        public readonly Dictionary<string, int> Made = new Dictionary<string, int>();
        public int Used;
        public bool RanOut;
        public bool StorageFull;
        public readonly HashSet<int> Heroes = new HashSet<int>();
        // For the sentence only; "11 iron bars", because ids aren't how people talk.
        public string InputItem;

        public VillageEvent ToEvent(Village v, BuildingDef b)
        {
            // Items sharing an item type merge into one phrase named after the type: two of one
            // item and one of another of the same type give "3 <type name>". An item with no type
            // stands alone under its own name.
            var what = Made.Values.Sum() == 0 ? "nothing" : string.Join(", ",
                Made.GroupBy(kv => v.Item(kv.Key).ItemType ?? kv.Key).Select(g =>
                    $"{g.Sum(kv => kv.Value)} {(v.Data.ItemTypes.TryGetValue(g.Key, out var t) ? t.Name : v.Item(g.Key).Name)}"));
            string item = null;
            if (!string.IsNullOrEmpty(InputItem) && v.Data.Items.TryGetValue(InputItem, out var input)) item = input.Name;
            var from = Used > 0 && item != null ? $" from {Used} {item}" : "";
            // A full storehouse takes precedence over running out, so the sentence gives only one
            // reason.
            var tail = StorageFull ? " Storehouse is full."
                : RanOut && item != null ? $" Ran out of {item}."
                : RanOut ? " Ran out of materials." : "";
            return new VillageEvent
            {
                Kind = VillageEventKind.ShopProduced,
                Text = $"{b.Name} made {what}{from}." + tail,
                Items = Made.Select(kv => new ItemStack(kv.Key, kv.Value)).ToList(),
                Heroes = Heroes.ToList(),
                Definition = b.Id,
            };
        }
    }
}
