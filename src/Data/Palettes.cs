/*
 * Palette data: each palette is a named list of colour strings, and Keys maps a picker key to the
 * palette id it uses.
 */
using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    public sealed class PaletteDef
    {
        public string Id;
        public string Name;

        public List<string> Colors;
    }

    public sealed class PaletteFile
    {
        /// <summary>Picker key → palette id, e.g. "skin": "palette.skin".</summary>
        public Dictionary<string, string> Keys;
        public List<PaletteDef> Palettes;
    }
}
