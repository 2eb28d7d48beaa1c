/*
 * Keeps the placed map pins of all players in a world in step through the server, and adds a local
 * "tracked" state that is drawn as a ring behind a pin. Local edits caught by the Minimap patches
 * (a new pin, a rename, a removal, a check mark) go through Send. A client forwards each edit to
 * the server, which records it in a per-world store file and relays it to the other peers; their
 * RPC handlers apply it with _remote set so it is not sent again. On joining, SendHelloWhenReady
 * sends the client's pins, and HandleHello merges them unless the world's replace rule is on, then
 * answers with a snapshot that ApplySnapshot uses to add missing pins and drop removed ones. Pin
 * colours travel the same way under their own RPC, keyed by type and rounded x/z. Tick drives the
 * queued re-announcements, the delayed store saves, the hello and the tint publishing.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PlayerColorCompassAndQuickPinTweaks
{
    internal static class Pins
    {
        /// <summary>
        /// ZNet_OnNewConnection_Patch registers each name on every connection, so sender and
        /// receiver must use the same strings. Add and Rename carry type, position and name, Remove
        /// carries type and position only, Check carries a bool, and ForceSync and SendAll carry no
        /// arguments.
        /// </summary>
        private const string AddRpc     = "PCC_PinAdd";
        private const string RemoveRpc  = "PCC_PinRemove";
        private const string RenameRpc  = "PCC_PinRename";
        private const string CheckRpc   = "PCC_PinCheck";
        private const string ForceSyncRpc = "PCC_PinForceSync";
        private const string SendPinsRpc  = "PCC_PinSendAll";
        /// <summary>
        /// Used as the GameObject name of every ring that CreateGlass makes.
        /// </summary>
        private const string GlassName = "PCC_Star";

        // pins applied from incoming RPCs must not be shared again
        private static bool _remote;

        /// <summary>
        /// Carries a pin colour as the '#'-less RRGGBB text made by HexOf, with the same type and
        /// position arguments as the other pin RPCs.
        /// </summary>
        private const string TintRpc = "PCC_PinTint";
        /// <summary>
        /// Colour per PinKey. ShareTint fills it from this player's presets, and RPC_Tint,
        /// HandleHello and ApplySnapshot fill it from the server. TintOf checks it before the
        /// presets, and it is cleared whenever a new hello is sent.
        /// </summary>
        private static readonly Dictionary<string, Color> SharedTints = new();
        /// <summary>
        /// Last QuickPin.TintVersion seen by PublishTints. The -1 start makes the first call
        /// schedule a pass unless the version itself is -1.
        /// </summary>
        private static int _tintSeen = -1;
        /// <summary>
        /// Unscaled time after which the scheduled tint pass may run; _tintPending says whether
        /// such a pass is waiting.
        /// </summary>
        private static float _tintAt;
        private static bool _tintPending;
        /// <summary>
        /// World whose tracked pins are in Tracked. It starts null, so the first EnsureLoaded
        /// always reads the file, even when the world name comes back as "".
        /// </summary>
        private static string _world;

        /// <summary>
        /// Builds a new list on each call, so callers can change the map while they walk it. The
        /// list is empty when no minimap exists.
        /// </summary>
        internal static List<Minimap.PinData> SharedPins()
        {
            List<Minimap.PinData> shared = new();
            Minimap map = Minimap.instance;
            if (map != null)
                foreach (Minimap.PinData pin in PinsRef(map))
                    if (IsShared(pin)) shared.Add(pin);
            return shared;
        }

        /// <summary>
        /// Lookup order is the colour recorded for the pin's key, then the QuickPin preset matching
        /// its name and type, then white. Pins that are not shared always get white.
        /// </summary>
        internal static Color TintOf(Minimap.PinData pin)
        {
            if (pin == null || !IsShared(pin)) return Color.white;
            if (SharedTints.TryGetValue(PinKey((int)pin.m_type, pin.m_pos), out Color c)) return c;
            return QuickPin.TryGetTint(pin.m_name, (int)pin.m_type, out Color presetTint)
                       ? presetTint : Color.white;
        }

        /// <summary>
        /// ToHtmlStringRGB gives six uppercase hex digits and drops alpha, so every shared tint is
        /// fully opaque.
        /// </summary>
        private static string HexOf(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Rejects empty text and anything longer than 8 characters before parsing with a '#'
        /// added, so "FF8000" parses and "#FF8000" would become "##FF8000" and fail. Callers use c
        /// only when this returns true.
        /// </summary>
        private static bool TryHex(string hex, out Color c)
        {
            c = Color.white;
            return !string.IsNullOrEmpty(hex) && hex.Length <= 8 &&
                   ColorUtility.TryParseHtmlString("#" + hex, out c);
        }

        // Remembers a tinted pin's colour and tells the server.
        internal static void ShareTint(int type, Vector3 pos, string name)
        {
            // A pin whose name matches no preset records and sends nothing, and any colour already
            // held for its key is left as it is.
            if (!QuickPin.TryGetTint(name, type, out Color color)) return;
            string key = PinKey(type, pos);
            // Duplicate check: the same colour for the same key is neither stored again nor sent
            // again, so PublishTints can call this for every pin cheaply.
            if (SharedTints.TryGetValue(key, out Color old) && old == color) return;
            SharedTints[key] = color;
            // The colour is kept locally even when sharing is off, so the player's own map still
            // shows it.
            if (ColorSync.SharePinsEffective)
                Send(TintRpc, type, pos, HexOf(color));
        }

        /// <summary>
        /// Runs on the server, which stores and relays the colour, and on clients, which only
        /// record it. The type check and hex parse drop malformed input before either happens.
        /// </summary>
        private static void RPC_Tint(ZRpc rpc, int type, Vector3 pos, string hex)
        {
            if (!IsPlacedType((Minimap.PinType)type) || !TryHex(hex, out Color color)) return;
            // Normalises the spelling, so "ff8000" from a peer becomes "FF8000" in the store and
            // in every relay.
            hex = HexOf(color);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                StoreUpdate(TintRpc, type, pos, hex);
                Relay(rpc, TintRpc, type, pos, hex);
            }
            if (ColorSync.SharePinsEffective) SharedTints[PinKey(type, pos)] = color;
        }

        /// <summary>
        /// Debounced: each new TintVersion pushes the deadline one second ahead. About a second
        /// after the last change, every shared pin's colour is offered to ShareTint, which sends
        /// only the changed ones.
        /// </summary>
        private static void PublishTints()
        {
            if (QuickPin.TintVersion != _tintSeen)
            {
                _tintSeen = QuickPin.TintVersion;
                _tintAt = Time.unscaledTime + 1f;
                _tintPending = true;
            }
            // Waits with the pass still pending until a map, a network session and a local player
            // all exist.
            if (!_tintPending || Time.unscaledTime < _tintAt ||
                Minimap.instance == null || ZNet.instance == null ||
                Player.m_localPlayer == null) return;
            _tintPending = false;
            foreach (Minimap.PinData pin in SharedPins())
                ShareTint((int)pin.m_type, pin.m_pos, pin.m_name);
        }

        /// <summary>
        /// Changes a pin's type or name by removing it and adding a fresh pin at the same spot,
        /// keeping its check mark. The network is then told in the least steps that keep every
        /// peer's key right.
        /// </summary>
        internal static void Retarget(Minimap.PinData pin, int newType, string newName)
        {
            Minimap map = Minimap.instance;
            if (map == null || pin == null || !IsPlacedType((Minimap.PinType)newType)) return;
            newName = CleanName(newName);
            int oldType = (int)pin.m_type;
            Vector3 pos = pin.m_pos;
            bool isChecked = pin.m_checked;

            // With _remote set, the RemovePin patch sends no RemoveRpc, leaves the tracked set
            // alone and keeps the tint entry. The finally block clears the flag even if RemovePin
            // throws.
            _remote = true;
            try { map.RemovePin(pin); }
            finally { _remote = false; }
            // Saved, with owner 0 and a placed type, so the new pin passes IsShared and is synced
            // from now on.
            map.AddPin(pos, (Minimap.PinType)newType, newName, true, isChecked, 0L,
                       default(Splatform.PlatformUserID));
            // PinKey includes the type, so after a type change the old key's colour is dropped,
            // and ShareTint below records one under the new key.
            if (newType != oldType) SharedTints.Remove(PinKey(oldType, pos));

            if (!ColorSync.SharePinsEffective) return;
            // A same-type change keeps the key, so a rename is enough. A type change moves the pin
            // to a new key, so peers must drop the old entry, add the new one and get the check
            // mark again.
            if (newType == oldType)
            {
                Send(RenameRpc, oldType, pos, newName);
            }
            else
            {
                Send(RemoveRpc, oldType, pos);
                Send(AddRpc, newType, pos, newName);
                if (isChecked) Send(CheckRpc, newType, pos, true);
            }
            ShareTint(newType, pos, newName);
        }

        /// <summary>
        /// Returns false without adding when there is no map, when the type is not a placed icon,
        /// or when a shared pin of the same type already lies within 3 units on the XZ plane.
        /// </summary>
        internal static bool CreatePlaced(Vector3 pos, int type, string name)
        {
            Minimap map = Minimap.instance;
            if (map == null || !IsPlacedType((Minimap.PinType)type)) return false;
            name = CleanName(name);
            foreach (Minimap.PinData p in PinsRef(map))
                if (IsShared(p) && (int)p.m_type == type && Utils.DistanceXZ(p.m_pos, pos) < 3f)
                    return false;
            map.AddPin(pos, (Minimap.PinType)type, name, true, false, 0L,
                       default(Splatform.PlatformUserID));
            if (ColorSync.SharePinsEffective) Send(AddRpc, type, pos, name);
            ShareTint(type, pos, name);
            return true;
        }

        /// <summary>
        /// Only saved, ownerless pins of the five placed icon types take part in sharing.
        /// Everything else, including the type-None pins handled in ClickWorldPin, stays local.
        /// </summary>
        private static bool IsShared(Minimap.PinData pin) =>
            pin != null && pin.m_save && pin.m_ownerID == 0 && IsPlacedType(pin.m_type);

        // Icon types sent to the shared map. Death markers and ping circles stay local.
        private static bool IsPlacedType(Minimap.PinType type) =>
            type == Minimap.PinType.Icon3 || type == Minimap.PinType.Icon0 ||
            type == Minimap.PinType.Icon1 || type == Minimap.PinType.Icon2 ||
            type == Minimap.PinType.Icon4;

        /// <summary>
        /// Matches on type and an XZ distance under 1 unit and returns the first hit. Its tolerance
        /// is tighter than the 3-unit duplicate check in CreatePlaced.
        /// </summary>
        private static Minimap.PinData Find(Minimap map, int type, Vector3 pos)
        {
            foreach (Minimap.PinData pin in PinsRef(map))
                if (IsShared(pin) && (int)pin.m_type == type && Utils.DistanceXZ(pin.m_pos, pos) < 1f)
                    return pin;
            return null;
        }

        /// <summary>
        /// '|' and line breaks would split the '|'-separated, one-line-per-record store and tracked
        /// files, so they become spaces. The result is cut to 60 characters: a 75-character name
        /// keeps its first 60. Null or empty gives "".
        /// </summary>
        private static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            name = name.Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');
            name = name.Replace('|', ' ').Replace('\n', ' ').Replace('\r', ' ');
            return name.Length <= 60 ? name : name.Substring(0, 60);
        }

        // a client sends to the server; the server keeps the list and forwards it to every other client
        private static void Send(string rpc, params object[] args)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            if (net.IsServer())
            {
                // The server's own edits skip the RPC handlers, which clean names, so Add and
                // Rename names are cleaned here. args[2] is a string only for those two calls.
                if (rpc == AddRpc || rpc == RenameRpc) args[2] = CleanName((string)args[2]);
                StoreUpdate(rpc, args);
                // A null 'except' makes Relay send to every peer, since the server's own change
                // has no sender to skip.
                Relay(null, rpc, args);
            }
            else
            {
                // A client with no server connection sends nothing and gets no error.
                net.GetServerRPC()?.Invoke(rpc, args);
            }
        }

        /// <summary>
        /// Sends to each connected peer that has an RPC object, except the one the change came
        /// from, which already has it.
        /// </summary>
        private static void Relay(ZRpc except, string rpc, params object[] args)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_rpc != null && peer.m_rpc != except)
                    peer.m_rpc.Invoke(rpc, args);
        }

        /// <summary>
        /// The server stores and relays before applying, so other peers hear of the pin even if
        /// this host has no minimap or has sharing switched off.
        /// </summary>
        private static void RPC_Add(ZRpc rpc, int type, Vector3 pos, string name)
        {
            if (!IsPlacedType((Minimap.PinType)type)) return;
            name = CleanName(name);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                StoreUpdate(AddRpc, type, pos, name);   // late joiners should see it too
                Relay(rpc, AddRpc, type, pos, name);
            }
            ApplyAdd(type, pos, name);
        }

        /// <summary>
        /// On the server, StoreUpdate records a tombstone for the key, so a client that still has
        /// the pin cannot bring it back through its hello.
        /// </summary>
        private static void RPC_Remove(ZRpc rpc, int type, Vector3 pos)
        {
            if (!IsPlacedType((Minimap.PinType)type)) return;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                StoreUpdate(RemoveRpc, type, pos);
                Relay(rpc, RemoveRpc, type, pos);
            }
            ApplyRemove(type, pos);
        }

        /// <summary>
        /// Cleans the name again because it came from a peer. A rename for a key the server does
        /// not know is stored as a new pin.
        /// </summary>
        private static void RPC_Rename(ZRpc rpc, int type, Vector3 pos, string name)
        {
            if (!IsPlacedType((Minimap.PinType)type)) return;
            name = CleanName(name);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                StoreUpdate(RenameRpc, type, pos, name);
                Relay(rpc, RenameRpc, type, pos, name);
            }
            ApplyRename(type, pos, name);
        }

        /// <summary>
        /// On the server, StoreUpdate changes only pins it already stores. Locally the mark is set
        /// only on a pin found within 1 unit, and no pin is created.
        /// </summary>
        private static void RPC_Check(ZRpc rpc, int type, Vector3 pos, bool isChecked)
        {
            if (!IsPlacedType((Minimap.PinType)type)) return;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                StoreUpdate(CheckRpc, type, pos, isChecked);
                Relay(rpc, CheckRpc, type, pos, isChecked);
            }
            Minimap map = Minimap.instance;
            if (map == null || !ColorSync.SharePinsEffective) return;
            Minimap.PinData pin = Find(map, type, pos);
            if (pin != null) pin.m_checked = isChecked;
        }

        /// <summary>
        /// Does nothing when a matching pin is already there, so a relayed copy of the player's own
        /// pin, or a repeated add, does not double it.
        /// </summary>
        private static void ApplyAdd(int type, Vector3 pos, string name, bool isChecked = false)
        {
            Minimap map = Minimap.instance;
            if (map == null || !ColorSync.SharePinsEffective || Find(map, type, pos) != null) return;
            map.AddPin(pos, (Minimap.PinType)type, name, true, isChecked, 0L,
                       default(Splatform.PlatformUserID));
        }

        /// <summary>
        /// The tint is dropped before the pin is removed. _remote keeps the RemovePin patch from
        /// echoing the removal back to the server.
        /// </summary>
        private static void ApplyRemove(int type, Vector3 pos)
        {
            Minimap map = Minimap.instance;
            if (map == null || !ColorSync.SharePinsEffective) return;
            Minimap.PinData pin = Find(map, type, pos);
            if (pin == null) return;
            SharedTints.Remove(PinKey(type, pos));
            _remote = true;
            try { map.RemovePin(pin); }
            finally { _remote = false; }
        }

        /// <summary>
        /// The game offers no rename call here, so the pin is removed and added again with its
        /// check mark. If no pin is found it is simply added, as the server's store does.
        /// </summary>
        private static void ApplyRename(int type, Vector3 pos, string name)
        {
            Minimap map = Minimap.instance;
            if (map == null || !ColorSync.SharePinsEffective) return;
            Minimap.PinData pin = Find(map, type, pos);
            bool wasChecked = pin != null && pin.m_checked;
            if (pin != null)
            {
                _remote = true;
                try { map.RemovePin(pin); }
                finally { _remote = false; }
            }
            map.AddPin(pos, (Minimap.PinType)type, name, true, wasChecked, 0L,
                       default(Splatform.PlatformUserID));
        }

        /// <summary>
        /// Tracked holds the packed position keys of this world's tracked pins. OtherWorlds holds
        /// the file's lines for other worlds word for word, so saving does not lose them.
        /// </summary>
        private static readonly HashSet<long> Tracked = new();
        private static readonly HashSet<string> OtherWorlds = new();

        /// <summary>
        /// Lives in the BepInEx config folder. Each line is "world|x|z" with x and z as rounded
        /// whole numbers.
        /// </summary>
        private static string TrackedPath =>
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PlayerColorCompass.tracked.txt");

        /// <summary>
        /// Boats.TryGetKey supplies the key when it has one; otherwise rounded x goes in the high
        /// 32 bits and rounded z in the low 32. Example: x 10.4 and z -3 give (10 &lt;&lt; 32) |
        /// 0xFFFFFFFD, and SaveTracked turns the low half back into -3.
        /// </summary>
        private static long Key(Minimap.PinData pin)
        {
            if (Boats.TryGetKey(pin, out long boatKey)) return boatKey;
            return ((long)Mathf.RoundToInt(pin.m_pos.x) << 32) | (uint)Mathf.RoundToInt(pin.m_pos.z);
        }

        /// <summary>
        /// Reloads only when the world name changes. Sets are cleared first, so a missing file or a
        /// read error leaves this world with nothing tracked and other worlds with nothing kept.
        /// </summary>
        private static void EnsureLoaded()
        {
            string world = ZNet.instance?.GetWorldName() ?? "";
            if (world == _world) return;
            _world = world;
            Tracked.Clear();
            OtherWorlds.Clear();
            try
            {
                if (!System.IO.File.Exists(TrackedPath)) return;
                foreach (string line in System.IO.File.ReadAllLines(TrackedPath))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length < 3) continue;
                    // the two trailing fields stay numeric even if the name holds '|'
                    if (!int.TryParse(parts[parts.Length - 2], out int x) ||
                        !int.TryParse(parts[parts.Length - 1], out int z)) continue;
                    // The world is whatever is left after cutting the two numbers and their two
                    // separators. "My|World|12|-5" is 14 characters; 14 - 2 - 2 - 2 = 8 leaves
                    // "My|World".
                    if (line.Substring(0, line.Length - parts[parts.Length - 2].Length -
                                      parts[parts.Length - 1].Length - 2) == world)
                        Tracked.Add(((long)x << 32) | (uint)z);
                    else
                        OtherWorlds.Add(line);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the tracked pins: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file: other worlds' lines first, then one line per key of this world.
        /// A write error is logged and the sets stay as they are in memory.
        /// </summary>
        private static void SaveTracked()
        {
            try
            {
                List<string> lines = new(OtherWorlds);
                foreach (long key in Tracked)
                    lines.Add(_world + "|" + (int)(key >> 32) + "|" + (int)(key & 0xFFFFFFFFL));
                System.IO.File.WriteAllLines(TrackedPath, lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save the tracked pins: " + e.Message); }
        }

        /// <summary>
        /// The Count check skips building a key, and the Boats lookup behind it, for every pin on
        /// every map update while nothing is tracked.
        /// </summary>
        internal static bool IsTracked(Minimap.PinData pin)
        {
            EnsureLoaded();
            return Tracked.Count > 0 && pin != null && Tracked.Contains(Key(pin));
        }

        /// <summary>
        /// HashSet Add and Remove return false when nothing changed, so the file is written only
        /// when the set really changed.
        /// </summary>
        private static void SetTracked(Minimap.PinData pin, bool on)
        {
            EnsureLoaded();
            if (pin == null || !(on ? Tracked.Add(Key(pin)) : Tracked.Remove(Key(pin)))) return;
            SaveTracked();
        }

        /// <summary>
        /// Projects p onto segment ab, clamps the projection to the segment, and measures to that
        /// point. Example: a (0,0), b (10,0), p (15,3) gives t 1.5 clamped to 1 and a distance of
        /// about 5.83.
        /// </summary>
        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Built once and cached in _glass: a 128×128 ring with a short stem, drawn pixel by pixel
        /// with the fill and edge colours taken from the game's own pin icons.
        /// </summary>
        internal static Sprite GlassSprite
        {
            get
            {
                if (_glass) return _glass;
                // bright, dark rim so it reads on light and dark terrain alike
                SamplePinColors(out Color fill, out Color edge);
                Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                // Centre of the pixel grid, so the ring is symmetric. The stem runs along (1,-1),
                // which points down and right because texture rows count upward, from radius 42 to
                // 70, just outside the ring.
                Vector2 c = new Vector2(63.5f, 63.5f);
                Vector2 dir = new Vector2(1f, -1f).normalized;
                Vector2 stemA = c + dir * 42f;
                Vector2 stemB = c + dir * 70f;
                for (int py = 0; py < 128; py++)
                    for (int px = 0; px < 128; px++)
                    {
                        Vector2 p = new Vector2(px, py);
                        // Distance from the ring's centre line at radius 41. Pixels within 2.5 of
                        // the ring, or 3.5 of the stem, get the fill; those out to 4 and 5 get the
                        // edge colour; the rest stay transparent.
                        float ringDist = Mathf.Abs(Vector2.Distance(p, c) - 41f);
                        float stemDist = DistanceToSegment(p, stemA, stemB);
                        Color pixel = Color.clear;
                        if (ringDist <= 2.5f || stemDist <= 3.5f)
                        {
                            // Shades the fill from 1 at the upper left to 0.82 at the lower right.
                            // A pixel at (104, 63.5) gives 40.5/142 + 0.5 ≈ 0.785, so shade ≈
                            // 0.86.
                            float shade = Mathf.Lerp(1f, 0.82f, Mathf.Clamp01((px - c.x - (py - c.y)) / 142f + 0.5f));
                            pixel = new Color(fill.r * shade, fill.g * shade, fill.b * shade, 1f);
                        }
                        else if (ringDist <= 4f || stemDist <= 5f)
                            pixel = edge;
                        tex.SetPixel(px, py, pixel);
                    }
                // Apply uploads the pixels written by SetPixel to the GPU. Without it the sprite
                // would show the texture's uninitialised contents.
                tex.Apply();
                _glass = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
                return _glass;
            }
        }

        private static Sprite _glass;

        /// <summary>
        /// White leaves the sprite's own colours unchanged when the Image multiplies by it.
        /// </summary>
        internal static readonly Color GlassColor = Color.white;

        // The fill comes from the brightest pixels of the game's pin icons, the edge from the darkest;
        // plain white on a dark rim when they cannot be read.
        private static void SamplePinColors(out Color fill, out Color edge)
        {
            // Defaults used whenever sampling returns early or throws: a white fill and a black
            // edge at 0.8 alpha.
            fill = Color.white;
            edge = new Color(0f, 0f, 0f, 0.8f);
            try
            {
                Minimap map = Minimap.instance;
                if (map == null) return;
                List<float> lights = new();
                List<Color> kept = new();
                // copying to a temporary render texture first works with every texture format
                Dictionary<Texture2D, RenderTexture> copies = new();
                // The active render texture is saved here and restored in the finally block, so
                // rendering elsewhere keeps its target even if a read fails.
                RenderTexture previous = RenderTexture.active;
                try
                {
                    foreach (Minimap.PinType type in new[]
                    { Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2,
                      Minimap.PinType.Icon3, Minimap.PinType.Icon4 })
                    {
                        Sprite sprite = map.m_icons.Find(s => s.m_name == type).m_icon;
                        if (sprite == null || sprite.texture == null) continue;
                        Texture2D src = sprite.texture;
                        if (!copies.TryGetValue(src, out RenderTexture rt))
                        {
                            rt = RenderTexture.GetTemporary(src.width, src.height, 0);
                            Graphics.Blit(src, rt);
                            copies[src] = rt;
                        }
                        RenderTexture.active = rt;
                        Rect r = sprite.textureRect;
                        // ReadPixels copies the sprite's rectangle from the active render texture
                        // into a plain RGBA32 texture, whose pixels can then be read on the CPU.
                        Texture2D readable = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                        readable.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
                        foreach (Color p in readable.GetPixels())
                            if (p.a > 0.9f)
                            {
                                kept.Add(p);
                                // Brightness uses the Rec. 601 luma weights, 0.299 R + 0.587 G +
                                // 0.114 B, to rank the kept pixels.
                                lights.Add(p.r * 0.299f + p.g * 0.587f + p.b * 0.114f);
                            }
                        UnityEngine.Object.Destroy(readable);
                    }
                }
                finally
                {
                    RenderTexture.active = previous;
                    foreach (RenderTexture rt in copies.Values)
                        RenderTexture.ReleaseTemporary(rt);
                }
                // With fewer than 50 usable pixels the sample is treated as too small, and the
                // defaults stay.
                if (kept.Count < 50) return;
                int[] order = new int[kept.Count];
                for (int i = 0; i < order.Length; i++) order[i] = i;
                // Sorts indices rather than colours, so the brightness list and the colour list
                // stay paired.
                Array.Sort(order, (a, b) => lights[a].CompareTo(lights[b]));
                // Fill is the average of the brightest 30% and edge the average of the darkest
                // 15%. With 1000 pixels, fill averages ranks 700–999 and edge ranks 0–149.
                fill = Average(kept, order, (int)(order.Length * 0.7f), order.Length);
                edge = Average(kept, order, 0, Mathf.Max(1, (int)(order.Length * 0.15f)));
                fill.a = 1f;
                edge.a = 0.9f;
                Plugin.Log.LogInfo("Pin glass colours taken from the game's pins: fill " +
                    ColorUtility.ToHtmlStringRGB(fill) + ", edge " + ColorUtility.ToHtmlStringRGB(edge));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the pin pictures, using plain white: " + e.Message);
            }
        }

        /// <summary>
        /// Averages pixels[order[from..to)]. The divisor is at least 1, so an empty range gives
        /// black instead of a division by zero.
        /// </summary>
        private static Color Average(List<Color> pixels, int[] order, int from, int to)
        {
            Color sum = Color.black;
            int n = Mathf.Max(1, to - from);
            for (int i = from; i < to; i++) sum += pixels[order[i]];
            return sum / n;
        }

        // everything the server has been told, keyed by world + icon type + position
        private sealed class StoredPin
        {
            /// <summary>
            /// Type and Pos together give the PinKey under which the entry sits in Store.
            /// </summary>
            public int Type;
            public Vector3 Pos;
            public bool Checked;
            /// <summary>
            /// Name has been through CleanName, so it holds no '|' or line break and stays on one
            /// line of the store file.
            /// </summary>
            public string Name = "";
            public string Hex = "";   // '#'-less, to stay valid in the one-per-line format
        }
        /// <summary>
        /// The server's record of this world's shared pins, keyed by PinKey. It is what HandleHello
        /// sends to joining clients, and it survives restarts through the store file.
        /// </summary>
        private static readonly Dictionary<string, StoredPin> Store = new();
        /// <summary>
        /// Tombstones for removed pins as {type, rounded x, rounded z}, keyed by the same
        /// "type|x|z" text as PinKey. Adding the pin again removes the tombstone.
        /// </summary>
        private static readonly Dictionary<string, int[]> Tombs = new();
        /// <summary>
        /// Store file lines that do not belong to the loaded world, kept as read so SaveStore
        /// writes them back.
        /// </summary>
        private static readonly List<string> StoreOtherWorlds = new();
        /// <summary>
        /// World tag whose lines fill Store and Tombs. EnsureStore reloads whenever the current tag
        /// differs.
        /// </summary>
        private static string _storeWorld;
        /// <summary>
        /// _storeDirty marks unsaved changes. _storeSaveAt is the unscaled time at which Tick may
        /// write them.
        /// </summary>
        private static bool _storeDirty;
        private static float _storeSaveAt;

        /// <summary>
        /// A single file for all worlds in the BepInEx config folder. Each line starts with its
        /// record letter and the world tag.
        /// </summary>
        private static string StorePath =>
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PlayerColorCompass.serverpins.txt");

        // "<type>|<x rounded>|<z rounded>"
        private static string PinKey(int type, Vector3 pos) =>
            type + "|" + Mathf.RoundToInt(pos.x) + "|" + Mathf.RoundToInt(pos.z);

        /// <summary>
        /// '|' in a world name becomes '_', so the tag cannot shift the fields of a store line.
        /// </summary>
        private static string WorldTag() => (ZNet.instance?.GetWorldName() ?? "").Replace('|', '_');

        /// <summary>
        /// "R" gives a round-trip float text in the invariant culture, so reloading gives the same
        /// coordinates, and the same PinKey, whatever the system locale.
        /// </summary>
        private static string F(float value) =>
            value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        // each world keeps its own server file, so the list is loaded whenever the
        // world changes - otherwise a restart on one world would wipe another's pins
        private static void EnsureStore()
        {
            // A null world from a missing ZNet becomes "". The null start of _storeWorld still
            // forces the first load.
            string world = WorldTag();
            if (world == _storeWorld) return;
            _storeWorld = world;
            Store.Clear();
            Tombs.Clear();
            StoreOtherWorlds.Clear();
            try
            {
                if (!System.IO.File.Exists(StorePath)) return;
                foreach (string line in System.IO.File.ReadAllLines(StorePath))
                {
                    // A limit of 8 fields keeps anything after the seventh '|' inside the name
                    // field of a P line.
                    string[] p = line.Split(new[] { '|' }, 8);
                    // Lines of other worlds, and short lines, are kept untouched in
                    // StoreOtherWorlds; blank or one-field lines are dropped.
                    if (p.Length < 5 || p[1] != world)
                    { if (p.Length >= 2 && !string.IsNullOrEmpty(line)) StoreOtherWorlds.Add(line); continue; }
                    // A C line only colours a pin read from an earlier P line, because its lookup
                    // goes through Store. SaveStore writes all P lines before any C line for this
                    // reason. Its y field is parsed by no one, since PinKey ignores y.
                    var ci = System.Globalization.CultureInfo.InvariantCulture;
                    // "P" pins, "C" tint changes, "D" removed-pin tombstones
                    if (p[0] == "P" && p.Length == 8 && int.TryParse(p[2], out int t) &&
                        float.TryParse(p[3], System.Globalization.NumberStyles.Float, ci, out float x) &&
                        float.TryParse(p[4], System.Globalization.NumberStyles.Float, ci, out float y) &&
                        float.TryParse(p[5], System.Globalization.NumberStyles.Float, ci, out float z))
                    {
                        Vector3 pos = new Vector3(x, y, z);
                        // A later P line with the same key replaces an earlier one.
                        Store[PinKey(t, pos)] = new StoredPin { Type = t, Pos = pos, Checked = p[6] == "1", Name = p[7] };
                    }
                    else if (p[0] == "C" && p.Length == 7 && int.TryParse(p[2], out int ct) &&
                        float.TryParse(p[3], System.Globalization.NumberStyles.Float, ci, out float cx) &&
                        float.TryParse(p[5], System.Globalization.NumberStyles.Float, ci, out float cz) &&
                        Store.TryGetValue(PinKey(ct, new Vector3(cx, 0f, cz)), out StoredPin cp))
                        cp.Hex = p[6];
                    else if (p[0] == "D" && int.TryParse(p[2], out int dt) &&
                        int.TryParse(p[3], out int dx) && int.TryParse(p[4], out int dz))
                        Tombs[dt + "|" + dx + "|" + dz] = new[] { dt, dx, dz };
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the server pin list: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file as other worlds' lines, then P lines, then C lines for pins with
        /// a colour, then D tombstones. _storeDirty is cleared first, so a failed write is not
        /// retried until the next change.
        /// </summary>
        private static void SaveStore()
        {
            _storeDirty = false;
            try
            {
                List<string> lines = new(StoreOtherWorlds);
                foreach (StoredPin pin in Store.Values)
                    lines.Add("P|" + _storeWorld + "|" + pin.Type + "|" + F(pin.Pos.x) + "|" + F(pin.Pos.y) + "|" +
                              F(pin.Pos.z) + "|" + (pin.Checked ? "1" : "0") + "|" + pin.Name);
                foreach (StoredPin pin in Store.Values)
                    if (!string.IsNullOrEmpty(pin.Hex))
                        lines.Add("C|" + _storeWorld + "|" + pin.Type + "|" + F(pin.Pos.x) + "|" + F(pin.Pos.y) + "|" +
                                  F(pin.Pos.z) + "|" + pin.Hex);
                foreach (int[] t in Tombs.Values)
                    lines.Add("D|" + _storeWorld + "|" + t[0] + "|" + t[1] + "|" + t[2]);
                System.IO.File.WriteAllLines(StorePath, lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save the server pin list: " + e.Message); }
        }

        // changes arrive in bursts (a pin plus its colour), so the file is written out at most every few seconds
        private static void MarkStoreDirty()
        {
            // Only the first change of a burst sets the deadline, so steady changes still reach
            // disk about every 3 seconds instead of being put off indefinitely.
            if (!_storeDirty) _storeSaveAt = Time.unscaledTime + 3f;
            _storeDirty = true;
        }

        /// <summary>
        /// Replaces any entry with this key and drops its tombstone. An Add therefore resets the
        /// stored check mark and colour unless they are passed in.
        /// </summary>
        private static void StoreAdd(int type, Vector3 pos, string name, bool isChecked, string hex = "")
        {
            string key = PinKey(type, pos);
            Tombs.Remove(key);
            Store[key] = new StoredPin { Type = type, Pos = pos, Name = name ?? "", Checked = isChecked, Hex = hex ?? "" };
            MarkStoreDirty();
        }

        /// <summary>
        /// Mirrors one pin RPC into the store, on the server only and only while its SharePins
        /// setting is on. args[0] and args[1] are always the type and position, and args[2] depends
        /// on the RPC.
        /// </summary>
        private static void StoreUpdate(string rpc, params object[] args)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Plugin.SharePins.Value) return;
            EnsureStore();
            int type = (int)args[0];
            Vector3 pos = (Vector3)args[1];
            string key = PinKey(type, pos);
            if (rpc == AddRpc) { StoreAdd(type, pos, (string)args[2], false); return; }
            if (rpc == RemoveRpc)
            {
                Store.Remove(key);
                // The tombstone keeps rounded coordinates, matching the key text, so ApplySnapshot
                // can compare it with PinKey directly.
                Tombs[key] = new[] { type, Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z) };
                MarkStoreDirty();
            }
            else if (rpc == RenameRpc)
            {
                // A rename of an unknown pin is stored as a new unchecked pin without a colour, so
                // the renamed pin still reaches late joiners.
                if (Store.TryGetValue(key, out StoredPin pin)) { pin.Name = (string)args[2]; MarkStoreDirty(); }
                else StoreAdd(type, pos, (string)args[2], false);
            }
            else if (rpc == TintRpc)
            {
                // A colour for an unknown key is dropped. The C line format needs a pin to attach
                // to.
                if (Store.TryGetValue(key, out StoredPin pin)) { pin.Hex = (string)args[2]; MarkStoreDirty(); }
            }
            else if (rpc == CheckRpc && Store.TryGetValue(key, out StoredPin pinCheck))
            {
                pinCheck.Checked = (bool)args[2];
                MarkStoreDirty();
            }
        }

        /// <summary>
        /// Packs the local shared pins in the order HandleHello reads them: a count, then type,
        /// position, cleaned name, check mark and hex per pin. Callers check that Minimap.instance
        /// exists before calling.
        /// </summary>
        private static ZPackage BuildMyPins()
        {
            List<Minimap.PinData> mine = new();
            foreach (Minimap.PinData p in PinsRef(Minimap.instance))
                if (IsShared(p)) mine.Add(p);
            ZPackage pkg = new ZPackage();
            pkg.Write(mine.Count);
            foreach (Minimap.PinData p in mine)
            {
                pkg.Write((int)p.m_type);
                pkg.Write(p.m_pos);
                pkg.Write(CleanName(p.m_name));
                pkg.Write(p.m_checked);
                // A pin counts as coloured only when it has a recorded colour or a matching
                // preset. Otherwise "" is sent, so untinted pins are not stored as white.
                bool tinted = SharedTints.ContainsKey(PinKey((int)p.m_type, p.m_pos)) ||
                              QuickPin.TryGetTint(p.m_name, (int)p.m_type, out _);
                pkg.Write(tinted ? HexOf(TintOf(p)) : "");
            }
            return pkg;
        }

        // a client announced itself: merge its pins into the server list,
        // remove everything that is not on it (if ordered), and send the lot back
        private static void HandleHello(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Plugin.SharePins.Value) return;
            EnsureStore();
            // Read once, so the whole merge and the reply use one rule even if the setting changes
            // meanwhile.
            bool exclusive = Plugin.RemovePinsNotOnServer.Value;   // in effect for this world

            // All five fields are read before any pin is skipped, so the package position stays
            // aligned for the next pin.
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                int type = pkg.ReadInt();
                Vector3 pos = pkg.ReadVector3();
                string name = CleanName(pkg.ReadString());
                bool isChecked = pkg.ReadBool();
                string hex = pkg.ReadString();
                // A bad hex becomes "", and a good one is normalised to uppercase RRGGBB before it
                // is stored or relayed.
                hex = TryHex(hex, out Color hc) ? HexOf(hc) : "";
                // unknown here: send it out so it fans out the normal way
                string key = PinKey(type, pos);
                // Pins are skipped if they are not placed types, were removed (tombstoned) or are
                // already known; under the exclusive rule every client pin is ignored.
                if (!IsPlacedType((Minimap.PinType)type) || Tombs.ContainsKey(key) ||
                    Store.ContainsKey(key) || exclusive) continue;
                StoreAdd(type, pos, name, isChecked, hex);
                // Relayed to every peer except the sender, which already has the pin. The order is
                // add, then colour, then check, so receivers have the pin before the colour and
                // mark arrive.
                Relay(rpc, AddRpc, type, pos, name);
                if (hex != "") Relay(rpc, TintRpc, type, pos, hex);
                if (isChecked) Relay(rpc, CheckRpc, type, pos, true);
                if (hex != "") SharedTints[key] = hc;
                // Shows the merged pin on the host's own map too. It finds the pin already present
                // when the hello came from the host itself.
                ApplyAdd(type, pos, name, isChecked);
            }

            // Reply layout, read in the same order by ApplySnapshot: the exclusive flag, the
            // stored pin count and pins, then the tombstone count and {type, x, z} triples.
            ZPackage reply = new ZPackage();
            reply.Write(exclusive);
            reply.Write(Store.Count);
            foreach (StoredPin pin in Store.Values)
            { reply.Write(pin.Type); reply.Write(pin.Pos); reply.Write(pin.Name ?? ""); reply.Write(pin.Checked); reply.Write(pin.Hex ?? ""); }
            reply.Write(Tombs.Count);
            foreach (int[] t in Tombs.Values)
            { reply.Write(t[0]); reply.Write(t[1]); reply.Write(t[2]); }
            // The host has no RPC to itself, so its snapshot is rewound and applied directly.
            if (rpc != null) rpc.Invoke(SnapshotRpc, reply);
            else { reply.SetPos(0); ApplySnapshot(null, reply); }
        }

        private static void ApplySnapshot(ZRpc rpc, ZPackage pkg)
        {
            Minimap map = Minimap.instance;
            // Returns before reading anything, so a client without a map or with sharing off keeps
            // its own replace setting.
            if (map == null || !ColorSync.SharePinsEffective) return;

            bool exclusive = pkg.ReadBool();
            // adopt the rule of the world in use, without pushing it back to the server
            if (ZNet.instance != null && !ZNet.instance.IsServer() &&
                Plugin.RemovePinsNotOnServer.Value != exclusive)
            {
                // The player's own value is saved only on the first adoption, so Tick can restore
                // it after later snapshots too. _adoptingReplace keeps OnReplaceSettingChanged
                // from sending the adopted value back.
                if (!_replaceOriginal.HasValue) _replaceOriginal = Plugin.RemovePinsNotOnServer.Value;
                _adoptingReplace = true;
                try { Plugin.RemovePinsNotOnServer.Value = exclusive; }
                finally { _adoptingReplace = false; }
            }

            // wantedKeys gives quick lookups during the removal pass. The tombstone keys are
            // rebuilt as "type|x|z" text to match PinKey.
            List<StoredPin> wanted = new();
            HashSet<string> wantedKeys = new();
            int nWanted = pkg.ReadInt();
            for (int i = 0; i < nWanted; i++)
            {
                StoredPin pin = new StoredPin { Type = pkg.ReadInt(), Pos = pkg.ReadVector3(), Name = pkg.ReadString(), Checked = pkg.ReadBool(), Hex = pkg.ReadString() };
                wanted.Add(pin);
                wantedKeys.Add(PinKey(pin.Type, pin.Pos));
            }
            HashSet<string> removed = new();
            int nRemoved = pkg.ReadInt();
            for (int i = 0; i < nRemoved; i++)
                removed.Add(pkg.ReadInt() + "|" + pkg.ReadInt() + "|" + pkg.ReadInt());

            int dropped = 0, added = 0;
            // _remote stops the RemovePin patch from sending removals the server itself ordered.
            _remote = true;
            try
            {
                // list copy: RemovePin() edits m_pins while we iterate
                foreach (Minimap.PinData pin in new List<Minimap.PinData>(PinsRef(map)))
                {
                    // Pins that are not shared are never dropped, whatever the rule.
                    if (!IsShared(pin)) continue;
                    string key = PinKey((int)pin.m_type, pin.m_pos);
                    // pins the server has removed go; with the exclusive rule, so do pins it does not know of
                    if (removed.Contains(key)) { SharedTints.Remove(key); map.RemovePin(pin); dropped++; continue; }
                    if (exclusive && !wantedKeys.Contains(key)) { SharedTints.Remove(key); map.RemovePin(pin); dropped++; continue; }
                }
            }
            finally { _remote = false; }

            // Existing pins only take the server's check mark. Missing ones are added as saved,
            // ownerless pins, so the next hello sends them back as shared.
            foreach (StoredPin pin in wanted)
            {
                if (!IsPlacedType((Minimap.PinType)pin.Type)) continue;
                // Colours are recorded even for pins that already exist, so pins present before
                // joining pick up the server's tint.
                if (TryHex(pin.Hex, out var sc)) SharedTints[PinKey(pin.Type, pin.Pos)] = sc;
                Minimap.PinData existing = Find(map, pin.Type, pin.Pos);
                if (existing != null) { existing.m_checked = pin.Checked; continue; }
                map.AddPin(pin.Pos, (Minimap.PinType)pin.Type, pin.Name, true, pin.Checked, 0L,
                           default(Splatform.PlatformUserID));
                added++;
            }
            Plugin.Log.LogInfo("Pins matched to the server's list: " + added + " added, " + dropped + " removed");
        }

        /// <summary>
        /// Only a client that thinks it is admin, connected to a server with the mod, sends the
        /// change; the server checks the admin list itself. Changes made by ApplySnapshot are
        /// ignored here.
        /// </summary>
        internal static void OnReplaceSettingChanged()
        {
            ZNet net = ZNet.instance;
            if (_adoptingReplace || net == null || net.IsServer()) return;
            if (ColorSync.ServerHasMod && ColorSync.LocalLooksLikeAdmin())
                net.GetServerRPC()?.Invoke(AdminSetReplaceRpc, Plugin.RemovePinsNotOnServer.Value);
        }

        /// <summary>
        /// The caller's host name must be on the server's admin list. An unknown socket gives an
        /// empty name, which is refused.
        /// </summary>
        private static void RPC_AdminSetReplace(ZRpc rpc, bool value)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string host = rpc?.GetSocket()?.GetHostName();
            if (string.IsNullOrEmpty(host) || !ColorSync.IsOnAdminList(ZNet.instance.GetAdminList(), host))
            {
                Plugin.Log.LogWarning("Ignored a ServerPinsReplaceMine change from non-admin " + host);
                return;
            }
            Plugin.Log.LogInfo("Admin " + host + " set ServerPinsReplaceMine = " + value);
            Plugin.RemovePinsNotOnServer.Value = value;   // the world's rule, from now on
        }

        /// <summary>
        /// The ZNet instance the hello was last sent for. A new session brings a new instance, so
        /// each session sends exactly one hello.
        /// </summary>
        private static ZNet _helloFor;
        private const string HelloRpc    = "PCC_PinHello";
        private const string SnapshotRpc = "PCC_PinSnapshot";
        private const string AdminSetReplaceRpc = "PCC_AdminSetReplace";
        private static bool _adoptingReplace;
        private static bool? _replaceOriginal;   // the local rule before a server's was adopted
        /// <summary>
        /// Unscaled time before which Tick skips recomputing which settings are shown.
        /// </summary>
        private static float _nextAdminCheck;

        // once the game is actually running: announce my pins to the server,
        // who answers with the shared list and, if ordered, keeps my pins in sync
        private static void SendHelloWhenReady()
        {
            // Waits until a session, a local player and a minimap all exist, so BuildMyPins sees
            // the loaded map pins.
            ZNet net = ZNet.instance;
            if (net == null || _helloFor == net || Player.m_localPlayer == null || Minimap.instance == null) return;
            // A client only says hello when the server has the mod. The host always handles its
            // own.
            if (!ColorSync.SharePinsEffective || (!net.IsServer() && !ColorSync.ServerHasMod)) return;
            _helloFor = net;
            SharedTints.Clear();   // drop colours left over from the previous world's pins
            ZPackage mine = BuildMyPins();
            // The host's package is rewound after writing and handled in place, as there is no RPC
            // to itself.
            if (net.IsServer()) { mine.SetPos(0); HandleHello(null, mine); }
            else net.GetServerRPC()?.Invoke(HelloRpc, mine);
        }

        // Queued re-announcements go out a few per frame instead of all at once.
        private static readonly Queue<Action> Outbox = new();

        /// <summary>
        /// Each call sends up to 20 queued re-announcements; 95 queued pins need five calls. It
        /// also restores the player's own replace setting once out of a session and saves the store
        /// when due.
        /// </summary>
        internal static void Tick()
        {
            for (int i = 0; i < 20 && Outbox.Count > 0; i++) Outbox.Dequeue()();
            if (ZNet.instance == null && _replaceOriginal.HasValue)
            {
                Plugin.RemovePinsNotOnServer.Value = _replaceOriginal.Value;   // out of the server's world: the own rule again
                _replaceOriginal = null;
            }
            // Saves only after the 3-second window set by MarkStoreDirty has passed.
            if (_storeDirty && Time.unscaledTime >= _storeSaveAt) SaveStore();
            SendHelloWhenReady();
            PublishTints();
            if (Time.unscaledTime < _nextAdminCheck) return;
            _nextAdminCheck = Time.unscaledTime + 2f;
            // The replace and enforce settings are shown when out of a game, when hosting, when
            // the server lacks the mod, or to an admin. The sync button is shown only to an admin
            // on a modded server with sharing in effect.
            Plugin.ReplaceTags.Browsable = ZNet.instance == null || ZNet.instance.IsServer() ||
                                           !ColorSync.ServerHasMod || ColorSync.LocalLooksLikeAdmin();
            Plugin.EnforceTags.Browsable = Plugin.ReplaceTags.Browsable;
            Plugin.SyncPinsTags.Browsable = ZNet.instance != null && ColorSync.ServerHasMod &&
                                            ColorSync.LocalLooksLikeAdmin() && ColorSync.SharePinsEffective;
        }

        /// <summary>
        /// Settings-page drawer for the sync button. The entry argument is not used.
        /// </summary>
        internal static void DrawSyncButton(ConfigEntryBase entry)
        {
            if (GUILayout.Button("Sync everybody's pins now", GUILayout.ExpandWidth(true)))
                RequestForceSync();
        }

        /// <summary>
        /// The host runs the sync itself. A client only asks, and the server refuses non-admins;
        /// the local message is shown either way.
        /// </summary>
        private static void RequestForceSync()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            if (net.IsServer()) ForceSyncFromServer();
            else net.GetServerRPC()?.Invoke(ForceSyncRpc);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                "Asked everybody to share their map pins");
        }

        // the server's whole job: tell every client (itself included) to re-announce
        private static void ForceSyncFromServer()
        {
            // Each peer's SendAll makes it queue Add, Tint and Check calls for its pins. Those
            // pass through the server's normal handlers, which store and relay them.
            if (!ColorSync.SharePinsEffective) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                peer.m_rpc?.Invoke(SendPinsRpc);
            QueueMyPins();   // the server does not process its own re-announcement
        }

        /// <summary>
        /// Same admin check as RPC_AdminSetReplace, applied to the sync request.
        /// </summary>
        private static void RPC_ForceSync(ZRpc rpc)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string host = rpc?.GetSocket()?.GetHostName();
            if (string.IsNullOrEmpty(host) || !ColorSync.IsOnAdminList(ZNet.instance.GetAdminList(), host))
            {
                Plugin.Log.LogWarning("Ignored a pin sync request from non-admin " + host);
                return;
            }
            Plugin.Log.LogInfo("Admin " + host + " asked everybody to share their pins");
            ForceSyncFromServer();
        }

        /// <summary>
        /// Sent by the server. Peers answer by re-announcing their pins through the Outbox.
        /// </summary>
        private static void RPC_SendPins(ZRpc rpc) => QueueMyPins();

        /// <summary>
        /// Values are copied into locals now, so each queued call sends the pin as it was when
        /// queued, even if it later changes or is removed.
        /// </summary>
        private static void QueueMyPins()
        {
            Minimap map = Minimap.instance;
            if (map == null || !ColorSync.SharePinsEffective) return;
            // ToArray copies the pin list, so changes to the map during the loop cannot upset it.
            Minimap.PinData[] list = PinsRef(map).ToArray();
            foreach (Minimap.PinData p in list)
            {
                if (!IsShared(p)) continue;
                int type = (int)p.m_type;
                Vector3 pos = p.m_pos;
                string name = CleanName(p.m_name);
                bool isChecked = p.m_checked;
                bool tinted = SharedTints.ContainsKey(PinKey(type, pos)) || QuickPin.TryGetTint(name, type, out _);
                string tintHex = tinted ? HexOf(TintOf(p)) : "";
                // Each pin's add, colour and check are queued as one action, so they always go out
                // together and in that order.
                Outbox.Enqueue(() =>
                {
                    Send(AddRpc, type, pos, name);
                    if (tintHex != "") Send(TintRpc, type, pos, tintHex);
                    if (isChecked) Send(CheckRpc, type, pos, true);
                });
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class ZNet_OnNewConnection_Patch
        {
            /// <summary>
            /// Runs for every new connection on both server and client, so each side can receive
            /// every pin RPC from the other.
            /// </summary>
            private static void Postfix(ZNetPeer peer)
            {
                peer.m_rpc.Register<int, Vector3, string>(AddRpc, RPC_Add);
                peer.m_rpc.Register<int, Vector3>(RemoveRpc, RPC_Remove);
                peer.m_rpc.Register<int, Vector3, string>(RenameRpc, RPC_Rename);
                peer.m_rpc.Register<int, Vector3, bool>(CheckRpc, RPC_Check);
                peer.m_rpc.Register<int, Vector3, string>(TintRpc, RPC_Tint);
                peer.m_rpc.Register(ForceSyncRpc, RPC_ForceSync);
                peer.m_rpc.Register(SendPinsRpc, RPC_SendPins);
                peer.m_rpc.Register<bool>(AdminSetReplaceRpc, RPC_AdminSetReplace);
                // QuickPin registers its own RPCs on the same connection.
                QuickPin.RegisterRpcs(peer.m_rpc);
                peer.m_rpc.Register<ZPackage>(HelloRpc, HandleHello);
                peer.m_rpc.Register<ZPackage>(SnapshotRpc, ApplySnapshot);
            }
        }

        [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
        private static class Minimap_ShowPinNameInput_Patch
        {
            /// <summary>
            /// The game opens the name box with an unnamed pin already on the map. It is sent at
            /// once with an empty name, and the rename follows in the next patch.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                Minimap.PinData pin = NamePinRef(__instance);
                if (ColorSync.SharePinsEffective && IsShared(pin))
                    Send(AddRpc, (int)pin.m_type, pin.m_pos, "");   // appears immediately
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
        private static class Minimap_OnPinTextEntered_Patch
        {
            /// <summary>
            /// Set by Prefix and cleared by Postfix, so only the pin of this one text entry is
            /// compared.
            /// </summary>
            private static Minimap.PinData _pin;
            private static string _before;
            private static void Prefix(Minimap __instance) { _pin = NamePinRef(__instance); _before = _pin?.m_name; }
            private static void Postfix()
            {
                Minimap.PinData pin = _pin; _pin = null;
                // Sends a rename only when the text really changed, so confirming the box
                // unchanged sends nothing.
                if (pin != null && ColorSync.SharePinsEffective && IsShared(pin) && pin.m_name != _before)
                    Send(RenameRpc, (int)pin.m_type, pin.m_pos, pin.m_name);
            }
        }

        [HarmonyPatch(typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) })]
        private static class Minimap_RemovePin_Patch
        {
            // Handles the player's own removals only. _remote marks removals made by this class,
            // which must not be sent back.
            private static void Prefix(Minimap.PinData pin)
            {
                if (pin == null || _remote) return;
                // Saved pins leave the tracked set when removed, so a later pin at the same
                // rounded spot does not inherit the ring.
                if (pin.m_save) SetTracked(pin, false);
                // remove my copy even when this world no longer exchanges pins
                if (IsShared(pin)) SharedTints.Remove(PinKey((int)pin.m_type, pin.m_pos));
                if (ColorSync.SharePinsEffective && IsShared(pin))
                    Send(RemoveRpc, (int)pin.m_type, pin.m_pos);
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class Minimap_OnMapLeftClick_Patch
        {
            /// <summary>
            /// Check marks of all pins before the game handles the click. Postfix compares against
            /// them to see which pin the click toggled.
            /// </summary>
            private static readonly Dictionary<Minimap.PinData, bool> Before = new();
            private static void Prefix(Minimap __instance)
            {
                Before.Clear();
                foreach (Minimap.PinData p in PinsRef(__instance))
                    if (p != null) Before[p] = p.m_checked;
            }
            /// <summary>
            /// Turns the game's two-state check into a three-state cycle: plain, then checked, then
            /// unchecked but tracked, then plain again.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                bool handled = false;
                foreach (Minimap.PinData p in PinsRef(__instance))
                {
                    // Only pins whose check mark this click changed are handled. Pins added during
                    // the click are absent from Before and skipped.
                    if (p == null || !Before.TryGetValue(p, out bool was) || p.m_checked == was) continue;
                    handled = true;
                    // A checked pin the game just unchecked becomes tracked. A tracked pin the
                    // game just checked is unchecked and untracked, so it returns to plain.
                    if (was) SetTracked(p, true);      // unchecked: remember it
                    else if (IsTracked(p)) { p.m_checked = false; SetTracked(p, false); }   // clicked back on: uncheck it again
                    // Compared with the state before the click: a tracked pin sent back to plain
                    // ends unchanged and sends nothing.
                    if (p.m_checked != was && ColorSync.SharePinsEffective && IsShared(p))
                        Send(CheckRpc, (int)p.m_type, p.m_pos, p.m_checked);
                }
                Before.Clear();
                // When the game changed no pin, the click is matched by hand against unsaved
                // type-None pins.
                if (!handled) ClickWorldPin(__instance);
            }

            // a click that changed no pin: resolve it by hand against the nearest unsaved,
            // ownerless pin of type None that is currently shown
            private static void ClickWorldPin(Minimap map)
            {
                // ScreenToWorldPoint and PinInteractRadius are private to Minimap, so they are
                // reached through Traverse.
                Traverse t = Traverse.Create(map);
                Vector3 worldPos = t.Method("ScreenToWorldPoint", new[] { typeof(Vector3) },
                                            new object[] { ZInput.pointerPosition }).GetValue<Vector3>();
                // The nearest pin strictly inside this radius on the XZ plane wins.
                float radius = t.Property("PinInteractRadius").GetValue<float>();
                Minimap.PinData best = null;
                float bestD = float.MaxValue;
                foreach (Minimap.PinData p in PinsRef(map))
                {
                    if (p == null || p.m_save || p.m_ownerID != 0 || p.m_type != Minimap.PinType.None ||
                        p.m_iconElement == null || !p.m_iconElement.gameObject.activeInHierarchy) continue;
                    float d = Utils.DistanceXZ(worldPos, p.m_pos);
                    if (d < radius && d < bestD) { best = p; bestD = d; }
                }
                if (best == null) return;
                // The same three-state cycle as for saved pins: tracked goes to plain, checked
                // goes to tracked, and plain goes to checked.
                if (IsTracked(best)) { SetTracked(best, false); return; }
                if (best.m_checked) { best.m_checked = false; SetTracked(best, true); }
                else best.m_checked = true;
            }
        }

        // shared pins show their tint; tracked pins get a ring drawn behind them
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class Minimap_UpdatePins_Patch
        {
            /// <summary>
            /// One ring per tracked pin, made once and then hidden or shown as tracking and
            /// visibility change.
            /// </summary>
            private static readonly Dictionary<Minimap.PinData, RectTransform> Glasses = new();

            /// <summary>
            /// Runs after the game updates pin icons, so the colour and ring set here are not
            /// overwritten until the next update.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                foreach (Minimap.PinData p in PinsRef(__instance))
                {
                    // Pins without an icon element are skipped.
                    if (p?.m_iconElement == null) continue;
                    if (IsShared(p))
                    {
                        Color tint = TintOf(p);
                        // The colour is assigned only when it differs, so unchanged frames do not
                        // mark the UI for redraw.
                        if (p.m_iconElement.color != tint) p.m_iconElement.color = tint;
                    }

                    RectTransform rect = p.m_uiElement;
                    // The ring follows the pin's UI element and is shown only while that element
                    // is active.
                    if (IsTracked(p) && rect != null && rect.gameObject.activeInHierarchy)
                    {
                        // A ring destroyed with its parent leaves a null entry, which is rebuilt
                        // here.
                        if (!Glasses.TryGetValue(p, out RectTransform glass) || glass == null)
                            Glasses[p] = glass = CreateGlass(rect.parent);
                        if (glass.parent != rect.parent) glass.SetParent(rect.parent, false);
                        glass.anchorMin = rect.anchorMin;
                        glass.anchorMax = rect.anchorMax;
                        glass.pivot = rect.pivot;
                        glass.anchoredPosition = rect.anchoredPosition;
                        // The ring copies the pin's anchors, pivot and position at 1.5 times its
                        // size; a 32×32 pin gets a 48×48 ring.
                        glass.sizeDelta = rect.rect.size * 1.5f;
                        if (!glass.gameObject.activeSelf) glass.gameObject.SetActive(true);
                        // Lower sibling indexes draw first, so moving the ring before the pin puts
                        // it behind.
                        if (glass.GetSiblingIndex() > rect.GetSiblingIndex())
                            glass.SetSiblingIndex(rect.GetSiblingIndex());   // behind the pin
                    }
                    else if (Glasses.TryGetValue(p, out RectTransform hidden) && hidden != null &&
                             hidden.gameObject.activeSelf)
                        hidden.gameObject.SetActive(false);
                }
                // pins removed without our hook firing (e.g. RemovePin(int)) leave stale glass behind
                if (Glasses.Count > 0)
                {
                    // Built only when an entry is stale. Removal happens after the loop, since a
                    // dictionary cannot change while it is walked.
                    List<Minimap.PinData> stale = null;
                    foreach (var kv in Glasses)
                    {
                        var pin = kv.Key;
                        if (kv.Value == null || pin == null || pin.m_uiElement == null ||
                            !PinsRef(__instance).Contains(pin))
                            (stale ??= new List<Minimap.PinData>()).Add(pin);
                    }
                    if (stale != null)
                        foreach (var pin in stale)
                        {
                            if (pin != null && Glasses.TryGetValue(pin, out RectTransform glass) && glass != null)
                                UnityEngine.Object.Destroy(glass.gameObject);
                            Glasses.Remove(pin);
                        }
                }
            }

            /// <summary>
            /// Makes a ring Image under the pin's parent on the same layer, so it is drawn by the
            /// same canvas.
            /// </summary>
            private static RectTransform CreateGlass(Transform parent)
            {
                GameObject go = new GameObject(GlassName, typeof(RectTransform), typeof(UnityEngine.UI.Image))
                    { layer = parent.gameObject.layer };
                go.transform.SetParent(parent, false);
                UnityEngine.UI.Image img = go.GetComponent<UnityEngine.UI.Image>();
                img.sprite = GlassSprite;
                img.color = GlassColor;
                // The ring ignores raycasts, so clicks reach the pin beneath it.
                img.raycastTarget = false;
                return go.GetComponent<RectTransform>();
            }
        }

        /// <summary>
        /// Field refs to the private m_namePin and m_pins of Minimap. PinsRef returns the live
        /// list, not a copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> NamePinRef =
            AccessTools.FieldRefAccess<Minimap, Minimap.PinData>("m_namePin");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    }
}
