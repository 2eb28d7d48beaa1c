using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerColorCompassAndQuickPinTweaks;

/// <summary>
/// Uses the player's color on the minimap: the map icon and the name text below it.
/// </summary>
internal static class MinimapColors
{
    /// <summary>Recolors the player pins after the map updates them.</summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    private static class Minimap_UpdatePins_Patch
    {
        private static void Postfix(Minimap __instance)
        {
            if (!Plugin.ColorMapIcons.Value || !ColorSync.ServerHasMod) return;
            List<Minimap.PinData> playerPins = PlayerPinsRef(__instance);
            List<ZNet.PlayerInfo> playerInfo = PlayerInfoRef(__instance);
            if (playerPins is null || playerInfo is null) return;
            // The pins and the list of the players are aligned by index
            for (int i = Mathf.Min(playerPins.Count, playerInfo.Count); --i >= 0;) {
                Minimap.PinData pin = playerPins[i];
                if (pin?.m_iconElement == null) continue;
                ZNet.PlayerInfo info = playerInfo[i];
                Color color = ColorSync.GetColor(info.m_userInfo.m_id.ToString());
                color.a = pin.m_iconElement.color.a;
                if (pin.m_iconElement.sprite != CompassHud.MarkerSprite) pin.m_iconElement.sprite = CompassHud.MarkerSprite;
                pin.m_iconElement.color = color;
                TMPro.TMP_Text? pinNameText = pin.m_NamePinData?.PinNameText;
                if (pinNameText != null) pinNameText.color = color;
            }
        }

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PlayerPinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");

        private static readonly AccessTools.FieldRef<Minimap, List<ZNet.PlayerInfo>> PlayerInfoRef =
            AccessTools.FieldRefAccess<Minimap, List<ZNet.PlayerInfo>>("m_tempPlayerInfo");
    }
}
