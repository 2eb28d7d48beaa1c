/*
 * Exercises the quick pin hotkey and saved quick pins, both in game processes and through the
 * in-process plug-in. In the game tests, "look <angle>" turns the player and "key P" pins what is
 * in view. The first time a kind is pinned, a dialog asks for a name; after that the kind is
 * pinned straight away from its preset. Presets are saved one per line in
 * PlayerColorCompass.pinpresets.txt, starting with the kind's key, type, name and colour. They can
 * be edited in the settings window, and a server can enforce its own list on players.
 * QuickPinRuleTests calls private QuickPin methods by reflection.
 */
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using PlayerColorCompassAndQuickPinTweaks;
using Xunit;

namespace Tests
{
    public class QuickPinTests
    {
        /// <summary>
        /// The presets file is written before the game starts, so the game begins with those
        /// presets.
        /// </summary>
        private static string NewDirWithPresets(string presets)
        {
            string dir = GameProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "PlayerColorCompass.pinpresets.txt"), presets);
            return dir;
        }

        [Fact]
        public void HotkeyAsksOnceThenPinsTheSameKindStraightAway()
        {
            using GameProcess game = GameProcess.Server(GameProcess.NewDir());
            // At the starting view, P opens the dialog for a raspberry. The second raspberry and
            // the troll cave serve the later looks.
            game.Send("spawn thing Raspberry 0 5", "spawn thing Raspberry 3 8", "spawn location TrollCave02 0 -8", "key P");
            game.LookUntil("gui", "label \"Pin: Raspberry\"", "textfield \"Raspberry\"", "button \"Pin (Enter)\"");
            // Names the kind and sets it with two index clicks. The map then shows Icon1 in colour
            // F09A2BFF, and the presets file stores the choice.
            game.Send("type Berries", "click #3", "click #17", "click Pin (Enter)");
            game.WaitFor("Pinned: Berries");
            game.LookUntil("map", "Icon1 \"Berries\" at (0, 5) color F09A2BFF");
            game.FileHas("PlayerColorCompass.pinpresets.txt", "Raspberry|1|Berries|F09A2B|1|Berries");

            // At this angle a raspberry kind that already has a preset is pinned without the
            // dialog. A second press there reports that it is already pinned, and at 90 degrees
            // there is nothing to pin.
            game.Send("look 20");
            game.Ask("key P", "Pinned: Berries");
            game.Ask("key P", "Already pinned here");
            game.Send("look 90");
            game.Ask("key P", "Nothing to pin there");

            // Shift reopens the dialog with the saved name. Escape closes it without pinning, so
            // the spot stays pinned.
            game.Send("look 0", "key P shift");
            game.LookUntil("gui", "label \"Pin: Raspberry\"", "textfield \"Berries\"");
            game.Send("key Escape");
            game.LookWithout("gui", "Pin:");
            game.Wait(0.5);
            game.Ask("key P", "Already pinned here");
            // Renaming through the shift dialog updates the saved preset name to Bushes.
            game.Send("key P shift", "gui", "type Bushes", "key Return", "wait 0.5");
            game.FileHas("PlayerColorCompass.pinpresets.txt", "Raspberry|1|Bushes|F09A2B");

            // At 180 degrees the view faces the cave at (0, -8). A location's key starts with
            // "Location:", and it is saved with colour FFFFFF.
            game.Send("look 180", "key P");
            game.LookUntil("gui", "label \"Pin: Troll Cave\"", "textfield \"Troll Cave\"");
            game.Send("key Return");
            game.WaitFor("Pinned: Troll Cave");
            game.LookUntil("map", "Icon3 \"Troll Cave\" at (0, -8)");
            game.FileHas("PlayerColorCompass.pinpresets.txt", "Location:TrollCave|3|Troll Cave|FFFFFF|3|Troll Cave");
            // Only three pins exist: the two raspberries and the cave.
            Assert.Equal(3, Regex.Matches(game.Look("map"), "Icon").Count);
        }

        [Fact]
        public void SavedQuickPinsEditorChangesKindsAndSyncsTheMap()
        {
            using GameProcess game = GameProcess.Server(NewDirWithPresets("Raspberry|1|Berries|F09A2B|1|Berries\n"));
            // A pin with the preset's icon and name shows the preset's colour.
            game.Send("pin Icon1 0 5 Berries");
            game.LookUntil("map", "Icon1 \"Berries\" at (0, 5) color F09A2BFF");
            int name = game.AdminConfigIndex("textfield \"Berries\"");
            // The kind's label sits four controls before its name field.
            Assert.Contains("#" + (name - 4) + " label \"Raspberry\"", game.Look("gui"));

            // Renaming only marks the preset as changed. The sync button then applies it to the
            // existing pin.
            game.Send("type #" + name + " Bushes");
            game.LookUntil("gui", "1 changed (name or icon)");
            game.Send("click Sync pin settings");
            game.WaitFor("Updated 1 pin");
            game.LookUntil("map", "Icon1 \"Bushes\" at (0, 5) color F09A2BFF");

            // The control after the name field changes the colour on the map straight away,
            // without a sync.
            game.Send("click #" + (name + 1));
            game.LookUntil("map", "Icon1 \"Bushes\" at (0, 5) color F2D43AFF");
            // The colour field is name + 3. An invalid value such as "zz" stays in the field,
            // while a valid hex value is applied and saved.
            game.Send("type #" + (name + 3) + " zz");
            game.LookUntil("gui", "textfield \"zz\"");
            game.Send("type #" + (name + 3) + " 4F95F0");
            game.LookUntil("map", "Icon1 \"Bushes\" at (0, 5) color 4F95F0FF");
            game.FileHas("PlayerColorCompass.pinpresets.txt", "Raspberry|1|Bushes|4F95F0|1|Bushes");

            game.Send("click Delete");
            game.LookUntil("gui", "Nothing saved yet");
            // The file is read after a 1.5 s pause and must be empty by then.
            game.Wait(1.5);
            Assert.Equal("", game.File("PlayerColorCompass.pinpresets.txt").Trim());
        }

        [Fact]
        public void EnforcedQuickPinsAreTheServersList()
        {
            using GameProcess server = GameProcess.Server(NewDirWithPresets("Raspberry|3|Berries|F09A2B|3|Berries\n"),
                "--user", "Steam_1", "--admins", "Steam_2");
            using GameProcess bob = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_2");
            using GameProcess cat = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_3");
            // Waits until Cat has finished joining.
            cat.WaitFor("Pins matched");
            // Enforcing writes the server's list to its own file. Non-admin Cat's settings window
            // then shows the list as "key -> name" labels.
            server.Ask("set \"Saved quick pins\" EnforceQuickPins true", "EnforceQuickPins = True");
            server.FileHas("PlayerColorCompass.serverpresets.txt", "Raspberry|3|Berries|F09A2B");
            cat.LookUntil("config", "label \"  Raspberry  ->  Berries\"");

            cat.Send("spawn thing Raspberry 0 5", "spawn thing Rock 0 -5", "look 180");
            // With enforcement on, a rock is refused because it is not on the list, and shift
            // cannot open the dialog. A raspberry is pinned with the server's name.
            cat.Ask("key P", "That is not in the server's pin list");
            cat.Send("look 0");
            cat.Ask("key P shift", "Quick pins are set by the server");
            cat.Ask("key P", "Pinned: Berries");

            // Admin Bob's edit goes to the server, which logs it and rewrites its list. Cat's view
            // follows, and Bob's own config file holds False after Bob quits.
            int name = bob.AdminConfigIndex("textfield \"Berries\"");
            bob.Send("type #" + name + " Bushes");
            server.WaitFor("Admin Steam_2 set the server quick pins \\(1 kinds, enforced: True\\)");
            server.FileHas("PlayerColorCompass.serverpresets.txt", "Raspberry|3|Bushes|F09A2B");
            cat.LookUntil("config", "label \"  Raspberry  ->  Bushes\"");
            bob.Quit();
            Assert.Contains("EnforceQuickPins = False", bob.File("com.playercolorcompass.cfg"));

            // Turning enforcement off removes the labels, and the rock opens the naming dialog
            // again.
            server.Ask("set \"Saved quick pins\" EnforceQuickPins false", "EnforceQuickPins = False");
            cat.LookWithout("config", "->");
            cat.Send("look 180", "key P");
            cat.LookUntil("gui", "label \"Pin: Rock\"");
        }
    }

    [Collection("Plug-in in this process")]
    public class QuickPinRuleTests
    {
        [Fact]
        public void PresetsFileIsReadBackTheSameWithOlderLines()
        {
            string path = Path.Combine(Paths.ConfigPath, "PlayerColorCompass.pinpresets.txt");
            // The file holds a full line, an older three-field line and an unreadable line.
            // LocalPresets is cleared and _loaded reset so Load reads the file again.
            File.WriteAllText(path, "Raspberry|1|Berries|F09A2B|1|Old\nLocation:TrollCave|3|Troll Cave\nbad\n");
            ((IDictionary)PluginFixture.Field(typeof(QuickPin), "LocalPresets").GetValue()).Clear();
            PluginFixture.Field(typeof(QuickPin), "_loaded").SetValue(false);
            PluginFixture.Call(typeof(QuickPin), "Load");
            PluginFixture.Call(typeof(QuickPin), "Save");
            // The full line is written back unchanged. The older line is filled out with colour
            // FFFFFF and its type and name repeated, and the bad line is dropped.
            Assert.Equal("Raspberry|1|Berries|F09A2B|1|Old\nLocation:TrollCave|3|Troll Cave|FFFFFF|3|Troll Cave\n", File.ReadAllText(path));
        }

        [Fact]
        public void PresetPackageWithABadTypeOrKeyIsRefused()
        {
            // The package holds a flag, a count, then for each preset its key, type, name and
            // colour.
            ZPackage package = new ZPackage();
            package.Write(true);
            package.Write(3);
            foreach ((string key, int type) in new[] { ("Raspberry", 3), ("Death", 4), (new string('k', 121), 0) })
            {
                package.Write(key);
                package.Write(type);
                package.Write("Name");
                package.Write("FFFFFF");
            }
            package.SetPos(0);
            IDictionary presets = (IDictionary)System.Activator.CreateInstance(PluginFixture.Field(typeof(QuickPin), "LocalPresets").GetValue().GetType());
            object[] args = { package, null, presets };
            // Reading still succeeds, but only Raspberry is kept: the type-4 entry and the
            // 121-character key are refused.
            Assert.True((bool)PluginFixture.Call(typeof(QuickPin), "ReadPresetPackage", args));
            Assert.Single(presets);
            Assert.True(presets.Contains("Raspberry"));

            ZPackage tooMany = new ZPackage();
            tooMany.Write(true);
            // A count of 1001 makes the whole package refused.
            tooMany.Write(1001);
            tooMany.SetPos(0);
            Assert.False((bool)PluginFixture.Call(typeof(QuickPin), "ReadPresetPackage", tooMany, null, presets));

            // A quick pin change from non-admin Steam_3 is logged and ignored.
            string log = PluginFixture.Log(() => PluginFixture.Call(typeof(QuickPin), "RPC_AdminSetQuickPins", PluginFixture.From("Steam_3"), new ZPackage()));
            Assert.Contains("Ignored a quick pin change from non-admin Steam_3", log);
        }

        [Fact]
        public void PlaceNamesAreSpokenForms()
        {
            // Each place family maps to the name the player sees; some differ from the family
            // name, such as Crypt becoming Burial Chambers.
            foreach ((string family, string name) in new[] { ("TrollCave", "Troll Cave"), ("Crypt", "Burial Chambers"),
                         ("SunkenCrypt", "Sunken Crypt"), ("MountainCave", "Frost Cave"), ("StoneTowerRuins", "Stone Tower Ruins"),
                         ("Meteorite_crater", "Meteorite crater") })
                Assert.Equal(name, PluginFixture.Call(typeof(QuickPin), "FriendlyPlaceName", family));
        }

        [Fact]
        public void HotkeyIsIgnoredWhileAnotherWindowIsOpen()
        {
            // With nothing open, input is free. Each of the five window flags, set alone, blocks
            // the hotkey and is reset before the next one.
            Assert.True((bool)PluginFixture.Call(typeof(QuickPin), "InputIsFree"));
            System.Action<bool>[] windows =
            {
                open => Chat.instance.m_focus = open, open => Console.m_visible = open, open => InventoryGui.m_visible = open,
                open => Menu.m_visible = open, open => Minimap.m_largeMapOpen = open
            };
            foreach (System.Action<bool> window in windows)
            {
                window(true);
                Assert.False((bool)PluginFixture.Call(typeof(QuickPin), "InputIsFree"));
                window(false);
            }
        }
    }
}
