/*
 * Keeps fires, furnaces, kilns and shield generators from running down on the server by rewriting
 * stored fields on their networked objects, and hands those fields back when the settings stop
 * asking for it. Load reads the scene's prefabs once into fire types and ward radii, and Want
 * turns the settings into the wanted prefabs and capacity caps. Update runs every frame: it looks
 * at objects queued by the two Harmony patches, writes a report every ten minutes, and walks a
 * time-limited share of a round over the whole world or the fires already known. Look decides for
 * each object, passing it to Fuel or Kiln and then to Capacity. Every write is followed by Win.
 * With WardedOnly, one whole-world round first collects the wards, and only fires inside a ward
 * that is switched on are lit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;


namespace Everlit
{
  /// <summary>
  /// All state is static and is read and written only from Update, Load and the two patches below.
  /// </summary>
  internal static class Keeper
  {
    /// <summary>
    /// The groups the settings switch on and the reports count by; Other takes any fireplace KindOf
    /// cannot place.
    /// </summary>
    private enum Kind { Campfire, Bonfire, Hearth, Torch, Brazier, Candle, HotTub, Oven, Refinery,
                        Smelter, BlastFurnace, FrostKiln, CharcoalKiln, FrostFoundry, Shield, Other }
    /// <summary>
    /// Fireplace tops up fuel and sets fields through Switches, Smelter sets a maximum fuel of 0,
    /// CookingStation sets an endless seconds-per-fuel, ShieldGenerator sets a fuel cost of 0, and
    /// Queue feeds a charcoal kiln wood.
    /// </summary>
    private enum Via { Fireplace, Smelter, CookingStation, ShieldGenerator, Queue }

    /// <summary>
    /// One for each prefab, keyed by the stable hash of its name; each Via reads only the fields
    /// Load filled in for it.
    /// </summary>
    private sealed class FireType
    {
      public string Name;
      public Kind Kind;
      public float MaxFuel;     // a fireplace's m_maxFuel
      public Via Via;           // the way its fuel is kept from running down
      public float Normal;      // m_maxFuel, m_secPerFuel or m_fuelPerDamage, to hand back
      public bool CoverOff;     // the prefab's own m_disableCoverCheck
      public bool CanTurnOff;   // the prefab's own m_canTurnOff
      public string Feed;       // a charcoal kiln's piece of wood, or null
      public int NormalOre;     // a station's ore limit, when it can be capped
      public int NormalFuel;    // ... and its fuel limit
      public float SecPerFuel;      // a fireplace's own rate of burning
      public string Label;          // and its name
    }

    /// <summary>
    /// Keys of the stored fields; the HasFields flags are written beside each overridden component
    /// field.
    /// </summary>
    private static readonly int HasFields          = StringExtensionMethods.GetStableHashCode("HasFields");
    private static readonly int HasFieldsFireplace = StringExtensionMethods.GetStableHashCode("HasFieldsFireplace");
    private static readonly int InfiniteFuel       = StringExtensionMethods.GetStableHashCode("Fireplace.m_infiniteFuel");
    private static readonly int HasFieldsSmelter   = StringExtensionMethods.GetStableHashCode("HasFieldsSmelter");
    private static readonly int SmelterMaxFuel     = StringExtensionMethods.GetStableHashCode("Smelter.m_maxFuel");
    private static readonly int SmelterMaxOre      = StringExtensionMethods.GetStableHashCode("Smelter.m_maxOre");
    private static readonly int HasFieldsCooking   = StringExtensionMethods.GetStableHashCode("HasFieldsCookingStation");
    private static readonly int CookingSecPerFuel  = StringExtensionMethods.GetStableHashCode("CookingStation.m_secPerFuel");
    private static readonly int HasFieldsShield    = StringExtensionMethods.GetStableHashCode("HasFieldsShieldGenerator");
    private static readonly int ShieldFuelPerDamage = StringExtensionMethods.GetStableHashCode("ShieldGenerator.m_fuelPerDamage");
    private static readonly int CoverCheck         = StringExtensionMethods.GetStableHashCode("Fireplace.m_disableCoverCheck");
    private static readonly int TurnOff            = StringExtensionMethods.GetStableHashCode("Fireplace.m_canTurnOff");
    private static readonly int FireSecPerFuel     = StringExtensionMethods.GetStableHashCode("Fireplace.m_secPerFuel");
    private static readonly int FireName           = StringExtensionMethods.GetStableHashCode("Fireplace.m_name");
    /// <summary>
    /// Set to 1 on each object this class has taken over, and removed when the object is handed
    /// back.
    /// </summary>
    private static readonly int Mark               = StringExtensionMethods.GetStableHashCode("everlit");
    /// <summary>
    /// The seconds-per-fuel written to a fireplace when HoverInfo is on; IsLit counts any rate at
    /// or above it as kept lit.
    /// </summary>
    private const  float  SLOW              = 1e30f;
    private const  int    FOREVER           = int.MaxValue;
    /// <summary>
    /// An oven is topped up to this much fuel when it is lit, if it holds less.
    /// </summary>
    private const  float  OVEN_FUEL         = 0.99f;
    private const  int    ROUND_BUDGET      = 2000;
    private const  int    ROUND_CHANGES     = 25;
    private const  double ROUND_MS          = 1.0;
    /// <summary>
    /// Multiplied by 60 in Report, so a report is due every 600 seconds.
    /// </summary>
    private const  float  REPORT_MINUTES    = 10f;
    /// <summary>
    /// Seconds between a ward change and the round it brings about; each further change pushes the
    /// round back again.
    /// </summary>
    private const  float  WARD_DELAY        = 5f;

    /// <summary>
    /// Null until Load succeeds, and Update and the Arrived patch do nothing before then.
    /// </summary>
    private static Dictionary<int, FireType>                   types;
    /// <summary>
    /// Null means Want has to run before the next look.
    /// </summary>
    private static HashSet<int>                                 wanted;    // the prefabs that are to be kept lit
    private static Dictionary<int, (int Ore, int Fuel)>         caps;      // a station's limits, where they differ from its normals

    /// <summary>
    /// Ids queued by the Deserialize patch; being a set, an object that arrives twice in one frame
    /// is looked at once.
    /// </summary>
    private static readonly HashSet<ZDOID>             arrived = new HashSet<ZDOID>();
    /// <summary>
    /// Reused each frame as a copy of arrived or wardArrived, so the set can be emptied before the
    /// looks.
    /// </summary>
    private static readonly List<ZDOID>                work    = new List<ZDOID>();
    /// <summary>
    /// The fuel read at the last look of each kept fire, compared on the next look.
    /// </summary>
    private static readonly Dictionary<ZDOID, float>   fuelSeen      = new Dictionary<ZDOID, float>();
    private static readonly HashSet<ZDOID>              stillBurning = new HashSet<ZDOID>();

    private static bool  fed;             // the kiln just looked at was given a piece of wood
    /// <summary>
    /// The Time.time at which a round starts; float.MaxValue means none until the settings or a
    /// ward change.
    /// </summary>
    private static float nextRound;
    /// <summary>
    /// Starts at 0, so the first report falls on the first active frame and only sets the next due
    /// time.
    /// </summary>
    private static float nextReport;
    /// <summary>
    /// A round is spread over frames, and sector, index and roundList hold where it carries on.
    /// </summary>
    private static bool  running;
    private static bool  wholeWorld;      // a round over everything rather than the fires it knows of
    private static bool  forceWorld;
    private static bool  warded;          // the WardedOnly setting, held for the rounds
    private static bool  wardsKnown;      // a whole-world round has found every ward there is
    private static bool  wardRound;       // and something changed since: start another soon
    /// <summary>
    /// When wardRound starts its round.
    /// </summary>
    private static float wardRoundAt;

    // The fires seen so far, and the list a round over them works through.
    private static readonly HashSet<ZDOID> known     = new HashSet<ZDOID>();
    /// <summary>
    /// A copy of known taken at StartRound, so Round can remove vanished ids from known while it
    /// walks the copy.
    /// </summary>
    private static readonly List<ZDOID>     roundList = new List<ZDOID>();
    /// <summary>
    /// The first round walks the whole world and is always logged.
    /// </summary>
    private static bool  firstRound = true;

    private static int   liveLit, liveFed;          // what arrived since the last report
    /// <summary>
    /// Counts for the round in progress, zeroed in StartRound and logged when it ends.
    /// </summary>
    private static int   rLit, rUnlit, rKept, rWorld, rBurning, rSwitched, rFed, rCap;
    private static bool  slowestGc;                  // the garbage collector ran in the slowest frame
    private static double roundMs, slowestMs;
    /// <summary>
    /// gcs is the generation-0 collection count at the start of the frame.
    /// </summary>
    private static int    sector, index, roundFrames, slowestFrame, gcs;
    private static bool   again;                    // the settings changed while a round was running
    private static readonly Dictionary<Kind, int> rKinds = new Dictionary<Kind, int>();
    private static readonly Stopwatch clock = new Stopwatch();     // of the work, never of the waiting
    /// <summary>
    /// Pos and On come from the ward's object, and Radius from its prefab's PrivateArea.
    /// </summary>
    private struct Ward { public Vector3 Pos; public float Radius; public bool On; }

    // The wards there are, and the ones that have arrived since they were last looked at.
    private static readonly Dictionary<ZDOID, Ward>          wards     = new Dictionary<ZDOID, Ward>();
    private static readonly HashSet<ZDOID>                   wardArrived = new HashSet<ZDOID>();
    /// <summary>
    /// Prefab hash to ward radius, filled by Load.
    /// </summary>
    private static Dictionary<int, float>           wardTypes;

    /// <summary>
    /// Writes nothing itself: the next round applies the new settings to each object it reaches,
    /// including handing fires back when they are no longer wanted.
    /// </summary>
    public static void SettingsChanged()
    {
      wanted = null;                       // redone at the next update, the config in hand

      // While a round is being done, another is started right after it.
      if (!running) nextRound = 0f;
      else again = true;
    }

    // The server only, with its world loaded.
    private static bool Active => ZNet.instance != null && ZNet.instance.IsServer()
                               && ZDOMan.instance != null && ZNetScene.instance != null;

    // Every frame: what has arrived, the report when due, and a share of the round.
    public static void Update()
    {
      // Clients and menus do nothing.
      if (!Active) return;

      // Load fails while the scene has no prefabs, so it is tried again each frame until it
      // succeeds.
      if (types == null && !Load()) return;     // the prefabs are not there yet
      if (wanted == null) Want();

      // Started before the arrivals are handled, so their time also counts against the round's
      // share of the frame.
      clock.Restart();
      gcs = GC.CollectionCount(0);

      // Wards are handled before fires, so fires arriving in the same frame are checked against
      // the updated wards.
      if (wardArrived.Count > 0)
      {
        work.Clear(); work.AddRange(wardArrived); wardArrived.Clear();
        foreach (var id in work)
        {
          var zdo = ZDOMan.instance.GetZDO(id);
          // GetZDO can give null for an object gone since it arrived.
          if (zdo != null && wardTypes.TryGetValue(zdo.GetPrefab(), out float r)) NoteWard(zdo, r);
        }
      }
      // Waits while a round is running; the flag stays set until the round ends.
      if (wardRound && !running && Time.time >= wardRoundAt)
      {
        // A nextRound of 0 starts the round a few lines below, in this same frame.
        wardRound = false; nextRound = 0f;
      }

      if (arrived.Count > 0)
      {
        work.Clear(); work.AddRange(arrived); arrived.Clear();
        foreach (var id in work)
        {
          // Kiln sets fed only when it gives wood to a kiln it had already marked, so that counts
          // as a feeding and not as a lighting.
          fed = false;
          if (Look(ZDOMan.instance.GetZDO(id), live: true))
          { if (fed) liveFed++; else liveLit++; }
        }
      }

      if (Time.time >= nextReport) Report();

      // A round started here does its first share at once.
      if (!running && Time.time >= nextRound) StartRound();
      if (running) Round();
    }

    // The prefabs' components, read once the scene has them.
    private static bool Load()
    {
      // Nothing is set before this check, so a failed attempt leaves types null.
      if (ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0) return false;

      types = new Dictionary<int, FireType>();
      wardTypes = new Dictionary<int, float>();
      // Each prefab is classed by the first component found, in the order ward, shield, smelter,
      // cooking station, fireplace; a smelter that also has a fireplace is taken as a smelter
      // only.
      foreach (var go in ZNetScene.instance.m_prefabs)
      {
        if (!go) continue;

        if (go.GetComponent<PrivateArea>() is PrivateArea ward)
        {
          wardTypes[go.name.GetStableHashCode()] = ward.m_radius;
          continue;
        }

        if (go.GetComponent<ShieldGenerator>() is ShieldGenerator shield)
        {
          // Shields that cost no fuel or take no fuel items are left out.
          if (shield.m_fuelPerDamage > 0f && shield.m_fuelItems.Count > 0)
            types[go.name.GetStableHashCode()] = new FireType {
              Name = go.name, Kind = Kind.Shield, Normal = shield.m_fuelPerDamage, Via = Via.ShieldGenerator };
          continue;
        }

        if (go.GetComponent<Smelter>() is Smelter smelter)
        {
          // The charcoal kiln: no fuel, and every recipe makes coal.
          if (smelter.m_maxFuel <= 0 && smelter.m_maxOre > 0 && smelter.m_conversion.Count > 0
              && smelter.m_conversion.All(c => c.m_from != null && c.m_to != null && c.m_to.gameObject.name == "Coal"))
          {
            // The input from a recipe starting with Wood is fed if there is one, otherwise the
            // first recipe's input.
            var wood = smelter.m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == "Wood")
                    ?? smelter.m_conversion[0];
            types[go.name.GetStableHashCode()] = new FireType {
              Name = go.name, Kind = Kind.CharcoalKiln, Via = Via.Queue,
              Feed = wood.m_from.gameObject.name, NormalOre = smelter.m_maxOre };
            continue;
          }

          // Smelters with no fuel limit or no fuel item are left out.
          if (smelter.m_maxFuel > 0 && smelter.m_fuelItem != null)
          {
            string fuel = smelter.m_fuelItem.gameObject.name;
            // No ore limit and no recipes gives HotTub; Coal fuel gives BlastFurnace for
            // blastfurnace and Smelter otherwise; Sap gives Refinery; piece_FrostKiln gives
            // FrostKiln; anything else is null and skipped.
            Kind? kind = smelter.m_maxOre == 0 && smelter.m_conversion.Count == 0
                       ? Kind.HotTub
                       : fuel == "Coal"
                         ? (go.name == "blastfurnace" ? Kind.BlastFurnace : Kind.Smelter)
                         : fuel == "Sap" ? Kind.Refinery
                         : go.name == "piece_FrostKiln" ? Kind.FrostKiln
                         : (Kind?)null;
            // Only smelters and blast furnaces get an ore limit to cap, and frost kilns a fuel
            // limit as well; zeros keep Capacity off the others.
            if (kind != null)
              types[go.name.GetStableHashCode()] = new FireType {
                Name = go.name, Kind = kind.Value, Normal = smelter.m_maxFuel, Via = Via.Smelter,
                NormalOre  = kind == Kind.Smelter || kind == Kind.BlastFurnace ? smelter.m_maxOre : 0,
                NormalFuel = kind == Kind.Smelter || kind == Kind.BlastFurnace
                          || kind == Kind.FrostKiln ? smelter.m_maxFuel : 0 };
          }
          continue;
        }

        if (go.GetComponent<CookingStation>() is CookingStation cooking)
        {
          // The oven, fed wood, and the frost foundry.
          if (cooking.m_useFuel && cooking.m_fuelItem != null && cooking.m_secPerFuel > 0)
          {
            // Wood gives Oven; any other fuel is taken only for piece_FrostFoundry.
            Kind? kind = cooking.m_fuelItem.gameObject.name != "Wood" ? (go.name == "piece_FrostFoundry" ? (Kind?)Kind.FrostFoundry : null) : Kind.Oven;
            if (kind != null)
              types[go.name.GetStableHashCode()] = new FireType {
                Name = go.name, Kind = kind.Value, Normal = cooking.m_secPerFuel, Via = Via.CookingStation };
          }
          continue;
        }

        // Fireplaces that already burn forever, use no fuel over time or take no fuel item are
        // left out.
        if (go.GetComponent<Fireplace>() is Fireplace fireplace
            && !fireplace.m_infiniteFuel && fireplace.m_secPerFuel > 0f
            && fireplace.m_fuelItem != null)
          types[go.name.GetStableHashCode()] = new FireType {
            Name = go.name, Kind = KindOf(go.name), MaxFuel = fireplace.m_maxFuel,
            CoverOff = fireplace.m_disableCoverCheck, CanTurnOff = fireplace.m_canTurnOff,
            SecPerFuel = fireplace.m_secPerFuel, Label = fireplace.m_name };
      }

      ZLog.Log($"Everlit: {types.Count} kinds of fire and furnace: " +
               string.Join(", ", types.Values.OrderBy(t => t.Kind).Select(t => $"{t.Name} ({t.Kind})")) +
               $"; {wardTypes.Count} kinds of ward");
      var warm = Stopwatch.StartNew();
      Warm();
      ZLog.Log($"Everlit: ready in {warm.Elapsed.TotalMilliseconds:F1} ms; " +
               "the world walk starts in a minute");

      // The first round is held back a minute after loading.
      nextRound = Time.time + 60f;
      return true;
    }

    // By the prefab's name.
    private static Kind KindOf(string name)
    {
      // Exact names are checked first, then the substrings in order, so a name holding both torch
      // and brazier is a Torch.
      string n = name.ToLowerInvariant();
      if (n == "fire_pit" || n == "fire_pit_iron") return Kind.Campfire;
      if (n == "bonfire") return Kind.Bonfire;
      if (n == "hearth") return Kind.Hearth;
      if (n.Contains("torch") || n.Contains("jackoturnip") || n.Contains("lantern")) return Kind.Torch;
      if (n.Contains("brazier")) return Kind.Brazier;
      if (n.Contains("candle")) return Kind.Candle;
      return Kind.Other;
    }

    // Which fires are to be kept lit, and the caps that are to go with some of them,
    // settled again whenever the settings have been changed.
    private static void Want()
    {
      // Off whenever the plugin is disabled.
      warded = Plugin.Enabled.Value && Plugin.WardedOnly.Value;
      // Wards are only queued by the Arrived patch while warded, so turning WardedOnly off forgets
      // them and turning it on again starts a fresh whole-world ward round.
      if (!warded) { wards.Clear(); wardArrived.Clear(); wardsKnown = wardRound = false; }
      // Comma-separated prefab names, compared without regard to case and with blank entries
      // dropped.
      var excluded = new HashSet<string>(Plugin.ExcludeFires.Value.Split(',')
        .Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0));
      wanted = new HashSet<int>();
      caps = new Dictionary<int, (int, int)>();
      // Disabled leaves wanted and caps empty, so the next round hands back every marked fire and
      // every changed limit.
      if (!Plugin.Enabled.Value) return;
      foreach (var type in types)
      {
        // An excluded prefab gets neither lighting nor caps, so it too is handed back.
        if (excluded.Contains(type.Value.Name.ToLowerInvariant())) continue;
        var cap = type.Value.Kind == Kind.Smelter
                ? (Plugin.SmelterMaxOre.Value, Plugin.SmelterMaxCoal.Value)
                : type.Value.Kind == Kind.BlastFurnace
                  ? (Plugin.BlastFurnaceMaxOre.Value, Plugin.BlastFurnaceMaxCoal.Value)
                  : type.Value.Kind == Kind.CharcoalKiln ? (Plugin.CharcoalKilnMaxWood.Value, 0)
                  : type.Value.Kind == Kind.FrostKiln ? (0, Plugin.FrostKilnMaxIce.Value) : (0, 0);
        // A cap equal to the prefab's own limit turns to 0, meaning none; if both come to 0 the
        // prefab gets no caps entry, and Capacity puts any earlier cap back to normal.
        if (cap.Item1 == type.Value.NormalOre) cap.Item1 = 0;
        if (cap.Item2 == type.Value.NormalFuel) cap.Item2 = 0;
        if (cap.Item1 > 0 || cap.Item2 > 0) caps[type.Key] = cap;
        // Caps are set above whatever this gives, so a station can be capped without being kept
        // lit.
        bool on = type.Value.Kind switch
        {
          Kind.Campfire    => Plugin.Campfires.Value,    Kind.Bonfire  => Plugin.Bonfires.Value,
          Kind.Hearth      => Plugin.Hearths.Value,      Kind.Torch    => Plugin.Torches.Value,
          Kind.Brazier     => Plugin.Braziers.Value,     Kind.Candle   => Plugin.Candles.Value,
          Kind.HotTub      => Plugin.HotTubs.Value,      Kind.Oven     => Plugin.Ovens.Value,
          Kind.Refinery    => Plugin.EitrRefinery.Value, Kind.FrostKiln=> Plugin.FrostKiln.Value,
          Kind.CharcoalKiln=> Plugin.CharcoalKiln.Value, Kind.FrostFoundry => Plugin.FrostFoundry.Value,
          Kind.Smelter     => Plugin.Smelters.Value,
          Kind.BlastFurnace=> Plugin.BlastFurnaces.Value,
          Kind.Shield      => Plugin.ShieldGenerators.Value,
          _                => Plugin.OtherFires.Value,
        };
        if (on) wanted.Add(type.Key);
      }
    }

    // Marked, and with one of the ways of never going out in place.
    public static bool IsLit(ZDO zdo)
    {
      // Unmarked never counts, whatever the other fields say.
      if (zdo.GetInt(Mark, 0) != 1) return false;
      if (types != null && types.TryGetValue(zdo.GetPrefab(), out FireType type) && type.Via == Via.Queue) return true;   // the kilns hold no fuel at all
      // The fallbacks are values no untouched object matches, so only an override that has really
      // been written counts.
      return zdo.GetBool(InfiniteFuel, false)
          || zdo.GetFloat(FireSecPerFuel, 0f) >= SLOW
          || zdo.GetInt(SmelterMaxFuel, -1) == 0
          || zdo.GetInt(CookingSecPerFuel, 0) == FOREVER
          || zdo.GetFloat(ShieldFuelPerDamage, -1f) == 0f;
    }

    // What to do about one, and whether anything was done. live: it has just arrived.
    private static bool Look(ZDO zdo, bool live)
    {
      // Invalid or missing objects do nothing.
      if (zdo == null || !zdo.IsValid()) return false;
      int prefab = zdo.GetPrefab();
      if (!types.TryGetValue(prefab, out FireType type))
      {
        // During a whole-world round the wards turn up here among the other objects.
        if (warded && wardTypes.TryGetValue(prefab, out float radius)) NoteWard(zdo, radius);
        return false;
      }
      // Each fire-type object is remembered for known-fire rounds, whether or not anything is done
      // to it.
      known.Add(zdo.m_uid);
      if (warded && !wardsKnown) return false;   // nothing is lit until the wards are known

      // Player-built pieces carry a creator id; the world's own have 0.
      bool built = zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
      bool want = wanted.Contains(prefab);
      bool capped = caps.ContainsKey(prefab);
      // Wanted or capped, player-built unless PlayerBuiltOnly is off, and inside a ward that is on
      // when warded; an object failing any of these is handed back.
      bool allowed = (want || capped) && (built || !Plugin.PlayerBuiltOnly.Value) && (!warded || InWard(zdo.GetPosition()));
      // While a smelter is lit its fuel limit is already 0, so Capacity must leave that field
      // alone.
      bool fuelSwitched = want && allowed;
      bool marked = zdo.GetInt(Mark, 0) == 1;

      bool acting = type.Via == Via.Queue ? Kiln(zdo, type, want && allowed, marked, live)
                                          : Fuel(zdo, type, want && allowed, marked, built, live);
      // Runs after Fuel and Kiln, and also for stations not allowed, with (0, 0) meaning back to
      // the normal limits.
      if (type.NormalOre > 0 || type.NormalFuel > 0) acting |= Capacity(zdo, type, capped && allowed ? caps[prefab] : (0, 0), fuelSwitched);
      return acting;
    }

    // A station's limits, overridden by the caps, and handed back when they are taken off.
    private static bool Capacity(ZDO zdo, FireType type, (int Ore, int Fuel) cap, bool fuelSwitched)
    {
      bool acted = false;
      // With a normal of 10 and a cap of 50, 50 is written; once the cap is 0, 10 is written back.
      if (type.NormalOre > 0)
        acted |= Limit(zdo, SmelterMaxOre, cap.Ore > 0 ? cap.Ore : type.NormalOre, type.NormalOre);
      if (type.NormalFuel > 0 && !fuelSwitched)
        acted |= Limit(zdo, SmelterMaxFuel, cap.Fuel > 0 ? cap.Fuel : type.NormalFuel, type.NormalFuel);
      // Nothing is counted, logged or marked newer unless a limit was actually written.
      if (!acted) return false;
      Win(zdo); rCap++;
      if (Plugin.LogEachFire.Value)
        ZLog.Log($"Everlit: {type.Name} at {Where(zdo)} limits now " +
                 (type.NormalOre > 0 ? $"{zdo.GetInt(SmelterMaxOre, type.NormalOre)} in" : "") +
                 (type.NormalFuel > 0 && !fuelSwitched ? $" {zdo.GetInt(SmelterMaxFuel, type.NormalFuel)} fuel" : ""));
      return true;
    }
    /// <summary>
    /// A missing field counts as the normal, so an untouched station that should keep its normal is
    /// not written to, and repeated rounds leave settled objects alone.
    /// </summary>
    private static bool Limit(ZDO zdo, int key, int value, int normal)
    {
      if (zdo.GetInt(key, normal) == value) return false;
      zdo.Set(HasFields, true);
      zdo.Set(HasFieldsSmelter, true);
      zdo.Set(key, value);
      return true;
    }

    private static bool Fuel(ZDO zdo, FireType type, bool want, bool marked, bool built, bool live)
    {
      // IsLit looks at the mark as well as the override, so a fire handed back and then wanted
      // again is taken over afresh.
      if (want && !IsLit(zdo))
      {
        zdo.Set(HasFields, true);
        zdo.Set(Mark, 1);
        if (type.Via == Via.Smelter)          { zdo.Set(HasFieldsSmelter,  true); zdo.Set(SmelterMaxFuel,  0); }
        else if (type.Via == Via.CookingStation) { zdo.Set(HasFieldsCooking, true); zdo.Set(CookingSecPerFuel, FOREVER); if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < OVEN_FUEL) zdo.Set(ZDOVars.s_fuel, OVEN_FUEL); }
        else if (type.Via == Via.ShieldGenerator) { zdo.Set(HasFieldsShield, true); zdo.Set(ShieldFuelPerDamage, 0f); }
        else                                  { zdo.Set(HasFieldsFireplace,true); zdo.Set(ZDOVars.s_fuel, type.MaxFuel); }
        Switches(zdo, type, lit: true);
        Win(zdo); rLit++;
        rKinds[type.Kind] = rKinds.TryGetValue(type.Kind, out int n) ? n + 1 : 1;
        if (Plugin.LogEachFire.Value) ZLog.Log($"Everlit: lit {type.Name} at {Where(zdo)}" + (live ? " (just built)" : ""));
        return true;
      }
      // Each override goes back to the value read from the prefab, and for a fireplace Switches
      // then restores rate, name, cover check and switch.
      if (!want && marked)
      {
        if (type.Via == Via.Smelter) zdo.Set(SmelterMaxFuel, (int) type.Normal);
        else if (type.Via == Via.CookingStation) zdo.Set(CookingSecPerFuel, (int) type.Normal);
        else if (type.Via == Via.ShieldGenerator) zdo.Set(ShieldFuelPerDamage, type.Normal);
        else                                   zdo.Set(InfiniteFuel, false);
        Switches(zdo, type, lit: false);
        // Without the mark IsLit is false, so a later round does not hand it back again.
        zdo.RemoveInt(Mark);
        Win(zdo); rUnlit++;
        if (Plugin.LogEachFire.Value) ZLog.Log($"Everlit: put {type.Name} at {Where(zdo)} back to normal");
        return true;
      }

      // Lit already, but with switches that no longer match the settings.
      if (want && Switches(zdo, type, lit: true))
      {
        Win(zdo); rSwitched++;
        return true;
      }

      if (want)
      {
        rKept++;
        rKinds[type.Kind] = rKinds.TryGetValue(type.Kind, out int n) ? n + 1 : 1;
        // Fuel that went down since the last look is still being burnt somewhere.
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        // A fire seen at 5.0 and then at 4.9 is counted as burning; the first look only records
        // its level.
        if (fuelSeen.TryGetValue(zdo.m_uid, out float was) && fuel < was - 0.0001f)
        {
          rBurning++; stillBurning.Add(zdo.m_uid);
        }
        fuelSeen[zdo.m_uid] = fuel;
      }
      else if (!built) rWorld++;
      return false;
    }

    // A charcoal kiln is kept going by a piece of wood in its queue whenever it is empty.
    private static bool Kiln(ZDO zdo, FireType type, bool want, bool marked, bool live)
    {
      if (want)
      {
        bool acting = false;
        // The first time a wanted kiln is seen, it is marked and counted as lit.
        if (!marked) { zdo.Set(Mark, 1); rLit++;
          if (Plugin.LogEachFire.Value)
            ZLog.Log($"Everlit: kept {type.Name} at {Where(zdo)} going" + (live ? " (just built)" : ""));
          acting = true;
        }
        // An empty queue gets the feed item in the first slot and a queue count of 1.
        if (zdo.GetInt(ZDOVars.s_queued, 0) == 0)
        {
          zdo.Set(ZDOVars.s_item0, type.Feed);
          zdo.Set(ZDOVars.s_queued, 1);
          rFed++;
          // Only a kiln marked before counts as fed, so a new one is reported as lit, not fed.
          fed = !acting;
          acting = true;
        }
        rKinds[type.Kind] = rKinds.TryGetValue(type.Kind, out int n) ? n + 1 : 1;
        // A kiln marked before is kept lit, fed or not, so the kinds add up to the count.
        if (acting) Win(zdo);
        if (marked) rKept++;
        return acting;
      }
      // A kiln not wanted and never marked is left alone.
      if (!marked) return false;

      // Only the mark is taken off; a piece of wood already queued stays.
      zdo.RemoveInt(Mark);
      Win(zdo); rUnlit++;
      if (Plugin.LogEachFire.Value) ZLog.Log($"Everlit: stopped feeding {type.Name} at {Where(zdo)}");
      return true;
    }

    // A fireplace's own fields: its fuel, rate, name, cover check and switch.
    private static bool Switches(ZDO zdo, FireType type, bool lit)
    {
      // Only fireplaces have these fields; other kinds always answer false.
      if (type.Via != Via.Fireplace) return false;
      bool acted = false;

      // Lit with HoverInfo: the infinite-fuel field stays false, the rate becomes SLOW and the
      // fuel is topped up; lit without it: the infinite-fuel field is true and the rate stays
      // normal; not lit: both go back to the prefab's.
      bool infinite = lit && Plugin.HoverInfo.Value;
      bool limited = lit && !infinite;
      if (zdo.GetBool(InfiniteFuel, false) != limited)
      { zdo.Set(InfiniteFuel, limited); acted = true; }

      float rate = infinite ? SLOW : type.SecPerFuel;
      // A missing field counts as the prefab's own rate, so an untouched fire that should keep it
      // is not written.
      if (zdo.GetFloat(FireSecPerFuel, type.SecPerFuel) != rate)
      { zdo.Set(FireSecPerFuel, rate); acted = true; }

      string note = Plugin.HoverNote.Value.Trim();
      // The note is appended to the prefab's name after a space only in the HoverInfo mode;
      // otherwise the plain name is put back.
      string name = infinite && note.Length > 0 ? type.Label + " " + note : type.Label;
      if (zdo.GetString(FireName, type.Label) != name)
      { zdo.Set(FireName, name); acted = true; }

      // Topped up only once the fuel is more than one unit below the maximum.
      if (infinite && zdo.GetFloat(ZDOVars.s_fuel, 0f) < type.MaxFuel - 1f)
      { zdo.Set(ZDOVars.s_fuel, type.MaxFuel); acted = true; }

      // Read as (lit and NoSmokeChoke) or the prefab's own setting, so a prefab that already skips
      // the cover check always keeps skipping it.
      bool cover = lit && Plugin.NoSmokeChoke.Value || type.CoverOff;
      if (zdo.GetBool(CoverCheck, type.CoverOff) != cover)
      { zdo.Set(CoverCheck, cover); acted = true; }

      bool switchable = lit && Plugin.PlayersCanTurnOff.Value || type.CanTurnOff;
      if (zdo.GetBool(TurnOff, type.CanTurnOff) != switchable)
      {
        zdo.Set(TurnOff, switchable);
        // A fire that can no longer be switched is switched back on.
        if (!switchable && zdo.GetInt(ZDOVars.s_state, 1) != 1) zdo.Set(ZDOVars.s_state, 1);
        acted = true;
      }
      return acted;
    }

    // ---- The wards -------------------------------------------------------------------
    // A player-built ward's position and whether it is on, noted only on a change.
    private static void NoteWard(ZDO zdo, float radius)
    {
      // Wards not built by a player are ignored.
      if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) return;
      var ward = new Ward { Pos = zdo.GetPosition(), Radius = radius, On = zdo.GetBool(ZDOVars.s_enabled, false) };
      // Only a change of position or of On is noted; the radius is not compared.
      if (wards.TryGetValue(zdo.m_uid, out Ward was) && was.On == ward.On && was.Pos == ward.Pos) return;
      wards[zdo.m_uid] = ward;
      // During the ward-finding round wards are only gathered; after it, a change brings a round
      // over the fires.
      if (wardsKnown) WardChanged();
    }

    // A ward changed: another round, a little later.
    private static void WardChanged()
    {
      // Each call sets the time afresh, so a run of changes leads to one round five seconds after
      // the last.
      wardRound = true; wardRoundAt = Time.time + WARD_DELAY;
    }

    // Within the XZ radius of a ward that is switched on.
    private static bool InWard(Vector3 p)
    {
      // Goes through every ward on each call; with no ward switched on, no fire is inside.
      foreach (Ward w in wards.Values)
        if (w.On && Utils.DistanceXZ(w.Pos, p) < w.Radius) return true;
      return false;
    }

    /// <summary>
    /// Raises the object's data revision; each write in this class is followed by it so the changed
    /// fields count as a new version.
    /// </summary>
    private static void Win(ZDO zdo)
    {
      zdo.DataRevision += 4;
    }

    // A round over the whole world, or over the fires it knows of.
    private static void StartRound()
    {
      running = true;
      // A warded round before the wards are known walks the whole world to find them.
      wholeWorld = firstRound || forceWorld || (warded && !wardsKnown);
      forceWorld = false;
      sector = 0; index = 0; roundList.Clear();
      if (!wholeWorld) roundList.AddRange(known);
      rLit = rUnlit = rKept = rWorld = rBurning = rSwitched = rFed = rCap = 0;
      rKinds.Clear();
      roundMs = slowestMs = 0; roundFrames = slowestFrame = 0; slowestGc = false;
    }

    // Two thousand objects a frame, 25 changes, or the frame's time, whichever comes first.
    private static void Round()
    {
      // n counts objects looked at, changes the looks that wrote something, and t the passes for
      // the clock check.
      int n = 0, changes = 0, t = 0;
      if (wholeWorld)
      {
        var sectors = ZDOMan.instance.m_objectsBySector;
        while (sector < sectors.Length && n < ROUND_BUDGET && changes < ROUND_CHANGES)
        {
          // The clock is asked every 8 objects.
          if (((++t) & 7) == 0 && clock.Elapsed.TotalMilliseconds > ROUND_MS) break;   // the frame is spent: carry on in the next
          var list = sectors[sector];
          // Missing or finished sectors move on without counting against the object budget.
          if (list == null || index >= list.Count) { sector++; index = 0; continue; }
          if (Look(list[index++], live: false)) changes++;
          n++;
        }
      }
      else
      {
        while (index < roundList.Count && n < ROUND_BUDGET && changes < ROUND_CHANGES)
        {
          if (((++t) & 7) == 0 && clock.Elapsed.TotalMilliseconds > ROUND_MS) break;
          ZDOID id = roundList[index++];
          var zdo = ZDOMan.instance.GetZDO(id);
          // A vanished object is dropped from known and fuelSeen and not counted.
          if (zdo == null)
          { known.Remove(id); fuelSeen.Remove(id); continue; }
          if (Look(zdo, live: false)) changes++;
          n++;
        }
      }

      bool done = wholeWorld ? sector >= ZDOMan.instance.m_objectsBySector.Length
                             : index >= roundList.Count;
      double ms = clock.Elapsed.TotalMilliseconds;
      roundMs += ms; roundFrames++;
      // A difference in the collection count from the frame's start means a garbage collection ran
      // during it.
      if (ms > slowestMs) { slowestMs = ms; slowestFrame = roundFrames; slowestGc = GC.CollectionCount(0) != gcs; }
      if (!done) return;

      running = false;
      // Without again no further round is set; later ones come from settings changes or ward
      // changes, while new objects are handled as they arrive.
      nextRound = again ? 0f : float.MaxValue;
      again = false;

      // WardedOnly's first round only finds the wards; the fires follow.
      if (warded && !wardsKnown && wholeWorld)
      {
        wardsKnown = true;
        nextRound = 0f;
        ZLog.Log($"Everlit: WardedOnly: {wards.Count} wards found, " +
                 $"{wards.Values.Count(w => w.On)} switched on; " +
                 $"walk took {roundMs:F1} ms over {roundFrames} frames");
        return;
      }

      // Kept fires alone do not bring a log after the first round.
      if (firstRound ||
          rLit > 0 || rUnlit > 0 || rBurning > 0 || rSwitched > 0 || rCap > 0)
      {
        string kinds = rKinds.Count == 0 ? "" : " (" + string.Join(", ",
          rKinds.OrderBy(k => k.Key).Select(k => $"{k.Value} {KindName(k.Key)}")) + ")";
        ZLog.Log($"Everlit: {rKept + rLit} fires kept lit{kinds}; {rLit} newly lit, {rUnlit} put back to normal, " +
                 (rSwitched > 0 ? $"{rSwitched} lit fires' switches changed, " : "") +
                 (rFed > 0 ? $"{rFed} charcoal kilns given a piece of wood, " : "") +
                 (rCap > 0 ? $"{rCap} stations' limits changed, " : "") +
                 (rBurning > 0 ? $"{rBurning} still using fuel in a player's game (until it next loads there), " : "") +
                 $"{rWorld} of the world's own left alone; {(wholeWorld ? "whole world" : "known fires")} took " +
                 $"{roundMs:F1} ms over {roundFrames} frames, slowest frame {slowestMs:F2} ms (#{slowestFrame}" +
                 (slowestGc ? ", a garbage collection ran in it" : "") + ")");
      }
      firstRound = false;
    }

    // What was seen since the last one.
    private static void Report()
    {
      // The counters are reset whether or not anything was logged.
      nextReport = Time.time + 60f * REPORT_MINUTES;
      if (liveLit > 0 || liveFed > 0 || stillBurning.Count > 0)
        ZLog.Log($"Everlit: last {REPORT_MINUTES:F0} min: {liveLit} fires lit as they were built" +
                 (liveFed > 0 ? $", {liveFed} pieces of wood put in charcoal kilns" : "") +
                 (stillBurning.Count > 0 ? $", {stillBurning.Count} lit fires still used fuel in a player's game (they stop once it next loads there)" : ""));
      liveLit = liveFed = 0;
      stillBurning.Clear();
    }

    // The methods a round uses are compiled at load rather than within a timed round.
    private static void Warm()
    {
      // Errors here are swallowed, so loading goes on without the warm-up.
      try
      {
        foreach (var m in typeof(Keeper).GetMethods(System.Reflection.BindingFlags.DeclaredOnly
          | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
          | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance))
          if (!m.IsAbstract && !m.ContainsGenericParameters) System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);
        foreach (var m in typeof(ZDO).GetMethods(System.Reflection.BindingFlags.DeclaredOnly
          | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
          | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance))
          if ((m.Name.StartsWith("Get") || m.Name.StartsWith("Set") || m.Name == "IsValid")
              && !m.ContainsGenericParameters) System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);

        // The collections Look and IsLit run across.
        var probe = new ZDOID(1L, 1u);
        var set = new HashSet<ZDOID> { probe };
        set.Contains(probe);
        set.Remove(probe);
        var map = new Dictionary<ZDOID, float> { [probe] = 1f };
        map.TryGetValue(probe, out _);
        map.Remove(probe);
        var kinds = new Dictionary<Kind, int>();
        kinds[Kind.Torch] = 1;
        kinds.TryGetValue(Kind.Torch, out _);
        var list = new List<ZDOID>();
        list.Add(probe);
        list.AddRange(set);
        // Look returns false at its first check on null, so this changes nothing.
        Look(null, false);
      }
      catch { }
    }
    /// <summary>
    /// Multi-word kinds are spelled out; the rest use the lower-case enum name, such as Torch
    /// giving torch.
    /// </summary>
    private static string KindName(Kind k)
    {
      switch (k)
      {
        case Kind.HotTub:       return "hot tub";
        case Kind.Refinery:     return "eitr refinery";
        case Kind.BlastFurnace: return "blast furnace";
        case Kind.FrostKiln:    return "frost kiln";
        case Kind.CharcoalKiln: return "charcoal kiln";
        case Kind.FrostFoundry: return "frost foundry";
        case Kind.Shield:       return "shield generator";
        default:                return k.ToString().ToLowerInvariant();
      }
    }

    private static string Where(ZDO zdo)
    {
      // X and Z rounded to whole units; height is left out.
      Vector3 p = zdo.GetPosition();
      return $"{p.x:F0}, {p.z:F0}";
    }

    // Every copy that arrives: a fire to look at, or a ward to note.
    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    private static class Arrived
    {
      /// <summary>
      /// Runs after each copy is read; only the id is queued, and the object is looked at in the
      /// next Update.
      /// </summary>
      private static void Postfix(ZDO __instance)
      {
        if (types == null) return;
        int prefab = __instance.GetPrefab();
        if (types.ContainsKey(prefab))
        {
          arrived.Add(__instance.m_uid);
          return;
        }
        // Wards are queued only while warded; fires are queued whatever the settings, since Look
        // decides what to do.
        if (warded && wardTypes.ContainsKey(prefab)) wardArrived.Add(__instance.m_uid);
      }
    }

    // A ward destroyed.
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    private static class Destroyed
    {
      /// <summary>
      /// Runs before the game handles the removal; once the wards are known, losing one brings a
      /// round that hands back the fires it covered. Fires are not removed here: a known-fire round
      /// drops them when GetZDO gives null.
      /// </summary>
      private static void Prefix(ZDOID uid)
      {
        if (wards.Remove(uid) && wardsKnown) WardChanged();
      }
    }

  }
}
