/*
 * Adds a one-key map pin for whatever the player is looking at. Tick watches the hotkey, and
 * TryPin casts a ray to the nearest networked object. If a preset exists for that kind of object,
 * the pin is placed at once; otherwise a small dialog lets the player pick an icon, color and
 * name, and Close keeps them as the new preset. Presets come from either the player's own list,
 * saved to a text file shortly after edits, or the server's list, which takes over while the
 * server enforces it. The server keeps its list in a separate file and exchanges it with modded
 * clients over three RPCs. A shared version counter tells the tint cache, the config editor and
 * the sync step when either list has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PlayerColorCompassAndQuickPinTweaks
{
    /// <summary>
    /// All state is static and shared by the hotkey, the dialog, the config editor and the RPC
    /// handlers, so each of them sees the same preset objects and the same version counter.
    /// </summary>
    internal static class QuickPin
    {
        // How a pin should look on the map for one kind of object: its icon, name and color, and
        // the icon and name that pins already on the map were last given.
        private sealed class Preset
        {
            /// <summary>
            /// Holds a Minimap.PinType as an int; the editor and the dialog cast it back, and
            /// ReadPresetPackage only accepts values found in Choices.
            /// </summary>
            public int Type;
            public int AppliedType;
            public string Name = "";
            public Color Color = Color.white;
            /// <summary>
            /// The hex text as typed in the editor, which may be half-written or invalid; Color
            /// only changes when this text parses.
            /// </summary>
            public string ColorText = "FFFFFF";
            public string AppliedName = "";

            /// <summary>
            /// True once the icon or name has changed since the last sync. Color is left out
            /// because colors reach pins through TryGetTint straight away. For example, Type 3 with
            /// AppliedType 3 and Name "Ore" with AppliedName "Copper" is pending.
            /// </summary>
            public bool Pending { get { return Type != AppliedType || Name != AppliedName; } }
        }

        /// <summary>
        /// Keyed by prefab name, or by "Location:" plus the location's root name for places; filled
        /// by Load from PresetPath.
        /// </summary>
        private static readonly Dictionary<string, Preset> LocalPresets = new Dictionary<string, Preset>();
        /// <summary>
        /// On the server this is the enforced list read from ServerPresetPath. On a client it is
        /// the copy from the last RPC_QuickPins, and it is emptied whenever a new hello is sent.
        /// </summary>
        private static readonly Dictionary<string, Preset> ServerPresets = new Dictionary<string, Preset>();
        /// <summary>
        /// Client side only: the enforce flag carried by the server's last package.
        /// </summary>
        private static bool _serverEnforced;
        /// <summary>
        /// Load reads the file only once per session; later changes to the file on disk are not
        /// picked up.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Bumped on every change to either list, so cached views such as Tints know to rebuild.
        /// </summary>
        private static int _version;
        internal static int TintVersion { get { return _version; } }

        /// <summary>
        /// The layers TryPin's ray can hit; anything on other layers is passed through.
        /// </summary>
        private static readonly int HitMask = LayerMask.GetMask("item", "piece", "piece_nonsolid",
            "Default", "static_solid", "Default_small", "character", "character_net", "vehicle");

        /// <summary>
        /// Starts at -1, which no version matches, so the first TryGetTint always builds the cache.
        /// </summary>
        private static int _tintVersion = -1;
        /// <summary>
        /// Records which list the cache was built from, because toggling enforcement switches lists
        /// without bumping the version.
        /// </summary>
        private static bool _tintEnforced;
        /// <summary>
        /// Keyed by "name|icon", mapping to the preset's color.
        /// </summary>
        private static readonly Dictionary<string, Color> Tints = new Dictionary<string, Color>();

        /// <summary>
        /// Kept in the same six-digit uppercase form that ToHex returns, so plain string comparison
        /// finds the current color in the editor and the dialog.
        /// </summary>
        private static readonly string[] Palette = { "FFFFFF", "E5483F", "F09A2B", "F2D43A", "52C25A", "3FC7C7", "4F95F0", "B068E0" };
        /// <summary>
        /// The icons offered in both pickers. It also serves as the list of types ReadPresetPackage
        /// accepts, and the digit labels 1 to 5 are index plus one.
        /// </summary>
        private static readonly Minimap.PinType[] Choices = {
            Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.Icon4
        };

        // Preset changes are saved a moment after they are made, so a burst of edits writes once.
        private static bool _presetsDirty;
        /// <summary>
        /// An unscaled-time deadline, so the save still happens while the game is paused or slowed.
        /// </summary>
        private static float _presetsSaveAt;
        /// <summary>
        /// Key of the editor row whose icon picker is open, or null; only one row can be open at a
        /// time.
        /// </summary>
        private static string _openDropdown;

        // The presets the server is using right now. Saved to its own file so logging out and
        // back in, or starting the world again, keeps them until somebody changes them.
        private static bool _pushDirty;
        /// <summary>
        /// Deadline for sending edits of the enforced list to the server.
        /// </summary>
        private static float _pushAt;
        /// <summary>
        /// These RPC names must match on server and client, since each side registers and invokes
        /// them by string.
        /// </summary>
        private const string QuickPinsHelloRpc = "PCC_QuickPinsHello";
        private const string AdminSetQuickPinsRpc = "PCC_AdminSetQuickPins";
        private const string QuickPinsRpc = "PCC_QuickPins";
        /// <summary>
        /// Set once the server file has been read, so EnsureServerPresets, which Tick calls every
        /// frame on a server, does no further reading.
        /// </summary>
        private static bool _serverLoaded;
        /// <summary>
        /// Set while this code writes EnforceQuickPins itself. If OnEnforceSettingChanged runs
        /// during that write, it returns at once, so an adopted value is not pushed back as an
        /// admin change.
        /// </summary>
        private static bool _adoptingEnforce;
        private static bool? _enforceOriginal;   // the local EnforceQuickPins before a server's rule was adopted
        /// <summary>
        /// The ZNet instance a hello was last sent for. A different instance, meaning a new
        /// connection, triggers another hello.
        /// </summary>
        private static ZNet _quickHelloFor;

        // The server's list only controls the shortcut when the enforcement switch is on. Without
        // that, a server that simply has the mod installed would quietly change how everybody's
        // one-key pin works.
        internal static bool Enforced
        {
            // With no network there is nothing to enforce. A client follows the server's flag only
            // when the server runs the mod. The server, or the host, follows its own config.
            get
            {
                ZNet zNet = ZNet.instance;
                if (zNet == null) return false;
                if (!zNet.IsServer()) return ColorSync.ServerHasMod && _serverEnforced;
                return Plugin.EnforceQuickPins.Value;
            }
        }

        private static bool IsAdmin
        {
            // The server counts as an admin of itself; a client relies on ColorSync's local check.
            // The server still checks its admin list when a change arrives.
            get { return ZNet.instance != null && (ZNet.instance.IsServer() || ColorSync.LocalLooksLikeAdmin()); }
        }

        /// <summary>
        /// Every reader and the editor go through this, so switching enforcement changes which list
        /// is shown, used and edited.
        /// </summary>
        private static Dictionary<string, Preset> Presets { get { return Enforced ? ServerPresets : LocalPresets; } }

        private static string PresetPath
        {
            get { return Path.Combine(Paths.ConfigPath, "PlayerColorCompass.pinpresets.txt"); }
        }

        private static string Clean(string text)
        {
            // Pipes and line breaks would break the one-line-per-preset file format, so they
            // become spaces; "Iron|Ore\n" turns into "Iron Ore". Null becomes an empty string.
            return (text ?? "").Replace('|', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        private static string ToHex(Color color) { return ColorUtility.ToHtmlStringRGB(color); }

        /// <summary>
        /// Accepts exactly six hex digits, with or without a leading '#'. Three-digit shorthand is
        /// turned away by the length check before Unity parses it.
        /// </summary>
        private static bool TryParseHex(string text, out Color color)
        {
            color = Color.white;
            text = (text ?? "").Trim().TrimStart('#');
            return text.Length == 6 && ColorUtility.TryParseHtmlString("#" + text, out color);
        }

        private static Color ColorFromHex(string hex)
        {
            Color color;
            // An unparsable or missing value falls back to white.
            return TryParseHex(hex, out color) ? color : Color.white;
        }

        /// <summary>
        /// Reads two line layouts. The first is key|type|name|hex|appliedType|appliedName. The
        /// second is key|type|name, split into at most three fields so the name keeps any further
        /// pipes; those presets are white and count as already applied. Lines that fit neither
        /// layout are skipped.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            // Set before reading, so a file that throws is not retried on every call.
            _loaded = true;
            try
            {
                if (!File.Exists(PresetPath)) return;
                foreach (string raw in File.ReadAllLines(PresetPath))
                {
                    string[] parts = raw.Split('|');
                    int type;
                    int applied;
                    if (parts.Length >= 6 && int.TryParse(parts[1], out type) && int.TryParse(parts[4], out applied))
                    {
                        LocalPresets[parts[0]] = new Preset
                        {
                            Type = type,
                            Name = parts[2],
                            Color = ColorFromHex(parts[3]),
                            ColorText = ToHex(ColorFromHex(parts[3])),
                            AppliedType = applied,
                            AppliedName = parts[5]
                        };
                        continue;
                    }

                    parts = raw.Split(new[] { '|' }, 3);
                    if (parts.Length == 3 && int.TryParse(parts[1], out type))
                        LocalPresets[parts[0]] = new Preset { Type = type, Name = parts[2], AppliedType = type, AppliedName = parts[2] };
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the pin presets: " + e.Message);
            }

            // Runs even when the file is missing or unreadable, so any tint cache built before the
            // first load is rebuilt.
            _version++;
        }

        /// <summary>
        /// Rewrites the whole file from LocalPresets every time; Clean keeps each name on its own
        /// line.
        /// </summary>
        private static void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, Preset> pair in LocalPresets)
                {
                    Preset p = pair.Value;
                    lines.Add(pair.Key + "|" + p.Type + "|" + Clean(p.Name) + "|" + ToHex(p.Color) + "|" + p.AppliedType + "|" + Clean(p.AppliedName));
                }
                File.WriteAllLines(PresetPath, lines.ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save the pin presets: " + e.Message);
            }
        }

        /// <summary>
        /// The key joins name and icon, so the same name with two icons can have two colors.
        /// Presets with an empty name give no tint. A preset named "Copper" with type 3 is found as
        /// "Copper|3". If two presets share both name and icon, only one color is kept.
        /// </summary>
        internal static bool TryGetTint(string name, int type, out Color color)
        {
            Load();
            // Rebuilds whenever the version moves or enforcement flips, and otherwise reuses the
            // cache.
            if (_tintVersion != _version || _tintEnforced != Enforced)
            {
                _tintVersion = _version;
                _tintEnforced = Enforced;
                Tints.Clear();
                foreach (Preset p in Presets.Values)
                    if (!string.IsNullOrEmpty(p.Name)) Tints[p.Name + "|" + p.Type] = p.Color;
            }
            return Tints.TryGetValue(name + "|" + type, out color);
        }

        private static bool InputIsFree()
        {
            // TextInput.IsVisible is patched below to report true while the pin dialog is open and
            // briefly after it closes, so this also keeps the hotkey quiet during those times.
            return (Chat.instance == null || !Chat.instance.HasFocus())
                && !Console.IsVisible() && !TextInput.IsVisible()
                && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !Minimap.IsOpen() && !GameCamera.InFreeFly() && !StoreGui.IsVisible();
        }

        // Changes to the list are saved locally, or sent to the server when it enforces the list.
        private static void MarkPresetsDirty()
        {
            // The version is bumped first so tints update on the next draw. The deadline is set
            // only on the first mark of a burst: edits at 10.0, 10.4 and 10.9 seconds give a
            // single write at 11.0. Edits after that write start a new burst.
            _version++;
            if (Enforced)
            {
                if (!_pushDirty) _pushAt = Time.unscaledTime + 1f;
                _pushDirty = true;
            }
            else
            {
                if (!_presetsDirty) _presetsSaveAt = Time.unscaledTime + 1f;
                _presetsDirty = true;
            }
        }

        private static string PrettyKey(string key)
        {
            // Location keys show as place names; object keys are shown as stored.
            return key.StartsWith("Location:") ? FriendlyPlaceName(key.Substring("Location:".Length)) : key;
        }

        // Filename roots that do not come out right by simply adding spaces.
        private static string FriendlyPlaceName(string family)
        {
            // Other roots turn underscores into spaces and add a space before each capital that
            // does not already follow one. "StoneTower_Ruins" becomes "Stone Tower Ruins". Runs of
            // capitals are split letter by letter, so "AB" becomes "A B".
            switch (family)
            {
                case "TrollCave": return "Troll Cave";
                case "Crypt": return "Burial Chambers";
                case "SunkenCrypt": return "Sunken Crypt";
                case "MountainCave": return "Frost Cave";
            }

            System.Text.StringBuilder name = new System.Text.StringBuilder();
            string spokenForm = family.Replace('_', ' ');
            for (int i = 0; i < spokenForm.Length; i++)
            {
                char c = spokenForm[i];
                if (char.IsUpper(c) && name.Length > 0 && name[name.Length - 1] != ' ') name.Append(' ');
                name.Append(c);
            }
            return name.ToString();
        }

        /// <summary>
        /// Runs once per IMGUI event. Non-admin clients under enforcement get a read-only list.
        /// Everyone else edits the Preset objects in place, and each change goes through
        /// MarkPresetsDirty so it is saved or pushed after a delay.
        /// </summary>
        internal static void DrawEditor(BepInEx.Configuration.ConfigEntryBase entry)
        {
            Load();
            GUILayout.BeginVertical();

            if (Enforced && !IsAdmin)
            {
                GUILayout.Label("The server sets the saved quick pins for everybody. You can use these kinds of pins with the hotkey:");

                // A sorted copy of the keys, so the order stays the same from frame to frame.
                List<string> readOnlyKeys = new List<string>(ServerPresets.Keys);
                readOnlyKeys.Sort();
                foreach (string key in readOnlyKeys)
                    GUILayout.Label("  " + PrettyKey(key) + "  ->  " + ServerPresets[key].Name);

                GUILayout.EndVertical();
                return;
            }

            // Admins edit the server's list directly while it is enforced.
            if (Enforced) GUILayout.Label("The server enforces this list: what you change here is what everybody uses.");

            if (Presets.Count == 0)
                GUILayout.Label("Nothing saved yet. Press the pin hotkey while looking at something to start.");

            // Works on a copy of the keys, and deletion waits until after the loop, so the
            // dictionary is not changed while rows are drawn.
            List<string> keys = new List<string>(Presets.Keys);
            keys.Sort();

            string toRemove = null;
            int pending = 0;
            foreach (string key in keys)
            {
                Preset p = Presets[key];
                if (p.Pending) pending++;

                GUILayout.BeginHorizontal();
                GUILayout.Label(PrettyKey(key), GUILayout.Width(140));

                // The icon choices open inline below the row, so the name and color stay in view.
                Rect iconBox = GUILayoutUtility.GetRect(36, 36, GUILayout.Width(36), GUILayout.Height(36));
                // Without a minimap no icon can be drawn, so the button shows the choice number
                // instead. A type missing from Choices gives IndexOf -1 and shows "0".
                bool pickIcon = GUI.Button(iconBox, Minimap.instance == null ? (System.Array.IndexOf(Choices, (Minimap.PinType)p.Type) + 1).ToString() : "");
                DrawIcon((Minimap.PinType)p.Type, new Rect(iconBox.x + 5, iconBox.y + 3, iconBox.width - 10, iconBox.height - 10));
                // A small "v" in the bottom right corner marks the icon as a dropdown.
                GUI.Label(new Rect(iconBox.xMax - 11, iconBox.yMax - 15, 12, 14), "v");
                if (pickIcon) _openDropdown = _openDropdown == key ? null : key;

                GUILayout.Space(6);
                string nameBeforeTyping = p.Name ?? "";
                // Names are capped at 40 characters. They are stored as typed, and Clean is
                // applied only when saving, sending or syncing.
                string name = GUILayout.TextField(nameBeforeTyping, 40, GUILayout.Width(170));
                if (name != p.Name) { p.Name = name; MarkPresetsDirty(); }

                GUILayout.Space(6);
                Rect swatchBox = GUILayoutUtility.GetRect(24, 24, GUILayout.Width(24), GUILayout.Height(24));
                if (DrawSwatch(swatchBox, p.Color, false))
                {
                    // Each click moves to the next palette color. A color not in the palette gives
                    // index -1 and lands on the first entry, and the last entry (index 7) wraps to
                    // 0.
                    int next = (System.Array.IndexOf(Palette, ToHex(p.Color)) + 1) % Palette.Length;
                    p.Color = ColorFromHex(Palette[next]);
                    p.ColorText = Palette[next];
                    MarkPresetsDirty();
                }

                string hexBeforeTyping = p.ColorText ?? "";
                // Seven characters leaves room for a '#' and six digits.
                string hex = GUILayout.TextField(hexBeforeTyping, 7, GUILayout.Width(64));
                // The text is kept even when it is invalid, so typing can continue. For example,
                // "E54" stays in the box while Color keeps its old value until six digits parse.
                if (hex != p.ColorText)
                {
                    p.ColorText = hex;
                    Color valid;
                    if (TryParseHex(hex, out valid)) { p.Color = valid; MarkPresetsDirty(); }
                }

                GUILayout.Space(6);
                if (GUILayout.Button("Delete", GUILayout.Width(60))) toRemove = key;

                GUILayout.EndHorizontal();

                if (_openDropdown == key)
                {
                    GUILayout.BeginHorizontal();
                    // Indents the picker by the label width plus the gap, so it lines up under the
                    // icon button.
                    GUILayout.Space(140 + 6);
                    for (int i = 0; i < Choices.Length; i++)
                    {
                        Rect cell = GUILayoutUtility.GetRect(34, 34, GUILayout.Width(34), GUILayout.Height(34));
                        if (DrawChoice(cell, Choices[i], p.Type == (int)Choices[i], (i + 1).ToString()))
                        {
                            p.Type = (int)Choices[i];
                            _openDropdown = null;
                            MarkPresetsDirty();
                        }
                    }
                    GUILayout.EndHorizontal();
                }
            }

            // Closes the picker if it belonged to the deleted row, so no stale key stays open.
            if (toRemove != null)
            {
                Presets.Remove(toRemove);
                if (_openDropdown == toRemove) _openDropdown = null;
                MarkPresetsDirty();
            }

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Sync pin settings", GUILayout.Width(170))) SyncPresets();
            // The pending count comes from the rows drawn this frame.
            GUILayout.Label(pending > 0 ? pending + " changed (name or icon) - press Sync to update the pins already on your map" : "Pins on your map match this list. Colors apply right away.");
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
        }

        // A preset's color applies right away, but a changed name or icon only reaches pins that
        // are already on the map through this. Pins still carrying the name a preset last gave
        // them are updated to its current icon and name; each pin is updated once.
        private static void SyncPresets()
        {
            // Load must run first, so the list matches the file before pins are matched.
            Load();
            if (Minimap.instance == null)
            {
                Plugin.Log.LogInfo("Sync pin settings: open the config menu inside a world to update your pins");
                return;
            }

            // Pins are matched only by their current name against each preset's AppliedName;
            // position and icon play no part.
            List<Minimap.PinData> pins = Pins.SharedPins();
            // A pin matched by one preset is skipped by later ones. Keys are sorted, so when two
            // presets last applied the same name, the alphabetically first key wins.
            HashSet<Minimap.PinData> seen = new HashSet<Minimap.PinData>();
            List<KeyValuePair<Minimap.PinData, Preset>> retarget = new List<KeyValuePair<Minimap.PinData, Preset>>();

            List<string> keys = new List<string>(Presets.Keys);
            keys.Sort();
            foreach (string key in keys)
            {
                Preset p = Presets[key];
                // Presets with nothing pending, or with no applied name to look for, are left out.
                if (!p.Pending || string.IsNullOrEmpty(p.AppliedName)) continue;

                foreach (Minimap.PinData pin in pins)
                {
                    // Matches are collected before any pin is changed. A pin renamed to some
                    // preset's old name in this pass is therefore not caught again by that preset.
                    if (pin.m_name != p.AppliedName || !seen.Add(pin)) continue;
                    retarget.Add(new KeyValuePair<Minimap.PinData, Preset>(pin, p));
                }
            }

            foreach (KeyValuePair<Minimap.PinData, Preset> item in retarget)
                Pins.Retarget(item.Key, item.Value.Type, Clean(item.Value.Name));

            // Every preset, pending or not, is marked applied. The change is then saved, or pushed
            // when the list is enforced.
            foreach (Preset p in Presets.Values) { p.AppliedType = p.Type; p.AppliedName = p.Name; }
            MarkPresetsDirty();

            Say(retarget.Count == 1 ? "Updated 1 pin" : "Updated " + retarget.Count + " pins");
        }

        /// <summary>
        /// A separate file from the player's own presets, written only by server-side code.
        /// </summary>
        private static string ServerPresetPath
        {
            get { return Path.Combine(Paths.ConfigPath, "PlayerColorCompass.serverpresets.txt"); }
        }

        /// <summary>
        /// Needs to run for each connection: the hello has no payload, and the other two carry a
        /// ZPackage.
        /// </summary>
        internal static void RegisterRpcs(ZRpc rpc)
        {
            rpc.Register(QuickPinsHelloRpc, RPC_QuickPinsHello);
            rpc.Register<ZPackage>(AdminSetQuickPinsRpc, RPC_AdminSetQuickPins);
            rpc.Register<ZPackage>(QuickPinsRpc, RPC_QuickPins);
        }

        /// <summary>
        /// Reads four fields per line, key|type|name|hex. Applied values are set equal to the
        /// current ones, so a server list never starts with pending changes.
        /// </summary>
        private static void EnsureServerPresets()
        {
            if (_serverLoaded) return;
            _serverLoaded = true;
            try
            {
                if (!File.Exists(ServerPresetPath)) return;
                foreach (string raw in File.ReadAllLines(ServerPresetPath))
                {
                    string[] parts = raw.Split('|');
                    int type;
                    if (parts.Length >= 4 && int.TryParse(parts[1], out type))
                        ServerPresets[parts[0]] = new Preset
                        {
                            Type = type, Name = parts[2], Color = ColorFromHex(parts[3]),
                            ColorText = ToHex(ColorFromHex(parts[3])), AppliedType = type, AppliedName = parts[2]
                        };
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the server quick pins: " + e.Message);
            }
        }

        /// <summary>
        /// Writes only four fields, since the server's copy has nothing pending to keep.
        /// </summary>
        private static void SaveServerPresets()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, Preset> pair in ServerPresets)
                    lines.Add(pair.Key + "|" + pair.Value.Type + "|" + Clean(pair.Value.Name) + "|" + ToHex(pair.Value.Color));
                File.WriteAllLines(ServerPresetPath, lines.ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save the server quick pins: " + e.Message);
            }
        }

        /// <summary>
        /// The layout is the enforce flag, a count, then key, type, name and hex for each preset;
        /// ReadPresetPackage reads the same order. The flag comes from the local config, so a
        /// client admin's push carries that admin's own setting.
        /// </summary>
        private static ZPackage BuildPresetPackage()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Plugin.EnforceQuickPins.Value);
            pkg.Write(ServerPresets.Count);
            foreach (KeyValuePair<string, Preset> pair in ServerPresets)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value.Type);
                pkg.Write(Clean(pair.Value.Name));
                pkg.Write(ToHex(pair.Value.Color));
            }
            return pkg;
        }

        /// <summary>
        /// Returns false without adding anything when the count is outside 0 to 1000. Entries whose
        /// key is empty or longer than 120 characters, or whose type is not among Choices, are
        /// dropped. A bad hex becomes white.
        /// </summary>
        private static bool ReadPresetPackage(ZPackage pkg, out bool enforce, Dictionary<string, Preset> into)
        {
            enforce = pkg.ReadBool();
            int count = pkg.ReadInt();
            if (count < 0 || count > 1000) return false;
            for (int i = 0; i < count; i++)
            {
                // All four values are read before the check, so a dropped entry still leaves the
                // reader at the start of the next one.
                string key = pkg.ReadString();
                int type = pkg.ReadInt();
                string name = Clean(pkg.ReadString());
                string hex = pkg.ReadString();
                // The key is read straight off the packet, so it goes through the same
                // "known kind of pin" check as its type instead of being taken on trust.
                if (!string.IsNullOrEmpty(key) && key.Length <= 120
                    && Array.Exists(Choices, (Minimap.PinType c) => (int)c == type))
                    into[key] = new Preset { Type = type, Name = name, Color = ColorFromHex(hex), ColorText = ToHex(ColorFromHex(hex)), AppliedType = type, AppliedName = name };
            }
            return true;
        }

        private static void BroadcastQuickPins()
        {
            ZNet zNet = ZNet.instance;
            if (zNet == null || !zNet.IsServer()) return;

            // Builds a fresh package for each peer; peers with no RPC object are skipped.
            foreach (ZNetPeer peer in zNet.GetPeers())
                peer.m_rpc?.Invoke(QuickPinsRpc, BuildPresetPackage());
        }

        // Somebody with the mod has just reached the server.
        private static void RPC_QuickPinsHello(ZRpc rpc)
        {
            // Only the server answers, and it answers only the peer that said hello.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            EnsureServerPresets();
            rpc?.Invoke(QuickPinsRpc, BuildPresetPackage());
        }

        private static void RPC_AdminSetQuickPins(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The sender is identified by its socket's host name and checked against the server's
            // own admin list, whatever the client believes about itself.
            string who = rpc?.GetSocket()?.GetHostName();
            if (string.IsNullOrEmpty(who) || !ColorSync.IsOnAdminList(ZNet.instance.GetAdminList(), who))
            {
                Plugin.Log.LogWarning("Ignored a quick pin change from non-admin " + who);
                return;
            }

            EnsureServerPresets();
            // Parsed into a separate dictionary first, so a package that fails the count check
            // leaves the current list untouched.
            Dictionary<string, Preset> presets = new Dictionary<string, Preset>();
            bool enforce;
            if (!ReadPresetPackage(pkg, out enforce, presets)) return;

            Plugin.Log.LogInfo("Admin " + who + " set the server quick pins (" + presets.Count + " kinds, enforced: " + enforce + ")");
            ServerPresets.Clear();
            foreach (KeyValuePair<string, Preset> pair in presets) ServerPresets[pair.Key] = pair.Value;
            SaveServerPresets();

            // Goes through the same local option as somebody editing the file.
            _adoptingEnforce = true;
            try { Plugin.EnforceQuickPins.Value = enforce; }
            finally { _adoptingEnforce = false; }

            _version++;
            // Sent to every peer, the sender included, so all clients hold the same list.
            BroadcastQuickPins();
        }

        private static void RPC_QuickPins(ZRpc rpc, ZPackage pkg)
        {
            // Client only; the server keeps the list it already has.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            Dictionary<string, Preset> presets = new Dictionary<string, Preset>();
            bool enforce;
            if (!ReadPresetPackage(pkg, out enforce, presets)) return;

            ServerPresets.Clear();
            foreach (KeyValuePair<string, Preset> pair in presets) ServerPresets[pair.Key] = pair.Value;
            _serverEnforced = enforce;
            // Closes any open editor picker, because its key may no longer exist in the new list.
            _openDropdown = null;
            _version++;

            if (Plugin.EnforceQuickPins.Value != enforce)
            {
                // The player's own setting is stored only once. Later packages do not overwrite
                // it, so Tick can restore the true original after leaving.
                if (!_enforceOriginal.HasValue) _enforceOriginal = Plugin.EnforceQuickPins.Value;
                _adoptingEnforce = true;
                try { Plugin.EnforceQuickPins.Value = enforce; }
                finally { _adoptingEnforce = false; }
            }
        }

        /// <summary>
        /// The server saves and broadcasts its list itself. A client sends it to the server, where
        /// RPC_AdminSetQuickPins checks the admin list before accepting it.
        /// </summary>
        private static void PushPresets()
        {
            ZNet zNet = ZNet.instance;
            if (zNet == null) return;
            if (zNet.IsServer())
            {
                SaveServerPresets();
                _version++;
                BroadcastQuickPins();
                return;
            }
            zNet.GetServerRPC()?.Invoke(AdminSetQuickPinsRpc, BuildPresetPackage());
        }

        // Only the server or an admin on a modded server acts on the enforcement switch; the
        // new setting is then sent on so every player follows it.
        internal static void OnEnforceSettingChanged()
        {
            ZNet zNet = ZNet.instance;
            // Skipped while the value is being adopted from a server, and outside a world.
            if (_adoptingEnforce || zNet == null) return;
            if (!zNet.IsServer() && !(ColorSync.ServerHasMod && ColorSync.LocalLooksLikeAdmin())) return;

            if (zNet.IsServer()) EnsureServerPresets();
            bool enforce = Plugin.EnforceQuickPins.Value;

            // Going on to a server that has no list yet should keep giving you the same one.
            if (enforce && ServerPresets.Count == 0)
            {
                Load();
                foreach (KeyValuePair<string, Preset> pair in LocalPresets)
                    ServerPresets[pair.Key] = new Preset
                    {
                        Type = pair.Value.Type, Name = pair.Value.Name, Color = pair.Value.Color,
                        ColorText = pair.Value.ColorText, AppliedType = pair.Value.Type, AppliedName = pair.Value.Name
                    };
            }

            // A client switches at once instead of waiting for the broadcast that follows.
            if (!zNet.IsServer()) _serverEnforced = enforce;
            _version++;
            PushPresets();
        }

        /// <summary>
        /// Runs once per frame in this order: due pushes, restoring the player's rule, the hello,
        /// the server file, due saves, then the hotkey.
        /// </summary>
        internal static void Tick()
        {
            // When the deadline passes without enforcement or admin rights, the flag is cleared
            // and nothing is sent.
            if (_pushDirty && Time.unscaledTime >= _pushAt)
            {
                _pushDirty = false;
                if (Enforced && IsAdmin) PushPresets();
            }

            ZNet zNet = ZNet.instance;
            if (zNet == null && _enforceOriginal.HasValue)
            {
                // out of the server's world: the player's own rule again
                Plugin.EnforceQuickPins.Value = _enforceOriginal.Value;
                _enforceOriginal = null;
            }
            // Sent once per connection, after the local player exists and the server is known to
            // run the mod. ServerPresets and the flag are cleared first, so Enforced stays false
            // and the local list is used until the reply arrives.
            if (zNet != null && !zNet.IsServer() && _quickHelloFor != zNet && Player.m_localPlayer != null && ColorSync.ServerHasMod)
            {
                _quickHelloFor = zNet;
                ServerPresets.Clear();
                _serverEnforced = false;
                zNet.GetServerRPC()?.Invoke(QuickPinsHelloRpc);
            }
            if (ZNet.instance != null && ZNet.instance.IsServer()) EnsureServerPresets();

            if (_presetsDirty && Time.unscaledTime >= _presetsSaveAt)
            {
                _presetsDirty = false;
                Save();
            }

            // The hotkey does nothing while the dialog is open.
            if (Open || Player.m_localPlayer == null) return;
            // IsDown() is false while a key outside the shortcut is held, so Shift is tested on its own
            BepInEx.Configuration.KeyboardShortcut key = Plugin.PinKey.Value;
            bool change = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // With Shift held, the press counts when the main key goes down and all the shortcut's
            // modifiers are held. Shift also sets change, which opens the dialog even when a
            // preset exists.
            bool down = change ? Input.GetKeyDown(key.MainKey) && key.Modifiers.All(Input.GetKey) : key.IsDown();
            if (!down || !InputIsFree()) return;

            TryPin(change);
        }

        private static void Say(string text)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Casts a ray of up to 100 units from the camera and picks the first hit, by distance,
        /// that has a ZNetView in its parents, is not part of the local player or any other player,
        /// and lies within PinRange of the player.
        /// </summary>
        private static void TryPin(bool change)
        {
            Load();

            Player player = Player.m_localPlayer;
            if (Minimap.instance == null || GameCamera.instance == null) return;

            Transform cam = GameCamera.instance.transform;
            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 100f, HitMask);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            ZNetView target = null;
            RaycastHit targetHit = new RaycastHit();
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.transform.IsChildOf(player.transform)) continue;
                // Measured from the player rather than the camera, so both the 100-unit ray and
                // PinRange limit the target.
                if (Vector3.Distance(player.transform.position, hit.point) > Plugin.PinRange.Value) continue;

                ZNetView view = hit.collider.GetComponentInParent<ZNetView>();
                if (view == null) continue;
                if (view.GetComponent<Player>() != null) continue;

                target = view;
                targetHit = hit;
                break;
            }

            if (target == null) { Say("Nothing to pin there"); return; }

            string prefab = Utils.GetPrefabName(target.gameObject);
            Vector3 pos = target.transform.position;
            string placeName = null;

            // Locations show up as proxies, not as the place itself. The pin is named after the
            // real location, placed at its position, and keyed by its name rather than the proxy.
            if (prefab == "LocationProxy")
            {
                // The location is found from the hit collider's parents or, failing that, by
                // looking it up at the hit point. If neither finds one, the key stays
                // "LocationProxy".
                Location location = targetHit.collider.GetComponentInParent<Location>() ?? Location.GetLocation(targetHit.point, true);
                if (location != null)
                {
                    // Trailing digits are stripped so numbered variants share one preset; "Ruins3"
                    // and "Ruins12" both become "Ruins".
                    string root = StripDigits(Utils.GetPrefabName(location.gameObject));
                    prefab = "Location:" + root;
                    pos = location.transform.position;
                    placeName = FriendlyPlaceName(root);
                }
            }

            Preset existing;
            Presets.TryGetValue(prefab, out existing);

            // Non-admins under enforcement can only repeat presets from the server's list.
            if (Enforced && !IsAdmin)
            {
                if (existing == null) { Say("That is not in the server's pin list"); return; }
                if (change) { Say("Quick pins are set by the server"); return; }
            }

            // The quick repeat: a known kind pins straight away unless Shift was held.
            if (existing != null && !change)
            {
                Place(pos, existing.Type, existing.Name);
                return;
            }

            if (placeName == null)
            {
                Hoverable hover = target.GetComponentInParent<Hoverable>() ?? target.GetComponentInChildren<Hoverable>();
                // The localized hover name is used when the object or its children have one;
                // otherwise the prefab name.
                placeName = hover != null ? Localization.instance.Localize(hover.GetHoverName()) : prefab;
            }

            // A new kind starts with Icon3 and white. With Shift, the existing preset's values are
            // offered for editing.
            Show(prefab, placeName, pos,
                existing != null ? existing.Type : (int)Minimap.PinType.Icon3,
                existing != null ? existing.Name : placeName,
                existing != null ? existing.Color : Color.white);
        }

        private static string StripDigits(string text)
        {
            // Only trailing digits are removed: "Hut12" becomes "Hut", while "Hut12B" is left as
            // it is.
            return text.TrimEnd('0','1','2','3','4','5','6','7','8','9');
        }

        // Shared by the quick repeat and the dialog, so both place pins the same way.
        private static void Place(Vector3 pos, int type, string name)
        {
            // A false result is reported as already pinned here.
            if (Pins.CreatePlaced(pos, type, name))
                Say(string.IsNullOrEmpty(name) ? "Pinned" : "Pinned: " + name);
            else
                Say("Already pinned here");
        }

        // ---------------------------------------------------------------- dialog

        // The icon and color pickers are drawn as part of the box rather than as popups, so the
        // whole pin is chosen in one place.
        internal static bool Open;
        /// <summary>
        /// The preset key the result is stored under.
        /// </summary>
        private static string _key;
        private static string _title;
        private static string _text;
        private static Vector3 _pos;
        private static int _type;
        private static Color _color;
        /// <summary>
        /// The frame the dialog opened in; Draw swallows key events during that frame.
        /// </summary>
        private static int _openFrame;
        /// <summary>
        /// Text focus is given once, on the first repaint, and then left to the player.
        /// </summary>
        private static bool _focused;
        private static float _blockUntil;

        /// <summary>
        /// Setting Open makes Draw render the dialog and stops Tick from reading the hotkey.
        /// </summary>
        private static void Show(string key, string title, Vector3 pos, int type, string text, Color color)
        {
            _key = key;
            _title = title;
            _pos = pos;
            _type = type;
            _color = color;
            _text = text ?? "";
            _openFrame = Time.frameCount;
            _focused = false;
            Open = true;
        }

        private static void Close(bool accept)
        {
            Open = false;
            // Keeps the game treating keys as typing for a moment, so the key that closed the
            // dialog does not also reach whatever handles input next.
            _blockUntil = Time.unscaledTime + 0.3f;
            // Cancelling stores and places nothing.
            if (!accept) return;
            string name = Clean(_text);

            // Remembered under its own kind of object, so the next pin of that kind uses the same
            // icon and name - this is what makes it a quick repeat rather than a plain dialog.
            Preset previous;
            // The previous applied values are carried over, so pins that still carry the old name
            // stay pending and Sync can find them. A brand-new kind counts as already applied.
            Presets.TryGetValue(_key, out previous);
            Presets[_key] = new Preset
            {
                Type = _type,
                Name = name,
                Color = _color,
                ColorText = ToHex(_color),
                AppliedType = previous != null ? previous.AppliedType : _type,
                AppliedName = previous != null ? previous.AppliedName : name
            };
            MarkPresetsDirty();
            // Save writes LocalPresets straight away. Under enforcement the change lands in
            // ServerPresets instead and reaches the server through the push that MarkPresetsDirty
            // schedules.
            Save();
            Place(_pos, _type, name);
        }

        // One icon cell: highlighted when it is the current choice. Without a minimap to take the
        // icons from, the fallback label is shown on the button instead.
        private static bool DrawChoice(Rect cell, Minimap.PinType type, bool selected, string fallbackLabel)
        {
            bool pressed = GUI.Button(cell, Minimap.instance == null ? fallbackLabel : "");
            Color saved = GUI.color;

            if (selected)
            {
                // A dark backing marks the selected cell.
                GUI.color = new Color(0.08f, 0.06f, 0.03f, 0.9f);
                GUI.DrawTexture(new Rect(cell.x + 2, cell.y + 2, cell.width - 4, cell.height - 4), Texture2D.whiteTexture);
            }

            // The pin's own icon; choices that are not selected are drawn faded.
            GUI.color = selected ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            // The icon is inset by 16% on each side: in a 58-pixel cell that is about 9.3 pixels,
            // leaving an icon about 39.4 pixels wide.
            float pad = cell.width * 0.16f;
            DrawIcon(type, new Rect(cell.x + pad, cell.y + pad, cell.width - 2 * pad, cell.height - 2 * pad));
            GUI.color = saved;
            return pressed;
        }

        private static bool DrawSwatch(Rect cell, Color color, bool selected)
        {
            // Returns whether the swatch was clicked this event; the caller decides what a click
            // means.
            bool pressed = GUI.Button(cell, GUIContent.none);
            Color saved = GUI.color;
            if (selected)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.9f);
                GUI.DrawTexture(new Rect(cell.x + 1, cell.y + 1, cell.width - 2, cell.height - 2), Texture2D.whiteTexture);
            }
            // A selected swatch gets a dark border and a smaller color square.
            float pad = selected ? 5 : 3;
            GUI.color = color;
            GUI.DrawTexture(new Rect(cell.x + pad, cell.y + pad, cell.width - 2 * pad, cell.height - 2 * pad), Texture2D.whiteTexture);
            GUI.color = saved;
            return pressed;
        }

        // The game's own pin icons, cut out of the minimap's sprite atlas at draw time.
        private static void DrawIcon(Minimap.PinType type, Rect area)
        {
            if (Minimap.instance == null) return;
            // Icons that cannot be found, or that have no texture, draw nothing.
            Minimap.SpriteData data = Minimap.instance.m_icons.Find((Minimap.SpriteData x) => x.m_name == type);
            if (data.m_icon == null || data.m_icon.texture == null) return;

            Rect rect = data.m_icon.textureRect;
            Texture2D atlas = data.m_icon.texture;
            // Texture coordinates are the sprite's pixel rectangle divided by the atlas size. A 64
            // by 64 sprite at (128, 0) in a 512 by 512 atlas gives (0.25, 0, 0.125, 0.125).
            Rect uv = new Rect(rect.x / atlas.width, rect.y / atlas.height, rect.width / atlas.width, rect.height / atlas.height);
            GUI.DrawTextureWithTexCoords(area, atlas, uv);
        }

        internal static void Draw()
        {
            if (!Open) return;

            // Closes without placing anything if the minimap or the local player is gone.
            if (Minimap.instance == null || Player.m_localPlayer == null) { Open = false; return; }

            Event e = Event.current;
            // Key events in the frame the dialog opened are swallowed, so the hotkey press that
            // opened it is neither typed into the name field nor taken as Enter.
            bool sameFrame = Time.frameCount == _openFrame;

            if (e.isKey)
            {
                if (sameFrame)
                {
                    e.Use();
                }
                else if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
                {
                    e.Use();
                    Close(true);
                    return;
                }
                else if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
                {
                    e.Use();
                    Close(false);
                    return;
                }
            }

            float w = 360;
            float h = 236;
            // Centered on the screen.
            Rect box = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(box, GUIContent.none);
            GUI.Box(box, GUIContent.none);

            GUI.Label(new Rect(box.x + 12, box.y + 8, w - 24, 24), "Pin: " + _title);

            for (int i = 0; i < Choices.Length; i++)
            {
                // Five 58-pixel cells spaced 66 apart; the last starts at 278 and ends at 336,
                // inside the 360-pixel box.
                if (DrawChoice(new Rect(box.x + 14 + i * 66, box.y + 38, 58, 58), Choices[i], _type == (int)Choices[i], (i + 1).ToString()))
                    _type = (int)Choices[i];
            }

            string colorHex = ToHex(_color);
            for (int i = 0; i < Palette.Length; i++)
            {
                // Eight 34-pixel swatches spaced 42 apart; the last one ends at 342. The selected
                // swatch is found by comparing hex strings.
                Rect cell = new Rect(box.x + 14 + i * 42, box.y + 104, 34, 26);
                if (DrawSwatch(cell, ColorFromHex(Palette[i]), Palette[i] == colorHex)) _color = ColorFromHex(Palette[i]);
            }

            GUI.SetNextControlName("PCCPinName");
            _text = GUI.TextField(new Rect(box.x + 14, box.y + 142, w - 28, 28), _text, 40);
            // Focus is moved on a Repaint event, once per opening.
            if (e.type == EventType.Repaint && !_focused)
            {
                GUI.FocusControl("PCCPinName");
                _focused = true;
            }

            Rect pinBox = new Rect(box.x + 14, box.y + h - 50, 150, 32);
            Rect cancelBox = new Rect(box.x + w - 164, box.y + h - 50, 150, 32);

            if (GUI.Button(pinBox, "Pin (Enter)")) Close(true);
            if (GUI.Button(cancelBox, "Cancel (Esc)")) Close(false);
        }

        // Makes the game treat keys as typing while the dialog is open and briefly after it closes.
        [HarmonyPatch(typeof(TextInput), "IsVisible")]
        private static class TextInput_IsVisible_Patch
        {
            private static void Postfix(ref bool __result)
            {
                // Only ever forces the result to true and never hides a real text input.
                if (Open || Time.unscaledTime < _blockUntil) __result = true;
            }
        }
    }
}
