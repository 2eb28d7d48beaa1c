/*
 * Checks the compass HUD. CompassTests start a game process, send commands, and parse the text
 * dump of the "hud" tree to check the strip, the pin and player markers, and how their settings
 * change them. CompassRuleTests build the private CompassHud.Entry by reflection and check the
 * label text from BuildLabel directly. They also change the static Plugin.ShowPinDistance setting,
 * which other classes in the same collection share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PlayerColorCompassAndQuickPinTweaks;
using Xunit;

namespace Tests
{
    public class CompassTests
    {
        /// <summary>Each marker on the compass, with its label, from the farthest drawn first.</summary>
        private static List<string> Markers(string hud)
        {
            // Joins each marker line with the "Name at" line that follows it, if there is one, so
            // a marker and its label compare as one string.
            List<string> markers = new List<string>();
            string[] lines = hud.Split('\n');
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Contains("MarkerTemplate(Clone)"))
                    markers.Add(lines[i].Trim() + (i + 1 < lines.Length && lines[i + 1].Contains("Name at") ? " | " + lines[i + 1].Trim() : ""));
            return markers;
        }

        [Fact]
        public void CompassTurnsWithTheCameraAndFollowsItsSettings()
        {
            using GameProcess game = GameProcess.Server(GameProcess.NewDir());
            string hud = game.Look("hud");
            // Sets the starting layout: a 180-wide mask over a 360-wide strip, which sits at x -45
            // when the camera faces the start heading.
            foreach (string part in new[] { "  PlayerColorCompass at (0, -8)", "Mask at (0, 0) size 180x16", "Compass at (-45, 0) size 360x16",
                         "Center at (0, 0) size 4x16", "Markers at (0, 0) size 180x16" })
                Assert.Contains(part, hud);
            // The strip's x moves with the heading: -45 at the start, -90 at 90° and 0 at 270°.
            game.Send("look 90");
            game.LookUntil("hud", "Compass at (-90, 0)");
            game.Send("look 270");
            game.LookUntil("hud", "Compass at (0, 0)");

            game.Send("set General Scale 2", "set General Offset 10, 20");
            // Offset 10, 20 moves the root from (0, -8) to (10, -8 - 20) = (10, -28). The scale
            // shows up separately as "scale 2".
            game.LookUntil("hud", "PlayerColorCompass at (10, -28) size 0x0 scale 2");
            game.Send("set General DetailedMode false");
            // Without detailed mode the strip sits at (0, 0).
            game.LookUntil("hud", "PlayerColorCompass at (10, -28) size 0x0 scale 2", "Compass at (0, 0) size 360x16");
            game.Send("set General Enabled false");
            game.LookWithout("hud", "PlayerColorCompass");
        }

        [Fact]
        public void MapPinsShowAtTheirBearingsWithLabelsSizesAndOrder()
        {
            string dir = GameProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // A preset gives pins named "Berries" the colour E5483F.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "PlayerColorCompass.pinpresets.txt"), "Raspberry|3|Berries|E5483F|3|Berries\n");
            using GameProcess game = GameProcess.Server(dir);
            game.Send("pin Icon0 0 100 North", "pin Icon1 120 0 East", "pin Icon2 0 -50 South", "pin Icon3 -400 0 Berries",
                "pin Icon4 0 600 Beyond", "pin Shout 10 10 Shout", "pin Bed 0 20 Bed", "die", "move 0 -10", "die", "move 0 0");
            game.LookUntil("map", "Death\" at (0, -10)");
            // Map pins are off by default, so no markers are drawn yet.
            Assert.Empty(Markers(game.Look("hud")));

            game.Send("set Pins ShowMapPins true");
            List<string> markers = Markers(game.LookUntil("hud", "Death"));
            // Markers come farthest first: 400, 120, 100, 50, 20, 10 m. Bearings land at 0.5 px
            // per degree, so east is 45 and south is 90. Far markers shrink, and their label scale
            // is about the inverse, as in 0.33 × 3.03 ≈ 1. The 400 m pin is drawn with alpha AA.
            // Beyond, at 600 m, and Shout are not drawn.
            Assert.Equal(new[]
            {
                "MarkerTemplate(Clone) at (-45, 0) size 16x16 scale 0.33 color E5483FAA | Name at (0, -8) size 0x0 scale 3.03 text \"Berries\\n<size=75%>400 m</size>\" font 18 color FFFFFFAA",
                "MarkerTemplate(Clone) at (45, 0) size 16x16 scale 0.71 color FFFFFFFF | Name at (0, -8) size 0x0 scale 1.41 text \"East\\n<size=75%>120 m</size>\" font 18 color FFFFFFFF",
                "MarkerTemplate(Clone) at (0, 0) size 16x16 scale 0.77 color FFFFFFFF | Name at (0, -8) size 0x0 scale 1.3 text \"North\\n<size=75%>100 m</size>\" font 18 color FFFFFFFF",
                "MarkerTemplate(Clone) at (90, 0) size 16x16 scale 0.91 color FFFFFFFF | Name at (0, -8) size 0x0 scale 1.1 text \"South\\n<size=75%>50 m</size>\" font 18 color FFFFFFFF",
                "MarkerTemplate(Clone) at (0, 0) size 16x16 color FFFFFFFF | Name at (0, -8) size 0x0 text \"Bed\\n<size=75%>20 m</size>\" font 18 color FFFFFFFF",
                "MarkerTemplate(Clone) at (90, 0) size 16x16 color FFFFFFFF | Name at (0, -8) size 0x0 text \"Death\\n<size=75%>10 m</size>\" font 18 color FFFFFFFF",
            }, markers);

            // Facing 90 with a 5000 m limit lets Beyond in, and turning distance scaling off
            // removes the shrink and the fade.
            game.Send("look 90", "set Pins MaxPinDistance 5000", "set Labels DistanceScaling false", "set Labels PinNameFontSize 24");
            markers = Markers(game.LookUntil("hud", "Beyond", "font 24"));
            Assert.Equal(7, markers.Count);
            // Berries, due west, is now opposite the heading and sits at the edge, ±90.
            Assert.Matches(@"^MarkerTemplate\(Clone\) at \(-?90, 0\) size 16x16 color E5483FFF", markers[1]);
            Assert.StartsWith("MarkerTemplate(Clone) at (-45, 0) size 16x16 color FFFFFFFF | Name at (0, -8) size 0x0 text \"Beyond\\n<size=75%>600 m</size>\"", markers[0]);

            game.Send("set Pins ShowPinNames false", "set Labels ShowPinDistance false", "mapclick 0 100", "mapclick 0 100");
            // Clicking the map twice on the North pin at (0, 100) is what brings up the 24x24
            // Glass at that pin's bearing, -45.
            string hud = game.LookUntil("hud", "Glass at (-45, 0) size 24x24");
            Assert.DoesNotContain("Name at", hud);
            Assert.Contains("Mask at (0, 0) size 180x16 color FFFFFFFF mask\n", hud);
            // The marker drawn last is the one at -45, not the one that would be last in
            // farthest-first order.
            Assert.StartsWith("MarkerTemplate(Clone) at (-45, 0)", Markers(hud)[6]);

            game.Send("set Pins ShowMapPins false", "set Pins MaxPinDistance 10");
            // With map pins off and a 10 m limit, a single marker remains.
            Assert.Single(Markers(game.LookUntil("hud", "FFFFFFFF mask\n")));
        }

        [Fact]
        public void OtherPlayersShowInTheirColours()
        {
            using GameProcess server = GameProcess.Server(GameProcess.NewDir(), "--user", "Steam_1", "--name", "Host");
            // Moving Host to (30, 40) gives Bob a distance of 50 m and a bearing of atan(30/40) ≈
            // 36.87°, which at 0.5 px per degree is 18.43.
            server.Send("set Players MyColor 00FF00", "move 30 40");
            using GameProcess bob = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_2", "--name", "Bob");
            bob.LookUntil("hud", "MarkerTemplate(Clone) at (18.43, 0) size 16x16 color 00FF00FF",
                "text \"Host\\n<size=75%>50 m</size>\" font 18 color 00FF00FF");
            bob.Send("set Players MarkerScale 2", "set Labels PlayerNameFontSize 30", "set Players ShowPlayerNames false");
            // With names hidden, the label keeps only the distance, in the player font size.
            bob.LookUntil("hud", "MarkerTemplate(Clone) at (18.43, 0) size 16x16 scale 2 color 00FF00FF", "text \"50 m\" font 30");
            bob.Send("set Players ShrinkDistantPlayers true", "set Labels ShowPlayerDistance false");
            // Shrinking distant players reduces scale 2 to 1.83 at 50 m. With both name and
            // distance hidden, no label is left.
            string hud = bob.LookUntil("hud", "scale 1.83 color 00FF00FF");
            Assert.DoesNotContain("Name at", hud);
            bob.Send("set Players ShowPlayers false");
            Assert.Empty(Markers(bob.LookUntil("hud", "mask\n")));
        }

        [Fact]
        public void TestMarkersShowThreePlayersAroundYou()
        {
            using GameProcess game = GameProcess.Server(GameProcess.NewDir());
            game.Send("set Debug TestMarkers true");
            string hud = game.LookUntil("hud", "Test South-West");
            List<string> markers = Markers(hud);
            // Exactly three test markers appear. The south-west one at 225°, or -135°, lands at
            // -67.5.
            Assert.Equal(3, markers.Count);
            Assert.Contains(markers, m => m.StartsWith("MarkerTemplate(Clone) at (45, 0)") && m.Contains("\"Test East\\n<size=75%>200 m</size>\""));
            Assert.Contains(markers, m => m.StartsWith("MarkerTemplate(Clone) at (0, 0)") && m.Contains("\"Test North\\n<size=75%>120 m</size>\""));
            Assert.Contains(markers, m => m.StartsWith("MarkerTemplate(Clone) at (-67.5, 0)") && m.Contains("\"Test South-West\\n<size=75%>127 m</size>\""));
        }
    }

    [Collection("Plug-in in this process")]
    public class CompassRuleTests
    {
        private static string Label(string name, bool player, float distance)
        {
            // Entry is a private nested type, so it is created and filled by reflection.
            Type entryType = typeof(CompassHud).GetNestedType("Entry", BindingFlags.NonPublic);
            object entry = Activator.CreateInstance(entryType);
            entryType.GetField("Name").SetValue(entry, name);
            entryType.GetField("IsPlayer").SetValue(entry, player);
            entryType.GetField("Distance").SetValue(entry, distance);
            return (string)PluginFixture.Call(typeof(CompassHud), "BuildLabel", entry);
        }

        [Fact]
        public void LabelHasTheNameAndTheDistanceThatAreShown()
        {
            // Distances are rounded to whole metres, so 999.4 shows as 999 m, and from 1500 m they
            // show in km, as 1.5 km. A null name leaves only the distance.
            Assert.Equal("Camp\n<size=75%>999 m</size>", Label("Camp", false, 999.4f));
            Assert.Equal("Camp\n<size=75%>1.5 km</size>", Label("Camp", false, 1500f));
            Assert.Equal("12 m", Label(null, false, 12f));
            Plugin.ShowPinDistance.Value = false;
            try
            {
                Assert.Equal("Camp", Label("Camp", false, 12f));
                // With pin distance off, an empty name leaves nothing to show, so the result is
                // null. A player label still shows its distance, because ShowPinDistance applies
                // only to pins.
                Assert.Null(Label("", false, 12f));
                Assert.Equal("Bob\n<size=75%>12 m</size>", Label("Bob", true, 12f));
            }
            finally
            {
                // Restores the shared static setting so that other tests in the collection see the
                // default again.
                Plugin.ShowPinDistance.Value = true;
            }
        }
    }
}
