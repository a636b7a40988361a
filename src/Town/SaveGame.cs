/*
 * Turns a village's state into indented JSON and back, using one serializer setup built from
 * GameJson's converters. Write syncs the village before serializing its State. Read parses the
 * text, rejects damaged, empty or wrong-version saves, fills a blank name and passes the state to
 * Village.Load. Peek parses the same way but skips the version and generator checks.
 */
using System;
using System.IO;
using HeroesHaveJobs.Core.Data;
using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Town;

/// <summary>Writes a village to one JSON string and rebuilds it from that string.</summary>
public static class SaveGame
{
    /// <summary>The village as one JSON string.</summary>
    public static string Write(Village village)
    {
        // Runs before serializing, so anything it writes into State is part of the saved text.
        village.SyncRng();
        return JsonConvert.SerializeObject(village.State, Settings);
    }

    /// <summary>Rebuild a village from that string; throws <see cref="InvalidDataException" /> if unreadable.</summary>
    public static Village Read(GameData data, string text)
    {
        VillageState? state;
        try
        {
            state = JsonConvert.DeserializeObject<VillageState>(text, Settings);
        }
        catch (JsonException badFile)
        {
            // Callers see only InvalidDataException, with the parser's exception kept as the inner
            // one.
            throw new InvalidDataException("The save file is damaged: " + badFile.Message, badFile);
        }

        if (state == null || state.Rng == null) throw new InvalidDataException("The save file is empty.");
        // Only a save whose Version equals CurrentVersion loads; with current 3, both 2 and 4 are
        // rejected.
        if (state.Version > VillageState.CurrentVersion)
            throw new InvalidDataException("The save is from a newer version (" + state.Version + ").");
        if (state.Version < VillageState.CurrentVersion)
            throw new InvalidDataException("The save is from an earlier version of the game; start a new village.");
        // A blank name is replaced here, so Village.Load never receives an empty name.
        if (string.IsNullOrWhiteSpace(state.Name)) state.Name = Village.DefaultName;
        return Village.Load(data, state);
    }

    /// <summary>Read a save's state without loading the village.</summary>
    public static VillageState Peek(string text)
    {
        VillageState? state;
        try
        {
            state = JsonConvert.DeserializeObject<VillageState>(text, Settings);
        }
        catch (JsonException badFile)
        {
            throw new InvalidDataException("The save file is damaged: " + badFile.Message, badFile);
        }

        if (state == null) throw new InvalidDataException("The save file is empty.");
        if (string.IsNullOrWhiteSpace(state.Name)) state.Name = Village.DefaultName;
        return state;
    }

    /// <summary>
    /// Unknown JSON fields are skipped on read, and null values are left out on write.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        Converters = GameJson.Settings.Converters,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.Indented
    };
}
