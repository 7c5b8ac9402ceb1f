// A stand-in for the game's dedicated server (assembly_valheim.dll), which can't be had here: only
// the members that Everlit's Keeper and the example call, written from those callers. It holds the
// world's objects with their fields, and the scene's prefabs; it plays no game, so nothing burns
// fuel, smelts or cooks by itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet
{
    public static ZNet instance;
    private readonly bool server;

    public ZNet(bool server) { instance = this; this.server = server; }

    public bool IsServer() => server;
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>
/// The names of the fields every kind of object may carry.
/// </summary>
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_item0 = "item0".GetStableHashCode();
}

/// <summary>
/// One object of the world and its fields.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    /// <summary>
    /// The copy with the higher revision is the newer one.
    /// </summary>
    public uint DataRevision;
    /// <summary>
    /// Every field by the hash of its name: an int (a bool as 1 or 0), float, long or string.
    /// </summary>
    public Dictionary<int, object> m_fields = new Dictionary<int, object>();
    private readonly int prefab;
    private readonly Vector3 position;
    internal bool valid = true;

    public ZDO(ZDOID uid, int prefab, Vector3 position) { m_uid = uid; this.prefab = prefab; this.position = position; }

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    /// <summary>
    /// False once the object is destroyed.
    /// </summary>
    public bool IsValid() => valid;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;

    public void Set(int hash, int value) => m_fields[hash] = value;
    public void Set(int hash, float value) => m_fields[hash] = value;
    public void Set(int hash, long value) => m_fields[hash] = value;
    public void Set(int hash, string value) => m_fields[hash] = value;
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    public void RemoveInt(int hash)
    {
        if (m_fields.TryGetValue(hash, out object value) && value is int) m_fields.Remove(hash);
    }

    /// <summary>
    /// A copy that arrived from a player's game replaces this one's fields and revision.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(Dictionary<int, object> fields, uint dataRevision)
    {
        m_fields = new Dictionary<int, object>(fields);
        DataRevision = dataRevision;
    }

    private T Get<T>(int hash, T defaultValue) => m_fields.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;
}

/// <summary>
/// The world's objects, each in the sector (64 m square) its position falls in.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private const int SectorSize = 64;
    private const int SectorsPerSide = 64;
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsPerSide * SectorsPerSide];
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefab)
    {
        var zdo = new ZDO(uid, prefab, position);
        objects[uid] = zdo;
        (m_objectsBySector[Sector(position)] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!objects.Remove(uid, out ZDO zdo)) return;
        m_objectsBySector[Sector(zdo.GetPosition())].Remove(zdo);
        zdo.valid = false;
    }

    // Objects beyond the edge go into the edge's sectors.
    private static int Sector(Vector3 p)
    {
        int x = Math.Clamp((int) Math.Floor(p.x / SectorSize) + SectorsPerSide / 2, 0, SectorsPerSide - 1);
        int z = Math.Clamp((int) Math.Floor(p.z / SectorSize) + SectorsPerSide / 2, 0, SectorsPerSide - 1);
        return z * SectorsPerSide + x;
    }
}

public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) =>
        MathF.Sqrt((v1.x - v0.x) * (v1.x - v0.x) + (v1.z - v0.z) * (v1.z - v0.z));
}

public static class StringExtensionMethods
{
    private static readonly Dictionary<int, string> names = new Dictionary<int, string>();

    /// <summary>
    /// A hash that is the same on every run and machine (32-bit FNV-1a over the characters).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = unchecked((hash ^ c) * 16777619);
        lock (names) names[(int) hash] = text;
        return unchecked((int) hash);
    }

    /// <summary>
    /// The string a hash was made from, when it has been hashed here, so that a field can be named
    /// by the hash it is kept under.
    /// </summary>
    public static string NameOf(int hash)
    {
        lock (names) return names.TryGetValue(hash, out string name) ? name : hash.ToString();
    }
}

public class ItemDrop : MonoBehaviour { }

public class PrivateArea : MonoBehaviour
{
    public float m_radius;
}

public class ShieldGenerator : MonoBehaviour
{
    public float m_fuelPerDamage;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public int m_maxOre;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class CookingStation : MonoBehaviour
{
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_secPerFuel;
}

public class Fireplace : MonoBehaviour
{
    public string m_name;
    public ItemDrop m_fuelItem;
    public float m_maxFuel;
    public float m_secPerFuel;
    public bool m_infiniteFuel;
    public bool m_disableCoverCheck;
    public bool m_canTurnOff;
}

/// <summary>
/// The scene: the prefabs every object of the world is made from, one of each kind of fire,
/// station and ward, and a wall.
/// </summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public ZNetScene()
    {
        instance = this;
        ItemDrop wood = Item("Wood"), coal = Item("Coal"), sap = Item("Sap"), ice = Item("Ice"),
                 frozenFuel = Item("FrozenFuel"), copperOre = Item("CopperOre"), copper = Item("Copper"),
                 ironScrap = Item("IronScrap"), iron = Item("Iron"), softTissue = Item("Softtissue"),
                 eitr = Item("Eitr"), bones = Item("BoneFragments");

        Fire("fire_pit", "Campfire", wood, 10f, 5000f);
        Fire("fire_pit_iron", "Iron fire pit", wood, 10f, 5000f);
        Fire("bonfire", "Bonfire", wood, 10f, 5000f);
        Fire("hearth", "Hearth", wood, 20f, 5000f);
        Fire("piece_groundtorch", "Standing torch", wood, 4f, 20000f);
        Fire("piece_walltorch", "Wall torch", wood, 4f, 20000f).m_disableCoverCheck = true;
        Fire("piece_brazierfloor01", "Standing brazier", coal, 5f, 20000f);
        Fire("piece_candle", "Resin candle", Item("Resin"), 2f, 10000f).m_canTurnOff = true;
        Fire("piece_firebowl", "Fire bowl", wood, 10f, 5000f);
        Fire("fire_pit_eternal", "Eternal fire", wood, 10f, 5000f).m_infiniteFuel = true;

        Add<Smelter>("piece_bathtub", s => { s.m_fuelItem = wood; s.m_maxFuel = 10; });
        Add<Smelter>("smelter", s => Station(s, coal, 20, 10, copperOre, copper));
        Add<Smelter>("blastfurnace", s => Station(s, coal, 20, 10, ironScrap, iron));
        Add<Smelter>("charcoal_kiln", s => Station(s, null, 0, 25, wood, coal));
        Add<Smelter>("piece_FrostKiln", s => Station(s, ice, 25, 0, ice, frozenFuel));
        Add<Smelter>("eitrrefinery", s => Station(s, sap, 20, 20, softTissue, eitr));
        Add<CookingStation>("piece_oven", c => { c.m_useFuel = true; c.m_fuelItem = wood; c.m_secPerFuel = 5000; });
        Add<CookingStation>("piece_FrostFoundry", c => { c.m_useFuel = true; c.m_fuelItem = frozenFuel; c.m_secPerFuel = 5000; });
        Add<ShieldGenerator>("piece_shieldgenerator", g => { g.m_fuelPerDamage = 0.02f; g.m_fuelItems.Add(bones); });
        Add<PrivateArea>("guard_stone", w => w.m_radius = 32f);
        m_prefabs.Add(new GameObject("wood_wall"));
    }

    private static ItemDrop Item(string name) => new GameObject(name).AddComponent<ItemDrop>();

    private Fireplace Fire(string name, string label, ItemDrop fuel, float maxFuel, float secPerFuel) =>
        Add<Fireplace>(name, f => { f.m_name = label; f.m_fuelItem = fuel; f.m_maxFuel = maxFuel; f.m_secPerFuel = secPerFuel; });

    private static void Station(Smelter s, ItemDrop fuel, int maxFuel, int maxOre, ItemDrop from, ItemDrop to)
    {
        s.m_fuelItem = fuel; s.m_maxFuel = maxFuel; s.m_maxOre = maxOre;
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
    }

    private T Add<T>(string name, Action<T> set) where T : Component, new()
    {
        var prefab = new GameObject(name);
        m_prefabs.Add(prefab);
        T component = prefab.AddComponent<T>();
        set(component);
        return component;
    }
}
