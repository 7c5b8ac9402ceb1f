// The host's part, and no more: a dedicated server of the game, with BepInEx loading Everlit, on the
// stand-ins in stubs/. It reads commands from standard input, one a line (the README lists them),
// and runs 20 frames to a second of game time, never waiting for real time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

const float FramesPerSecond = 20f;
// The server's own id, which the objects it puts into the world itself carry.
const long ServerId = 1;
var invariant = CultureInfo.InvariantCulture;

new ZNet(server: true);
new ZNetScene();
new ZDOMan();
// BepInEx's loader puts each plugin on its manager object, which calls the plugin's Awake.
new GameObject("BepInEx_Manager").AddComponent<Everlit.Plugin>();

uint lastId = 0;
int frame = 0;
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0 || word[0].StartsWith("#")) continue;
    try
    {
        switch (word[0])
        {
            case "add" when word.Length == 4 || word.Length == 5:
            {
                long creator = word.Length == 5 ? long.Parse(word[4]) : 0;
                var zdo = Create(ServerId, word);
                if (creator != 0) zdo.Set(ZDOVars.s_creator, creator);
                Console.WriteLine(zdo.m_uid);
                break;
            }
            case "build" when word.Length == 5:
            {
                // The player's game made it under the player's id, and sends it.
                long creator = long.Parse(word[4]);
                var zdo = Create(creator, word);
                zdo.Deserialize(new Dictionary<int, object> { [ZDOVars.s_creator] = creator }, 1);
                Console.WriteLine(zdo.m_uid);
                break;
            }
            case "set" when word.Length >= 4:
            {
                // The player's copy carries the change, with a newer revision.
                var zdo = Find(word[1]);
                var fields = new Dictionary<int, object>(zdo.m_fields)
                    { [word[2].GetStableHashCode()] = Value(string.Join(' ', word.Skip(3))) };
                zdo.Deserialize(fields, zdo.DataRevision + 1);
                break;
            }
            case "destroy" when word.Length == 2:
                ZDOMan.instance.HandleDestroyedZDO(Find(word[1]).m_uid);
                break;
            case "wait" when word.Length == 2:
                for (int n = (int) Math.Round(double.Parse(word[1], invariant) * FramesPerSecond); n > 0; n--)
                    Engine.Frame(++frame / FramesPerSecond);
                break;
            case "show" when word.Length == 1:
                foreach (var zdo in ZDOMan.instance.m_objectsBySector.Where(s => s != null).SelectMany(s => s)
                             .OrderBy(z => z.m_uid.ID))
                {
                    var p = zdo.GetPosition();
                    Console.WriteLine(string.Join(" ", new[] {
                        $"{zdo.m_uid} {StringExtensionMethods.NameOf(zdo.GetPrefab())}",
                        string.Format(invariant, "({0}, {1}, {2}) rev={3}", p.x, p.y, p.z, zdo.DataRevision) }
                        .Concat(zdo.m_fields.Select(f => StringExtensionMethods.NameOf(f.Key) + "="
                            + (f.Value is string s ? $"\"{s}\"" : Convert.ToString(f.Value, invariant))))));
                }
                break;
            default:
                Console.WriteLine("Can't read: " + line);
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is OverflowException || e is KeyNotFoundException)
    {
        Console.WriteLine($"Can't read: {line} ({e.Message})");
    }
}

ZDO Create(long owner, string[] word) => ZDOMan.instance.CreateNewZDO(new ZDOID(owner, ++lastId),
    new Vector3(float.Parse(word[2], invariant), 0f, float.Parse(word[3], invariant)), word[1].GetStableHashCode());

ZDO Find(string id)
{
    string[] part = id.Split(':');
    return part.Length == 2 && ZDOMan.instance.GetZDO(new ZDOID(long.Parse(part[0]), uint.Parse(part[1]))) is ZDO zdo
        ? zdo : throw new KeyNotFoundException("no object " + id);
}

// true or false (kept as 1 or 0, as the game keeps a bool), a whole number, a number with a point, or text.
object Value(string text) =>
    bool.TryParse(text, out bool b) ? (b ? 1 : 0)
    : int.TryParse(text, NumberStyles.Integer, invariant, out int i) ? i
    : float.TryParse(text, NumberStyles.Float, invariant, out float f) ? f
    : (object) text;
