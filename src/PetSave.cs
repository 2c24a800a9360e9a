/*
 * Stores each save slot's pet roster as indented JSON under the BepInEx config folder, with the
 * file named after the game's current save file. Save writes a full snapshot of the live pets, and
 * Load reads it back. Load returns an empty roster whenever the file is missing or unreadable. A
 * separate .fresh marker file is written at run start and consumed once by TakeFresh, so the
 * caller can Delete the old roster before loading. Every method catches its own exceptions and
 * logs them instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CozyPet;

//Per save slot host file: <config>/CozyPet/<slot>.json. Best effort only.
internal static class PetSave
{
    /// <summary>
    /// Only Save and MarkFresh create this folder. The other methods just check whether files
    /// exist.
    /// </summary>
    static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "CozyPet");

    internal static string SlotName()
    {
        try
        {
            var gnm = GameNetworkManager.Instance;
            if (gnm != null && !string.IsNullOrEmpty(gnm.currentSaveFileName)) return gnm.currentSaveFileName;
        }
        catch { }
        // Used when the manager is absent, its file name is empty, or reading it throws.
        return "LCSaveFile1";
    }

    static string FileFor(string slot) => Path.Combine(Folder, slot + ".json");

    internal static SaveData Load()
    {
        try
        {
            var path = FileFor(SlotName());
            if (!File.Exists(path)) return new SaveData();
            // A JSON body of null deserializes to null, hence the fallback. A corrupt file is
            // caught below and yields an empty roster.
            return JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(path)) ?? new SaveData();
        }
        catch (Exception ex)
        {
            CozyPetPlugin.Log.LogWarning("[CozyPet] Save load failed: " + ex.Message);
            return new SaveData();
        }
    }

    internal sealed class PetData
    {
        public int Species;
        public string Name = "";
        public string OwnerKey;
        public string OwnerName;
        public int Level;
        public int Xp;
        public int Hp;
        /// <summary>
        /// Newtonsoft keeps this initializer when the field is missing from the JSON.
        /// </summary>
        public float Hunger = -1f;
        public Dictionary<string, int> Affection = new Dictionary<string, int>();
    }

    internal sealed class SaveData
    {
        /// <summary>
        /// Written on every save, but Load never checks it.
        /// </summary>
        public int Version = 1;
        public List<PetData> Pets = new List<PetData>();
    }

    internal static void Save(IEnumerable<Pet> pets)
    {
        try
        {
            var data = new SaveData();
            foreach (var p in pets)
            {
                // The new dictionary copies the affection map, so the snapshot is separate from
                // the live pet's map.
                data.Pets.Add(new PetData
                {
                    Species = (int)p.Species,
                    Name = p.Name ?? "",
                    OwnerKey = p.OwnerKey,
                    OwnerName = PetWorld.PlayerName(p.Owner),
                    Level = p.Level,
                    Xp = p.Xp,
                    Hp = p.Hp,
                    Hunger = p.Hunger,
                    Affection = new Dictionary<string, int>(p.Affection)
                });
            }
            Directory.CreateDirectory(Folder);
            // The whole file is replaced. An empty pet sequence writes an empty list rather than
            // removing the file.
            File.WriteAllText(FileFor(SlotName()), JsonConvert.SerializeObject(data, Formatting.Indented));
        }
        catch (Exception ex)
        {
            CozyPetPlugin.Log.LogWarning("[CozyPet] Save failed: " + ex.Message);
        }
    }

    //Run start marker (no-save protection): host only, StartOfRound patch.
    internal static void MarkFresh(string slot)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // TakeFresh only tests whether this file exists and never reads the timestamp.
            File.WriteAllText(Path.Combine(Folder, slot + ".fresh"), DateTime.Now.ToString("o"));
        }
        catch (Exception ex) { CozyPetPlugin.Log.LogWarning("[CozyPet] Fresh marker failed: " + ex.Message); }
    }

    //Consume the Run start marker. True = this session began at Run
    //start, which also means a leftover save for this slot is from a
    //past run and should be dropped before loading.
    internal static bool TakeFresh(string slot)
    {
        try
        {
            var path = Path.Combine(Folder, slot + ".fresh");
            if (!File.Exists(path)) return false;
            // Deleting the marker makes it one-shot, so a second call for the same slot returns
            // false.
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    //Host only: a brand new run starts from nothing, so a leftover
    //save for this slot isn't adopted by the first newcomer.
    internal static void Delete(string slot)
    {
        try
        {
            var path = FileFor(slot);
            // A missing file is not an error, and the info line is logged either way.
            if (File.Exists(path)) File.Delete(path);
            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet save cleared for " + slot);
        }
        catch (Exception ex) { CozyPetPlugin.Log.LogWarning("[CozyPet] Save delete failed: " + ex.Message); }
    }
}
