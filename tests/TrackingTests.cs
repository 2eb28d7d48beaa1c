/*
 * Tests for tracked pins and remembered boats. TrackingTests drive a game server process with
 * commands sent through GameProcess and read back the map, the HUD and the files
 * PlayerColorCompass.tracked.txt and PlayerColorCompass.boats.txt. Most of them then quit and
 * start a second server on the same directory to check that the state comes back.
 * TrackingRuleTests run in the test process against the loaded plug-in: they write those files
 * directly and call non-public members of Pins and Boats through PluginFixture to check parsing,
 * saving and key separation.
 */
using System.Collections;
using System.IO;
using BepInEx;
using PlayerColorCompassAndQuickPinTweaks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// Every test starts the same host, user "Steam_1" named "Host", so a restart on the same
        /// directory comes back as the same player.
        /// </summary>
        private static GameProcess Start(string dir)
        {
            return GameProcess.Server(dir, "--user", "Steam_1", "--name", "Host");
        }

        /// <summary>
        /// Splitting on the marker name gives one more piece than there are matches, e.g. two
        /// markers give three pieces, hence the minus one.
        /// </summary>
        private static int Markers(string hud)
        {
            return hud.Split("MarkerTemplate(Clone)").Length - 1;
        }

        [Fact]
        public void UncheckingAPinTracksIt()
        {
            string dir = GameProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The file is seeded with a line for another world, "Swamp", so the test can later
            // check that lines for other worlds survive untouched.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "PlayerColorCompass.tracked.txt"), "Swamp|1|2\n");
            GameProcess game = Start(dir);
            // East and Far are each clicked twice and North not at all; a second click leaves a
            // pin tracked, which the map shows with "ring".
            game.Send("pin Icon0 0 100 North", "pin Icon1 100 0 East", "pin Icon2 0 2000 Far", "mapclick 100 0", "mapclick 100 0",
                "mapclick 0 2000", "mapclick 0 2000");
            string map = game.LookUntil("map", "Icon2 \"Far\" at (0, 2000) color FFFFFFFF ring");
            Assert.Contains("Icon1 \"East\" at (100, 0) color FFFFFFFF ring", map);
            Assert.Contains("Icon0 \"North\" at (0, 100) color FFFFFFFF\n", map);
            string hud = game.Look("hud");
            // Only the two tracked pins get HUD markers; the distance text shows 100 in metres and
            // 2000 as "2.0 km".
            Assert.Equal(2, Markers(hud));
            Assert.Contains("text \"East\\n<size=75%>100 m</size>\"", hud);
            Assert.Contains("text \"Far\\n<size=75%>2.0 km</size>\"", hud);
            // FileHas waits until the file holds East as world, x and z separated by bars.
            game.FileHas("PlayerColorCompass.tracked.txt", "Meadows|100|0");

            // A third click on East clears its tracking and unpin removes Far, so no ring, no
            // marker and no tracked line of this world must remain.
            game.Send("mapclick 100 0", "unpin 0 2000");
            map = game.LookWithout("map", "ring");
            Assert.Contains("Icon1 \"East\" at (100, 0) color FFFFFFFF\n", map);
            Assert.Equal(0, Markers(game.Look("hud")));
            Assert.Equal("Swamp|1|2\n", game.File("PlayerColorCompass.tracked.txt"));

            // Two clicks track North; the process is quit and disposed by hand because a second
            // server is started on the same directory.
            game.Send("mapclick 0 100", "mapclick 0 100");
            game.FileHas("PlayerColorCompass.tracked.txt", "Meadows|0|100");
            game.Quit();
            game.Dispose();
            using GameProcess again = Start(dir);
            // After the restart North must come back tracked, and the other world's seeded line
            // must still be in the file.
            again.LookUntil("map", "Icon0 \"North\" at (0, 100) color FFFFFFFF ring");
            Assert.Contains("Swamp|1|2", again.File("PlayerColorCompass.tracked.txt"));
        }

        [Fact]
        public void SeenBoatsAreRemembered()
        {
            string dir = GameProcess.NewDir();
            GameProcess game = Start(dir);
            game.Send("spawn ship Karve 30 0", "spawn ship Faering 0 -60");
            game.LookUntil("map", "None \"Faering\" at (0, -60)");
            // After moving 500 away, both boats must still be listed at the spots where they were
            // seen.
            game.Send("move 500 0");
            game.Wait(1.5);
            string map = game.Look("map");
            Assert.Contains("None \"Karve\" at (30, 0)", map);
            Assert.Contains("None \"Faering\" at (0, -60)", map);

            // Ask waits for the reply that confirms the setting; hiding boats must clear the Karve
            // from the map, and showing them again must restore it.
            game.Ask("set Pins ShowBoats false", "ShowBoats = False");
            game.LookWithout("map", "Karve");
            game.Ask("set Pins ShowBoats true", "ShowBoats = True");
            game.LookUntil("map", "Karve");
            // Unpinning a boat's pin removes it only until the boat list puts it back at the same
            // spot.
            game.Send("unpin 30 0");
            game.LookWithout("map", "Karve", 1);
            game.LookUntil("map", "None \"Karve\" at (30, 0)");

            game.Send("move 0 0", "destroy Faering");
            game.LookWithout("map", "Faering");
            game.Wait(10);
            // The anchored pattern allows exactly one line: world, an id of two numbers joined by
            // a colon, three coordinates and the name, so the destroyed Faering must be gone from
            // the file.
            Assert.Matches(@"^Meadows\|\d+:\d+\|30\|0\|0\|Karve\n$", game.FileHas("PlayerColorCompass.boats.txt", "Karve"));
            game.Quit();
            game.Dispose();

            // The world has no Karve now: standing within 40 m of its spot forgets it, after the first 20 seconds.
            using GameProcess again = Start(dir);
            again.LookUntil("map", "None \"Karve\" at (30, 0)");
            // At 15 seconds the Karve must still be shown; the LookWithout after it waits for it
            // to be forgotten.
            again.Wait(15);
            Assert.Contains("Karve", again.Look("map"));
            again.LookWithout("map", "Karve");
        }

        [Fact]
        public void ClickingABoatCyclesCheckedTrackedPlain()
        {
            string dir = GameProcess.NewDir();
            GameProcess game = Start(dir);
            game.Send("spawn ship Karve 60 0");
            game.LookUntil("map", "Karve");
            // Clicks cycle the boat from plain to checked, then to tracked with a ring and a HUD
            // marker at 60 m, then back to plain.
            game.Send("mapclick 60 0");
            game.LookUntil("map", "None \"Karve\" at (60, 0) checked color FFFFFFFF\n");
            game.Send("mapclick 60 0");
            game.LookUntil("map", "None \"Karve\" at (60, 0) color FFFFFFFF ring");
            Assert.Contains("text \"Karve\\n<size=75%>60 m</size>\"", game.Look("hud"));
            game.Send("mapclick 60 0");
            game.LookUntil("map", "None \"Karve\" at (60, 0) color FFFFFFFF\n");

            game.Send("mapclick 60 0", "mapclick 60 0", "mapclick 200 200");
            game.LookUntil("map", "ring");
            // The file must hold the Karve before the quit, so the restarted server can show it
            // tracked again.
            game.FileHas("PlayerColorCompass.boats.txt", "Karve");
            game.Quit();
            game.Dispose();
            using GameProcess again = Start(dir);
            again.LookUntil("map", "None \"Karve\" at (60, 0) color FFFFFFFF ring");
        }
    }

    /// <summary>
    /// These tests change ZNet.m_worldName and the files in the config folder, state the other
    /// tests in this collection also use.
    /// </summary>
    [Collection("Plug-in in this process")]
    public class TrackingRuleTests
    {
        [Fact]
        public void TrackedFileKeepsWorldsWhoseNamesHoldABar()
        {
            string path = Path.Combine(Paths.ConfigPath, "PlayerColorCompass.tracked.txt");
            // The world name itself holds a bar, so "Deep|Sea|5|6" belongs to this world,
            // "Deep|7|8" to a world named "Deep", and "bad" has too few fields.
            File.WriteAllText(path, "Deep|Sea|5|6\nDeep|7|8\nbad\n");
            ZNet.m_worldName = "Deep|Sea";
            try
            {
                // 5.2 and 5.9 must match the stored 5 and 6, so coordinates are compared after
                // rounding to whole numbers, not after truncation.
                Minimap.PinData tracked = new Minimap.PinData { m_pos = new Vector3(5.2f, 0f, 5.9f) };
                Assert.True(Pins.IsTracked(tracked));
                // (7, 8) is stored only for the world "Deep", so the last two fields must be read
                // as the coordinates and the rest as the world name.
                Assert.False(Pins.IsTracked(new Minimap.PinData { m_pos = new Vector3(7f, 0f, 8f) }));
                // Saving a newly tracked pin must rewrite the file without dropping either world's
                // existing lines.
                PluginFixture.Call(typeof(Pins), "SetTracked", new Minimap.PinData { m_pos = new Vector3(-9f, 0f, 3f) }, true);
                string saved = File.ReadAllText(path);
                foreach (string line in new[] { "Deep|Sea|5|6", "Deep|Sea|-9|3", "Deep|7|8" })
                    Assert.Contains(line + "\n", saved);
            }
            finally
            {
                // Restores the world name the other in-process tests use.
                ZNet.m_worldName = "Meadows";
            }
        }

        [Fact]
        public void BoatsFileIsReadBackTheSame()
        {
            string path = Path.Combine(Paths.ConfigPath, "PlayerColorCompass.boats.txt");
            // Two valid lines for different worlds, one with an id that is not two numbers, and
            // one with too few fields.
            File.WriteAllText(path, "Meadows|12:34|1.5|0|-2|Karve\nSwamp|1:2|0|0|0|Raft\nMeadows|bad|0|0|0|Lost\nMeadows|3:4\n");
            // The null goes inside an object array so the reflection call passes one null argument
            // rather than no argument array.
            PluginFixture.Call(typeof(Boats), "Load", new object[] { null });
            // Only the Meadows line is loaded; the Swamp line belongs to another world and the two
            // bad lines are rejected.
            Assert.Single((IDictionary)PluginFixture.Field(typeof(Boats), "Known").GetValue());
            // Save must write the unloaded Swamp line back as it was, keep 1.5 and -2 exactly, and
            // drop the rejected "Lost" line.
            PluginFixture.Call(typeof(Boats), "Save");
            string saved = File.ReadAllText(path);
            Assert.Contains("Meadows|12:34|1.5|0|-2|Karve\n", saved);
            Assert.Contains("Swamp|1:2|0|0|0|Raft\n", saved);
            Assert.DoesNotContain("Lost", saved);
        }

        [Fact]
        public void BoatKeysNeverEqualPinPositionKeys()
        {
            // The ids cover the smallest values, the largest values these fields are given here,
            // and an ordinary pair.
            foreach (ZDOID id in new[] { new ZDOID(1, 1), new ZDOID(0x3fffffffL, uint.MaxValue), new ZDOID(123456789, 42) })
            {
                long boat = (long)PluginFixture.Call(typeof(Boats), "MakeKey", id);
                // For each id, pin keys are built over x from -30000 to 30000 in steps of 250,
                // with z at both ends, around zero and at a value taken from the id, and none may
                // equal the boat key.
                for (int x = -30000; x <= 30000; x += 250)
                    foreach (int z in new[] { -30000, -1, 0, 1, (int)id.ID % 30000 })
                        Assert.NotEqual(boat, (long)PluginFixture.Call(typeof(Pins), "Key", new Minimap.PinData { m_pos = new Vector3(x, 0f, z) }));
            }
        }
    }
}
