using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Everlit;

internal static class Keeper
{
	// ---------------------------------------------------------------
	// Where each kind of fire keeps the things that make it go out
	// ---------------------------------------------------------------

	private static readonly int HasFields = "HasFields".GetStableHashCode();
	private static readonly int HasFieldsFireplace = "HasFieldsFireplace".GetStableHashCode();
	private static readonly int InfiniteFuel = "Fireplace.m_infiniteFuel".GetStableHashCode();

	private static readonly int HasFieldsSmelter = "HasFieldsSmelter".GetStableHashCode();
	private static readonly int SmelterMaxFuel = "Smelter.m_maxFuel".GetStableHashCode();

	private static readonly int HasFieldsCooking = "HasFieldsCookingStation".GetStableHashCode();
	private static readonly int CookingSecPerFuel = "CookingStation.m_secPerFuel".GetStableHashCode();

	private static readonly int HasFieldsShield = "HasFieldsShieldGenerator".GetStableHashCode();
	private static readonly int ShieldFuelPerDamage = "ShieldGenerator.m_fuelPerDamage".GetStableHashCode();

	// The "no smoke choke" and "players may turn it off" switches of a fireplace.
	private static readonly int CoverCheck = "Fireplace.m_disableCoverCheck".GetStableHashCode();
	private static readonly int TurnOff = "Fireplace.m_canTurnOff".GetStableHashCode();

	// The mark this mod leaves on what it has lit.
	private static readonly int Mark = "everlit".GetStableHashCode();

	private const int FOREVER = int.MaxValue;
	// The fuel a lit cooking station is topped up to, so it counts as fuelled.
	private const float OVEN_FUEL = 0.99f;

	// ---------------------------------------------------------------
	// The rounds
	//
	// Each one walks the whole world or just the fires already known, lighting or putting back what the settings ask for,
	// a limited amount of work per frame.
	// ---------------------------------------------------------------

	private static readonly HashSet<ZDOID> arrived = new();
	private static readonly List<ZDOID> work = new();

	// Lit fires whose fuel went down between rounds, i.e. still burning fuel in a player's game.
	private static readonly Dictionary<ZDOID, float> fuelSeen = new();
	private static readonly HashSet<ZDOID> stillBurning = new();
	// Every fire of a known kind seen so far, from the rounds and from arrivals.
	private static readonly HashSet<ZDOID> known = new();
	private static readonly List<ZDOID> roundList = new();
	private static bool firstRound = true;
	private static readonly Dictionary<Kind, int> rKinds = new();

	// At most this many fires looked at per frame.
	private const int ROUND_BUDGET = 2000;
	// And at most this long, and this many changes, per frame.
	private const double ROUND_MS = 1d;
	private const int ROUND_CHANGES = 25;

	// Checked every eighth fire of a round.
	private static readonly Stopwatch clock = new();

	private static bool running;
	private static bool wholeWorld;
	private static bool forceWorld;
	private static int liveLit, sector, index;
	private static int slowestFrame, gcs;
	private static bool slowestGc;
	private static bool again;
	private static int rLit, rUnlit, rKept, rWorld, rBurning, rSwitched;
	private static double roundMs, slowestMs;
	private static int roundFrames;

	private const float REPORT_MINUTES = 10f;
	private static float nextRound, nextReport;

	// Update picks the new settings up; a round that is running goes again once it finishes.
	public static void SettingsChanged() {
		// Clearing wanted makes the next Update rebuild it from the settings.
		wanted = null;
		if (!running) nextRound = 0f; else again = true;
	}

	// ---------------------------------------------------------------
	// Wards
	// ---------------------------------------------------------------

	// How long after a ward changes the next round starts.
	private const float WARD_DELAY = 5f;

	private struct Ward {
		public Vector3 Pos;
		public float Radius;
		public bool On;
	}

	// Every player-built ward seen; with WardedOnly a fire is only lit while a switched-on ward covers it.
	private static readonly Dictionary<ZDOID, Ward> wards = new();
	private static readonly HashSet<ZDOID> wardArrived = new();
	private static Dictionary<int, float> wardTypes;
	// Wards aren't trusted until a whole-world walk has gone over them.
	private static bool warded, wardsKnown, wardRound;
	private static float wardRoundAt;

	private static bool Active =>
		ZNet.instance != null
		&& ZNet.instance.IsServer()
		&& ZDOMan.instance != null
		&& ZNetScene.instance != null;

	public static void Update() {
		if (!Active) return;
		// Load is retried every frame until the prefabs are there.
		if (types == null && !Load()) return;
		if (wanted == null) Want();

		clock.Restart();
		gcs = GC.CollectionCount(0);

		// Wards that just arrived.
		if (wardArrived.Count > 0) {
			work.Clear();
			work.AddRange(wardArrived);
			wardArrived.Clear();
			foreach (ZDOID id in work) {
				ZDO z = ZDOMan.instance.GetZDO(id);
				if (z != null && wardTypes.TryGetValue(z.GetPrefab(), out float r)) NoteWard(z, r);
			}
		}

		// A ward change waits WARD_DELAY seconds and for any running round to end, so several
		// changes close together give one round.
		if (wardRound && !running && Time.time >= wardRoundAt) {
			wardRound = false;
			nextRound = 0f;
		}

		// Fires that just arrived.
		if (arrived.Count > 0) {
			work.Clear();
			work.AddRange(arrived);
			arrived.Clear();
			foreach (ZDOID id in work) {
				if (Look(ZDOMan.instance.GetZDO(id), live: true)) liveLit++;
			}
		}

		if (Time.time >= nextReport) Report();
		if (!running && Time.time >= nextRound) StartRound();
		if (running) Round();
	}

	private enum Kind { Campfire, Bonfire, Hearth, Torch, Brazier, Candle, HotTub, Oven, Refinery, Furnace, FrostKiln, FrostFoundry, Shield, Other }
	// Smelters, cooking stations and shield generators keep what makes them go out on their own fields
	// (Smelter.m_maxFuel, CookingStation.m_secPerFuel, ShieldGenerator.m_fuelPerDamage), not Fireplace's m_infiniteFuel.
	private enum Via { Fireplace, Smelter, CookingStation, ShieldGenerator }
	private sealed class FireType {
		public string Name;
		public Kind Kind;
		public float MaxFuel;
		public Via Via;
		public float Normal; // m_maxFuel, secPerFuel or fuelPerDamage
		public bool CoverOff, CanTurnOff;
	}

	// ---------------------------------------------------------------
	// The busy lists
	// ---------------------------------------------------------------

	private static Dictionary<int, FireType> types;
	private static HashSet<int> wanted;

	[HarmonyPatch(typeof(ZDO), "Deserialize")]
	private static class Arrived
	{
		private static void Postfix(ZDO __instance) {
			if (types == null) return;
			int prefab = __instance.GetPrefab();
			// Only ids are collected here; the work is done in Update so each arrival is handled
			// once per frame at most.
			if (types.ContainsKey(prefab)) arrived.Add(__instance.m_uid);
			else if (warded && wardTypes.ContainsKey(prefab)) wardArrived.Add(__instance.m_uid);
		}
	}

	[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
	private static class Destroyed
	{
		private static void Prefix(ZDOID uid) {
			// A lost ward only starts a round once wards are known; before that the first walk
			// covers it anyway.
			if (wards.Remove(uid) && wardsKnown) WardChanged();
		}
	}

	private static bool Load() {
		// ZNetScene.Awake hasn't run yet if this is the first world load of a dedicated server that's just started; there's nothing available to read here until it has.
		if (ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0) return false;

		types = new();
		wardTypes = new();
		foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
		{
			if (!prefab) continue;


			if (prefab.GetComponent<PrivateArea>() is { } area)
			{
				wardTypes[prefab.name.GetStableHashCode()] = area.m_radius;
				continue;
			}

			// A zero FuelPerDamage is what the game reads as "no fuel cost".
			if (prefab.GetComponent<ShieldGenerator>() is { } shield) {
				// A generator with no fuel cost or no fuel items already needs nothing and is left
				// out.
				if (shield.m_fuelPerDamage > 0f && shield.m_fuelItems.Count > 0)
					types[prefab.name.GetStableHashCode()] = new() {
						Name = prefab.name, Kind = Kind.Shield, Normal = shield.m_fuelPerDamage,
						Via = Via.ShieldGenerator,
					};
				continue;
			}

			// A smelter (a refinery or a kiln) keeps what makes it go out on Smelter.m_maxFuel, not Fireplace's m_infiniteFuel that a fire on the ground keeps it on; a cooking station the same, on CookingStation.m_secPerFuel.
			if (prefab.GetComponent<Smelter>() is { } smelter) {
				if (smelter.m_maxFuel > 0 && smelter.m_fuelItem != null) {
					string item = smelter.m_fuelItem.gameObject.name;
					Kind? kind =
						((smelter.m_maxOre > 0 || smelter.m_conversion.Count > 0) && item == "Coal") ? Kind.Furnace
						: ((smelter.m_maxOre > 0 || smelter.m_conversion.Count > 0) && item == "Sap") ? Kind.Refinery
						: (smelter.m_maxOre > 0 || smelter.m_conversion.Count > 0) && prefab.name == "piece_FrostKiln" ? Kind.FrostKiln
						: (smelter.m_maxOre == 0 && smelter.m_conversion.Count == 0) ? Kind.HotTub
						: null;
					if (kind != null) types[prefab.name.GetStableHashCode()] = new() { Name = prefab.name, Kind = kind.Value, Normal = smelter.m_maxFuel, Via = Via.Smelter };
				}

				continue;
			}

			if (prefab.GetComponent<CookingStation>() is { } cooking) {
				if (cooking is { m_useFuel: true, m_fuelItem: { } } && cooking.m_secPerFuel > 0) {
					Kind? kind =
						cooking.m_fuelItem.gameObject.name == "Wood" ? Kind.Oven
						: prefab.name == "piece_FrostFoundry" ? Kind.FrostFoundry
						: null;
					if (kind != null) types[prefab.name.GetStableHashCode()] = new() { Name = prefab.name, Kind = kind.Value, Normal = cooking.m_secPerFuel, Via = Via.CookingStation };
				}
				continue;
			}

			if (prefab.GetComponent<Fireplace>() is not { } place) continue;
			// These fireplaces need nothing from this mod, so they never enter types.
			if (place.m_infiniteFuel) continue; // one that never runs out anyway
			if (place.m_secPerFuel <= 0f) continue; // one that doesn't burn fuel
			if (place.m_fuelItem == null) continue; // one that takes no fuel item

			types[prefab.name.GetStableHashCode()] = new()
			{
				Name = prefab.name,
				Kind = KindOf(prefab.name),
				MaxFuel = place.m_maxFuel,
				CoverOff = place.m_disableCoverCheck,
				CanTurnOff = place.m_canTurnOff,
			};
		}

		ZLog.Log($"Everlit: {types.Count} kinds of fire and furnace: "
			+ string.Join(", ", types.Values.OrderBy(t => t.Kind).Select(t => $"{t.Name} ({t.Kind})"))
			+ $"; {wardTypes.Count} kinds of ward");

		// Done once here, so the first round doesn't pay for it.
		Stopwatch w = Stopwatch.StartNew();
		Warm();
		ZLog.Log($"Everlit: ready in {w.Elapsed.TotalMilliseconds:F1} ms; the world walk starts in a minute");

		// A minute's grace before the first walk over the world.
		nextRound = Time.time + 60f;
		return true;
	}

	private static Kind KindOf(string name) {
		string n = name.ToLowerInvariant();
		if (n == "fire_pit" || n == "fire_pit_iron") return Kind.Campfire;
		if (n == "bonfire") return Kind.Bonfire;
		if (n == "hearth") return Kind.Hearth;
		if (n.Contains("torch") || n.Contains("jackoturnip") || n.Contains("lantern")) return Kind.Torch;
		if (n.Contains("brazier")) return Kind.Brazier;
		if (n.Contains("candle")) return Kind.Candle;
		return Kind.Other;
	}

	// Which kinds of fire the settings ask to keep lit.
	private static void Want() {
		// Ward tracking is off whenever the mod itself is off, even if WardedOnly is set.
		warded = Plugin.Enabled.Value && Plugin.WardedOnly.Value;
		if (!warded) {
			wards.Clear();
			wardArrived.Clear();
			wardsKnown = wardRound = false;
		}

		// Names are compared trimmed and lower-case, and empty entries are dropped.
		HashSet<string> excluded = new(Plugin.ExcludeFires.Value.Split(',')
			.Select(s => s.Trim().ToLowerInvariant())
			.Where(s => s.Length > 0));
		wanted = new();
		// With the mod off wanted stays empty, so every marked fire is put back on the next round.
		if (!Plugin.Enabled.Value) return;

		foreach (KeyValuePair<int, FireType> pair in types) {
			if (excluded.Contains(pair.Value.Name.ToLowerInvariant())) continue;
			bool on = pair.Value.Kind switch {
				Kind.Campfire => Plugin.Campfires.Value,
				Kind.Bonfire => Plugin.Bonfires.Value,
				Kind.Hearth => Plugin.Hearths.Value,
				Kind.Torch => Plugin.Torches.Value,
				Kind.Brazier => Plugin.Braziers.Value,
				Kind.Candle => Plugin.Candles.Value,
				Kind.HotTub => Plugin.HotTubs.Value,
				Kind.Oven => Plugin.Ovens.Value,
				Kind.Refinery => Plugin.EitrRefinery.Value,
				Kind.FrostKiln => Plugin.FrostKiln.Value,
				Kind.FrostFoundry => Plugin.FrostFoundry.Value,
				Kind.Furnace => Plugin.Furnaces.Value,
				Kind.Shield => Plugin.ShieldGenerators.Value,
				_ => Plugin.OtherFires.Value,
			};
			if (on) wanted.Add(pair.Key);
		}
	}

	/// <summary>
	/// A fire counts as lit only when it carries the mark and one of its no-fuel fields is also
	/// set; the mark alone is not enough.
	/// </summary>
	public static bool IsLit(ZDO zdo) =>
		zdo.GetInt(Mark, 0) == 1
		&& (zdo.GetBool(InfiniteFuel, false)
			|| zdo.GetInt(SmelterMaxFuel, -1) == 0
			|| zdo.GetInt(CookingSecPerFuel, 0) == FOREVER
			|| zdo.GetFloat(ShieldFuelPerDamage, -1f) == 0f);

	// Lights, puts back or keeps one fire; true when it changed anything.
	private static bool Look(ZDO zdo, bool live) {
		if (zdo == null || !zdo.IsValid()) return false;

		int prefab = zdo.GetPrefab();
		if (!types.TryGetValue(prefab, out FireType type)) {
			if (warded && wardTypes.TryGetValue(prefab, out float radius)) NoteWard(zdo, radius);
			return false;
		}

		known.Add(zdo.m_uid);
		// With WardedOnly, no fire is changed until a whole-world walk has found the wards, or
		// fires under wards not yet seen would be put back.
		if (warded && !wardsKnown) return false;

		// A zero creator means the world spawned it rather than a player building it.
		bool built = zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
		bool want = wanted.Contains(prefab)
			&& (built || !Plugin.PlayerBuiltOnly.Value)
			&& (!warded || InWard(zdo.GetPosition()));
		bool marked = zdo.GetInt(Mark, 0) == 1;

		if (want && !IsLit(zdo)) {
			zdo.Set(HasFields, true);
			// The mark is set without bumping the revision; Win below bumps it once for every
			// field written here.
			zdo.Set(Mark, 1, false);
			if (type.Via == Via.Smelter) {
				zdo.Set(HasFieldsSmelter, true);
				zdo.Set(SmelterMaxFuel, 0, false);
			} else if (type.Via == Via.CookingStation) {
				zdo.Set(HasFieldsCooking, true);
				zdo.Set(CookingSecPerFuel, FOREVER, false);
				// Topped up only when below OVEN_FUEL, so a station already holding more fuel
				// keeps it.
				if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < OVEN_FUEL) zdo.Set(ZDOVars.s_fuel, OVEN_FUEL);
			} else if (type.Via == Via.ShieldGenerator) {
				zdo.Set(HasFieldsShield, true);
				zdo.Set(ShieldFuelPerDamage, 0f);
			} else {
				zdo.Set(HasFieldsFireplace, true);
				zdo.Set(InfiniteFuel, true);
				zdo.Set(ZDOVars.s_fuel, type.MaxFuel);
			}
			Switches(zdo, type, lit: true);
			Win(zdo);
			rLit++;
			rKinds[type.Kind] = rKinds.TryGetValue(type.Kind, out int n) ? n + 1 : 1;
			if (Plugin.LogEachFire.Value)
				ZLog.Log($"Everlit: lit {type.Name} at {Where(zdo)}" + (live ? " (just built)" : ""));
			return true;
		}

		if (!want && marked) {
			// Putting back writes the prefab's own value, so a marked fire returns to what its
			// prefab says even if the settings changed in between.
			if (type.Via == Via.Smelter) zdo.Set(SmelterMaxFuel, (int)type.Normal, false);
			else if (type.Via == Via.CookingStation) zdo.Set(CookingSecPerFuel, (int)type.Normal, false);
			else if (type.Via == Via.ShieldGenerator) zdo.Set(ShieldFuelPerDamage, type.Normal);
			else zdo.Set(InfiniteFuel, false);
			Switches(zdo, type, lit: false);
			// The mark goes last, so a fire put back is not seen as lit by IsLit or as marked by
			// the next round.
			zdo.RemoveInt(Mark);
			Win(zdo);
			rUnlit++;
			if (Plugin.LogEachFire.Value)
				ZLog.Log($"Everlit: put {type.Name} at {Where(zdo)} back to normal");
			return true;
		}

		if (want && Switches(zdo, type, lit: true)) {
			Win(zdo);
			rSwitched++;
			return true;
		}

		if (want) {
			rKept++;
			rKinds[type.Kind] = rKinds.TryGetValue(type.Kind, out int n) ? n + 1 : 1;
			float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
			// Fuel must drop by more than a small margin since the last round to count as burning,
			// so float noise in an unchanged value is not counted.
			if (fuelSeen.TryGetValue(zdo.m_uid, out float last) && fuel < last - 0.0001f) {
				rBurning++;
				stillBurning.Add(zdo.m_uid);
			}
			fuelSeen[zdo.m_uid] = fuel;
		} else if (!built) {
			rWorld++;
		}
		return false;
	}

	// A fireplace's smoke and turn-off switches; true when either changed.
	private static bool Switches(ZDO zdo, FireType type, bool lit) {
		if (type.Via != Via.Fireplace) return false;

		bool changed = false;
		// When putting back, lit is false and the switch falls back to the prefab's own setting.
		bool coverOff = (lit && Plugin.NoSmokeChoke.Value) || type.CoverOff;
		// Each switch is written only when it differs, its default being the prefab's own value,
		// so an unchanged fire counts no change.
		if (zdo.GetBool(CoverCheck, type.CoverOff) != coverOff) {
			zdo.Set(CoverCheck, coverOff);
			changed = true;
		}

		bool canTurnOff = (lit && Plugin.PlayersCanTurnOff.Value) || type.CanTurnOff;
		if (zdo.GetBool(TurnOff, type.CanTurnOff) != canTurnOff) {
			zdo.Set(TurnOff, canTurnOff);
			// When turning off is no longer allowed, a fire left switched off is switched back on,
			// since players could no longer light it themselves.
			if (!canTurnOff && zdo.GetInt(ZDOVars.s_state, 1) != 1) zdo.Set(ZDOVars.s_state, 1, false);
			changed = true;
		}
		return changed;
	}

	private static void NoteWard(ZDO zdo, float radius) {
		// Only player-built wards count.
		if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) return;

		Ward ward = new() { Pos = zdo.GetPosition(), Radius = radius, On = zdo.GetBool(ZDOVars.s_enabled, false) };
		// A ward whose switch and position are unchanged is ignored, so repeated arrivals of the
		// same ward don't start rounds.
		if (wards.TryGetValue(zdo.m_uid, out Ward old) && old.On == ward.On && old.Pos == ward.Pos) return;

		wards[zdo.m_uid] = ward;
		if (wardsKnown) WardChanged();
	}

	private static void WardChanged() {
		wardRound = true;
		wardRoundAt = Time.time + WARD_DELAY;
	}

	private static bool InWard(Vector3 pos) {
		foreach (Ward ward in wards.Values) {
			if (ward.On && Utils.DistanceXZ(ward.Pos, pos) < ward.Radius) return true;
		}
		return false;
	}

	// So the change goes out to the clients.
	private static void Win(ZDO zdo) {
		// A step of 4 per change means clients holding an older revision see this one as newer.
		zdo.DataRevision += 4u;
	}

	private static void StartRound() {
		running = true;
		// The first round, a forced one, and a WardedOnly round before the wards are known walk
		// every sector; later rounds only revisit fires already seen.
		wholeWorld = firstRound || forceWorld || (warded && !wardsKnown);
		forceWorld = false;
		sector = 0;
		index = 0;
		roundList.Clear();
		// A copy of known is walked, since Look adds to known and the round removes gone fires
		// from it while walking.
		if (!wholeWorld) roundList.AddRange(known);

		rLit = rUnlit = rKept = rWorld = rBurning = rSwitched = 0;
		rKinds.Clear();
		roundMs = slowestMs = 0d;
		roundFrames = slowestFrame = 0;
		slowestGc = false;
	}

	private static void Round() {
		int looked = 0, changed = 0, step = 0;
		bool done;

		if (wholeWorld) {
			List<ZDO>[] sectors = ZDOMan.instance.m_objectsBySector;
			while (sector < sectors.Length && looked < ROUND_BUDGET && changed < ROUND_CHANGES) {
				// The clock is read only every eighth step to keep the check itself cheap; the
				// budget covers the whole Update, arrivals included.
				if ((++step & 7) == 0 && clock.Elapsed.TotalMilliseconds > ROUND_MS) break;
				List<ZDO> list = sectors[sector];
				// An empty or finished sector moves on without counting towards the looked budget.
				if (list == null || index >= list.Count) {
					sector++;
					index = 0;
				} else {
					if (Look(list[index++], live: false)) changed++;
					looked++;
				}
			}
			done = sector >= sectors.Length;
		} else {
			while (index < roundList.Count && looked < ROUND_BUDGET && changed < ROUND_CHANGES) {
				if ((++step & 7) == 0 && clock.Elapsed.TotalMilliseconds > ROUND_MS) break;
				ZDOID id = roundList[index++];
				ZDO zdo = ZDOMan.instance.GetZDO(id);
				// A fire no longer in the world is dropped from known and fuelSeen so neither
				// grows without bound.
				if (zdo == null) {
					known.Remove(id);
					fuelSeen.Remove(id);
				} else {
					if (Look(zdo, live: false)) changed++;
					looked++;
				}
			}
			done = index >= roundList.Count;
		}

		double ms = clock.Elapsed.TotalMilliseconds;
		roundMs += ms;
		roundFrames++;
		if (ms > slowestMs) {
			slowestMs = ms;
			slowestFrame = roundFrames;
			slowestGc = GC.CollectionCount(0) != gcs;
		}
		if (!done) return;

		running = false;
		// After a round, none starts again until settings or wards change, unless settings changed
		// while it ran.
		nextRound = again ? 0f : float.MaxValue;
		again = false;

		// The walk that first finds the wards changes nothing, so a second round is started at
		// once to do the lighting.
		if (warded && !wardsKnown && wholeWorld) {
			wardsKnown = true;
			nextRound = 0f;
			ZLog.Log($"Everlit: WardedOnly: {wards.Count} wards found, {wards.Values.Count(w => w.On)} switched on; walk took {roundMs:F1} ms over {roundFrames} frames");
			return;
		}

		// A round that changed nothing and found nothing burning stays quiet, apart from the first
		// one.
		if (firstRound || rLit > 0 || rUnlit > 0 || rBurning > 0 || rSwitched > 0) {
			string kinds = rKinds.Count == 0 ? ""
				: " (" + string.Join(", ", rKinds.OrderBy(k => k.Key).Select(k => $"{k.Value} {KindName(k.Key)}")) + ")";
			ZLog.Log($"Everlit: {rKept + rLit} fires kept lit{kinds}; {rLit} newly lit, {rUnlit} put back to normal, "
				+ (rSwitched > 0 ? $"{rSwitched} lit fires' switches changed, " : "")
				+ (rBurning > 0 ? $"{rBurning} still using fuel in a player's game (until it next loads there), " : "")
				+ $"{rWorld} of the world's own left alone; {(wholeWorld ? "whole world" : "known fires")} took {roundMs:F1} ms over {roundFrames} frames, slowest frame {slowestMs:F2} ms (#{slowestFrame}{(slowestGc ? ", a garbage collection ran in it" : "")})");
		}
		firstRound = false;
	}

	private static void Report() {
		nextReport = Time.time + REPORT_MINUTES * 60f;
		if (liveLit > 0 || stillBurning.Count > 0) {
			ZLog.Log($"Everlit: last {REPORT_MINUTES:F0} min: {liveLit} fires lit as they were built"
				+ (stillBurning.Count > 0 ? $", {stillBurning.Count} lit fires still used fuel in a player's game (they stop once it next loads there)" : ""));
		}
		liveLit = 0;
		stillBurning.Clear();
	}

	// Everything a round calls, once, so the first round isn't charged for it: every one of our own methods, ZDO's getters and setters, and the collections' first calls.
	private static void Warm() {
		try {
			foreach (System.Reflection.MethodInfo m in typeof(Keeper).GetMethods(
				System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)) {
				if (!m.IsAbstract && !m.ContainsGenericParameters) RuntimeHelpers.PrepareMethod(m.MethodHandle);
			}
			foreach (System.Reflection.MethodInfo m in typeof(ZDO).GetMethods(
				System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)) {
				if ((m.Name.StartsWith("Get") || m.Name.StartsWith("Set") || m.Name == "IsValid") && !m.ContainsGenericParameters) RuntimeHelpers.PrepareMethod(m.MethodHandle);
			}
			// A made-up id used only to touch the collections once; nothing here goes into the
			// real sets.
			ZDOID warm = new(1, 1);
			HashSet<ZDOID> set = new() { warm };
			set.Contains(warm);
			set.Remove(warm);
			Dictionary<ZDOID, float> map = new() { [warm] = 1f };
			map.TryGetValue(warm, out _);
			map.Remove(warm);
			new Dictionary<Kind, int>() { [Kind.Torch] = 1 }.TryGetValue(Kind.Torch, out _);
			new List<ZDOID>() { warm }.AddRange(set);
			// A null ZDO returns at the first check, so this compiles Look without touching the
			// world.
			Look(null, live: false);
		} catch {
			// Nothing to do with it.
		}
	}

	private static string KindName(Kind kind) => kind switch {
		Kind.HotTub => "hot tub",
		Kind.Refinery => "eitr refinery",
		Kind.FrostKiln => "frost kiln",
		Kind.FrostFoundry => "frost foundry",
		Kind.Shield => "shield generator",
		_ => kind.ToString().ToLowerInvariant(),
	};

	private static string Where(ZDO zdo) {
		Vector3 p = zdo.GetPosition();
		return $"{p.x:F0}, {p.z:F0}";
	}
}
