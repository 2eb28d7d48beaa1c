// The host example: does the host's part for the plug-in. It starts the game's stand-in as the server
// on this machine or as a client of it, loads the plug-ins in the folder's BepInEx/plugins the way
// BepInEx does, runs the frames, and reads one command a line from standard input (end of input
// quits), printing what the player would see.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        private const string Usage = "usage: server|client [--port N] [--world W] [--user Platform_id] [--name N] " +
            "[--dir FOLDER] [--admins id,id] [--dedicated]";

        /// <summary>
        /// Reads args[0] as server or client, and every later argument as a "--name value" pair,
        /// except "--dedicated", which takes no value. A repeated option keeps its last value. Any
        /// malformed argument returns exit code 2 before anything starts. Example: "client --port
        /// 2457 --user Steam_7" gives port=2457 and user=Steam_7. The mode is checked after the
        /// loop, so running with no arguments also ends in the usage message.
        /// </summary>
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) return Fail(Usage);
                bool flag = args[i] == "--dedicated";
                if (!flag && i + 1 >= args.Length) return Fail(Usage);
                options[args[i].Substring(2)] = flag ? "" : args[++i];
            }
            if (args.Length == 0 || (args[0] != "server" && args[0] != "client")) return Fail(Usage);

            // The default id comes from the process id, so two processes started on one machine
            // get different users.
            string user = Option(options, "user", "Steam_" + Environment.ProcessId);
            if (!PlatformUserID.TryParse(user, out PlatformUserID id)) return Fail("--user takes Platform_id, e.g. Steam_2");
            UserInfo.m_localUser = new UserInfo { m_id = id, m_displayName = Option(options, "name", "Player " + id.m_userID) };
            ZNet.m_isServer = args[0] == "server";
            // A client starts with no world name; Host.Run waits until ZNet reports a non-empty
            // one before it builds the world.
            ZNet.m_worldName = ZNet.m_isServer ? Option(options, "world", "Meadows") : "";
            // A port that is not an integer throws FormatException here, before the host exists.
            ZNet.m_serverPort = int.Parse(Option(options, "port", "2456"), CultureInfo.InvariantCulture);
            // "--admins a,,b" gives the two entries a and b, and no option gives an empty list.
            ZNet.m_adminList = new List<string>(Option(options, "admins", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
            return new Host(Path.GetFullPath(Option(options, "dir", ".")), options.ContainsKey("dedicated")).Run();
        }

        private static string Option(Dictionary<string, string> options, string name, string fallback)
        {
            return options.TryGetValue(name, out string value) ? value : fallback;
        }

        private static int Fail(string message)
        {
            System.Console.Error.WriteLine(message);
            // Exit code 2 marks bad usage; Host.Run returns 1 when the connection fails and 0 on a
            // normal end.
            return 2;
        }
    }

    public sealed class Host
    {
        private const string PluginFile = "PlayerColorCompassAndQuickPinTweaks.dll";
        private readonly string _dir;
        private readonly bool _dedicated;
        /// <summary>
        /// Filled by the reader thread in Run and drained one line per frame by the main loop;
        /// CompleteAdding at end of input lets IsCompleted turn true once every line is taken.
        /// </summary>
        private readonly BlockingCollection<string> _input = new BlockingCollection<string>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Every object the host creates is kept here so Quit can destroy them, newest first.
        /// </summary>
        private readonly List<GameObject> _world = new List<GameObject>();
        private ConfigurationManager.ConfigurationManager _settings;
        /// <summary>
        /// Set once by StartWorld; no command is read before it, so typed lines queue up until the
        /// world exists.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Clock time in seconds before which no command is taken; set by the "wait" command, and 0
        /// means no wait.
        /// </summary>
        private double _waitUntil;
        /// <summary>
        /// Clock time of the previous frame, used by Frame both for pacing and as the step's delta.
        /// </summary>
        private double _lastFrame;

        public Host(string dir, bool dedicated)
        {
            _dir = dir;
            _dedicated = dedicated;
        }

        public int Run()
        {
            // The root must be set before LoadPlugins, because PluginPath and the config path each
            // plug-in's constructor uses are both built from it.
            Paths.SetRoot(Path.Combine(_dir, "BepInEx"));
            LoadPlugins();
            GameObject net = new GameObject("_ZNet");
            _world.Add(net);
            net.AddComponent<ZNet>();
            // The thread is a background thread, so a ReadLine still blocked at exit does not keep
            // the process alive.
            Thread reader = new Thread(() =>
            {
                for (string line = System.Console.ReadLine(); line != null; line = System.Console.ReadLine()) _input.Add(line);
                _input.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            // Each pass runs one frame and then checks the connection; a failed connect ends with
            // 1, and a disconnect goes on to Quit like "quit" does.
            while (true)
            {
                Frame();
                ZNet.ConnectionStatus status = ZNet.instance.GetConnectionStatus();
                if (status == ZNet.ConnectionStatus.ErrorConnectFailed) return 1;
                if (status == ZNet.ConnectionStatus.ErrorDisconnected) break;
                if (!_started && ZNet.instance.GetWorldName() != "") StartWorld();
                // Frames keep running during a wait and before the world starts, but no command is
                // taken then; otherwise at most one command is run per frame.
                if (!_started || _clock.Elapsed.TotalSeconds < _waitUntil) continue;
                // TryTake does not block, so frames go on while no input is waiting.
                if (_input.TryTake(out string line))
                {
                    try
                    {
                        if (!Execute(line.Trim())) break;
                    }
                    catch (FormatException)
                    {
                        System.Console.WriteLine("Not a number in: " + line);
                    }
                }
                else if (_input.IsCompleted)
                {
                    break;
                }
            }
            Quit();
            return 0;
        }

        /// <summary>BepInEx loads each plug-in in BepInEx/plugins; a new folder gets this one installed.</summary>
        private void LoadPlugins()
        {
            string built = Path.Combine(AppContext.BaseDirectory, PluginFile);
            string installed = Path.Combine(Paths.PluginPath, PluginFile);
            // A plugins folder that did not exist yet gets the plug-in copied in. An existing
            // folder has it refreshed only if it is already installed there. So a folder with the
            // file removed stays without it.
            bool fresh = !Directory.Exists(Paths.PluginPath);
            Directory.CreateDirectory(Paths.PluginPath);
            if (fresh || File.Exists(installed)) File.Copy(built, installed, true);

            // All plug-in classes share this one object. A class is added only if it derives from
            // BaseUnityPlugin and carries BepInPlugin.
            GameObject manager = new GameObject("BepInEx_Manager");
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll"))
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                        manager.AddComponent(type);
            // Created after the plug-ins, so their settings are bound before the window first
            // draws.
            _settings = new GameObject("ConfigurationManager").AddComponent<ConfigurationManager.ConfigurationManager>();
        }

        private void StartWorld()
        {
            // Set first, so the loop in Run never calls this twice.
            _started = true;
            string world = ZNet.instance.GetWorldName();
            // A dedicated server builds none of these objects, so Player.m_localPlayer stays unset
            // and Execute turns down the world commands.
            if (!_dedicated)
            {
                GameObject main = New("_GameMain");
                // Each world has its own profile file, <dir>/profile/<world>.txt. The Game must
                // exist before the LoadMapData call below, which reaches it through Game.instance.
                main.AddComponent<Game>().m_playerProfile = new PlayerProfile(Path.Combine(_dir, "profile", world + ".txt"));
                main.AddComponent<ZNetScene>();
                New("Player").AddComponent<Player>();
                New("GameCamera").AddComponent<GameCamera>();
                Game.instance.GetPlayerProfile().LoadMapData(New("Minimap").AddComponent<Minimap>());
                New("Hud").AddComponent<Hud>();
            }
            System.Console.WriteLine("World " + world + " started" + (_dedicated ? " (dedicated server)" : ""));
        }

        private GameObject New(string name)
        {
            // Every object gets a RectTransform so UI code can treat it as a rect, and it is
            // listed in _world for Quit.
            GameObject go = new GameObject(name, typeof(RectTransform));
            _world.Add(go);
            return go;
        }

        /// <summary>Leaves the world, as going back to the main menu; the plug-ins run on for a moment.</summary>
        private void Quit()
        {
            // Map data is saved before anything is destroyed, because both the map and the profile
            // go with their objects.
            if (Minimap.instance && Game.instance) Game.instance.GetPlayerProfile().SaveMapData(Minimap.instance);
            // Objects are destroyed in reverse order of creation, so the _ZNet object made first
            // in Run goes last.
            for (int i = _world.Count - 1; i >= 0; i--) Object.Destroy(_world[i]);
            // The two extra frames let the destructions and whatever the plug-ins do in response
            // take place before the program ends.
            Frame();
            Frame();
            System.Console.WriteLine("Bye");
        }

        private void Frame()
        {
            double now = _clock.Elapsed.TotalSeconds;
            // Frames are paced 0.02 s apart, at most 50 per second. Example: last frame at 1.000
            // and now 1.005 sleeps 0.015 and steps by about 0.02. A long frame (now 1.050) does
            // not sleep and steps by 0.05. The first step's delta is the time since the clock
            // started.
            double sleep = _lastFrame + 0.02 - now;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            now = _clock.Elapsed.TotalSeconds;
            FrameLoop.Step((float)(now - _lastFrame));
            _lastFrame = now;
        }

        private bool Execute(string line)
        {
            // Words always gives count+1 entries, padded with "". So words[1] is "" when no
            // argument was typed, and an empty line gives words[0] = "".
            List<string> words = Words(line, 1);
            if (line.Length == 0) return true;
            switch (words[0])
            {
                case "quit": return false;
                // "wait 2.5" holds back commands for 2.5 seconds of clock time while frames go on;
                // a missing number throws FormatException, which Run reports.
                case "wait": _waitUntil = _clock.Elapsed.TotalSeconds + Number(words[1]); return true;
                case "players": PrintPlayers(); return true;
                case "key": Key(Words(line, 2)); return true;
                case "type":
                    words = Words(line, 2);
                    // "type #2 hello" types "hello" into the control with index 2. Any other
                    // argument, even "#x hi", types the whole rest of the line with index -1.
                    if (words[1].StartsWith("#") && int.TryParse(words[1].Substring(1), out int index)) GUI.Type(words[2], index);
                    else GUI.Type(Words(line, 1)[1], -1);
                    return true;
                case "click": GUI.Click(words[1]); return true;
                case "gui": PrintGui(); return true;
                case "config":
                    // "config" with any argument except "close" opens the window.
                    _settings.DisplayingWindow = words[1] != "close";
                    // One frame runs first, so OnGUI draws the window before its controls are
                    // printed.
                    Frame();
                    if (_settings.DisplayingWindow) PrintGui();
                    return true;
                // "set Section Key some value" takes the whole rest of the line as the value.
                case "set": Set(Words(line, 3)); return true;
            }
            // Every command below this point needs the local player.
            if (!Player.m_localPlayer)
            {
                System.Console.WriteLine("A dedicated server has no player for '" + words[0] + "'");
                return true;
            }
            WorldCommand(words[0], line);
            return true;
        }

        private void WorldCommand(string command, string line)
        {
            Minimap map = Minimap.instance;
            Transform player = Player.m_localPlayer.transform;
            List<string> w;
            switch (command)
            {
                case "move":
                    w = Words(line, 2);
                    // "move 10 -5" puts the player at x 10, z -5; the height is always 0.
                    player.position = new Vector3(Number(w[1]), 0f, Number(w[2]));
                    break;
                case "look":
                    // The number is the yaw in degrees about the vertical axis.
                    player.eulerAngles = new Vector3(0f, Number(Words(line, 1)[1]), 0f);
                    break;
                case "pin":
                    // "pin Dot 10 20 My home" adds a pin of type Dot at x 10, z 20 and names it
                    // "My home". The type name is matched ignoring case.
                    w = Words(line, 4);
                    if (!Enum.TryParse(w[1], true, out Minimap.PinType type))
                    {
                        System.Console.WriteLine("No pin type " + w[1]);
                        break;
                    }
                    Name(map, map.AddPin(Point(w[2], w[3]), type, "", true, false), w[4]);
                    break;
                case "rename":
                    w = Words(line, 3);
                    // Looks for the pin closest to the given x and z within 5 of it.
                    Minimap.PinData named = map.GetClosestPin(Point(w[1], w[2]), 5f, true);
                    if (named != null) Name(map, named, w[3]);
                    else System.Console.WriteLine("No pin there");
                    break;
                case "unpin":
                    w = Words(line, 2);
                    Minimap.PinData removed = map.GetClosestPin(Point(w[1], w[2]), 5f, false);
                    if (removed != null) map.RemovePin(removed);
                    else System.Console.WriteLine("No pin there");
                    break;
                case "mapclick":
                    w = Words(line, 2);
                    // The two numbers are taken as the pointer's x and y, and then the map's
                    // left-click handler runs as if clicked there.
                    ZInput.pointerPosition = new Vector3(Number(w[1]), Number(w[2]), 0f);
                    map.OnMapLeftClick();
                    break;
                case "map": PrintMap(map); break;
                case "hud": PrintTree(Hud.instance.m_rootObject.transform, ""); break;
                case "spawn":
                    w = Words(line, 4);
                    // "spawn ship NAME 3 4"; any other kind only prints the usage line.
                    if (w[1] != "thing" && w[1] != "ship" && w[1] != "location") System.Console.WriteLine("spawn thing|ship|location NAME X Z");
                    else ZNetScene.instance.AddObject(w[1], w[2], Point(w[3], w[4]));
                    break;
                case "destroy":
                    // Picks the loaded object with that name nearest the player.
                    GameObject target = ZNetScene.instance.FindNearest(Words(line, 1)[1], player.position);
                    if (target) ZNetScene.instance.Destroy(target);
                    else System.Console.WriteLine("Nothing called that is loaded here");
                    break;
                case "die":
                    // The death point is stored in the profile and also marked with a Death pin at
                    // the player's position.
                    Game.instance.GetPlayerProfile().SetDeathPoint(player.position);
                    map.AddPin(player.position, Minimap.PinType.Death, "Death", true, false);
                    System.Console.WriteLine("You died at " + Coordinates(player.position));
                    break;
                default:
                    System.Console.WriteLine("Unknown command: " + command);
                    break;
            }
        }

        /// <summary>The name box shown for a pin and the name typed into it.</summary>
        private static void Name(Minimap map, Minimap.PinData pin, string name)
        {
            // The name box is opened for the pin, then the name is submitted as if the player
            // typed it.
            map.ShowPinNameInput(pin);
            map.OnPinTextEntered(name);
        }

        private static void Key(List<string> words)
        {
            if (!Enum.TryParse(words[1], true, out KeyCode key))
            {
                System.Console.WriteLine("No key " + words[1]);
                return;
            }
            // "key F shift" presses F with left Shift held; any third word other than "shift" is
            // ignored.
            if (words.Count > 2 && words[2] == "shift") Input.Press(key, KeyCode.LeftShift);
            else Input.Press(key);
        }

        private void Set(List<string> words)
        {
            // Searches the settings of every loaded plug-in for an exact, case-sensitive section
            // and key match, and the first match wins. A missing value sets "". The value printed
            // is read back from the entry, so text it rejects or clamps shows what was actually
            // stored.
            foreach (BaseUnityPlugin plugin in Object.FindObjectsOfType<BaseUnityPlugin>())
                foreach (ConfigEntryBase entry in plugin.Config.GetConfigEntries())
                    if (entry.Definition.Section == words[1] && entry.Definition.Key == words[2])
                    {
                        entry.SetSerializedValue(words.Count > 3 ? words[3] : "");
                        System.Console.WriteLine("[" + words[1] + "] " + words[2] + " = " + entry.GetSerializedValue());
                        return;
                    }
            System.Console.WriteLine("No setting [" + words[1] + "] " + words[2]);
        }

        private static void PrintPlayers()
        {
            System.Console.WriteLine("Players:");
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                System.Console.WriteLine("  " + info.m_name + " (" + info.m_userInfo.m_id + ") " +
                    (info.m_publicPosition ? "at " + Coordinates(info.m_position) : "position hidden"));
        }

        private static void PrintGui()
        {
            System.Console.WriteLine("GUI:");
            foreach (GUIControl control in GUI.LastPass) System.Console.WriteLine("  " + control);
        }

        private static void PrintMap(Minimap map)
        {
            System.Console.WriteLine("Map pins:");
            foreach (Minimap.PinData pin in map.m_pins)
            {
                Image icon = pin.m_iconElement;
                bool ring = false;
                // A pin gets "ring" when a sibling of its UI element is named PCC_Star, is active,
                // and sits at the same anchored position. The check runs only for pins that have
                // an icon.
                for (int i = 0; icon && i < pin.m_uiElement.parent.childCount; i++)
                {
                    Transform sibling = pin.m_uiElement.parent.GetChild(i);
                    ring |= sibling.name == "PCC_Star" && sibling.gameObject.activeSelf &&
                            ((RectTransform)sibling).anchoredPosition == pin.m_uiElement.anchoredPosition;
                }
                // Example line: Dot "Home" at (10, 20) checked color FF0000FFFF ring.
                System.Console.WriteLine("  " + pin.m_type + " \"" + pin.m_name + "\" at " + Coordinates(pin.m_pos) +
                    (pin.m_checked ? " checked" : "") + (icon ? " color " + ColorUtility.ToHtmlStringRGBA(icon.color) : "") +
                    (ring ? " ring" : ""));
            }
            System.Console.WriteLine("Players on the map:");
            foreach (Minimap.PinData pin in map.m_playerPins)
            {
                // Player pins without an icon element are left out.
                if (!pin.m_iconElement) continue;
                Sprite sprite = pin.m_iconElement.sprite;
                System.Console.WriteLine("  \"" + pin.m_name + "\" at " + Coordinates(pin.m_pos) +
                    " color " + ColorUtility.ToHtmlStringRGBA(pin.m_iconElement.color) +
                    " label " + ColorUtility.ToHtmlStringRGBA(pin.m_NamePinData.PinNameText.color) +
                    " sprite " + (sprite && sprite.name != "" ? sprite.name : "marker"));
            }
        }

        private static void PrintTree(Transform t, string indent)
        {
            // Only activeSelf is checked, so an inactive object is skipped together with its whole
            // subtree.
            if (!t.gameObject.activeSelf) return;
            string line = indent + t.name;
            if (t is RectTransform rect)
                line += " at " + Coordinates(rect.localPosition, true) + " size " + Fmt(rect.sizeDelta.x) + "x" + Fmt(rect.sizeDelta.y) +
                    (rect.localScale.x != 1f ? " scale " + Fmt(rect.localScale.x) : "");
            Image image = t.GetComponent<Image>();
            if (image && image.enabled) line += " color " + ColorUtility.ToHtmlStringRGBA(image.color);
            Mask mask = t.GetComponent<Mask>();
            if (mask) line += mask.enabled ? " mask" : " mask off";
            TMP_Text text = t.GetComponent<TMP_Text>();
            // Newlines are escaped so every object stays on one output line.
            if (text) line += " text \"" + text.text.Replace("\n", "\\n") + "\" font " + Fmt(text.fontSize) + " color " + ColorUtility.ToHtmlStringRGBA(text.color);
            System.Console.WriteLine(line);
            for (int i = 0; i < t.childCount; i++) PrintTree(t.GetChild(i), indent + "  ");
        }

        private static string Fmt(float value)
        {
            // Up to two decimals, invariant culture. Example: 2.5 gives "2.5", and -0.004 rounds
            // to "-0", which is printed as "0".
            string text = value.ToString("0.##", CultureInfo.InvariantCulture);
            return text == "-0" ? "0" : text;
        }

        private static string Coordinates(Vector3 v, bool xy = false)
        {
            // By default x and z, the map plane; with xy set, x and y for UI positions.
            return "(" + Fmt(v.x) + ", " + Fmt(xy ? v.y : v.z) + ")";
        }

        /// <summary>
        /// Uses the invariant culture, so a decimal point is always "."; empty or bad text throws
        /// FormatException, which Run catches.
        /// </summary>
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
        private static Vector3 Point(string x, string z) { return new Vector3(Number(x), 0f, Number(z)); }

        /// <summary>The first words of a line ("quoted words" allowed), then the rest of it as one.</summary>
        private static List<string> Words(string line, int count)
        {
            // Example: Words("pin Dot 10 20 \"My home\"", 4) gives pin, Dot, 10, 20, My home.
            // Words("look", 1) gives look and "".
            List<string> words = new List<string>();
            int i = 0;
            while (words.Count <= count)
            {
                while (i < line.Length && line[i] == ' ') i++;
                if (i >= line.Length) break;
                string rest = line.Substring(i).TrimEnd();
                if (words.Count == count)
                {
                    // The rest is trimmed, and its quotes are removed only when it starts and ends
                    // with one.
                    words.Add(rest.Length > 1 && rest[0] == '"' && rest[rest.Length - 1] == '"' ? rest.Substring(1, rest.Length - 2) : rest);
                    break;
                }
                bool quoted = line[i] == '"';
                int end = quoted ? line.IndexOf('"', i + 1) : line.IndexOf(' ', i);
                // A quote that is never closed, or a last word with no space after it, runs to the
                // end of the line.
                if (end < 0) end = line.Length;
                words.Add(quoted ? line.Substring(i + 1, end - i - 1) : line.Substring(i, end - i));
                // Skips the closing quote or the space; after a closing quote, the next word may
                // start right away.
                i = end + 1;
            }
            while (words.Count < count + 1) words.Add("");
            return words;
        }
    }
}
