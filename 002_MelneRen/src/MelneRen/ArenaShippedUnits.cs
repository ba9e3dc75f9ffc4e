/*
 * Cards reads a JSON manifest beside the assembly once, deserializes each listed unit file into a
 * blueprint, and caches both the card list and every unit it loaded by id. Find serves only that
 * cache, so shipped ids resolve only after Cards has run, and Defender starts the same load on
 * first use. The lookup postfix falls back to Find only when the database itself returns nothing.
 * While loading, tracing's arena mode is switched on if it is bundled and not already active, and
 * a finally block switches it off again.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;
using Newtonsoft.Json;
using DM;
using Debug = UnityEngine.Debug;

// the units that the mod comes with, stored as custom unit files under mod id -2. the base game's own
// lookup is wrapped too, so that they can be found by their database ids like the game's own units.
    internal static class ArenaShippedUnits
    {
        /// <summary>
        /// This stays null until a Cards call succeeds; a throw leaves it null, so the next call
        /// tries again.
        /// </summary>
        private static Tuple<ArenaCardFactions, UnitBlueprint>[] cards;
        /// <summary>
        /// This stays null when the manifest's defender is 0 or when Load leaves that unit out.
        /// </summary>
        private static UnitBlueprint defender;

        internal static UnitBlueprint Find(DatabaseID id)
        {
            // Ids from any other mod are turned away before the dictionary is read; for example,
            // (-2, 5) gives a blueprint only after Load has stored number 5.
            if (id.m_modID != -2 || !loadedUnits.TryGetValue(id, out UnitBlueprint unit))
            {
                return null;
            }
            return unit;
        }

        internal static UnitBlueprint Defender
        {
            get
            {
                // Without the manifest, Cards would throw while reading it, so the field is
                // returned as it is.
                if (Available)
                {
                    Cards();
                }
                return defender;
            }
        }

        /// <summary>
        /// Each unit sits in its own folder under Assets/Units next to the mod's assembly, and the
        /// folder is named by its id's string form.
        /// </summary>
        internal static string DirectoryPath { get => Path.Combine(Path.GetDirectoryName(typeof(MelneRen).Assembly.Location), "Assets", "Units"); }

        private static string ManifestPath { get => Path.Combine(DirectoryPath, "manifest.json"); }

        internal static bool Available { get => File.Exists(ManifestPath); }

        internal static Tuple<ArenaCardFactions, UnitBlueprint>[] Cards()
        {
            if (cards != null)
            {
                return cards;
            }
            ContentDatabase database = ContentDatabase.Instance();

            // The cache is checked first, so an id listed twice, or as both a card and a unit, is
            // deserialized only once. Units that are left out are not cached, so they are read
            // again on every call.
            UnitBlueprint Load(int number)
            {
                DatabaseID id = new DatabaseID(-2, number);
                if (loadedUnits.TryGetValue(id, out UnitBlueprint known))
                {
                    return known;
                }
                string name = id.ToString();
                string path = Path.Combine(DirectoryPath, name, name + CustomContentFilePaths.FileEndingUnit);
                SerializedUnitBlueprint serialized = DatabaseSerializer.Deserialize<SerializedUnitBlueprint>(File.ReadAllBytes(path));
                if (serialized.m_unitBase == ArenaCarBase.Id && !ArenaCarBase.Registered)
                {
                    Debug.LogWarning("MelneRen: the Car card needs the BeeCreative mod, which is not installed, so the card is left out.");
                    return null;
                }
                UnitBlueprint unit = UnitBlueprint.DeserializedUnit(serialized, database.AssetLoader, database.LandfallContentDatabase);
                // A card whose unit base failed to register (a spell or building whose assets are missing) is left out, as the car above.
                if (!unit.UnitBase)
                {
                    Debug.LogWarning("MelneRen: the card " + unit.name + " has no registered unit base, so it is left out.");
                    return null;
                }
                // The blueprint is pointed at its own file and at an icon.png in the same folder.
                unit.SetCustomUnit(0, path);
                unit.SetIconPath(Path.Combine(Path.GetDirectoryName(path), "icon.png"));
                loadedUnits[id] = unit;
                return unit;
            }

            // The car base is handled before any unit is read, because Load checks Registered.
            ArenaCarBase.Ensure(database);
            Manifest manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(ManifestPath));
            // A null file, a missing cards array, or any version other than 1 throws.
            if (manifest?.cards == null || manifest.version != 1)
            {
                throw new InvalidDataException("MelneRen's shipped card manifest is unreadable.");
            }
            // This records whether this call switched arena mode on, so the finally block undoes
            // only its own change, even when Load throws.
            bool tracing = ArenaBetterTracing.Bundled && !ArenaBetterTracing.Active;
            if (tracing)
            {
                ArenaBetterTracing.SetArena(true);
            }
            try
            {
                List<Tuple<ArenaCardFactions, UnitBlueprint>> loaded = new List<Tuple<ArenaCardFactions, UnitBlueprint>>();
                foreach (Card card in manifest.cards)
                {
                    // Each tab is mapped by Tab and then turned into a faction flag, and the flags
                    // are OR-ed together. For example, Units plus Buildings gives the flags of
                    // DECK SET and Arena Buildings combined, and no tabs gives None.
                    ArenaCardFactions factions = (card.tabs ?? Array.Empty<string>()).Aggregate(ArenaCardFactions.None, (all, tab) => all | ArenaGoldRules.Faction(Tab(tab)));
                    UnitBlueprint unit = Load(card.id);
                    // A card whose Load returned null is dropped, so the array can be shorter than
                    // the manifest.
                    if (unit)
                    {
                        loaded.Add(Tuple.Create(factions, unit));
                    }
                }
                // These units are loaded only so that Find can return them; they get no card.
                foreach (int id in manifest.units ?? Array.Empty<int>())
                {
                    Load(id);
                }
                // A defender of 0 means there is none.
                if (manifest.defender != 0)
                {
                    defender = Load(manifest.defender);
                }
                cards = loaded.ToArray();
                Debug.Log("MelneRen: loaded " + cards.Length.ToString() + " shipped cards.");
                return cards;
            }
            finally
            {
                if (tracing)
                {
                    ArenaBetterTracing.SetArena(false);
                }
            }
        }

        // the manifest's tab names, mapped to the tabs the cards are sorted into.
        private static string Tab(string tab)
        {
            // Names other than these two pass through unchanged.
            if (tab == "Units")
            {
                return "DECK SET";
            }
            if (tab == "Buildings")
            {
                return "Arena Buildings";
            }
            return tab;
        }

        private static readonly Dictionary<DatabaseID, UnitBlueprint> loadedUnits = new Dictionary<DatabaseID, UnitBlueprint>();

        private sealed class Manifest
        {
            public int version;
            public Card[] cards;
            public int[] units;
            public int defender;
        }

        private sealed class Card
        {
            public int id;
            public string[] tabs;
        }
    }

    [HarmonyPatch(typeof(ContentDatabase), "GetUnitBlueprint", new Type[] { typeof(DatabaseID) })]
    internal static class ArenaShippedUnitLookup
    {
        // Only a null result is filled in, so a unit the database already knows is never replaced.
        static void Postfix(DatabaseID id, ref UnitBlueprint __result)
        {
            if (!__result)
            {
                __result = ArenaShippedUnits.Find(id);
            }
        }
    }
