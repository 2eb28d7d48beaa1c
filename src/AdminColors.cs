/*
 * Keeps one config entry per other connected player, so an admin can set that player's marker
 * color for everybody. Every call sends edits whose half-second delay has passed, then at most
 * every two seconds the rows are rebuilt from ZNet's player list. All rows are removed when there
 * is no network, the server lacks the mod, or the local player does not look like an admin. Edits
 * the user makes are sent with ColorSync.AdminSetColor. Colors coming from ColorSync are written
 * back through SetSilently, which sets _suppress so they are not sent again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerColorCompassAndQuickPinTweaks
{
    // Admin-only config entries, one for each other connected player, that set that
    // player's marker color for everybody. The local player is never listed.
    internal class AdminColors
    {
        /// <summary>
        /// One config entry for one player; Pending and SendAt hold an edit that has not been sent
        /// yet.
        /// </summary>
        private class Row
        {
            public string Id;
            public ConfigEntry<Color> Entry;
            public bool Pending;
            public float SendAt;
        }

        private const string Section = "Admin - Player colors";

        private readonly ConfigFile _config;
        /// <summary>
        /// True only while SetSilently writes a value, so the SettingChanged handler ignores writes
        /// made by code.
        /// </summary>
        private bool _suppress;
        private float _nextRefresh;
        private readonly Dictionary<string, Row> _rows = new Dictionary<string, Row>();

        public AdminColors(ConfigFile config)
        {
            _config = config;
        }

        public void Tick()
        {
            foreach (var row in _rows.Values)
            {
                // Due edits are sent on every call, before the two-second throttle below, so the
                // half-second delay holds even between refreshes.
                if (row.Pending && Time.unscaledTime >= row.SendAt)
                {
                    row.Pending = false;
                    ColorSync.AdminSetColor(row.Id, row.Entry.Value);
                }
            }

            if (Time.unscaledTime < _nextRefresh)
                return;
            _nextRefresh = Time.unscaledTime + 2f;

            if (ZNet.instance == null || !ColorSync.ServerHasMod || !ColorSync.LocalLooksLikeAdmin())
            {
                RemoveAll();
                return;
            }

            var names = new Dictionary<string, string>();
            var own = ColorSync.LocalId();
            foreach (var info in ZNet.instance.GetPlayerList())
                if (info.m_userInfo.m_id.ToString() is { Length: > 0 } id && id != own)
                    names[id] = info.m_name;

            // Ids are collected first because RemoveRow removes from _rows, which cannot change
            // while its keys are being enumerated.
            var gone = new List<string>();
            foreach (var id in _rows.Keys)
                if (!names.ContainsKey(id))
                    gone.Add(id);
            foreach (var id in gone)
                RemoveRow(id);

            foreach (var player in names)
            {
                // Uses the color ColorSync has stored for the player if there is one, else
                // whatever GetColor returns for that id.
                var current = ColorSync.TryGetColor(player.Key, out var color) ? (Color)color : ColorSync.GetColor(player.Key);
                if (!_rows.TryGetValue(player.Key, out var row))
                {
                    row = CreateRow(player.Key, player.Value, current);
                    _rows[player.Key] = row;
                }
                else if (!row.Pending && !SameColor(row.Entry.Value, current))
                {
                    SetSilently(row.Entry, current);
                }
            }
        }

        private Row CreateRow(string id, string name, Color current)
        {
            // The last four characters of the id tell apart players with the same name; for an id
            // ending in "1234" and the name "Ann" the key becomes "Ann (1234)".
            var tail = id.Length > 4 ? id.Substring(id.Length - 4) : id;
            var title = Sanitize(name) + " (" + tail + ")";
            var entry = _config.Bind(Section, title, current, "Admin only: this player's marker color. Changing it changes it for everybody. Players keep the color you give them next time they join.");
            // Bind can return a value loaded from the config file, so the live color is written
            // over it without triggering a send.
            SetSilently(entry, current);
            var row = new Row { Id = id, Entry = entry };
            // Each edit moves SendAt to half a second after itself, so a run of quick edits sends
            // only the last color.
            entry.SettingChanged += (s, e) =>
            {
                if (_suppress)
                    return;
                row.Pending = true;
                row.SendAt = Time.unscaledTime + 0.5f;
            };
            return row;
        }

        private void SetSilently(ConfigEntry<Color> entry, Color value)
        {
            _suppress = true;
            try { entry.Value = value; } finally { _suppress = false; }
        }

        private void RemoveRow(string id)
        {
            if (_rows.TryGetValue(id, out var row))
            {
                _config.Remove(row.Entry.Definition);
                _rows.Remove(id);
            }
        }

        private void RemoveAll()
        {
            if (_rows.Count == 0)
                return;
            foreach (var row in _rows.Values)
                _config.Remove(row.Entry.Definition);
            _rows.Clear();
        }

        /// <summary>
        /// Compares only the RGB bytes, so alpha and float differences smaller than one byte step
        /// do not count as a change.
        /// </summary>
        private static bool SameColor(Color a, Color b)
        {
            var x = ColorSync.ToColor32(a);
            var y = ColorSync.ToColor32(b);
            return x.r == y.r && x.g == y.g && x.b == y.b;
        }

        private static string Sanitize(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Player";
            // These characters are stripped from the player name because the result is used as a
            // config key.
            const string banned = "=\n\t\\\"'[]";
            for (var i = 0; i < banned.Length; i++)
                name = name.Replace(banned[i].ToString(), "");
            name = name.Trim();
            return name.Length == 0 ? "Player" : name;
        }
    }
}
