/*
 * Sets up a BepInEx plugin that keeps fires and fuel-burning stations lit. Awake binds every
 * setting to the plugin's config file, applies all Harmony patches in this assembly, and starts
 * watching that file. Each frame, Update first reloads the settings if the file has changed, then
 * runs Keeper.Update. The watcher only raises a flag from its own thread. The reload happens
 * later, on the main thread, and is followed by Keeper.SettingsChanged so the rest of the mod can
 * react.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Everlit
{
    /// <summary>
    /// BepInEx identifies the plugin by GUID, and Awake reuses the same GUID as the Harmony
    /// instance id.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.selbedor.everlit";
        public const string NAME = "Everlit";
        public const string VERSION = "1.1.1";

        // --- settings -----------------------------------------------------

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PlayerBuiltOnly;
        internal static ConfigEntry<bool> WardedOnly;

        internal static ConfigEntry<bool> Campfires, Bonfires, Hearths, Torches, Braziers, Candles;
        internal static ConfigEntry<bool> OtherFires, HotTubs, Ovens, EitrRefinery;
        internal static ConfigEntry<bool> Furnaces, FrostKiln, FrostFoundry, ShieldGenerators;

        internal static ConfigEntry<bool> NoSmokeChoke;
        internal static ConfigEntry<bool> PlayersCanTurnOff;
        internal static ConfigEntry<string> ExcludeFires;
        internal static ConfigEntry<bool> LogEachFire;

        // --- settings reload ------------------------------------------------

        FileSystemWatcher watcher;
        /// <summary>
        /// This is volatile because the watcher raises its events on a thread-pool thread, while
        /// Update reads and clears the flag on the main thread.
        /// </summary>
        volatile bool changed;
        /// <summary>
        /// Zero means no reload is pending; otherwise it holds the game time, from
        /// UnityEngine.Time.time, after which the reload runs.
        /// </summary>
        float reloadAt;

        void Awake()
        {
            // Bind adds the entry with its default and description if it is missing, or reads the
            // value already saved in the file.
            Enabled = Config.Bind("General", "Enabled", true,
                "Keep fires lit. Turning this off puts every fire Everlit lit back to normal " +
                "(burning fuel) on the next round; do that and let a round run before removing " +
                "the mod, or those fires stay lit for good");
            PlayerBuiltOnly = Config.Bind("General", "PlayerBuiltOnly", true,
                "Only fires a player built. Off: the world's own fire pits too " +
                "(abandoned camps, villages), which then light up and stay lit");
            WardedOnly = Config.Bind("General", "WardedOnly", false,
                "Only fires and stations inside a player's ward that's switched on. " +
                "Ones outside stay normal; building, switching or tearing down a ward " +
                "changes the fires around it a few seconds later");

            Campfires = Config.Bind("Fires", "Campfires", true,
                "Campfires and the iron fire pit");
            Bonfires = Config.Bind("Fires", "Bonfires", true, "Bonfires");
            Hearths = Config.Bind("Fires", "Hearths", true, "Hearths");
            Torches = Config.Bind("Fires", "Torches", true,
                "Standing and wall torches, jack-o-turnips and lanterns");
            Braziers = Config.Bind("Fires", "Braziers", true,
                "Standing and hanging braziers");
            Candles = Config.Bind("Fires", "Candles", true, "Resin candles");
            OtherFires = Config.Bind("Fires", "OtherFires", true,
                "Any other fire that burns fuel, including ones added by other mods");

            HotTubs = Config.Bind("Fires", "HotTubs", true,
                "Hot tubs stay hot without wood. Wood already in one stays there, " +
                "and can't be added while this is on");
            Ovens = Config.Bind("Fires", "Ovens", true,
                "Stone ovens never run out of wood. An empty one is given just under " +
                "one piece (tearing it down drops none)");
            Furnaces = Config.Bind("Fires", "Furnaces", false,
                "Smelters and blast furnaces (and any modded furnace that burns coal) " +
                "smelt without coal. Coal already in one stays there, and can't be added " +
                "while this is on");
            EitrRefinery = Config.Bind("Fires", "EitrRefinery", true,
                "The eitr refinery refines without sap. Sap already in one stays there, " +
                "and can't be added while this is on");
            FrostKiln = Config.Bind("Fires", "FrostKiln", false,
                "The frost kiln runs without ice. It takes nothing else in, so it makes " +
                "frozen fuel out of nothing: a piece every 30 s while a player is near " +
                "it, and up to an hour's worth at once when someone comes back");
            FrostFoundry = Config.Bind("Fires", "FrostFoundry", false,
                "The frost foundry never runs out of frozen fuel. An empty one is given " +
                "just under one piece (tearing it down drops none)");
            ShieldGenerators = Config.Bind("Fires", "ShieldGenerators", false,
                "Shield generators use up no fuel when their shield is hit, so the shield " +
                "never breaks. It still needs fuel put in once to switch on, and its size " +
                "still goes by how much is in it");

            NoSmokeChoke = Config.Bind("Lit fires", "NoSmokeChoke", false,
                "Lit fires don't go out when their smoke can't get away (indoors, under a " +
                "roof), with something solid right above them, or partly buried. The smoke " +
                "still fills the room and still hurts");
            PlayersCanTurnOff = Config.Bind("Lit fires", "PlayersCanTurnOff", false,
                "Players can turn lit fires off and on again by using them (no on-screen " +
                "prompt: the game shows none on a fire that never runs out). The game's " +
                "own rule for such fires: rain, or strong wind with little cover, turns " +
                "one off, and it stays off until someone lights it again");

            // Although declared apart from the fire switches, this entry is bound under the same
            // "Fires" section.
            ExcludeFires = Config.Bind("Fires", "ExcludeFires", "",
                "Fires to leave alone, by prefab name, comma separated " +
                "(e.g. \"piece_walltorch, bonfire\"). Wins over the switches above");
            LogEachFire = Config.Bind("Log", "LogEachFire", false,
                "A log line for every fire lit or put back to normal: what it is and where");

            // Patching runs after every entry is bound, so patched code that reads a setting never
            // finds it null.
            new Harmony(GUID).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            WatchConfig();
            Logger.LogInfo(NAME + " " + VERSION + " loaded");
        }

        void Update()
        {
            ReloadIfChanged();
            Keeper.Update();
        }

        void WatchConfig()
        {
            try
            {
                // The watcher covers the config file's directory, filtered to that one file name.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath));
                // Created and Renamed are also handled because an editor may save by writing a new
                // file or renaming a temp file over the old one. Each handler only sets the flag,
                // so neither Unity nor Config is touched off the main thread.
                watcher.Changed += (s, e) => changed = true;
                watcher.Created += (s, e) => changed = true;
                watcher.Renamed += (s, e) => changed = true;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // If this fails, the plugin keeps running on the values read at startup.
                Logger.LogWarning("Settings won't reload by themselves: " + ex.Message);
            }
        }

        void ReloadIfChanged()
        {
            // Each new change pushes the deadline out to one second from now. For example, writes
            // at 10.0 s and 10.3 s give a single reload at 11.3 s.
            if (changed) { changed = false; reloadAt = UnityEngine.Time.time + 1f; }
            if (reloadAt == 0f || UnityEngine.Time.time < reloadAt) return;
            reloadAt = 0f;        // editors save in several writes; one reload after it settles
            try
            {
                // Saving on set is turned off during Reload so that assigning the loaded values
                // doesn't write the file back, which would fire the watcher and queue another
                // reload. The finally block restores the previous setting even if Reload throws.
                var saveOnConfigSets = Config.SaveOnConfigSet;
                Config.SaveOnConfigSet = false;
                try { Config.Reload(); }
                finally { Config.SaveOnConfigSet = saveOnConfigSets; }
                // This is reached only after a successful reload, so the Keeper always sees a
                // complete set of new values.
                Keeper.SettingsChanged();
                Logger.LogInfo("Settings reloaded");
            }
            catch (Exception ex)
            {
                // A bad or half-written file is logged here instead of breaking Update, and the
                // next change to the file tries again.
                Logger.LogWarning("Settings not reloaded: " + ex.Message);
            }
        }
    }
}
