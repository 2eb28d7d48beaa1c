using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PlayerColorCompassAndQuickPinTweaks
{
    /// <summary>
    /// Syncs the player marker color to everyone, and lets a server admin change
    /// somebody else's. The server also decides whether pins are shared.
    ///
    /// The server keeps a platform id -> color table, saved to a file, and sends it
    /// to every connecting client. A client whose connection did not handshake with
    /// the mod asks for it, a few times at most.
    /// </summary>
    internal static class ColorSync
    {
        private const string HelloRpc = "PCC_Hello";
        private const string SetColorRpc = "PCC_SetColor";
        private const string AdminSetColorRpc = "PCC_AdminSetColor";
        private const string ColorsRpc = "PCC_Colors";
        private const string SettingsRpc = "PCC_Settings";
        private const string AdminSetShareRpc = "PCC_AdminSetShare";

        private static readonly Dictionary<string, Color32> Colors = new Dictionary<string, Color32>();
        private static bool _reconciled;    // the server has been told this once
        private static bool _pendingSend;   // the server still has to be told this
        private static bool _suppress;      // AdoptColor writing the config
        private static float _nextHello;
        private static int _helloAttempts;

        private static bool? _serverShare;          // the server's SharePins, while connected to one
        private static bool _shareOriginalKnown;
        private static bool _shareOriginal;         // the local SharePins before the server overrode it
        private static bool _shareSuppress;         // SetShareSilently writing the config
        private static float _nextShareRefresh;

        private static string StorePath
        {
            get { return System.IO.Path.Combine(Paths.ConfigPath, "PlayerColorCompass.colors.txt"); }
        }

        /// <summary>True while this client is connected to a server that has the mod.</summary>
        internal static bool ServerHasMod { get; private set; }

        /// <summary>The local color changed: send it to the server.</summary>
        internal static void MarkDirty()
        {
            if (!_suppress) _pendingSend = true;
        }

        /// <summary>The SharePins value in force: the server's while connected to one as a client.</summary>
        internal static bool SharePinsEffective
        {
            get
            {
                if (!_serverShare.HasValue || ZNet.instance == null || ZNet.instance.IsServer())
                    return Plugin.SharePins.Value;
                return _serverShare.Value;
            }
        }

        private static void SetShareSilently(bool value)
        {
            if (Plugin.SharePins.Value == value) return;

            _shareSuppress = true;
            try { Plugin.SharePins.Value = value; }
            finally { _shareSuppress = false; }
        }

        /// <summary>
        /// The SharePins setting changed. The server passes it on to everyone; an
        /// admin client asks the server to change it; any other client is put back
        /// to the server's value.
        /// </summary>
        internal static void OnShareSettingChanged()
        {
            if (_shareSuppress || ZNet.instance == null) return;

            if (ZNet.instance.IsServer())
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    peer.m_rpc?.Invoke(SettingsRpc, Plugin.SharePins.Value);
            }
            else if (_serverShare.HasValue)
            {
                if (LocalLooksLikeAdmin())
                {
                    ZNet.instance.GetServerRPC()?.Invoke(AdminSetShareRpc, Plugin.SharePins.Value);
                    return;
                }
                SetShareSilently(_serverShare.Value);
            }
        }

        /// <summary>Hides the SharePins setting from clients that may not change it.</summary>
        private static void RefreshShareSetting()
        {
            if (Time.unscaledTime < _nextShareRefresh) return;
            _nextShareRefresh = Time.unscaledTime + 1f;

            bool locked = _serverShare.HasValue && ZNet.instance != null &&
                          !ZNet.instance.IsServer() && !LocalLooksLikeAdmin();
            Plugin.SharePinsTags.Browsable = !locked;
        }

        private static void ResetState()
        {
            if (_serverShare.HasValue && _shareOriginalKnown) SetShareSilently(_shareOriginal);

            _serverShare = null;
            _shareOriginalKnown = false;
            ServerHasMod = false;
            _reconciled = false;
            _pendingSend = false;
            _nextHello = 0f;
            _helloAttempts = 0;
        }

        internal static void Tick()
        {
            RefreshShareSetting();

            ZNet net = ZNet.instance;
            if (net == null) { ResetState(); return; }

            if (Player.m_localPlayer == null)
            {
                return; // the player is not in the world yet
            }

            if (net.IsServer())
            {
                ServerHasMod = true;

                if (!_reconciled)
                {
                    // Do this once, when the world is in.
                    _reconciled = true;
                    Color32 own;
                    ReconcileWith(Colors.TryGetValue(LocalId(), out own) ? (Color32?)own : null);
                    return;
                }

                if (_pendingSend)
                {
                    _pendingSend = false;
                    SetColor(LocalId(), ToColor32(Plugin.PlayerColor.Value), true);
                }
                return;
            }

            if (!ServerHasMod)
            {
                // Until a server answers, the color would not be sent to anybody.
                // A vanilla server never answers; give up after the fourth try.
                if (_helloAttempts < 4 && Time.unscaledTime >= _nextHello)
                {
                    _helloAttempts++;
                    _nextHello = Time.unscaledTime + 10f;
                    net.GetServerRPC()?.Invoke(HelloRpc);

                    if (_helloAttempts == 4)
                        Plugin.Log.LogInfo("The server did not answer: it does not have " +
                            "PlayerColorCompassAndQuickPinTweaks. Player markers and the admin color list stay hidden " +
                            "until the server has the mod.");
                }
                return;
            }

            if (_pendingSend)
            {
                _pendingSend = false;
                net.GetServerRPC()?.Invoke(SetColorRpc, ToHex(ToColor32(Plugin.PlayerColor.Value)));
            }
        }

        internal static string LocalId()
        {
            return UserInfo.GetLocalUser().UserId.ToString();
        }

        /// <summary>
        /// When the local player joins, reconcile the server's saved color with the
        /// local config. A local change the server has not been told about yet
        /// wins; otherwise the server's color is adopted.
        /// </summary>
        private static void ReconcileWith(Color32? serverColor)
        {
            if (serverColor.HasValue && !_pendingSend)
            {
                AdoptColor(serverColor.Value);
                return;
            }

            _pendingSend = false;

            if (ZNet.instance != null && ZNet.instance.IsServer())
                SetColor(LocalId(), ToColor32(Plugin.PlayerColor.Value), true);
            else
                _pendingSend = true; // sent on the next tick
        }

        private static void AdoptColor(Color32 color)
        {
            Color32 current = ToColor32(Plugin.PlayerColor.Value);
            if (current.r == color.r && current.g == color.g && current.b == color.b) return;

            _suppress = true;
            try { Plugin.PlayerColor.Value = color; }
            finally { _suppress = false; }
        }

        internal static bool TryGetColor(string platformId, out Color32 color)
        {
            return Colors.TryGetValue(platformId, out color);
        }

        internal static Color GetColor(string platformId)
        {
            Color32 color;
            if (!string.IsNullOrEmpty(platformId) && Colors.TryGetValue(platformId, out color)) return color;
            return DefaultColorFor(platformId ?? "");
        }

        /// <summary>A stable color derived from the text, for a player with no color set.</summary>
        internal static Color DefaultColorFor(string text)
        {
            unchecked
            {
                int hash = 17;
                foreach (char c in text) hash = (hash * 31) + c;
                return Color.HSVToRGB((hash & 0xFFFF) / 65535f, 0.7f, 1f);
            }
        }

        /// <summary>True when the game would treat the player as an admin.</summary>
        internal static bool LocalLooksLikeAdmin()
        {
            return ZNet.instance != null &&
                   (ZNet.instance.LocalPlayerIsAdminOrHost() || Terminal.m_cheat);
        }

        /// <summary>Admin: recolor somebody's marker. Always sent to the server.</summary>
        internal static void AdminSetColor(string targetId, Color color)
        {
            ZNet net = ZNet.instance;
            if (net == null || string.IsNullOrEmpty(targetId)) return;

            Color32 color32 = ToColor32(color);

            if (net.IsServer())
            {
                SetColor(targetId, color32, true);

                // No RPC to this server's own player: the admin may be recoloring themselves.
                if (targetId == LocalId()) AdoptColor(color32);
            }
            else
            {
                net.GetServerRPC()?.Invoke(AdminSetColorRpc, targetId, ToHex(color32));
            }
        }

        /// <summary>Server: stores a player's color, saves the table and optionally sends it to everyone.</summary>
        private static void SetColor(string id, Color32 color, bool broadcast)
        {
            if (string.IsNullOrEmpty(id)) return;
            Colors[id] = color;
            Save();
            if (broadcast) Broadcast();
        }

        // ---------------------------------------------------------------------
        // Sync
        // ---------------------------------------------------------------------

        private static ZPackage BuildTable()
        {
            ZPackage package = new ZPackage();
            package.Write(Colors.Count);
            foreach (KeyValuePair<string, Color32> pair in Colors)
            {
                package.Write(pair.Key);
                package.Write(pair.Value.r | (pair.Value.g << 8) | (pair.Value.b << 16));
            }
            return package;
        }

        private static void Broadcast()
        {
            if (ZNet.instance == null) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) peer.m_rpc?.Invoke(ColorsRpc, BuildTable());
        }

        private static void Load()
        {
            Colors.Clear();
            try
            {
                if (!System.IO.File.Exists(StorePath)) return;
                foreach (string line in System.IO.File.ReadAllLines(StorePath))
                {
                    int sep = line.LastIndexOf('=');
                    Color32 color;
                    if (sep > 0 && TryParseHex(line.Substring(sep + 1), out color))
                        Colors[line.Substring(0, sep)] = color;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the saved player colors: " + e.Message);
            }
        }

        private static void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, Color32> pair in Colors)
                    lines.Add(pair.Key + "=" + ToHex(pair.Value));
                System.IO.File.WriteAllLines(StorePath, lines.ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save the player colors: " + e.Message);
            }
        }

        // ---------------------------------------------------------------------
        // RPCs
        // ---------------------------------------------------------------------

        private static void RPC_Hello(ZRpc rpc)
        {
            rpc?.Invoke(ColorsRpc, BuildTable());
            rpc?.Invoke(SettingsRpc, Plugin.SharePins.Value);
        }

        private static void RPC_Settings(ZRpc rpc, bool share)
        {
            if (!_shareOriginalKnown)
            {
                _shareOriginal = Plugin.SharePins.Value;
                _shareOriginalKnown = true;
            }

            _serverShare = share;
            SetShareSilently(share);
        }

        private static void RPC_AdminSetShare(ZRpc rpc, bool share)
        {
            string id = rpc?.GetSocket()?.GetHostName();
            if (string.IsNullOrEmpty(id) || !IsOnAdminList(ZNet.instance?.GetAdminList(), id))
            {
                Plugin.Log.LogWarning("Ignored a SharePins change from non-admin " + id);
                return;
            }

            Plugin.Log.LogInfo(string.Format("Admin {0} set SharePins = {1}", id, share));
            Plugin.SharePins.Value = share;
        }

        private static void RPC_SetColor(ZRpc rpc, string hex)
        {
            string id = rpc?.GetSocket()?.GetHostName();
            Color32 color;
            if (string.IsNullOrEmpty(id) || !TryParseHex(hex, out color)) return;
            SetColor(id, color, true);
        }

        private static void RPC_AdminSetColor(ZRpc rpc, string targetId, string hex)
        {
            string id = rpc?.GetSocket()?.GetHostName();
            List<string> admins = ZNet.instance?.GetAdminList();
            if (string.IsNullOrEmpty(id) || !IsOnAdminList(admins, id))
            {
                Plugin.Log.LogWarning("Ignored a color change for " + targetId + " from non-admin " + id);
                return;
            }

            Color32 color;
            if (string.IsNullOrEmpty(targetId) || targetId.Length > 100 || !TryParseHex(hex, out color)) return;

            SetColor(targetId, color, true);
            if (targetId == LocalId()) AdoptColor(color);
        }

        /// <summary>
        /// True when the connection name, with or without its platform prefix,
        /// is on the admin list.
        /// </summary>
        internal static bool IsOnAdminList(List<string> admins, string connectionName)
        {
            if (admins == null) return false;

            int sep = connectionName.IndexOf('_');
            string bare = sep >= 0 ? connectionName.Substring(sep + 1) : connectionName;

            foreach (string admin in admins)
            {
                string entry = admin?.Trim();
                if (string.IsNullOrEmpty(entry)) continue;
                if (entry == connectionName || entry == bare) return true;
            }
            return false;
        }

        private static void RPC_Colors(ZRpc rpc, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            Colors.Clear();
            for (int i = 0; i < count; i++)
            {
                string id = pkg.ReadString();
                int rgb = pkg.ReadInt();
                Colors[id] = new Color32((byte)(rgb & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)((rgb >> 16) & 0xFF), 255);
            }

            // A table sent to everybody can come before this client's hello; only the hello's answer brings the settings.
            if (_helloAttempts == 0) return;

            ServerHasMod = true;

            // The first table decides between the local and the server's color;
            // later ones are adopted unless a local change is still on its way.
            string localId = LocalId();
            Color32 mine;
            bool known = Colors.TryGetValue(localId, out mine);

            if (!_reconciled)
            {
                _reconciled = true;
                Plugin.Log.LogInfo("Joined a server with PlayerColorCompassAndQuickPinTweaks as " + localId +
                    "; the server " + (known ? "knows" : "does not know") + " this player's color");
                ReconcileWith(known ? (Color32?)mine : null);
            }
            else if (known && !_pendingSend)
            {
                AdoptColor(mine);
            }
        }

        // ---------------------------------------------------------------------
        // Color codes
        // ---------------------------------------------------------------------

        internal static Color32 ToColor32(Color color)
        {
            return new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f),
                255);
        }

        private static string ToHex(Color32 c)
        {
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        private static bool TryParseHex(string hex, out Color32 color)
        {
            color = new Color32();
            hex = hex?.Trim();
            if (hex == null || hex.Length != 6) return false;
            int rgb;
            if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)) return false;
            color = new Color32((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF), 255);
            return true;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class ZNet_OnNewConnection_Patch
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register(HelloRpc, ColorSync.RPC_Hello);
                    peer.m_rpc.Register<string>(SetColorRpc, ColorSync.RPC_SetColor);
                    peer.m_rpc.Register<string, string>(AdminSetColorRpc, ColorSync.RPC_AdminSetColor);
                    peer.m_rpc.Register<bool>(AdminSetShareRpc, ColorSync.RPC_AdminSetShare);
                }
                else
                {
                    peer.m_rpc.Register<ZPackage>(ColorsRpc, ColorSync.RPC_Colors);
                    peer.m_rpc.Register<bool>(SettingsRpc, ColorSync.RPC_Settings);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNet_Awake_Patch
        {
            private static void Postfix(ZNet __instance)
            {
                ColorSync.ResetState();
                if (__instance.IsServer()) ColorSync.Load();
                else ColorSync.Colors.Clear();
            }
        }
    }
}
