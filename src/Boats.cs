/*
 * Tracks ships per world and shows each one as a map pin with a drawn boat icon. Ship.Awake adds
 * every ship to Loaded. Each Tick reads position and name from the loaded ships into Known, keyed
 * by the ZDO uid string, and moves their pins. Once a second, Housekeeping re-adds pins the map
 * has lost and forgets boats whose spot the player stands near while no ship is loaded there.
 * Changes mark _dirty, and Save writes them at most every ten seconds as "world|id|x|y|z|name"
 * lines. Lines for other worlds are kept unchanged in the file. When the Minimap instance or the
 * world name changes, Load saves and then reloads. A ZNetScene.Destroy prefix forgets destroyed
 * ships.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PlayerColorCompassAndQuickPinTweaks
{
    // Remembers the ships seen in each world, in a file beside the config, and shows
    // them as map pins.
    internal static class Boats
    {
        private sealed class Boat
        {
            public string Id;     // ZDO uid, "userID:id"
            /// <summary>
            /// Synthetic key made by MakeKey from the ZDO uid; it is what TryGetKey hands out for
            /// the boat's pin.
            /// </summary>
            public long Key;
            public string Name;
            public Vector3 Pos;
            public Ship Ship;     // the loaded object, while it is loaded
            public Minimap.PinData Pin;
        }

        private static readonly List<Ship> Loaded = new List<Ship>();
        private static readonly Dictionary<string, Boat> Known = new Dictionary<string, Boat>();
        /// <summary>
        /// Lines from the store file that belong to other worlds, kept as read so that Save can
        /// write them back.
        /// </summary>
        private static readonly HashSet<string> OtherWorldLines = new HashSet<string>();
        /// <summary>
        /// Links each boat pin to its boat's key so other code can tell boat pins apart from
        /// ordinary ones.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, long> KeyOfPin = new Dictionary<Minimap.PinData, long>();
        /// <summary>
        /// Gives access to the map's private pin list, so code can check whether a pin is still on
        /// the map.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private static Minimap _map;
        private static string _world;
        private static float _loadedAt;
        private static float _nextCheck;
        private static bool _dirty;
        private static float _nextSave;
        private static Sprite _icon;

        private static string StorePath => Path.Combine(Paths.ConfigPath, "PlayerColorCompass.boats.txt");

        /// <summary>
        /// Gives false for null pins and for pins that are not boat pins; the Count check skips the
        /// lookup when no boat pins exist.
        /// </summary>
        internal static bool TryGetKey(Minimap.PinData pin, out long key)
        {
            key = 0;
            return pin != null && KeyOfPin.Count > 0 && KeyOfPin.TryGetValue(pin, out key);
        }

        private static long MakeKey(ZDOID id)
        {
            // Sets the top bit and places the low 30 bits of the user id above the 32-bit serial;
            // user 5 and serial 7 give 0x8000000500000007.
            return unchecked((long)0x8000000000000000) | ((id.UserID & 0x3fffffffL) << 32) | id.ID;
        }

        /// <summary>
        /// Draws the 64x64 icon once and caches it: a hull that widens going up, a pennant, and a
        /// mast. Later layers win, so the mast is drawn over the sail and the sail over the wood.
        /// </summary>
        private static Sprite Icon()
        {
            if (_icon != null)
                return _icon;
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var wood = new Color(0.78f, 0.55f, 0.28f, 1f);
            var sail = new Color(0.95f, 0.93f, 0.85f, 1f);
            var ink = new Color(0.12f, 0.08f, 0.04f, 1f);
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var c = Color.clear;
                    var dx = x - (size - 1) / 2f;
                    var body = y >= 12 && y <= 30 && Mathf.Abs(dx) <= 8f + (y - 12) * 1.05f;
                    var pennant = y >= 33 && y <= 58 && dx >= 1.5f && dx <= 4f + (58 - y) * 0.85f && dx <= 22f - (y - 33) * 0.62f + 2f;
                    var mast = Mathf.Abs(dx) <= 1.5f && y >= 30 && y <= 60;
                    if (body) c = wood;
                    if (pennant) c = sail;
                    if (mast) c = ink;
                    pixels[y * size + x] = c;
                }
            }
            // Each transparent pixel with an opaque pixel to its left, right, above or below
            // becomes ink. It reads the unoutlined copy so the outline stays one pixel wide, and
            // it skips the edge rows and columns so every neighbour stays inside the array.
            var outlined = (Color[])pixels.Clone();
            for (var y = 1; y < size - 1; y++)
            {
                for (var x = 1; x < size - 1; x++)
                {
                    if (pixels[y * size + x].a >= 0.5f)
                        continue;
                    if (pixels[y * size + x - 1].a > 0.5f || pixels[y * size + x + 1].a > 0.5f
                        || pixels[(y - 1) * size + x].a > 0.5f || pixels[(y + 1) * size + x].a > 0.5f)
                        outlined[y * size + x] = ink;
                }
            }
            texture.SetPixels(outlined);
            texture.Apply();
            _icon = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return _icon;
        }

        private static void Forget(string id)
        {
            if (!Known.TryGetValue(id, out var boat))
                return;
            RemovePin(boat);
            Known.Remove(id);
            _dirty = true;
        }

        private static void RemovePin(Boat boat)
        {
            if (boat.Pin == null)
                return;
            KeyOfPin.Remove(boat.Pin);
            // The map is only asked to remove the pin while its pin list still holds it.
            if (_map != null && PinsRef(_map).Contains(boat.Pin))
                _map.RemovePin(boat.Pin);
            boat.Pin = null;
        }

        private static void ClearPins()
        {
            foreach (var boat in Known.Values)
                RemovePin(boat);
            KeyOfPin.Clear();
        }

        internal static void Tick()
        {
            var map = Minimap.instance;
            if (map == null || ZNet.instance == null || !Player.m_localPlayer)
                return;

            if (!Plugin.ShowBoats.Value)
            {
                // Only the pins are dropped; Known is kept, so when the option is turned back on,
                // Housekeeping re-adds the pins.
                if (Known.Count > 0 && _map != null)
                    ClearPins();
                return;
            }

            // A new map object or a different world name means a new session, so the store is
            // re-read.
            if (map != _map || _world != ZNet.instance.GetWorldName())
                Load(map);

            // Walks backwards so that RemoveAt does not skip the entry after a destroyed ship.
            for (var i = Loaded.Count - 1; i >= 0; i--)
            {
                var ship = Loaded[i];
                if (ship == null)
                {
                    Loaded.RemoveAt(i);
                    continue;
                }
                var nview = ship.GetComponent<ZNetView>();
                var zdo = nview ? nview.GetZDO() : null;
                if (zdo == null)
                    continue;
                var id = zdo.m_uid.ToString();
                if (!Known.TryGetValue(id, out var boat))
                {
                    var piece = ship.GetComponent<Piece>();
                    // Uses the localized piece name, or failing that the object name without
                    // Unity's "(Clone)" suffix.
                    var name = piece && !string.IsNullOrEmpty(piece.m_name)
                        ? Localization.instance.Localize(piece.m_name)
                        : ship.name.Replace("(Clone)", "");
                    boat = new Boat { Id = id, Key = MakeKey(zdo.m_uid), Name = name };
                    Known[id] = boat;
                    _dirty = true;
                }
                boat.Ship = ship;
                // Only a move of more than one unit marks a save, but the stored position is still
                // updated every frame.
                if ((boat.Pos - ship.transform.position).sqrMagnitude > 1f)
                    _dirty = true;
                boat.Pos = ship.transform.position;
            }

            foreach (var boat in Known.Values)
            {
                if (boat.Ship == null && boat.Pin != null && boat.Pin.m_pos != boat.Pos)
                    boat.Pin.m_pos = boat.Pos;
                if (boat.Ship != null && boat.Pin != null)
                    boat.Pin.m_pos = boat.Pos;
            }

            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 1f;
                Housekeeping(map);
            }
            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + 10f;
                Save();
            }
        }

        private static void Housekeeping(Minimap map)
        {
            var p = Player.m_localPlayer.transform.position;
            List<string> gone = null;
            var pins = PinsRef(map);
            // Boats found gone are only collected here, because Forget removes them from Known
            // while it is being enumerated.
            foreach (var boat in Known.Values)
            {
                if (boat.Ship == null)
                {
                    var dx = p.x - boat.Pos.x;
                    var dz = p.z - boat.Pos.z;
                    // A boat that is not loaded while the player stands near its spot is gone;
                    // not judged in the first seconds after loading a world.
                    if (Time.time - _loadedAt > 20f && dx * dx + dz * dz < 40f * 40f)
                        (gone ??= new List<string>()).Add(boat.Id);
                }
                // Put back a pin that is missing from the map.
                if (boat.Pin == null || !pins.Contains(boat.Pin))
                {
                    if (boat.Pin != null)
                        KeyOfPin.Remove(boat.Pin);
                    // The pin gets the drawn icon and is registered in KeyOfPin, so TryGetKey can
                    // find it.
                    boat.Pin = map.AddPin(boat.Pos, Minimap.PinType.None, boat.Name, false, false, 0L, default(PlatformUserID));
                    boat.Pin.m_icon = Icon();
                    KeyOfPin[boat.Pin] = boat.Key;
                }
            }
            if (gone != null)
                foreach (var id in gone)
                    Forget(id);
        }

        /// <summary>
        /// Saves pending changes while _world and OtherWorldLines still describe the previous
        /// world, then clears all state and reads the file again for the current world.
        /// </summary>
        private static void Load(Minimap map)
        {
            if (_dirty)
                Save();
            if (_map != null)
                ClearPins();
            Known.Clear();
            OtherWorldLines.Clear();
            KeyOfPin.Clear();
            // Loaded is kept across a reload because ships may already have woken; only destroyed
            // entries are dropped.
            Loaded.RemoveAll(s => s == null);
            _map = map;
            _world = ZNet.instance.GetWorldName();
            _loadedAt = Time.time;
            _dirty = false;
            try
            {
                if (!File.Exists(StorePath))
                    return;
                foreach (var line in File.ReadAllLines(StorePath))
                {
                    // Lines with fewer than six fields are skipped; fields after the sixth are
                    // ignored.
                    var parts = line.Split('|');
                    if (parts.Length < 6)
                        continue;
                    if (parts[0] != _world)
                    {
                        OtherWorldLines.Add(line);
                        continue;
                    }
                    if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                        || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                        || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                        || !TryParseId(parts[1], out var id))
                        continue;
                    // A read boat has no Ship and no pin yet; the next Housekeeping adds its pin.
                    Known[parts[1]] = new Boat { Id = parts[1], Key = MakeKey(id), Name = parts[5], Pos = new Vector3(x, y, z) };
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the remembered boats: " + e.Message);
            }
        }

        /// <summary>
        /// Parses "user:serial"; "12345:678" gives ZDOID(12345, 678), and any other number of parts
        /// fails.
        /// </summary>
        private static bool TryParseId(string text, out ZDOID id)
        {
            id = ZDOID.None;
            var parts = text.Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], out var user) || !uint.TryParse(parts[1], out var serial))
                return false;
            id = new ZDOID(user, serial);
            return true;
        }

        private static void Save()
        {
            _dirty = false;
            try
            {
                // The other worlds' lines are written first, unchanged, followed by this world's
                // boats.
                var lines = new List<string>(OtherWorldLines);
                foreach (var boat in Known.Values)
                    lines.Add(string.Join("|",
                        _world,
                        boat.Id,
                        boat.Pos.x.ToString("R", CultureInfo.InvariantCulture),
                        boat.Pos.y.ToString("R", CultureInfo.InvariantCulture),
                        boat.Pos.z.ToString("R", CultureInfo.InvariantCulture),
                        boat.Name.Replace('|', '_')));
                File.WriteAllLines(StorePath, lines.ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save the remembered boats: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Ship), "Awake")]
        private static class Ship_Awake_Patch
        {
            /// <summary>
            /// Every ship that wakes is queued here; Tick reads it later, once its ZDO can be
            /// checked.
            /// </summary>
            private static void Postfix(Ship __instance)
            {
                Loaded.Add(__instance);
            }
        }

        // A destroyed ship is forgotten, together with its pin.
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        private static class ZNetScene_Destroy_Patch
        {
            /// <summary>
            /// Only objects that carry a Ship are looked up, and nothing is done while no boats are
            /// known.
            /// </summary>
            private static void Prefix(GameObject go)
            {
                if (!go || Known.Count == 0)
                    return;
                var view = go.GetComponent<Ship>() ? go.GetComponent<ZNetView>() : null;
                var zdo = view ? view.GetZDO() : null;
                if (zdo != null)
                    Forget(zdo.m_uid.ToString());
            }
        }
    }
}
