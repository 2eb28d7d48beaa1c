/*
 * PinTests starts real server and client processes. The server is user Steam_1 named Host with
 * Steam_2 as admin, so "Bob" is the admin client in these tests. The tests check that pins placed,
 * renamed, checked and removed spread through the server and its saved list, and how SharePins and
 * ServerPinsReplaceMine change what a joining player keeps. They also cover the admin sync button,
 * quick pin colours, and what stays local. PinRuleTests runs in the in-process plug-in collection,
 * calling private Pins methods by reflection against the list file in Paths.ConfigPath.
 */
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using PlayerColorCompassAndQuickPinTweaks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PinTests
    {
        private static GameProcess Server(string dir = null)
        {
            return GameProcess.Server(dir ?? GameProcess.NewDir(), "--user", "Steam_1", "--name", "Host", "--admins", "Steam_2");
        }

        private static GameProcess Client(GameProcess server, string user, string name, string dir = null)
        {
            GameProcess client = GameProcess.Client(server, dir ?? GameProcess.NewDir(), "--user", user, "--name", name);
            // A joining client prints one of these two lines once its join handling is done.
            client.WaitFor("Pins matched to the server's list|Player markers and the admin color list stay hidden");
            return client;
        }

        /// <summary>The server's SharePins, once these clients have it.</summary>
        private static void SetSharing(GameProcess server, bool on, params GameProcess[] clients)
        {
            // Waits for each client's config file to show the new value, so the clients have
            // received it before the test goes on.
            server.Ask("set Pins SharePins " + on, "SharePins = " + on);
            foreach (GameProcess client in clients) client.FileHas("com.playercolorcompass.cfg", "SharePins = " + on);
        }

        [Fact]
        public void PinsPlacedRenamedCheckedAndRemovedReachEverybodyAndTheServersList()
        {
            string serverDir = GameProcess.NewDir();
            GameProcess server = Server(serverDir);
            using GameProcess bob = Client(server, "Steam_2", "Bob");
            using GameProcess cat = Client(server, "Steam_3", "Cat");
            // Commands take the form "pin <icon> <x> <z> <name>".
            bob.Send("pin Icon0 10 10 Camp", "pin Icon1 -20 30 Ore");
            cat.Send("pin Icon2 40 40 Lake");
            foreach (GameProcess game in new[] { server, bob, cat })
            {
                game.LookUntil("map", "Icon2 \"Lake\" at (40, 40)", "Icon0 \"Camp\" at (10, 10)", "Icon1 \"Ore\" at (-20, 30)");
            }

            bob.Send("rename 10 10 Base");
            // Clicking a pin on the map marks it checked, which the next look shows as "checked".
            cat.Send("mapclick -20 30");
            server.Send("unpin 40 40");
            foreach (GameProcess game in new[] { server, bob, cat })
            {
                game.LookWithout("map", "Lake");
                game.LookUntil("map", "Icon1 \"Ore\" at (-20, 30) checked", "Icon0 \"Base\" at (10, 10)");
            }

            // The list records the removal of Lake as a D line (world, type, x, z). Pins are P
            // lines with world, type, x, y, z, a checked flag and the name, as the Ore line with
            // flag 1 shows.
            string list = server.FileHas("PlayerColorCompass.serverpins.txt", "D|Meadows|2|40|40");
            Assert.Contains("P|Meadows|0|10|0|10|0|Base", list);
            Assert.Contains("P|Meadows|1|-20|0|30|1|Ore", list);
            // The server is quit and disposed by hand, not by using, because a second server
            // reuses serverDir below.
            server.Quit();
            server.Dispose();
            // the host's map as it kept it: without Base, and with a pin the list does not know
            string profile = Path.Combine(serverDir, "profile", "Meadows.txt");
            // Edits the host's saved map so that it lacks Base and holds an extra Hut pin that the
            // list does not have. After the restart, Base comes back from the list and Hut reaches
            // the joining player.
            File.WriteAllLines(profile, File.ReadAllLines(profile).Where(line => !line.EndsWith("|Base")).Append("pin|3|70|0|70|0|Hut"));

            using GameProcess again = Server(serverDir);
            using GameProcess dan = Client(again, "Steam_4", "Dan");
            string danMap = dan.LookUntil("map", "Base");
            Assert.Contains("Icon0 \"Base\" at (10, 10)", danMap);
            Assert.Contains("Icon3 \"Hut\" at (70, 70)", danMap);
            again.LookUntil("map", "Icon0 \"Base\" at (10, 10)");
            Assert.Contains("Icon1 \"Ore\" at (-20, 30) checked", danMap);
            // The D line keeps the removed Lake away after the restart.
            Assert.DoesNotContain("Lake", danMap);
        }

        [Fact]
        public void JoiningPlayerSharesItsPinsAndTakesTheServersList()
        {
            using GameProcess server = Server();
            using GameProcess bob = Client(server, "Steam_2", "Bob");
            // catDir is kept so Cat can rejoin later with the same local files.
            string catDir = GameProcess.NewDir();
            GameProcess cat = Client(server, "Steam_3", "Cat", catDir);
            cat.Send("pin Icon0 5 5 Mine");
            bob.LookUntil("map", "Mine");
            // With sharing off, the Quiet pin placed next stays on Cat's map only.
            SetSharing(server, false, cat);
            cat.Send("pin Icon1 7 7 Quiet");
            cat.Quit();
            cat.Dispose();

            SetSharing(server, true, bob);
            // Bob changes the shared pins while Cat is away: Mine is removed and New is added.
            bob.Send("unpin 5 5", "pin Icon2 9 9 New");
            server.LookUntil("map", "New");
            Assert.DoesNotContain("Quiet", bob.Look("map"));
            using GameProcess again = Client(server, "Steam_3", "Cat", catDir);
            // On rejoining, Cat takes the server's list (New, without Mine) and shares its own
            // Quiet pin, which then reaches Bob.
            string catMap = again.LookUntil("map", "Icon2 \"New\" at (9, 9)");
            Assert.Contains("Icon1 \"Quiet\" at (7, 7)", catMap);
            Assert.DoesNotContain("Mine", catMap);
            bob.LookUntil("map", "Icon1 \"Quiet\" at (7, 7)");
        }

        [Fact]
        public void ServerPinsReplaceMineRemovesAJoiningPlayersUnknownPins()
        {
            using GameProcess server = Server();
            using GameProcess bob = Client(server, "Steam_2", "Bob");
            string catDir = GameProcess.NewDir();
            GameProcess cat = Client(server, "Steam_3", "Cat", catDir);
            SetSharing(server, false, cat);
            cat.Send("pin Icon1 7 7 Quiet");
            cat.Quit();
            cat.Dispose();

            // Bob is the admin (Steam_2), so the server accepts the change and logs it.
            bob.Ask("set Pins ServerPinsReplaceMine true", "ServerPinsReplaceMine = True");
            server.WaitFor("Admin Steam_2 set ServerPinsReplaceMine = True");
            server.Ask("set Pins SharePins true", "SharePins = True");
            using GameProcess again = Client(server, "Steam_3", "Cat", catDir);
            // The one pin removed is Quiet, because the list does not know it.
            again.WaitFor("Pins matched to the server's list: 0 added, 1 removed");
            Assert.DoesNotContain("Quiet", again.Look("map"));
            Assert.DoesNotContain("Quiet", bob.Look("map"));
            // Non-admin Cat does not see the option in its settings window, yet its config file
            // receives the server's value. After Cat quits, the file holds False again.
            again.LookWithout("config", "ServerPinsReplaceMine");
            again.FileHas("com.playercolorcompass.cfg", "ServerPinsReplaceMine = True");
            again.Quit();
            Assert.Contains("ServerPinsReplaceMine = False", again.File("com.playercolorcompass.cfg"));
        }

        [Fact]
        public void AdminSyncButtonSpreadsEverybodysPins()
        {
            using GameProcess server = Server();
            using GameProcess bob = Client(server, "Steam_2", "Bob");
            using GameProcess cat = Client(server, "Steam_3", "Cat");
            // Sharing is off on both clients, so their pins and Cat's checked mark stay local.
            SetSharing(server, false, cat, bob);
            cat.Send("pin Icon1 7 7 Quiet", "mapclick 7 7");
            bob.Send("pin Icon2 -7 7 Loud");
            cat.LookUntil("map", "Quiet\" at (7, 7) checked");
            bob.LookUntil("map", "Loud");
            SetSharing(server, true, cat, bob);
            bob.LookUntil("config", "button \"Sync everybody's pins now\"");
            // Only the admin sees the sync button; non-admin Cat sees the settings window without
            // it.
            Assert.DoesNotContain("Sync everybody's pins now", cat.LookUntil("config", "Sync pin settings"));
            Assert.DoesNotContain("Quiet", bob.Look("map"));
            // The click makes the server ask every player to share, so the local pins spread along
            // with Quiet's checked state.
            bob.Send("click Sync everybody's pins now");
            server.WaitFor("Admin Steam_2 asked everybody to share their pins");
            foreach (GameProcess game in new[] { server, bob, cat })
                game.LookUntil("map", "Icon1 \"Quiet\" at (7, 7) checked", "Icon2 \"Loud\" at (-7, 7)");
        }

        [Fact]
        public void QuickPinColoursAreShared()
        {
            using GameProcess server = Server();
            using GameProcess bob = Client(server, "Steam_2", "Bob");
            // The host quick-pins a raspberry. The typed name and the click on control #17 give
            // the pin Bob must see.
            server.Send("spawn thing Raspberry 0 5", "key P", "type Berries", "click #17", "key Return");
            server.WaitFor("Pinned: Berries");
            bob.LookUntil("map", "Icon3 \"Berries\" at (0, 5) color F09A2BFF");
            // Colours are kept as C lines: world, type, x, y, z and the colour.
            server.FileHas("PlayerColorCompass.serverpins.txt", "C|Meadows|3|0|0|5|F09A2B");

            // Clicks the control just after the preset's name field in the host's settings window.
            // Bob's map then shows the pin with the new colour.
            server.Send("click #" + (server.AdminConfigIndex("textfield \"Berries\"") + 1));
            bob.LookUntil("map", "Icon3 \"Berries\" at (0, 5) color F2D43AFF");
        }

        [Fact]
        public void DeathMarkersAndPinsPlacedWithSharingOffStayLocal()
        {
            using GameProcess server = Server();
            using GameProcess bob = Client(server, "Steam_2", "Bob");
            using GameProcess cat = Client(server, "Steam_3", "Cat");
            // Bob's Hidden pin is placed while sharing is off, so it stays local even after
            // sharing is turned back on.
            SetSharing(server, false, bob);
            bob.Send("pin Icon0 3 3 Hidden");
            bob.LookUntil("map", "Hidden");
            SetSharing(server, true, bob);
            // The death marker is not shared. The pin name's markup characters, "$" and "|" each
            // become a space when the name reaches Cat.
            bob.Send("die", "pin Icon4 6 6 <b>$x|y</b>");
            string map = cat.LookUntil("map", "Icon4");
            Assert.DoesNotContain("Hidden", map);
            Assert.DoesNotContain("Death", map);
            Assert.Contains("Icon4 \" b  x y /b \" at (6, 6)", map);
        }
    }

    [Collection("Plug-in in this process")]
    public class PinRuleTests
    {
        /// <summary>
        /// Points at the in-process plug-in's config folder, set up by PluginFixture.
        /// </summary>
        private static string ListPath => Path.Combine(Paths.ConfigPath, "PlayerColorCompass.serverpins.txt");
        private static IDictionary Store => (IDictionary)PluginFixture.Field(typeof(Pins), "Store").GetValue();

        /// <summary>
        /// Writes the list, then clears _storeWorld and calls EnsureStore; the tests rely on this
        /// to make Store hold the new text.
        /// </summary>
        private static void ReloadList(string text)
        {
            File.WriteAllText(ListPath, text);
            PluginFixture.Field(typeof(Pins), "_storeWorld").SetValue(null);
            PluginFixture.Call(typeof(Pins), "EnsureStore");
        }

        /// <summary>
        /// Builds a package with a pin count followed by, for each pin, its type, its position at
        /// height 0, the name "Pin", a false flag and an empty string. It is rewound to 0 so it can
        /// be read from the start.
        /// </summary>
        private static ZPackage Hello(params (int type, float x, float z)[] pins)
        {
            ZPackage package = new ZPackage();
            package.Write(pins.Length);
            foreach ((int type, float x, float z) in pins)
            {
                package.Write(type);
                package.Write(new Vector3(x, 0f, z));
                package.Write("Pin");
                package.Write(false);
                package.Write("");
            }
            package.SetPos(0);
            return package;
        }

        [Fact]
        public void ServersListIsReadBackTheSame()
        {
            // Only the Camp pin is in Meadows' store: C is a colour and D a removal, Swamp is
            // another world, and "zero" is not a number. Saving still writes the Swamp line back
            // and drops the bad one.
            ReloadList("P|Meadows|0|10|0|20|1|Camp\nC|Meadows|0|10|0|20|E5483F\nD|Meadows|1|-5|6\n" +
                       "P|Swamp|2|1|0|1|0|Other\nP|Meadows|zero|1|0|1|0|Bad\n");
            Assert.Single(Store);
            PluginFixture.Call(typeof(Pins), "SaveStore");
            string saved = File.ReadAllText(ListPath);
            foreach (string line in new[] { "P|Meadows|0|10|0|20|1|Camp", "C|Meadows|0|10|0|20|E5483F", "D|Meadows|1|-5|6", "P|Swamp|2|1|0|1|0|Other" })
                Assert.Contains(line + "\n", saved);
            Assert.DoesNotContain("Bad", saved);
        }

        [Fact]
        public void JoiningPlayersPinsAreKeptOutByRemovalsTheExclusiveRuleAndTheirType()
        {
            ReloadList("D|Meadows|1|-5|6\n");
            // Of the three joining pins, the one matching the D line and the type-4 one are
            // refused, leaving only key "0|3|3" (type|x|z).
            PluginFixture.Call(typeof(Pins), "HandleHello", null, Hello((1, -5f, 6f), (0, 3f, 3f), (4, 8f, 8f)));
            Assert.True(Store.Contains("0|3|3"));
            Assert.Single(Store);

            // With RemovePinsNotOnServer on, a pin the list does not know is not added. The rule
            // is turned off again because the plug-in's state is shared by every test in this
            // collection.
            Plugin.RemovePinsNotOnServer.Value = true;
            PluginFixture.Call(typeof(Pins), "HandleHello", null, Hello((2, 12f, 12f)));
            Plugin.RemovePinsNotOnServer.Value = false;
            // A type-4 "Death" pin sent through RPC_Add is also refused.
            PluginFixture.Call(typeof(Pins), "RPC_Add", null, 4, new Vector3(9f, 0f, 9f), "Death");
            Assert.Single(Store);
        }

        [Fact]
        public void NamesAreCleaned()
        {
            // Each of "<", ">", "$", "|", "\n" and "\r" becomes one space.
            Assert.Equal(" b  x y /b  a b", PluginFixture.Call(typeof(Pins), "CleanName", "<b>$x|y</b>\na\rb"));
            // A 70-character name is cut to 60, and null gives "".
            Assert.Equal(60, ((string)PluginFixture.Call(typeof(Pins), "CleanName", new string('n', 70))).Length);
            Assert.Equal("", PluginFixture.Call(typeof(Pins), "CleanName", (object)null));
            // A pin that arrives through Send is stored with its name cleaned, so "a|b<c>$d" is
            // saved as "a b c  d".
            PluginFixture.Call(typeof(Pins), "Send", "PCC_PinAdd", new object[] { 0, new Vector3(7f, 0f, 7f), "a|b<c>$d" });
            PluginFixture.Call(typeof(Pins), "SaveStore");
            Assert.Contains("P|Meadows|0|7|0|7|0|a b c  d\n", File.ReadAllText(ListPath));
        }

        [Fact]
        public void RuleChangesFromNonAdminsAreIgnored()
        {
            // Steam_3 is not an admin, so the rule stays off. Steam_2, from the fixture's admin
            // list, can turn it on, and the test turns it off again afterwards.
            PluginFixture.Call(typeof(Pins), "RPC_AdminSetReplace", PluginFixture.From("Steam_3"), true);
            Assert.False(Plugin.RemovePinsNotOnServer.Value);
            string log = PluginFixture.Log(() => PluginFixture.Call(typeof(Pins), "RPC_ForceSync", PluginFixture.From("Steam_3")));
            Assert.Contains("Ignored a pin sync request from non-admin Steam_3", log);
            PluginFixture.Call(typeof(Pins), "RPC_AdminSetReplace", PluginFixture.From("Steam_2"), true);
            Assert.True(Plugin.RemovePinsNotOnServer.Value);
            Plugin.RemovePinsNotOnServer.Value = false;
        }
    }
}
