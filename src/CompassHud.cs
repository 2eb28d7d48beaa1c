/*
 * Draws a horizontally scrolling compass strip at the top of the game HUD, with markers for map
 * pins and other players. Harmony postfixes on the HUD's Awake, Update and OnDestroy call Build,
 * Update and Teardown. Build loads three embedded images and creates the UI tree once; all later
 * calls reach it through the static fields. Each frame, Update slides the compass image by the
 * camera's yaw, CollectEntries fills and sorts Entries, and DrawMarkers places a pooled Marker for
 * each entry. Rebuild destroys the tree and builds it again from the current settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PlayerColorCompassAndQuickPinTweaks;

internal static class CompassHud
{
    /// <summary>
    /// Resolved once when the class is first used; NewObject puts every created object on this
    /// layer.
    /// </summary>
    private static readonly int LayerUI = LayerMask.NameToLayer("UI");

    /// <summary>The prototype of the minimap's pin name labels.</summary>
    private static readonly AccessTools.FieldRef<Minimap, GameObject> PinNamePrefabRef =
        AccessTools.FieldRefAccess<Minimap, GameObject>("m_pinNamePrefab");

    /// <summary>All pins on the map.</summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    /// <summary>
    /// Pool of marker objects, grown by DrawMarkers and never shrunk; surplus markers are hidden
    /// rather than destroyed, and the list is emptied only by Teardown.
    /// </summary>
    private static readonly List<Marker> Markers = new();
    /// <summary>
    /// Refilled every frame by CollectEntries; Entries[i] is drawn by Markers[i], so sort order
    /// decides draw order.
    /// </summary>
    private static readonly List<Entry> Entries = new();
    /// <summary>
    /// Holds the loaded images so Teardown can destroy them.
    /// </summary>
    private static readonly List<Texture2D> Textures = new();

    private static GameObject _parent;
    private static RectTransform _compassRect;
    private static RectTransform _pinsRoot;
    private static RectTransform _pinTemplate;
    private static Mask _mask;
    private static Image _maskImage;
    /// <summary>
    /// Compass texture width in pixels; one full turn of the camera moves the strip by half of it.
    /// </summary>
    private static float _compassWidth;
    /// <summary>
    /// Compass texture height, also used as the marker size and for the label offset.
    /// </summary>
    private static float _height;

    /// <summary>A white dot with a dark outline, used as the player markers.</summary>
    internal static Sprite MarkerSprite
    {
        get
        {
            // The Unity null check also recreates the sprite if it was destroyed; 50 is the
            // texture size in pixels.
            return _markerSprite ? _markerSprite : (_markerSprite = BuildMarkerSprite(50));
        }
    }

    private static Sprite? _markerSprite;

    /// <summary>The pin name prototype of the regular minimap, whose style we want.</summary>
    private static GameObject? PinNamePrefab(Minimap minimap) => minimap
        ? PinNamePrefabRef(minimap)
        : null;

    /// <summary>
    /// Has no null check of its own; CollectEntries checks Minimap.instance before calling it.
    /// </summary>
    private static List<Minimap.PinData> MapPins(Minimap minimap) => PinsRef(minimap);

    /// <summary>
    /// Loads an embedded image resource: an uncompressed RGBA blob with its width and
    /// height in pixels at the beginning.
    /// </summary>
    private static Texture2D? LoadEmbedded(string name)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        // A missing resource gives null, and Build then logs a warning and builds nothing.
        if (stream is null) return null;
        byte[] payload = new byte[stream.Length];
        int read = 0;
        // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full or
        // the stream ends.
        while (read < payload.Length) {
            int bytes = stream.Read(payload, read, payload.Length - read);
            if (bytes <= 0) break;
            read += bytes;
        }
        // The header is two Int32 values in the machine's byte order; then width*height*4 pixel
        // bytes follow, e.g. a 2x1 image needs a 16-byte payload.
        int width = BitConverter.ToInt32(payload, 0);
        int height = BitConverter.ToInt32(payload, 4);
        byte[] pixels = new byte[width * height * 4];
        Buffer.BlockCopy(payload, 8, pixels, 0, pixels.Length);
        Texture2D texture = new(width, height, TextureFormat.RGBA32, false, true);
        texture.LoadRawTextureData(pixels);
        texture.Apply();
        texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
    }

    /// <summary>
    /// Takes the leftmost width pixels at full height, with the pivot at the bottom-left corner;
    /// the mask uses this to show only half of its texture.
    /// </summary>
    private static Sprite MakeSprite(Texture2D texture, int width) => Sprite.Create(texture,
        new(0f, 0f, width, texture.height), Vector2.zero);

    private static GameObject NewObject(string name, Transform parent)
    {
        // With worldPositionStays false, the new object keeps its local layout values relative to
        // the parent.
        GameObject result = new(name, typeof(RectTransform)) { layer = LayerUI };
        result.transform.SetParent(parent, false);
        return result;
    }

    private static Image AddImage(GameObject go, Sprite sprite, int width, int height)
    {
        go.GetComponent<RectTransform>().sizeDelta = new(width, height);
        Image image = go.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        return image;
    }

    private static Sprite BuildMarkerSprite(int size)
    {
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // For size 50: center 24.5, outer radius 15, inner 12.5, so pixels are white within 12.5,
        // a dark 0.85-alpha ring out to 15, and clear beyond.
        float center = (size - 1) / 2f;
        float outer = size * 0.3f;
        float inner = outer - 2.5f;
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                Color color = Color.clear;
                if (distance <= inner) color = Color.white;
                else if (distance <= outer) color = new Color(0f, 0f, 0f, 0.85f);
                texture.SetPixel(x, y, color);
            }
        }
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
    }

    private static void Build()
    {
        // DetailedMode picks the "_detailed" image set; changing it takes effect only through
        // Rebuild.
        string suffix = Plugin.DetailedMode.Value ? "_detailed" : "";
        Texture2D? compass = LoadEmbedded("compass" + suffix + ".rgba");
        Texture2D? maskTexture = LoadEmbedded("mask" + suffix + ".rgba");
        Texture2D? center = LoadEmbedded("center" + suffix + ".rgba");
        // All three images are needed; if one fails, _parent stays null and Update and ApplyLayout
        // return early.
        if (compass == null || maskTexture == null || center == null) {
            Plugin.Log.LogWarning("Compass images could not be loaded");
            return;
        }
        Textures.AddRange(new[] { compass, maskTexture, center });
        _height = compass.height;
        _compassWidth = compass.width;
        _parent = NewObject("PlayerColorCompass", Hud.instance.m_rootObject.transform);
        _parent.layer = LayerUI;

        GameObject clip = NewObject("Clip", _parent.transform);
        clip.AddComponent<RectMask2D>();
        // This RectMask2D bounds everything below it, including labels while the Mask is turned
        // off.
        clip.GetComponent<RectTransform>().sizeDelta = new(1600f, 400f);

        // Only half of the compass texture is visible at a time.
        int visibleWidth = compass.width / 2;
        // The Mask clips its children to the shape of the half-width mask sprite; showMaskGraphic
        // false hides the mask image itself.
        GameObject maskObject = NewObject("Mask", clip.transform);
        _maskImage = AddImage(maskObject, MakeSprite(maskTexture, visibleWidth), visibleWidth, maskTexture.height);
        _mask = maskObject.AddComponent<Mask>();
        _mask.showMaskGraphic = false;

        GameObject compassObject = NewObject("Compass", maskObject.transform);
        AddImage(compassObject, MakeSprite(compass, compass.width), compass.width, compass.height);
        _compassRect = compassObject.GetComponent<RectTransform>();

        // The center overlay sits under Clip, not under the Mask, so it does not move with the
        // compass.
        AddImage(NewObject("Center", clip.transform), MakeSprite(center, center.width), center.width, center.height);

        // Markers share the Mask parent with the compass, so both are clipped the same way.
        _pinsRoot = NewObject("Markers", maskObject.transform).GetComponent<RectTransform>();
        _pinsRoot.sizeDelta = new(visibleWidth, compass.height);

        // The template sits under _parent, stays inactive, and is only cloned. Its Name label is
        // copied from the minimap's pin name prefab, and without one, markers have no text.
        _pinTemplate = NewObject("MarkerTemplate", _parent.transform).GetComponent<RectTransform>();
        _pinTemplate.gameObject.AddComponent<Image>();
        _pinTemplate.sizeDelta = new(_height, _height);
        Transform? nameTemplate = PinNamePrefab(Minimap.instance)?.transform.Find("Name");
        if (nameTemplate != null) {
            GameObject label = Object.Instantiate(nameTemplate.gameObject, _pinTemplate);
            label.name = "Name";
            label.SetActive(false);
        }
        _pinTemplate.gameObject.SetActive(false);
        ApplyLayout();
    }

    /// <summary>The HUD is a top-centered strip.</summary>
    private static void ApplyLayout()
    {
        // Without a built tree there is nothing to lay out.
        if (!_parent) return;
        _parent.SetActive(Plugin.Enabled.Value);
        RectTransform rect = _parent.GetComponent<RectTransform>();
        // The whole strip is anchored at top center. E.g. height 64 and HudOffset (10, 20) give
        // anchoredPosition (10, -52), so a positive y offset moves it down.
        rect.localScale = Vector3.one * Plugin.HudScale.Value;
        rect.anchorMin = new(0.5f, 1f);
        rect.anchorMax = new(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -_height / 2f)
            + new Vector2(Plugin.HudOffset.Value.x, -Plugin.HudOffset.Value.y);
    }

    internal static void Rebuild()
    {
        // Destroy happens at the end of the frame, but Teardown clears the references at once, so
        // Build never reuses the old objects.
        if (_parent) Object.Destroy(_parent);
        Teardown();
        // Build needs the HUD root as parent; without one the compass stays torn down.
        if (Hud.instance != null && Hud.instance.m_rootObject != null) Build();
    }

    private static void Teardown()
    {
        // Only references are dropped here; Rebuild destroys _parent before calling this.
        _parent = null;
        _compassRect = null;
        _pinsRoot = null;
        _pinTemplate = null;
        _mask = null;
        _maskImage = null;
        Markers.Clear();
        Textures.ForEach(Object.Destroy);
        Textures.Clear();
    }

    private static void Update()
    {
        // ApplyLayout runs every frame so changes to scale, offset and enabled state show up at
        // once.
        if (!_parent || !Player.m_localPlayer || !GameCamera.instance) return;
        ApplyLayout();
        if (!Plugin.Enabled.Value) return;
        Transform camera = GameCamera.instance.transform;
        float yaw = camera.eulerAngles.y;
        // Yaw is mapped to (-180, 180] and negated into radians. With width 2048: yaw 0 gives x =
        // -256, and yaw 90 gives -256 - 256 = -512.
        if (yaw > 180f) yaw -= 360f;
        yaw *= -Mathf.Deg2Rad;
        Vector3 position = Vector3.right * (_compassWidth / 2f) * yaw / (2f * Mathf.PI)
            - new Vector3(_compassWidth * 0.125f, 0f, 0f);
        // Assigned only when it changes, to avoid marking the transform dirty every frame.
        if (_compassRect.localPosition != position) _compassRect.localPosition = position;
        CollectEntries(Player.m_localPlayer.transform.position);
        DrawMarkers(camera);
    }

    private static void CollectEntries(Vector3 from)
    {
        Entries.Clear();
        if (Minimap.instance != null) {
            // The death point is read only when OnlyLastDeath is on; death pins are then compared
            // to it by exact vector equality.
            Vector3 deathPoint = Plugin.OnlyLastDeath.Value
                ? Game.instance.GetPlayerProfile().GetDeathPoint()
                : Vector3.zero;
            foreach (Minimap.PinData pin in MapPins(Minimap.instance)) {
                // Pins without an icon have nothing to show.
                if (pin is null || !pin.m_icon) continue;
                bool tracked = Pins.IsTracked(pin);
                // Tracked pins skip the type filter, the ShowMapPins switch, the last-death filter
                // and the distance cutoff below.
                if (!tracked) {
                    if (!IsWantedPinType(pin.m_type) || !Plugin.ShowMapPins.Value) continue;
                    if (pin.m_type == Minimap.PinType.Death && Plugin.OnlyLastDeath.Value && pin.m_pos != deathPoint) continue;
                }
                // Distance on the ground plane, ignoring height.
                float distance = Distance2D(from, pin.m_pos);
                if (!tracked && distance > Plugin.MaxPinDistance.Value) continue;
                Entries.Add(new Entry {
                    Position = pin.m_pos,
                    Sprite = pin.m_icon,
                    Color = Pins.TintOf(pin),
                    Name = Plugin.ShowPinNames.Value && !string.IsNullOrWhiteSpace(pin.m_name)
                        ? Localization.instance.Localize(pin.m_name)
                        : null,
                    IsPlayer = false,
                    Tracked = tracked,
                    Distance = distance,
                });
            }
        }

        // Players are shown only when the server has the mod; self and players who do not share
        // their position are skipped.
        if (Plugin.ShowPlayers.Value && ColorSync.ServerHasMod && ZNet.instance != null) {
            ZDOID self = Player.m_localPlayer.GetZDOID();
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) {
                if (!info.m_publicPosition || info.m_characterID == self) continue;
                Entries.Add(new Entry {
                    Position = info.m_position,
                    Sprite = MarkerSprite,
                    Color = ColorSync.GetColor(info.m_userInfo.m_id.ToString()),
                    Name = Plugin.ShowPlayerNames.Value ? info.m_name : null,
                    IsPlayer = true,
                    Distance = Distance2D(from, info.m_position),
                });
            }
        }

        // Test markers sit at fixed offsets from the player; the South-West one at (-90, 0, -90)
        // reports 127.3 m.
        if (Plugin.TestMarkers.Value) {
            string[] names = { "Test North", "Test East", "Test South-West" };
            Vector3[] offsets = { new(0f, 0f, 120f), new(200f, 0f, 0f), new(-90f, 0f, -90f) };
            for (int i = 0; i < names.Length; i++) {
                Entries.Add(new Entry {
                    Position = from + offsets[i],
                    Sprite = MarkerSprite,
                    Color = ColorSync.DefaultColorFor(names[i]),
                    Name = Plugin.ShowPlayerNames.Value ? names[i] : null,
                    IsPlayer = true,
                    Distance = offsets[i].magnitude,
                });
            }
        }

        // Tracked and nearer entries come last, so they are drawn on top.
        Entries.Sort((a, b) => a.Tracked != b.Tracked
            ? a.Tracked.CompareTo(b.Tracked)
            : b.Distance.CompareTo(a.Distance));
    }

    private static float Distance2D(Vector3 a, Vector3 b)
    {
        // E.g. (0, y, 0) and (3, y', 4) are 5 apart, whatever the heights.
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private static bool IsWantedPinType(Minimap.PinType type)
    {
        // Only these pin types appear untracked; any other pin appears only while tracked.
        switch (type) {
            case Minimap.PinType.Icon0:
            case Minimap.PinType.Icon1:
            case Minimap.PinType.Icon2:
            case Minimap.PinType.Icon3:
            case Minimap.PinType.Death:
            case Minimap.PinType.Bed:
            case Minimap.PinType.Icon4:
            case Minimap.PinType.Boss:
            case Minimap.PinType.Hildir1:
            case Minimap.PinType.Hildir2:
            case Minimap.PinType.Hildir3:
                return true;
            default:
                return false;
        }
    }

    private static string? BuildLabel(Entry entry)
    {
        bool hasName = !string.IsNullOrEmpty(entry.Name);
        string? distance = null;
        // E.g. 1534 gives "1.5 km" and 742.6 gives "743 m"; string.Format uses the current
        // culture's decimal separator.
        if (entry.IsPlayer ? Plugin.ShowPlayerDistance.Value : Plugin.ShowPinDistance.Value) {
            distance = entry.Distance >= 1000f
                ? string.Format("{0:0.0} km", entry.Distance / 1000f)
                : string.Format("{0} m", Mathf.RoundToInt(entry.Distance));
        }
        // The distance goes on a smaller second line under the name; with neither part, the result
        // is null and the label is hidden.
        if (hasName && distance != null) return entry.Name + "\n<size=75%>" + distance + "</size>";
        return hasName ? entry.Name : distance;
    }

    private static void DrawMarkers(Transform anchor)
    {
        // Each new entry slot gets a marker cloned from the template and a glass backdrop that
        // starts hidden.
        while (Markers.Count < Entries.Count) {
            RectTransform rect = Object.Instantiate(_pinTemplate, _pinsRoot);
            rect.gameObject.SetActive(true);
            GameObject glass = NewObject("Glass", _pinsRoot);
            Image glassImage = glass.AddComponent<Image>();
            glassImage.sprite = Pins.GlassSprite;
            glassImage.color = Pins.GlassColor;
            glassImage.raycastTarget = false;
            glass.SetActive(false);
            Markers.Add(new Marker {
                Rect = rect,
                Image = rect.GetComponent<Image>(),
                Text = rect.Find("Name")?.GetComponent<TMP_Text>(),
                Glass = glass.GetComponent<RectTransform>(),
            });
        }

        Vector3 origin = anchor.position;
        Matrix4x4 toLocal = anchor.worldToLocalMatrix;
        bool anyLabel = false;
        for (int i = 0; i < Markers.Count; i++) {
            Marker marker = Markers[i];
            // Surplus markers and their glass are hidden until the entry count grows again.
            if (i >= Entries.Count) {
                if (marker.Rect.gameObject.activeSelf) marker.Rect.gameObject.SetActive(false);
                if (marker.Glass != null && marker.Glass.gameObject.activeSelf) marker.Glass.gameObject.SetActive(false);
                continue;
            }

            Entry entry = Entries[i];
            if (!marker.Rect.gameObject.activeSelf) marker.Rect.gameObject.SetActive(true);
            float scale = entry.IsPlayer ? Plugin.PlayerMarkerScale.Value : 1f;
            float alpha = 1f;
            // Tracked entries never shrink or fade, and players do so only with
            // ShrinkDistantPlayers. E.g. near 50, far 150, FarScale 0.5 and distance 100 give
            // scale 0.75.
            if (!entry.Tracked && Plugin.DistanceScaling.Value
                && (!entry.IsPlayer || Plugin.ShrinkDistantPlayers.Value)) {
                float near = Plugin.NearDistance.Value;
                // Far is kept at least near + 1 so the interpolation range never collapses.
                float far = Mathf.Max(Plugin.FarDistance.Value, near + 1f);
                scale *= Mathf.Lerp(1f, Plugin.FarScale.Value, Mathf.InverseLerp(near, far, entry.Distance));
                // Alpha fades from 1 at far down to FarAlpha at MaxPinDistance, and that upper
                // bound is also kept above far.
                alpha = Mathf.Lerp(1f, Plugin.FarAlpha.Value,
                    Mathf.InverseLerp(far, Mathf.Max(Plugin.MaxPinDistance.Value, far + 1f), entry.Distance));
            }

            marker.Image.sprite = entry.Sprite;
            Color color = entry.Color;
            color.a = alpha;
            marker.Image.color = color;
            marker.Rect.sizeDelta = new(_height, _height);
            marker.Rect.localScale = Vector3.one * scale;
            // Sibling order follows Entries: each glass sits just behind its marker, and later
            // entries draw above earlier ones.
            marker.Glass.SetSiblingIndex(2 * i);
            marker.Rect.SetSiblingIndex(2 * i + 1);

            // The target is taken at camera height, so only its horizontal direction matters.
            // Atan2(x, z) is 0 straight ahead and positive to the right.
            Vector3 local = toLocal.MultiplyPoint3x4(new Vector3(entry.Position.x, origin.y, entry.Position.z));
            float bearing = Mathf.Atan2(local.x, local.z);
            // The same scale as the compass strip, so with width 2048 a bearing of 90 degrees sits
            // at x = 256.
            marker.Rect.localPosition = Vector3.right * (_compassWidth / 2f) * bearing / (2f * Mathf.PI);

            // The glass is shown only for tracked entries, at 1.5 times the marker size, and
            // follows the marker's position and scale.
            if (marker.Glass.gameObject.activeSelf != entry.Tracked) marker.Glass.gameObject.SetActive(entry.Tracked);
            if (entry.Tracked) {
                marker.Glass.sizeDelta = new Vector2(_height, _height) * 1.5f;
                marker.Glass.localScale = Vector3.one * scale;
                marker.Glass.localPosition = marker.Rect.localPosition;
            }

            string? label = BuildLabel(entry);
            // A label needs both a text component and a non-null label string.
            bool showLabel = marker.Text != null && label != null;
            if (marker.Text != null && marker.Text.gameObject.activeSelf != showLabel) {
                marker.Text.gameObject.SetActive(showLabel);
            }
            if (!showLabel) continue;

            anyLabel = true;
            TMP_Text text = marker.Text!;
            text.enableAutoSizing = false;
            text.fontSize = entry.IsPlayer ? Plugin.PlayerNameFontSize.Value : Plugin.PinNameFontSize.Value;
            // Player labels take the player's tint; pin labels are white; both fade with the
            // marker.
            text.color = entry.IsPlayer ? color : new Color(1f, 1f, 1f, alpha);
            text.richText = true;
            text.SetText(label);
            text.verticalAlignment = VerticalAlignmentOptions.Top;
            RectTransform textRect = text.rectTransform;
            // The label is anchored at the marker's center with its top pivot moved half a marker
            // down, so it hangs below the icon.
            textRect.anchorMin = textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.pivot = new(0.5f, 1f);
            // The label keeps its size however the marker is scaled.
            textRect.localScale = Vector3.one * (scale > 0.0001f ? 1f / scale : 0f);
            textRect.anchoredPosition = new(0f, -_height / 2f);
        }

        // Labels reach below the compass strip, so the mask is lifted while any is shown.
        if (_mask.enabled == anyLabel) {
            _mask.enabled = !anyLabel;
            _maskImage.enabled = !anyLabel;
        }
    }

    /// <summary>
    /// One pooled slot: the marker, its optional label and its glass backdrop.
    /// </summary>
    private class Marker
    {
        public RectTransform Rect;
        public Image Image;
        public TMP_Text? Text;
        /// <summary>
        /// A separate sibling under the markers root, not a child of the marker, so it is ordered
        /// and scaled on its own.
        /// </summary>
        public RectTransform Glass;
    }

    /// <summary>
    /// A per-frame description of one thing to draw, built by CollectEntries and read by
    /// DrawMarkers and BuildLabel.
    /// </summary>
    private struct Entry
    {
        public Vector3 Position;
        public Sprite Sprite;
        public Color Color;
        public string? Name;
        public bool IsPlayer;
        public bool Tracked;
        /// <summary>
        /// Ground distance from the player, used for sorting, scaling, fading and the label.
        /// </summary>
        public float Distance;
    }

    /// <summary>The HUD is built when the game's HUD wakes and released when it is destroyed.</summary>
    [HarmonyPatch(typeof(Hud), "Awake")]
    private static class Hud_Awake_Patch
    {
        private static void Postfix() => CompassHud.Build();
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class Hud_Update_Patch
    {
        /// <summary>
        /// Runs after every HUD update, so the compass follows the camera in the same frame.
        /// </summary>
        private static void Postfix() => CompassHud.Update();
    }

    [HarmonyPatch(typeof(Hud), "OnDestroy")]
    private static class Hud_OnDestroy_Patch
    {
        /// <summary>
        /// Only references and textures are released here; the compass objects sit under the HUD
        /// root.
        /// </summary>
        private static void Postfix() => CompassHud.Teardown();
    }
}
