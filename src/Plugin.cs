/*
 * Acts as the BepInEx entry point: Awake binds every setting into static ConfigEntry fields that
 * the other classes read, hooks some settings' change events to those classes, creates the
 * AdminColors helper and applies the Harmony patches. After that, Unity calls Update each frame,
 * which ticks ColorSync, AdminColors, Pins, Boats and QuickPin in that fixed order. OnGUI only
 * hands drawing to QuickPin. A few entries carry ConfigurationManagerAttributes objects as
 * description tags, which change how the configuration manager shows them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PlayerColorCompassAndQuickPinTweaks
{
    /// <summary>
    /// Tag object passed in a ConfigDescription; the configuration manager reads these public
    /// fields by name, so renaming a field means the manager no longer sees it. A null field leaves
    /// the manager's default behavior.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        /// <summary>
        /// When set, this delegate draws the entry instead of the manager's standard control for
        /// the value type.
        /// </summary>
        public System.Action<ConfigEntryBase> CustomDrawer;
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so patches applied by this plugin are
        /// grouped under this string.
        /// </summary>
        public const string PluginGUID = "com.playercolorcompass";
        public const string PluginName = "PlayerColorCompassAndQuickPinTweaks";
        public const string PluginVersion = "1.4.0";

        /// <summary>
        /// Null until Awake runs; code that logs before then has no logger.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// SharePinsTags, EnforceTags and ReplaceTags start with every field unset, so those
        /// entries draw normally; because the entry holds this same instance, setting a field on it
        /// later changes how that entry is shown.
        /// </summary>
        internal static readonly ConfigurationManagerAttributes SharePinsTags = new ConfigurationManagerAttributes();
        internal static readonly ConfigurationManagerAttributes EnforceTags = new ConfigurationManagerAttributes();
        /// <summary>
        /// The SavedQuickPins bool serves only as an anchor for this drawer: QuickPin.DrawEditor
        /// replaces the checkbox, and the name and reset button are hidden so the editor fills the
        /// row.
        /// </summary>
        internal static readonly ConfigurationManagerAttributes SavedPinsTags = new ConfigurationManagerAttributes
        {
            HideDefaultButton = true,
            HideSettingName = true,
            CustomDrawer = QuickPin.DrawEditor
        };
        internal static readonly ConfigurationManagerAttributes ReplaceTags = new ConfigurationManagerAttributes();
        /// <summary>
        /// Starts hidden from the settings list (Browsable false); when shown, Pins.DrawSyncButton
        /// draws a button in place of the bool's checkbox.
        /// </summary>
        internal static readonly ConfigurationManagerAttributes SyncPinsTags = new ConfigurationManagerAttributes
        {
            Browsable = false,
            HideDefaultButton = true,
            HideSettingName = true,
            CustomDrawer = Pins.DrawSyncButton
        };

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> DetailedMode;
        internal static ConfigEntry<float> HudScale;
        internal static ConfigEntry<Vector2> HudOffset;

        // Players
        internal static ConfigEntry<Color> PlayerColor;
        internal static ConfigEntry<bool> ShowPlayers;
        internal static ConfigEntry<float> PlayerMarkerScale;
        internal static ConfigEntry<bool> ShowPlayerNames;
        internal static ConfigEntry<bool> ShrinkDistantPlayers;
        internal static ConfigEntry<bool> ColorMapIcons;

        // Pins
        internal static ConfigEntry<bool> ShowMapPins;
        internal static ConfigEntry<bool> ShowPinNames;
        internal static ConfigEntry<float> MaxPinDistance;
        internal static ConfigEntry<bool> OnlyLastDeath;
        internal static ConfigEntry<bool> ShowBoats;
        internal static ConfigEntry<bool> SharePins;
        internal static ConfigEntry<KeyboardShortcut> PinKey;
        internal static ConfigEntry<float> PinRange;
        internal static ConfigEntry<bool> EnforceQuickPins;
        internal static ConfigEntry<bool> SavedPinsList;
        internal static ConfigEntry<bool> RemovePinsNotOnServer;
        internal static ConfigEntry<bool> SyncPinsButton;

        // Labels
        internal static ConfigEntry<int> PlayerNameFontSize;
        internal static ConfigEntry<int> PinNameFontSize;
        internal static ConfigEntry<bool> ShowPlayerDistance;
        internal static ConfigEntry<bool> ShowPinDistance;
        internal static ConfigEntry<bool> DistanceScaling;
        internal static ConfigEntry<float> NearDistance;
        internal static ConfigEntry<float> FarDistance;
        internal static ConfigEntry<float> FarScale;
        internal static ConfigEntry<float> FarAlpha;

        // Debug
        internal static ConfigEntry<bool> TestMarkers;

        /// <summary>
        /// Kept so Update can tick it; created in Awake with this plugin's ConfigFile.
        /// </summary>
        private static AdminColors Admin;

        /// <summary>
        /// Binding runs before the change handlers are attached and before PatchAll, so every
        /// static entry a patch or handler reads is already set once they can run.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Show the compass.");
            DetailedMode = Config.Bind("General", "DetailedMode", true, "Use the detailed compass strip (finer degree marks) instead of the regular one.");
            // The range makes BepInEx clamp out-of-range values, so a file value of 5 is read as 3
            // and 0.1 as 0.3.
            HudScale = Config.Bind("General", "Scale", 1f, new ConfigDescription("Size of the compass.", new AcceptableValueRange<float>(0.3f, 3f)));
            HudOffset = Config.Bind("General", "Offset", Vector2.zero, "Move the compass (pixels). X moves it right, Y moves it down.");

            // The default is used only when the config file has no MyColor yet; it is built from
            // the machine name joined to the user name, so it depends on the computer and account
            // rather than being one fixed color.
            PlayerColor = Config.Bind("Players", "MyColor",
                ColorSync.DefaultColorFor(System.Environment.MachineName + System.Environment.UserName),
                "Your marker color. Everybody on a server with this mod sees you in this color.");
            // Description only; the filtering it describes is done wherever ShowPlayers is read.
            ShowPlayers = Config.Bind("Players", "ShowPlayers", true,
                "Show other players on the compass (only players who share their position on the map, and only on a server that has this mod).");
            PlayerMarkerScale = Config.Bind("Players", "MarkerScale", 1f, new ConfigDescription("Size of player markers on the compass.", new AcceptableValueRange<float>(0.3f, 3f)));
            ShowPlayerNames = Config.Bind("Players", "ShowPlayerNames", true, "Show player names under their markers.");
            ShrinkDistantPlayers = Config.Bind("Players", "ShrinkDistantPlayers", false,
                "Make far-away players smaller and fainter, like pins. Off keeps players at full size.");
            ColorMapIcons = Config.Bind("Players", "ColorMapIcons", true,
                "Also color other players' icons and names on the map and minimap.");

            // Off by default, so the compass starts with only tracked pins and boats as the
            // description explains.
            ShowMapPins = Config.Bind("Pins", "ShowMapPins", false,
                "Show your map pins (death marker, bed, bosses and placed pins) on the compass. Turn this off to see only the pins you have tracked (click a pin on the map until the magnifying glass appears); tracked pins always show.");
            ShowPinNames = Config.Bind("Pins", "ShowPinNames", true, "Show pin names under the pins' markers.");
            // A value of 550 hides pins farther than 550 m; the range keeps it between 10 and
            // 5000.
            MaxPinDistance = Config.Bind("Pins", "MaxPinDistance", 550f, new ConfigDescription("Hide map pins farther than this many meters.", new AcceptableValueRange<float>(10f, 5000f)));
            OnlyLastDeath = Config.Bind("Pins", "OnlyLastDeath", true, "Only show your most recent death marker.");
            ShowBoats = Config.Bind("Pins", "ShowBoats", true,
                "Show boats on the map as pins. A boat you sail away from stays where you left it. Click a boat on the map to track it (X, then tracked); only tracked boats show on the compass.");
            // The SharePinsTags object rides in the tags so its fields can change how this entry
            // is shown.
            SharePins = Config.Bind("Pins", "SharePins", true,
                new ConfigDescription("Share map pins with everybody on the server: pins you place, rename or remove appear for them too, and theirs for you. Only pins placed while you are both online are shared. Needs this mod on the server. On a server that has the mod, the SERVER setting applies to everybody; only admins can change it (in-game or in the server config file).",
                null, SharePinsTags));
            PinKey = Config.Bind("Pins", "PinHotkey", new KeyboardShortcut(KeyCode.P),
                "Press this while looking at something (a bush, an ore vein, a tree...) to pin it. The first time you pin a kind of thing, a window asks for its icon and name; after that the same kind of thing is pinned the same way straight away. Hold Shift with the key to change a kind of thing's icon or name.");
            PinRange = Config.Bind("Pins", "PinRange", 10f, new ConfigDescription("How far away (meters) the thing you pin can be.", new AcceptableValueRange<float>(2f, 50f)));
            // The setting is named ServerPinsReplaceMine in the file while the field is
            // RemovePinsNotOnServer; the file key is what users and saved configs see.
            RemovePinsNotOnServer = Config.Bind("Pins", "ServerPinsReplaceMine", false,
                new ConfigDescription("Server rule. With SharePins on, the server keeps a list of everybody's pins, including which were deleted, and gives it to each player who joins. Off: pins a joining player has that the server does not know about are added to the server and shared, unless they were deleted on the server. On: such pins are removed from the joining player's map instead. On a server that has the mod, the server's setting applies to everybody; only admins can change it (in-game or in the server config file).",
                null, ReplaceTags));
            // A bool that is hidden from the settings list and drawn as a button, so its stored
            // value is not the point; the button's action belongs to Pins.DrawSyncButton.
            SyncPinsButton = Config.Bind("Pins", "SyncEveryonesPins", false,
                new ConfigDescription("Admins only (needs SharePins on, on a server with this mod). Asks every player to send their placed pins to everybody. Pins somebody is missing are added and X marks are shared; nothing is removed.",
                null, SyncPinsTags));

            PlayerNameFontSize = Config.Bind("Labels", "PlayerNameFontSize", 18, new ConfigDescription("Font size of player names (and the distance under a player's marker).", new AcceptableValueRange<int>(8, 48)));
            PinNameFontSize = Config.Bind("Labels", "PinNameFontSize", 18, new ConfigDescription("Font size of pin names (and the distance under a pin).", new AcceptableValueRange<int>(8, 48)));
            ShowPlayerDistance = Config.Bind("Labels", "ShowPlayerDistance", true, "Show how far away each player is, in meters, under their marker.");
            ShowPinDistance = Config.Bind("Labels", "ShowPinDistance", true, "Show how far away each map pin is, in meters, under the pin.");
            // NearDistance, FarDistance, FarScale and FarAlpha below set the curve. With defaults,
            // a pin at 20 m or closer is full size and one past 250 m is at 0.33 size and 0.33
            // opacity.
            DistanceScaling = Config.Bind("Labels", "DistanceScaling", true,
                "Pins shrink and fade as they get farther away. Within NearDistance they are full size; beyond FarDistance they reach FarScale.");
            NearDistance = Config.Bind("Labels", "NearDistance", 20f, new ConfigDescription("Meters. Closer than this, markers are full size.", new AcceptableValueRange<float>(1f, 1000f)));
            FarDistance = Config.Bind("Labels", "FarDistance", 250f, new ConfigDescription("Meters. Beyond this, markers are at their smallest size.", new AcceptableValueRange<float>(2f, 5000f)));
            FarScale = Config.Bind("Labels", "FarScale", 0.33f, new ConfigDescription("Size of the farthest markers (1 = full size).", new AcceptableValueRange<float>(0.1f, 1f)));
            FarAlpha = Config.Bind("Labels", "FarAlpha", 0.33f, new ConfigDescription("Opacity of the farthest markers (1 = solid).", new AcceptableValueRange<float>(0.05f, 1f)));

            TestMarkers = Config.Bind("Debug", "TestMarkers", false, "Show three fake players around you, so you can check the colors and layout while playing alone.");
            // Kept in its own config section, "Saved quick pins", apart from the Pins section.
            EnforceQuickPins = Config.Bind("Saved quick pins", "EnforceQuickPins", false,
                new ConfigDescription("Server rule, for uniform pins. Off: everybody uses their own saved quick pins. On: the server keeps one list (the admin's saved list becomes the server's the first time this is turned on), everybody with the mod uses it, and only admins can add to it or change it. Players without an entry for something cannot quick-pin it. On a server that has the mod, the server's setting applies to everybody; only admins can change it (in-game or in the server config file).",
                null, EnforceTags));
            // The manager shows this entry through SavedPinsTags' drawer, so the editable list
            // comes from QuickPin.DrawEditor, not from this bool.
            SavedPinsList = Config.Bind("Saved quick pins", "SavedQuickPins", false,
                new ConfigDescription("The kinds of things you have pinned with the pin hotkey, and the icon, name and color each one uses. Change them, or delete one to be asked again next time. Colors show on your map and compass right away. A new name or icon applies to new pins; press 'Sync pin settings' to change the pins already on your map too (anything with the old name gets the new name and icon).",
                null, SavedPinsTags));

            // These handlers send a change made in the manager or by a config reload straight to
            // the subsystem that uses it, instead of waiting for that subsystem to poll it.
            PlayerColor.SettingChanged += delegate { ColorSync.MarkDirty(); };
            SharePins.SettingChanged += delegate { ColorSync.OnShareSettingChanged(); };
            RemovePinsNotOnServer.SettingChanged += delegate { Pins.OnReplaceSettingChanged(); };
            EnforceQuickPins.SettingChanged += delegate { QuickPin.OnEnforceSettingChanged(); };
            // DetailedMode picks which compass strip is used, so the HUD is rebuilt when it
            // changes.
            DetailedMode.SettingChanged += delegate { CompassHud.Rebuild(); };
            // Created after all settings are bound, since it receives the same ConfigFile.
            Admin = new AdminColors(Config);
            // PatchAll applies every Harmony-attributed patch class in this assembly.
            new Harmony(PluginGUID).PatchAll();
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// Runs once per frame after Awake. ColorSync and AdminColors tick before Pins, Boats and
        /// QuickPin; keep this order when adding calls unless a subsystem is known not to depend on
        /// it.
        /// </summary>
        private void Update()
        {
            ColorSync.Tick();
            Admin?.Tick();
            Pins.Tick();
            Boats.Tick();
            QuickPin.Tick();
        }

        /// <summary>
        /// Unity can call OnGUI more than once per frame, once per GUI event such as layout and
        /// repaint, so QuickPin.Draw runs on each of those events.
        /// </summary>
        private void OnGUI()
        {
            QuickPin.Draw();
        }
    }
}
