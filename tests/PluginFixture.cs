using System;
using System.IO;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using PlayerColorCompassAndQuickPinTweaks;
using Splatform;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-in loaded once in this process, as BepInEx loads it, with the game's server running
    /// (world "Meadows", admin Steam_2); the plug-in keeps static state, so these tests run one at a time.
    /// </summary>
    public sealed class PluginFixture
    {
        public PluginFixture()
        {
            Root = GameProcess.NewDir();
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGUID + ".cfg"), "[Pins]\nPinRange = 25\n");
            UserInfo.m_localUser = new UserInfo { m_id = new PlatformUserID("Steam", "1"), m_displayName = "Host" };

            LoadLog = Log(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());

            ZNet.m_isServer = true;
            ZNet.m_worldName = "Meadows";
            ZNet.m_serverPort = 0;
            ZNet.m_adminList.Add("Steam_2");
            new GameObject("_ZNet").AddComponent<ZNet>();
        }

        public string Root { get; }
        public string LoadLog { get; }

        /// <summary>A connection as the server sees it, from the player with this id.</summary>
        public static ZRpc From(string userId)
        {
            return new ZRpc(new ZSocket(new TcpClient(), userId));
        }

        /// <summary>Calls one of the plug-in's own private methods.</summary>
        public static object Call(Type type, string method, params object[] args)
        {
            return AccessTools.Method(type, method).Invoke(null, args);
        }

        /// <summary>What the plug-in logs while the action runs.</summary>
        public static string Log(Action action)
        {
            TextWriter console = System.Console.Out;
            StringWriter log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(console);
            }
            return log.ToString();
        }

        public static Traverse Field(Type type, string name)
        {
            return Traverse.Create(type).Field(name);
        }
    }

    [CollectionDefinition("Plug-in in this process")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
