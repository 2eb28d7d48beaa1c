/*
 * Drives the colour sync end to end and checks its rules in isolation. ColorTests start real
 * server and client game processes through GameProcess, send console commands, and then check the
 * "map" and "config" dumps, the saved files and the console output. ColorRuleTests instead call
 * ColorSync's private members by reflection inside this test process, and change its shared static
 * colour table directly. They belong to the "Plug-in in this process" collection, so they share
 * that state with every other class in the collection.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using PlayerColorCompassAndQuickPinTweaks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ColorTests
    {
        [Fact]
        public void YourColourReachesEverybodyAndIsKept()
        {
            using GameProcess server = GameProcess.Server(GameProcess.NewDir(), "--user", "Steam_1", "--name", "Host");
            // The second argument of Ask is the reply to wait for, and it is read as a regular
            // expression, which is why the parentheses further down are escaped. A colour given as
            // six hex digits is stored with an FF alpha appended.
            server.Ask("set Players MyColor 00FF00", "MyColor = 00FF00FF");
            string catDir = GameProcess.NewDir();
            using (GameProcess cat = GameProcess.Client(server, catDir, "--user", "Steam_3", "--name", "Cat"))
            {
                cat.Ask("set Players MyColor FF0000", "MyColor = FF0000FF");
                // Both players stand at (0, 0), so only the colour differs. Each side has to see
                // the other's chosen colour.
                cat.LookUntil("map", "\"Host\" at (0, 0) color 00FF00FF");
                server.LookUntil("map", "\"Cat\" at (0, 0) color FF0000FF");
                // The server's table file keys colours by user id and keeps only the six RGB
                // digits, without alpha.
                server.FileHas("PlayerColorCompass.colors.txt", "Steam_3=FF0000");
                cat.Quit();
            }

            // Another colour in Cat's own file: the server's wins when Cat joins again.
            string catConfig = Path.Combine(catDir, "BepInEx", "config", "com.playercolorcompass.cfg");
            // Only Cat's local config changes, so rejoining tests which copy takes precedence.
            File.WriteAllText(catConfig, File.ReadAllText(catConfig).Replace("MyColor = FF0000FF", "MyColor = 0000FFFF"));
            using GameProcess again = GameProcess.Client(server, catDir, "--user", "Steam_3", "--name", "Cat");
            again.WaitFor("the server knows this player's color");
            again.FileHas("com.playercolorcompass.cfg", "MyColor = FF0000FF");

            // A player the table doesn't know (no mod) has the colour made from its id.
            string danDir = GameProcess.NewDir();
            // An empty plugins folder starts this client without the plug-in.
            Directory.CreateDirectory(Path.Combine(danDir, "BepInEx", "plugins"));
            using GameProcess dan = GameProcess.Client(server, danDir, "--user", "Steam_4", "--name", "Dan");
            // The six-digit string matches the front of the eight-digit map colour, because
            // LookUntil searches for text rather than comparing whole lines.
            server.LookUntil("map", "\"Dan\" at (0, 0) color " + ColorUtility.ToHtmlStringRGB(ColorSync.DefaultColorFor("Steam_4")));
        }

        [Fact]
        public void ServerWithoutTheModIsAskedFourTimesThenGivenUp()
        {
            string serverDir = GameProcess.NewDir();
            // The same empty plugins folder starts the server without the plug-in.
            Directory.CreateDirectory(Path.Combine(serverDir, "BepInEx", "plugins"));
            using GameProcess server = GameProcess.Server(serverDir, "--user", "Steam_1", "--name", "Host");
            using GameProcess cat = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_3");
            Stopwatch clock = Stopwatch.StartNew();
            // The 60 is a longer wait limit than the default, because the retries take far longer
            // than a normal reply.
            cat.WaitFor("The server did not answer: it does not have PlayerColorCompassAndQuickPinTweaks", 60);
            // The 28–40 s window shows that the client gives up only after the repeated asks, not
            // at once and not much later.
            Assert.InRange(clock.Elapsed.TotalSeconds, 28, 40);
            // A server without the plug-in never prints the load message.
            Assert.DoesNotContain("loaded", server.Output);
            // Having given up, Cat draws no compass markers, and Host keeps the plain white
            // "Player" icon.
            Assert.DoesNotContain("MarkerTemplate(Clone)", cat.Look("hud"));
            Assert.Contains("\"Host\" at (0, 0) color FFFFFFFF label FFFFFFFF sprite Player", cat.Look("map"));
        }

        [Fact]
        public void AdminRecoloursOtherPlayers()
        {
            using GameProcess server = GameProcess.Server(GameProcess.NewDir(), "--user", "Steam_1", "--name", "Host", "--admins", "Steam_2");
            using GameProcess bob = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_2", "--name", "Bob");
            // Not in a using block, because Cat is disposed partway through to test that leaving
            // removes its admin row.
            GameProcess cat = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_3", "--name", "Cat");
            // Admin rows show the player's name and the last four characters of their id. Cat's
            // row is awaited because Cat joins after Bob.
            string rows = bob.LookUntil("config", "label \"Cat (am_3)\"");
            Assert.Contains("label \"[Admin - Player colors]\"", rows);
            Assert.Contains("label \"Host (am_1)\"", rows);
            // Cat is not on the admin list, so it never gets the admin section.
            Assert.DoesNotContain("[Admin - Player colors]", cat.Look("config"));

            // A single admin edit has to reach three places: Cat's own config, the server's map
            // and the server's table file.
            bob.Ask("set \"Admin - Player colors\" \"Cat (am_3)\" 0000FF", "Cat \\(am_3\\) = 0000FFFF");
            cat.FileHas("com.playercolorcompass.cfg", "MyColor = 0000FFFF");
            server.LookUntil("map", "\"Cat\" at (0, 0) color 0000FFFF");
            server.FileHas("PlayerColorCompass.colors.txt", "Steam_3=0000FF");
            // The host's row changes the server's own MyColor, because the host is also a player.
            bob.Ask("set \"Admin - Player colors\" \"Host (am_1)\" 808080", "Host \\(am_1\\) = 808080FF");
            server.FileHas("com.playercolorcompass.cfg", "MyColor = 808080FF");

            cat.Quit();
            cat.Dispose();
            // After Cat leaves, its row disappears from the admin section.
            bob.LookWithout("config", "Cat (am_3)");
        }

        [Fact]
        public void SharePinsIsTheServers()
        {
            using GameProcess server = GameProcess.Server(GameProcess.NewDir(), "--user", "Steam_1", "--name", "Host", "--admins", "Steam_2");
            using GameProcess bob = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_2", "--name", "Bob");
            string catDir = GameProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(catDir, "BepInEx", "config"));
            // Cat's config starts with False, so the True read after joining can only have come
            // from the server.
            File.WriteAllText(Path.Combine(catDir, "BepInEx", "config", "com.playercolorcompass.cfg"), "[Pins]\nSharePins = False\n");
            GameProcess cat = GameProcess.Client(server, catDir, "--user", "Steam_3", "--name", "Cat");
            cat.FileHas("com.playercolorcompass.cfg", "SharePins = True");
            // A non-admin set is undone: the reply shows the server's value, not the one asked
            // for.
            Assert.Contains("SharePins = True", cat.Ask("set Pins SharePins false", "SharePins ="));
            // The SharePins row is hidden from non-admins but still shown to admin Bob.
            cat.LookWithout("config", "label \"SharePins\"");
            Assert.Contains("label \"SharePins\"", bob.Look("config"));

            // A change made on the server itself is pushed to Cat's file.
            server.Ask("set Pins SharePins false", "SharePins = False");
            cat.FileHas("com.playercolorcompass.cfg", "SharePins = False");
            Assert.Contains("SharePins = False", cat.Ask("set Pins SharePins true", "SharePins ="));

            // An admin client may change the value, and the server logs which admin did it.
            bob.Ask("set Pins SharePins true", "SharePins = True");
            server.WaitFor("Admin Steam_2 set SharePins = True");
            cat.FileHas("com.playercolorcompass.cfg", "SharePins = True");
            Assert.Contains("SharePins = True", cat.Ask("set Pins SharePins false", "SharePins ="));

            cat.Quit();
            // Once Cat has left, its file holds False, the value it last asked for, instead of the
            // server's True.
            Assert.Contains("SharePins = False", cat.File("com.playercolorcompass.cfg"));
            cat.Dispose();

            // The table Bob's new colour sends to everybody reaches Cat, joining again, before the server's answer does.
            server.Pause(true);
            bob.Ask("set Players MyColor 0000FF", "MyColor = 0000FFFF");
            using GameProcess again = new GameProcess(catDir, "client", "--port", server.Port.ToString(), "--user", "Steam_3", "--name", "Cat");
            again.WaitFor("loaded");
            again.Wait(1);
            server.Pause(false);
            again.WaitFor("World .* started");
            // Getting the table first must not keep Cat from taking the server's SharePins = True
            // over the False in its own file.
            again.FileHas("com.playercolorcompass.cfg", "SharePins = True");
        }

        [Fact]
        public void MapIconsAndNamesInPlayerColours()
        {
            using GameProcess server = GameProcess.Server(GameProcess.NewDir(), "--user", "Steam_1", "--name", "Host");
            // Only the key is matched, because the exact colour reply does not matter here.
            server.Ask("set Players MyColor 00FF00", "MyColor");
            using GameProcess bob = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_2", "--name", "Bob");
            // With map icons coloured, both the icon and its label take Host's green, and the
            // sprite changes from "Player" to "marker".
            bob.LookUntil("map", "\"Host\" at (0, 0) color 00FF00FF label 00FF00FF sprite marker");
            bob.Ask("set Players ColorMapIcons false", "ColorMapIcons = False");
            Assert.Contains("\"Host\" at (0, 0) color FFFFFFFF label FFFFFFFF sprite Player", bob.Look("map"));
        }
    }

    [Collection("Plug-in in this process")]
    public class ColorRuleTests
    {
        /// <summary>
        /// Reaches ColorSync's private static "Colors" dictionary. It is the same object in every
        /// test, so tests clear it or overwrite entries before relying on it.
        /// </summary>
        private static Dictionary<string, Color32> Table => (Dictionary<string, Color32>)PluginFixture.Field(typeof(ColorSync), "Colors").GetValue();

        [Fact]
        public void AdminListMatchesWithAndWithoutPlatformPrefix()
        {
            // Spaces around an entry are ignored. An entry without a platform prefix, like
            // "76561", also matches an id such as "Xbox_76561", while "Steam_3" is not on the
            // list. A null list matches no one.
            List<string> admins = new List<string> { " Steam_2 ", "76561" };
            Assert.True(ColorSync.IsOnAdminList(admins, "Steam_2"));
            Assert.True(ColorSync.IsOnAdminList(admins, "Xbox_76561"));
            Assert.False(ColorSync.IsOnAdminList(admins, "Steam_3"));
            Assert.False(ColorSync.IsOnAdminList(null, "Steam_2"));
        }

        [Fact]
        public void OnlySixHexDigitsAreAColour()
        {
            // Five digits, seven digits, non-hex letters, empty and null are all rejected. The
            // second argument is the out colour.
            foreach (string bad in new[] { "12345", "1234567", "GGGGGG", "", null })
                Assert.False((bool)PluginFixture.Call(typeof(ColorSync), "TryParseHex", bad, null));
            // The args array is passed as is so that the out value can be read back from args[1].
            // Surrounding spaces and lowercase digits are accepted.
            object[] args = { " 00ff80 ", null };
            Assert.True((bool)PluginFixture.Call(typeof(ColorSync), "TryParseHex", args));
            // "00ff80" gives 0, 255, 128 with alpha 255.
            Assert.Equal(new Color32(0, 255, 128, 255), (Color32)args[1]);
        }

        [Fact]
        public void ColourTableIsWrittenAndReadBack()
        {
            Table.Clear();
            Table["Steam_7"] = new Color32(1, 2, 3, 255);
            // An id that itself contains '=' checks that such an id still reads back under its
            // full key.
            Table["Xbox_a=b"] = new Color32(250, 128, 0, 255);
            PluginFixture.Call(typeof(ColorSync), "Save");
            Table.Clear();
            PluginFixture.Call(typeof(ColorSync), "Load");
            Assert.Equal(2, Table.Count);
            Assert.Equal(new Color32(1, 2, 3, 255), Table["Steam_7"]);
            Assert.Equal(new Color32(250, 128, 0, 255), Table["Xbox_a=b"]);
            // Save writes each id, '=' and two uppercase hex digits per channel, so (1, 2, 3)
            // becomes "010203".
            Assert.Contains("Steam_7=010203", File.ReadAllText(Path.Combine(Paths.ConfigPath, "PlayerColorCompass.colors.txt")));
        }

        [Fact]
        public void FirstTableAdoptsTheServersColourUnlessALocalChangeIsPending()
        {
            PluginFixture.Call(typeof(ColorSync), "ResetState");
            // _helloAttempts is set to 1 before the table arrives in both halves of this test.
            PluginFixture.Field(typeof(ColorSync), "_helloAttempts").SetValue(1);
            // A null sender stands for the table arriving with no peer.
            PluginFixture.Call(typeof(ColorSync), "RPC_Colors", null, TableWith("Steam_1", 0xFF0000));
            Assert.Equal("FF0000", ColorUtility.ToHtmlStringRGB(Plugin.PlayerColor.Value));

            PluginFixture.Call(typeof(ColorSync), "ResetState");
            PluginFixture.Field(typeof(ColorSync), "_helloAttempts").SetValue(1);
            // A local colour set before the first table counts as a pending change. It stays blue,
            // and it overwrites the incoming green in the table too.
            Plugin.PlayerColor.Value = new Color(0f, 0f, 1f);
            PluginFixture.Call(typeof(ColorSync), "RPC_Colors", null, TableWith("Steam_1", 0x00FF00));
            Assert.Equal("0000FF", ColorUtility.ToHtmlStringRGB(Plugin.PlayerColor.Value));
            Assert.Equal(new Color32(0, 0, 255, 255), Table["Steam_1"]);
        }

        [Fact]
        public void AdminColourChangeFromNonAdminIsIgnored()
        {
            Table["Steam_3"] = new Color32(9, 9, 9, 255);
            // The sender Steam_3 is rejected, and the sender Steam_2 is accepted for the same
            // request.
            PluginFixture.Call(typeof(ColorSync), "RPC_AdminSetColor", PluginFixture.From("Steam_3"), "Steam_3", "00FF00");
            Assert.Equal(new Color32(9, 9, 9, 255), Table["Steam_3"]);
            PluginFixture.Call(typeof(ColorSync), "RPC_AdminSetColor", PluginFixture.From("Steam_2"), "Steam_3", "00FF00");
            Assert.Equal(new Color32(0, 255, 0, 255), Table["Steam_3"]);
        }

        /// <summary>
        /// Builds the payload that RPC_Colors reads: a count of 1, the id, then the colour as an
        /// int.
        /// </summary>
        private static ZPackage TableWith(string id, int rgb)
        {
            // The red and blue bytes of rgb are swapped, so 0xFF0000 is written as 0x0000FF, while
            // 0x00FF00 is unchanged.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(id);
            package.Write(((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16));
            package.SetPos(0);
            // SetPos(0) rewinds the package so the handler reads from the start.
            return package;
        }
    }
}
