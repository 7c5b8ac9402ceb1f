/*
 * Registers the mod's settings with the plugin config file, applies every Harmony patch in this
 * assembly and then keeps the settings in step with the file while the game runs. Awake binds the
 * entries and moves a retired combined furnace switch onto its two replacements before patching. A
 * file watcher marks the file as changed from its own thread. Each frame, Update turns that mark
 * into a reload one second after the latest change, then hands control to Keeper. Patch code reads
 * the static entries directly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;

namespace Everlit
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID also names the Harmony instance in Awake, so every patch from this assembly is
        /// registered under it.
        /// </summary>
        public const string GUID = "com.selbedor.everlit";
        public const string NAME = "Everlit";
        public const string VERSION = "1.2.0";

        /// <summary>
        /// These are static so patch code can read them without a Plugin instance. Each is assigned
        /// in Awake before the patches are applied at its end.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PlayerBuiltOnly;
        internal static ConfigEntry<bool> WardedOnly;
        internal static ConfigEntry<bool> Campfires;
        internal static ConfigEntry<bool> Bonfires;
        internal static ConfigEntry<bool> Hearths;
        internal static ConfigEntry<bool> Torches;
        internal static ConfigEntry<bool> Braziers;
        internal static ConfigEntry<bool> Candles;
        internal static ConfigEntry<bool> OtherFires;
        internal static ConfigEntry<bool> HotTubs;
        internal static ConfigEntry<bool> Ovens;
        internal static ConfigEntry<bool> EitrRefinery;
        internal static ConfigEntry<bool> Smelters;
        internal static ConfigEntry<bool> BlastFurnaces;
        internal static ConfigEntry<bool> FrostKiln;
        internal static ConfigEntry<bool> CharcoalKiln;
        internal static ConfigEntry<bool> FrostFoundry;
        internal static ConfigEntry<bool> ShieldGenerators;
        internal static ConfigEntry<bool> NoSmokeChoke;
        internal static ConfigEntry<bool> PlayersCanTurnOff;
        internal static ConfigEntry<bool> HoverInfo;
        internal static ConfigEntry<string> HoverNote;
        internal static ConfigEntry<int> CharcoalKilnMaxWood;
        internal static ConfigEntry<int> FrostKilnMaxIce;
        internal static ConfigEntry<int> SmelterMaxOre;
        internal static ConfigEntry<int> SmelterMaxCoal;
        internal static ConfigEntry<int> BlastFurnaceMaxOre;
        internal static ConfigEntry<int> BlastFurnaceMaxCoal;
        internal static ConfigEntry<string> ExcludeFires;
        internal static ConfigEntry<bool> LogEachFire;

        void Awake()
        {
            // Bind adds the entry with its default when the file lacks it and otherwise reads the
            // stored value, so what a user has saved wins over these defaults.
            Enabled = Config.Bind("General", "Enabled", true,
                "Keep fires lit. Turning this off puts every fire Everlit lit back to normal "
                + "(burning fuel) on the next round; do that and let a round run before removing "
                + "the mod, or those fires stay lit for good");
            PlayerBuiltOnly = Config.Bind("General", "PlayerBuiltOnly", true,
                "Only fires a player built. Off: the world's own fire pits too (abandoned camps, "
                + "villages), which then light up and stay lit");
            WardedOnly = Config.Bind("General", "WardedOnly", false,
                "Only fires and stations inside a player's ward that's switched on. Ones outside "
                + "stay normal; building, switching or tearing down a ward changes the fires around "
                + "it a few seconds later");

            Campfires = Config.Bind("Fires", "Campfires", true, "Campfires and the iron fire pit");
            Bonfires = Config.Bind("Fires", "Bonfires", true, "Bonfires");
            Hearths = Config.Bind("Fires", "Hearths", true, "Hearths");
            Torches = Config.Bind("Fires", "Torches", true,
                "Standing and wall torches, jack-o-turnips and lanterns");
            Braziers = Config.Bind("Fires", "Braziers", true, "Standing and hanging braziers");
            Candles = Config.Bind("Fires", "Candles", true, "Resin candles");
            OtherFires = Config.Bind("Fires", "OtherFires", true,
                "Any other fire that burns fuel, including ones added by other mods");
            HotTubs = Config.Bind("Fires", "HotTubs", true,
                "Hot tubs stay hot without wood. Wood already in one stays there, and can't be added "
                + "while this is on");
            Ovens = Config.Bind("Fires", "Ovens", true,
                "Stone ovens never run out of wood. An empty one is given just under one piece "
                + "(tearing it down drops none)");
            Smelters = Config.Bind("Fires", "Smelters", false,
                "Smelters (and any modded furnace that burns coal) smelt without coal. Coal already "
                + "in one stays there, and can't be added while this is on");
            BlastFurnaces = Config.Bind("Fires", "BlastFurnaces", false,
                "Blast furnaces smelt without coal. Coal already in one stays there, and can't be "
                + "added while this is on");
            // This has to run after Smelters and BlastFurnaces are bound because it writes to
            // both, and before they were bound they would still be null.
            Furnaces();
            EitrRefinery = Config.Bind("Fires", "EitrRefinery", true,
                "The eitr refinery refines without sap. Sap already in one stays there, and can't be "
                + "added while this is on");
            FrostKiln = Config.Bind("Fires", "FrostKiln", false,
                "The frost kiln runs without ice. It takes nothing else in, so it makes frozen fuel "
                + "out of nothing: a piece every 30 s while a player is near it, and up to an hour's "
                + "worth at once when someone comes back");
            CharcoalKiln = Config.Bind("Fires", "CharcoalKiln", false,
                "Charcoal kilns make coal without anyone putting wood in. The game has no switch "
                + "for that, so Everlit puts one piece of wood in a kiln each time it runs empty (a "
                + "piece of coal every 15 s while a player is near it). Tearing a kiln down drops "
                + "that one piece");
            FrostFoundry = Config.Bind("Fires", "FrostFoundry", false,
                "The frost foundry never runs out of frozen fuel. An empty one is given just under "
                + "one piece (tearing it down drops none)");
            ShieldGenerators = Config.Bind("Fires", "ShieldGenerators", false,
                "Shield generators use up no fuel when their shield is hit, so the shield never "
                + "breaks. It still needs fuel put in once to switch on, its size still goes by how "
                + "much is in it, and setting off its charged blast still empties it");

            // The two ranges clamp what the file may hold. The wood setting reuses oreRange, so a
            // kiln's wood is limited to 1 to 100, while coal and ice may go up to 500.
            AcceptableValueRange<int> oreRange = new AcceptableValueRange<int>(1, 100);
            AcceptableValueRange<int> fuelRange = new AcceptableValueRange<int>(1, 500);
            CharcoalKilnMaxWood = Config.Bind("Capacity", "CharcoalKilnMaxWood", 25,
                new ConfigDescription("How much wood a charcoal kiln takes (the game's own and the "
                + "default: 25)", oreRange));
            FrostKilnMaxIce = Config.Bind("Capacity", "FrostKilnMaxIce", 25,
                new ConfigDescription("How much ice a frost kiln takes (the game's own and the "
                + "default: 25). Has no effect while FrostKiln is on: it then takes none", fuelRange));
            SmelterMaxOre = Config.Bind("Capacity", "SmelterMaxOre", 10,
                new ConfigDescription("How much ore a smelter takes (the game's own and the "
                + "default: 10)", oreRange));
            SmelterMaxCoal = Config.Bind("Capacity", "SmelterMaxCoal", 20,
                new ConfigDescription("How much coal a smelter takes (the game's own and the "
                + "default: 20). Has no effect while Smelters is on: it then takes none", fuelRange));
            BlastFurnaceMaxOre = Config.Bind("Capacity", "BlastFurnaceMaxOre", 10,
                new ConfigDescription("How much ore a blast furnace takes (the game's own and the "
                + "default: 10)", oreRange));
            BlastFurnaceMaxCoal = Config.Bind("Capacity", "BlastFurnaceMaxCoal", 20,
                new ConfigDescription("How much coal a blast furnace takes (the game's own and the "
                + "default: 20). Has no effect while BlastFurnaces is on: it then takes none", fuelRange));

            HoverInfo = Config.Bind("Lit fires", "HoverInfo", true,
                "Lit fires show the game's usual text when a player looks at them: their name with "
                + "HoverNote after it, and their fuel, always full (adding more says so). Off: they "
                + "show nothing, as the game does for a fire that never runs out");
            HoverNote = Config.Bind("Lit fires", "HoverNote", "(never runs out)",
                "What follows a lit fire's name with HoverInfo on (the same for every player, "
                + "whatever their game's language). Empty: just the name");
            NoSmokeChoke = Config.Bind("Lit fires", "NoSmokeChoke", false,
                "Lit fires don't go out when their smoke can't get away (indoors, under a roof), "
                + "with something solid right above them, or partly buried. The smoke still fills the "
                + "room and still hurts");
            PlayersCanTurnOff = Config.Bind("Lit fires", "PlayersCanTurnOff", false,
                "Players can turn lit fires off and on again by using them (no on-screen prompt for "
                + "it: with HoverInfo on, the fire shows its usual add-fuel prompt; off, it shows "
                + "nothing). The game's own rule for such fires: rain with no roof over it, or strong "
                + "wind with little cover, turns one off, and it stays off until someone lights it "
                + "again");
            ExcludeFires = Config.Bind("Fires", "ExcludeFires", "",
                "Fires to leave alone, by prefab name, comma separated (e.g. \"piece_walltorch, "
                + "bonfire\"). Wins over the switches above");

            LogEachFire = Config.Bind("Log", "LogEachFire", false,
                "A log line for every fire lit or put back to normal: what it is and where");

            // Patching comes after every entry is bound, so no patched method can run while a
            // setting it reads is still unassigned.
            new Harmony(GUID).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            WatchConfig();
            Logger.LogInfo(NAME + " " + VERSION + " loaded");
        }

        /// <summary>
        /// Reads the retired Fires.Furnaces switch with a default of false. Only a stored true
        /// changes anything: for example, a file holding Furnaces = true turns both Smelters and
        /// BlastFurnaces on. The definition is then removed and the file saved so it no longer
        /// carries the old key, which makes later launches read the default and leave the two
        /// switches alone.
        /// </summary>
        private void Furnaces()
        {
            ConfigDefinition def = new ConfigDefinition("Fires", "Furnaces");
            if (Config.Bind(def, false).Value)
            {
                Smelters.Value = true;
                BlastFurnaces.Value = true;
            }
            Config.Remove(def);
            Config.Save();
        }

        /// <summary>
        /// The reload check runs before Keeper.Update, so on a frame that reloads, Keeper already
        /// works with the new values.
        /// </summary>
        void Update()
        {
            ReloadIfChanged();
            Keeper.Update();
        }

        /// <summary>
        /// The watcher looks at the config file's directory, filtered to that one file name.
        /// Created and Renamed are watched alongside Changed because saving a file can replace it
        /// rather than write to it in place.
        /// </summary>
        private void WatchConfig()
        {
            try
            {
                watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath),
                    Path.GetFileName(Config.ConfigFilePath));
                // Watcher events arrive on another thread, so the handlers only set a flag; all
                // config work stays on the main thread in ReloadIfChanged.
                watcher.Changed += (s, e) => changed = true;
                watcher.Created += (s, e) => changed = true;
                watcher.Renamed += (s, e) => changed = true;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // If the watcher can't be set up, the mod keeps running on the values it loaded in
                // Awake.
                Logger.LogWarning("Settings won't reload by themselves: " + e.Message);
            }
        }

        /// <summary>
        /// Each change pushes reloadAt one second past the current time, so a burst of writes gives
        /// a single reload once the file has been quiet for a second. For example, changes seen at
        /// 10.0 s and 10.4 s lead to one reload at 11.4 s. A reloadAt of 0 means no reload is
        /// pending.
        /// </summary>
        void ReloadIfChanged()
        {
            if (changed) { changed = false; reloadAt = UnityEngine.Time.time + 1f; }
            if (reloadAt == 0f || UnityEngine.Time.time < reloadAt) return;
            // Clearing this before the reload means a reload that throws is not retried every
            // frame. It runs again only on the next change.
            reloadAt = 0f;
            try
            {
                // Saving on set is turned off during Reload, because each value it reads back
                // would otherwise write the file again and raise the watcher into another reload.
                // The finally restores the setting even when Reload throws.
                bool save = Config.SaveOnConfigSet;
                Config.SaveOnConfigSet = false;
                try { Config.Reload(); }
                finally { Config.SaveOnConfigSet = save; }
                // Keeper is only told after Reload has succeeded, so it never acts on a half-read
                // file.
                Keeper.SettingsChanged();
                Logger.LogInfo("Settings reloaded");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Settings not reloaded: " + e.Message);
            }
        }

        /// <summary>
        /// The field keeps the watcher referenced for the plugin's lifetime, so it goes on raising
        /// events.
        /// </summary>
        private FileSystemWatcher watcher;
        /// <summary>
        /// This is volatile because the watcher's thread writes it and the main thread reads and
        /// clears it.
        /// </summary>
        private volatile bool changed;
        private float reloadAt;
    }
}
