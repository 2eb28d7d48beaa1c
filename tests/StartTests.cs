/*
 * Checks that the plug-in comes up correctly, both inside the test process and in real game
 * processes started through GameProcess. PluginLoadTests reads the loaded plug-in from a shared
 * fixture and checks the written config file, two config values, the Harmony patch owners and the
 * load log line. StartTests starts a server and a client, waits until both load and match pins,
 * and checks that each sees both players. It then checks that a client with no server reports the
 * failure and exits with code 1.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PlayerColorCompassAndQuickPinTweaks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sharing this collection name with TrackingRuleTests makes xUnit run those classes one after
    /// another against the one plug-in loaded in this process, never in parallel.
    /// </summary>
    [Collection("Plug-in in this process")]
    public class PluginLoadTests
    {
        private readonly PluginFixture _game;

        public PluginLoadTests(PluginFixture game)
        {
            _game = game;
        }

        [Fact]
        public void LoadsAsBepInExLoadsIt()
        {
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.playercolorcompass.cfg"));
            // Each expected line is matched with its trailing newline, so "Scale = 1" cannot pass
            // on a line reading "Scale = 10".
            foreach (string line in new[] { "[General]", "Enabled = True", "Scale = 1", "[Players]", "ShowPlayers = True",
                         "[Pins]", "SharePins = True", "PinHotkey = P", "PinRange = 25", "[Labels]", "FarAlpha = 0.33",
                         "[Debug]", "TestMarkers = False", "[Saved quick pins]", "EnforceQuickPins = False" })
                Assert.Contains(line + "\n", config);
            Assert.Equal(25f, Plugin.PinRange.Value);
            Assert.Equal(550f, Plugin.MaxPinDistance.Value);

            string[] patched =
            {
                "ZNet.OnNewConnection", "ZNet.Awake", "Minimap.UpdatePins", "Minimap.ShowPinNameInput", "Minimap.OnPinTextEntered",
                "Minimap.RemovePin", "Minimap.OnMapLeftClick", "Hud.Awake", "Hud.Update", "Hud.OnDestroy", "Ship.Awake",
                "ZNetScene.Destroy", "TextInput.IsVisible"
            };
            foreach (string name in patched)
            {
                // Each name is split at the dot and rejoined in the "Type:Method" form
                // AccessTools.Method takes, e.g. "Hud.Update" becomes "Hud:Update".
                MethodBase method = AccessTools.Method(name.Split('.')[0] + ":" + name.Split('.')[1]);
                // GetPatchInfo gives null for a method nobody patched; the empty fallback turns
                // that into a failed assertion rather than a NullReferenceException.
                Assert.Contains(Plugin.PluginGUID, Harmony.GetPatchInfo(method)?.Owners ?? Enumerable.Empty<string>());
            }
            Assert.Contains("[Info   :PlayerColorCompassAndQuickPinTweaks] PlayerColorCompassAndQuickPinTweaks 1.4.0 loaded", _game.LoadLog);
        }
    }

    public class StartTests
    {
        [Fact]
        public void ServerAndClientStartAndJoin()
        {
            using GameProcess server = GameProcess.Server(GameProcess.NewDir(), "--user", "Steam_1", "--name", "Host");
            using GameProcess client = GameProcess.Client(server, GameProcess.NewDir(), "--user", "Steam_2", "--name", "Bob");
            foreach (GameProcess game in new[] { server, client })
            {
                game.WaitFor("PlayerColorCompassAndQuickPinTweaks 1.4.0 loaded");
                game.WaitFor("Pins matched to the server's list");
                game.Wait(1);
                // Both the host and the joined client must list both players by name and user id.
                string players = game.Look("players");
                Assert.Contains("Host (Steam_1) at", players);
                Assert.Contains("Bob (Steam_2) at", players);
            }
            // The client quits before the server, and both must exit with code 0.
            Assert.Equal(0, client.Quit());
            Assert.Equal(0, server.Quit());
        }

        [Fact]
        public void ClientWithoutServerSaysSoAndEnds()
        {
            using GameProcess server = GameProcess.Server(GameProcess.NewDir());
            // The port is read before the server quits, so the client is pointed at a port where
            // nothing listens any more.
            int port = server.Port;
            server.Quit();
            using GameProcess client = new GameProcess(GameProcess.NewDir(), "client", "--port", port.ToString());
            client.WaitFor("Could not connect to a server on localhost:" + port);
            // A failed connection must end with exit code 1, not 0.
            Assert.Equal(1, client.Quit());
        }
    }
}
