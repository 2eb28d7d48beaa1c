/*
 * Keeps placed map pins of the five icon types in step between players, and remembers which pins a
 * player follows. Harmony patches catch local changes on the map and pass them to Send, which on a
 * client calls the server and on the server stores the change and relays it. The RPC handlers on
 * the receiving side store and relay again when they run on the server, then change the local map
 * through the Apply methods. On the wire a pin is known by its type and rounded X and Z, and on
 * the map it is matched within one unit. The shared _remote flag marks removals made by this code
 * so the RemovePin patch does not send them out again; on joining, a client's hello is answered
 * with the server's list, and Tick drives queued sends, delayed saves and the hello.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PlayerColorCompassAndQuickPinTweaks;

/// <summary>
/// Shares placed map pins through the server, which relays every change to the other clients
/// and keeps its own list of them in a file in the config folder.
/// </summary>
internal static class Pins
{
	/// <summary>
	/// Direct access to the map's private fields: m_namePin, read around the name input, and
	/// m_pins, the map's whole pin list.
	/// </summary>
	private static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> NamePinRef =
		AccessTools.FieldRefAccess<Minimap, Minimap.PinData>("m_namePin");
	private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
		AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

	/// <summary>
	/// RPC names registered on every connection in ZNet_OnNewConnection_Patch; both ends must use
	/// the same strings.
	/// </summary>
	private const string AddRpc = "PCC_PinAdd";
	private const string RemoveRpc = "PCC_PinRemove";
	private const string RenameRpc = "PCC_PinRename";
	private const string CheckRpc = "PCC_PinCheck";
	private const string ForceSyncRpc = "PCC_PinForceSync";
	private const string SendPinsRpc = "PCC_PinSendAll";
	private const string AdminSetReplaceRpc = "PCC_AdminSetReplace";

	/// <summary>
	/// Set while this code removes pins itself, so Minimap_RemovePin_Patch neither sends the
	/// removal nor drops the follow state; it is always reset in a finally block.
	/// </summary>
	private static bool _remote;

	/// <summary>
	/// The followed pins of the current world, keyed by position, kept in a file of their own.
	/// Lines of other worlds are kept as they are.
	/// </summary>
	private static readonly HashSet<long> Tracked = new();
	/// <summary>
	/// Lines of the tracked file that belong to other worlds, written back unchanged by
	/// SaveTracked; _world is null at start, so the first EnsureLoaded always reads the file.
	/// </summary>
	private static readonly HashSet<string> OtherWorlds = new();
	private static string _world;

	/// <summary>
	/// Sends waiting for Tick, which runs at most 20 of them per call.
	/// </summary>
	private static readonly Queue<Action> Outbox = new();

	internal static List<Minimap.PinData> SharedPins()
	{
		// Shared pins in map order; the list is empty when there is no map.
		var result = new List<Minimap.PinData>();
		var map = Minimap.instance;
		if (map != null)
		{
			foreach (var pin in PinsRef.Invoke(map))
			{
				if (IsShared(pin)) result.Add(pin);
			}
		}

		return result;
	}

	/// <summary>
	/// Only shared pins whose name and type QuickPin has a tint for are coloured; every other pin,
	/// and null, gets white.
	/// </summary>
	internal static Color TintOf(Minimap.PinData pin) =>
		pin != null && IsShared(pin) && QuickPin.TryGetTint(pin.m_name, (int)pin.m_type, out var colour)
			? colour
			: Color.white;

	/// <summary>
	/// Replaces a pin by one of another type or name at the same place, keeping its checked state,
	/// and tells the others about it.
	/// </summary>
	internal static void Retarget(Minimap.PinData pin, int newType, string newName)
	{
		var map = Minimap.instance;
		if (map == null || pin == null || !IsPlacedType((Minimap.PinType)newType))
		{
			return;
		}

		newName = CleanName(newName);
		int oldType = (int)pin.m_type;
		var pos = pin.m_pos;
		bool isChecked = pin.m_checked;
		// The old pin is removed with _remote set, so the RemovePin patch sends no removal of its
		// own; the messages below describe the change instead.
		_remote = true;
		try
		{
			map.RemovePin(pin);
		}
		finally
		{
			_remote = false;
		}

		// The replacement is saved and unowned, so IsShared treats it as shared.
		map.AddPin(pos, (Minimap.PinType)newType, newName, true, isChecked, 0, default);
		if (!ColorSync.SharePinsEffective)
		{
			return;
		}

		// The same type keeps the same key, so a rename is enough; otherwise the others remove the
		// old key and add the new one, and the checked state goes as a separate check because the
		// add message carries none.
		if (newType == oldType)
		{
			Send(RenameRpc, new object[] { oldType, pos, newName });
			return;
		}

		Send(RemoveRpc, new object[] { oldType, pos });
		Send(AddRpc, new object[] { newType, pos, newName });
		if (isChecked)
		{
			Send(CheckRpc, new object[] { newType, pos, true });
		}
	}

	/// <summary>
	/// Adds a shared pin unless one of the same type is already close by.
	/// </summary>
	internal static bool CreatePlaced(Vector3 pos, int type, string name)
	{
		var map = Minimap.instance;
		if (map == null || !IsPlacedType((Minimap.PinType)type))
		{
			return false;
		}

		name = CleanName(name);
		// Refuses when a shared pin of the same type lies within 3 units on the ground plane; for
		// example, a second click 2 units from an existing pin adds nothing and returns false.
		foreach (var pin in PinsRef.Invoke(map))
		{
			if (IsShared(pin) && (int)pin.m_type == type && Utils.DistanceXZ(pin.m_pos, pos) < 3f)
			{
				return false;
			}
		}

		map.AddPin(pos, (Minimap.PinType)type, name, true, false, 0, default);
		if (ColorSync.SharePinsEffective)
		{
			Send(AddRpc, new object[] { type, pos, name });
		}

		return true;
	}

	private const string GlassName = "PCC_Star";
	private const string HelloRpc = "PCC_PinHello";
	private const string SnapshotRpc = "PCC_PinSnapshot";
	private static Sprite _glass;
	internal static readonly Color GlassColor = Color.white;

	private static string _storeWorld;
	/// <summary>
	/// Pending save of the store and the unscaled time it falls due; MarkStoreDirty sets them and
	/// Tick serves them.
	/// </summary>
	private static bool _storeDirty;
	private static float _storeSaveAt;
	/// <summary>
	/// The ZNet instance the hello went out for; a new instance means a new session and a new
	/// hello.
	/// </summary>
	private static ZNet _helloFor;
	/// <summary>
	/// Set while a client copies the server's replace setting, so OnReplaceSettingChanged does not
	/// send it back.
	/// </summary>
	private static bool _adoptingReplace;
	/// <summary>
	/// Unscaled time of the next visibility check for settings in Tick, two seconds apart.
	/// </summary>
	private static float _nextAdminCheck;

	/// <summary>
	/// A ring with a short handle drawn over followed pins, coloured after the game's own pin pictures,
	/// built once.
	/// </summary>
	internal static Sprite GlassSprite
	{
		get
		{
			// Built on first use and cached; Unity's overloaded bool test also rebuilds it if the
			// sprite has been destroyed.
			if (_glass)
			{
				return _glass;
			}

			SamplePinColors(out var fill, out var edge);
			var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
			// Centre of the 128-pixel square. The handle runs along the diagonal (1,-1) from 42 to
			// 70 pixels out, just outside the ring of radius 41; at 70 it ends near (113, 14),
			// still inside the texture.
			var w = new Vector2(63.5f, 63.5f);
			var d = new Vector2(1, -1).normalized;
			var lineStart = w + d * 42f;
			var lineEnd = w + d * 70f;
			for (int x = 0; x < 128; x++)
			{
				for (int y = 0; y < 128; y++)
				{
					// p is (texture x, texture y), since SetPixel below takes the inner loop
					// variable as the column.
					var p = new Vector2(y, x);
					// band is how far the pixel lies from the ring's circle; pixels within 2.5 of
					// the circle or 3.5 of the handle get the fill.
					var band = Mathf.Abs(Vector2.Distance(p, w) - 41f);
					var line = DistanceToSegment(p, lineStart, lineEnd);
					var colour = Color.clear;
					if (band <= 2.5f || line <= 3.5f)
					{
						// Shading falls toward the lower right: at the centre the term is 0.5 and
						// light is 0.91, at the top-left corner it clamps to 0 (light 1), and at
						// the bottom-right corner to 1 (light 0.82).
						var light = Mathf.Lerp(1f, 1 - 0.18f, Mathf.Clamp01((y - w.x - (x - w.y)) / (128 + 14) + 0.5f));
						colour = new Color(fill.r * light, fill.g * light, fill.b * light, 1);
					}
					// A darker edge round the ring and the handle.
					else if (band <= 4 || line <= 5)
					{
						colour = edge;
					}

					texture.SetPixel(y, x, colour);
				}
			}

			// Apply uploads the pixels set above; without it the sprite would show the texture's
			// initial contents.
			texture.Apply();
			return _glass = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
		}
	}

	private static void SamplePinColors(out Color fill, out Color edge)
	{
		// Fallbacks that stay when anything below fails or too few pixels are found: a white fill
		// and a translucent black edge.
		fill = Color.white;
		edge = new Color(0, 0, 0, 0.8f);
		try
		{
			var map = Minimap.instance;
			if (map == null)
			{
				return;
			}

			var lights = new List<float>();
			var pixels = new List<Color>();

			// Copied into something that can be read, since the sprite's texture may not be readable.
			var copies = new Dictionary<Texture2D, RenderTexture>();
			var previous = RenderTexture.active;
			try
			{
				var types = new[] { Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.Icon4 };
				foreach (var type in types)
				{
					var sprite = map.m_icons.Find(x => x.m_name == type).m_icon;
					if (sprite == null || sprite.texture == null)
					{
						continue;
					}

					// One blit per distinct texture, so icons that share a texture reuse the same
					// copy.
					var source = sprite.texture;
					if (!copies.TryGetValue(source, out var copy))
					{
						copy = RenderTexture.GetTemporary(source.width, source.height);
						Graphics.Blit(source, copy);
						copies[source] = copy;
					}

					// ReadPixels reads from the active render texture, so the copy is made active
					// and only the sprite's own rectangle is read out of it.
					RenderTexture.active = copy;
					var rect = sprite.textureRect;
					var readable = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
					readable.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
					foreach (var colour in readable.GetPixels())
					{
						// Only nearly opaque pixels count, and lights holds each one's brightness
						// from weighted red, green and blue.
						if (colour.a > 0.9f)
						{
							pixels.Add(colour);
							lights.Add(colour.r * 0.299f + colour.g * 0.587f + colour.b * 0.114f);
						}
					}

					Object.Destroy(readable);
				}
			}
			finally
			{
				// Restores the previous render target and releases every temporary copy, even when
				// reading fails.
				RenderTexture.active = previous;
				foreach (var copy in copies.Values)
				{
					RenderTexture.ReleaseTemporary(copy);
				}
			}

			// Fewer than 50 opaque pixels are taken as too few to go by, and the fallbacks stay.
			if (pixels.Count < 50)
			{
				return;
			}

			// order holds pixel indices sorted from darkest to lightest, so a range of order picks
			// a brightness band.
			var order = new int[pixels.Count];
			for (int i = 0; i < order.Length; i++) order[i] = i;
			Array.Sort(order, (a, b) => lights[a].CompareTo(lights[b]));
			// The lightest 30% give the fill, the darkest 15% the edge.
			fill = Average(pixels, order, (int)(order.Length * 0.7f), order.Length);
			// With 1000 pixels, the fill averages sorted places 700 to 999 and the edge places 0
			// to 149; Max keeps at least one pixel for the edge when there are few.
			edge = Average(pixels, order, 0, Mathf.Max(1, (int)(order.Length * 0.15f)));
			fill.a = 1;
			edge.a = 0.9f;
			Plugin.Log.LogInfo($"Pin glass colours taken from the game's pins: fill {ColorUtility.ToHtmlStringRGB(fill)}, "
				+ $"edge {ColorUtility.ToHtmlStringRGB(edge)}");
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"Could not read the pin pictures, using plain white: {ex.Message}");
		}
	}

	private static Color Average(List<Color> pixels, int[] order, int from, int to)
	{
		var sum = Color.black;
		// n is at least 1, so an empty range gives black instead of a division by zero.
		int n = Mathf.Max(1, to - from);
		for (int i = from; i < to; i++)
		{
			sum += pixels[order[i]];
		}

		return sum / n;
	}

	// The server's pins, kept in the config folder by world, with tombs for removed ones so that a
	// joining client does not bring them back.
	private sealed class StoredPin
	{
		public int Type;
		public Vector3 Pos;
		public bool Checked;
		public string Name = "";
	}
	/// <summary>
	/// Server list for the loaded world, keyed by PinKey.
	/// </summary>
	private static readonly Dictionary<string, StoredPin> Store = new();
	/// <summary>
	/// Keyed like Store; each value holds the type, rounded X and rounded Z, as written on the D
	/// lines.
	/// </summary>
	private static readonly Dictionary<string, int[]> Tombs = new();
	/// <summary>
	/// Lines of the store file for other worlds, plus short lines with at least two fields, written
	/// back as they are.
	/// </summary>
	private static readonly List<string> StoreOtherWorlds = new();

	private static string StorePath => Path.Combine(Paths.ConfigPath, "PlayerColorCompass.serverpins.txt");

	private static string TrackedPath => Path.Combine(Paths.ConfigPath, "PlayerColorCompass.tracked.txt");

	/// <summary>
	/// Type 2 at (10.4, 30, -7.6) gives "2|10|-8"; height is left out, and pins whose X and Z round
	/// alike share a key.
	/// </summary>
	private static string PinKey(int type, Vector3 pos) =>
		$"{type}|{Mathf.RoundToInt(pos.x)}|{Mathf.RoundToInt(pos.z)}";

	/// <summary>
	/// A key from Boats.TryGetKey is used when it gives one; otherwise rounded X goes in the high
	/// 32 bits and rounded Z, as unsigned, in the low 32, so x = 100, z = -5 packs to
	/// 0x00000064_FFFFFFFB and SaveTracked unpacks both ints again.
	/// </summary>
	private static long Key(Minimap.PinData pin) =>
		Boats.TryGetKey(pin, out long key)
			? key
			: (long)Mathf.RoundToInt(pin.m_pos.x) << 32 | (uint)Mathf.RoundToInt(pin.m_pos.z);

	/// <summary>
	/// '|' is replaced so the world name cannot split the fields of a store line.
	/// </summary>
	private static string WorldTag() => (ZNet.instance?.GetWorldName() ?? "").Replace('|', '_');

	/// <summary>
	/// Round-trip format with invariant culture, so EnsureStore parses the same float back whatever
	/// the locale.
	/// </summary>
	private static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);

	private static void EnsureLoaded()
	{
		// Reloads only when the world name differs from the one loaded; the raw name is used here,
		// not WorldTag.
		var world = ZNet.instance?.GetWorldName() ?? "";
		if (world == _world)
		{
			return;
		}

		_world = world;
		Tracked.Clear();
		OtherWorlds.Clear();
		try
		{
			if (!File.Exists(TrackedPath))
			{
				return;
			}

			foreach (var line in File.ReadAllLines(TrackedPath))
			{
				var parts = line.Split('|');
				// Lines whose last two fields are not integers go into neither set, so the next
				// SaveTracked leaves them out.
				if (parts.Length >= 3 && int.TryParse(parts[parts.Length - 2], out int x) && int.TryParse(parts[parts.Length - 1], out int z))
				{
					// The world is the line less its last two fields and their two separators, so
					// world names containing '|' still match: "My|World|12|-7" gives "My|World"
					// and the key (12, -7).
					if (line.Substring(0, line.Length - parts[parts.Length - 2].Length - parts[parts.Length - 1].Length - 2) == world)
					{
						Tracked.Add((long)x << 32 | (uint)z);
					}
					else
					{
						OtherWorlds.Add(line);
					}
				}
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"Could not read the tracked pins: {ex.Message}");
		}
	}

	private static void SaveTracked()
	{
		try
		{
			var lines = new List<string>(OtherWorlds);
			foreach (var key in Tracked)
			{
				// One line per key, world first, with X and Z unpacked from the high and low
				// halves.
				lines.Add(_world + "|" + ((int)(key >> 32)) + "|" + ((int)(key & 0xFFFFFFFFL)));
			}

			File.WriteAllLines(TrackedPath, lines.ToArray());
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"Could not save the tracked pins: {ex.Message}");
		}
	}

	internal static bool IsTracked(Minimap.PinData pin)
	{
		EnsureLoaded();
		// The count test skips computing the key when nothing is followed.
		return Tracked.Count > 0 && pin != null && Tracked.Contains(Key(pin));
	}

	private static void SetTracked(Minimap.PinData pin, bool on)
	{
		EnsureLoaded();
		// Saves only when the set really changed: Add returns false for a key already followed,
		// and Remove for one that is not.
		if (pin == null || !(on ? Tracked.Add(Key(pin)) : Tracked.Remove(Key(pin))))
		{
			return;
		}

		SaveTracked();
	}

	private static void EnsureStore()
	{
		var world = WorldTag();
		if (world == _storeWorld)
		{
			return;
		}

		_storeWorld = world;
		Store.Clear();
		Tombs.Clear();
		StoreOtherWorlds.Clear();
		try
		{
			if (!File.Exists(StorePath))
			{
				return;
			}

			foreach (var line in File.ReadAllLines(StorePath))
			{
				// At most 8 fields, so anything after the seventh separator stays in the name
				// field.
				var f = line.Split(new[] { '|' }, 8);
				// Short lines and lines of other worlds are kept aside to be written back; empty
				// lines and lines without a separator are dropped.
				if (f.Length < 5 || f[1] != world)
				{
					if (f.Length >= 2 && line != "")
					{
						StoreOtherWorlds.Add(line);
					}

					continue;
				}

				var ci = CultureInfo.InvariantCulture;
				// P lines hold kind, world, type, x, y, z, checked flag and name; a P line that
				// fails to parse is dropped.
				if (f[0] == "P" && f.Length == 8 && int.TryParse(f[2], out int type) && float.TryParse(f[3], NumberStyles.Float, ci, out float x) && float.TryParse(f[4], NumberStyles.Float, ci, out float y) && float.TryParse(f[5], NumberStyles.Float, ci, out float z))
				{
					var pos = new Vector3(x, y, z);
					Store[PinKey(type, pos)] = new StoredPin { Type = type, Pos = pos, Checked = f[6] == "1", Name = f[7] };
				}
				else if (f[0] == "D" && int.TryParse(f[2], out int t) && int.TryParse(f[3], out int px) && int.TryParse(f[4], out int pz))
				{
					// D lines carry type and rounded X and Z, and their key is built in PinKey's
					// format so it matches live pins.
					Tombs[$"{t}|{px}|{pz}"] = new[] { t, px, pz };
				}
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"Could not read the server pin list: {ex.Message}");
		}
	}

	private static void SaveStore()
	{
		// Cleared first, so a failed write is not retried by Tick until the next change.
		_storeDirty = false;
		try
		{
			var lines = new List<string>(StoreOtherWorlds);
			foreach (var p in Store.Values)
			{
				// Same field order EnsureStore reads back.
				lines.Add($"P|{_storeWorld}|{p.Type}|{F(p.Pos.x)}|{F(p.Pos.y)}|{F(p.Pos.z)}|{(p.Checked ? "1" : "0")}|{p.Name}");
			}

			foreach (var t in Tombs.Values)
			{
				lines.Add($"D|{_storeWorld}|{t[0]}|{t[1]}|{t[2]}");
			}

			File.WriteAllLines(StorePath, lines.ToArray());
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"Could not save the server pin list: {ex.Message}");
		}
	}

	private static void MarkStoreDirty()
	{
		// Only the first change since the last save sets the due time, so a steady stream of
		// changes still saves 3 seconds after the first one instead of postponing it.
		if (!_storeDirty)
		{
			_storeSaveAt = Time.unscaledTime + 3f;
		}
		_storeDirty = true;
	}

	private static void StoreAdd(int type, Vector3 pos, string name, bool isChecked)
	{
		var key = PinKey(type, pos);
		// Adding lifts any tomb at that key, so a pin put back where one was removed survives
		// later hellos.
		Tombs.Remove(key);
		Store[key] = new StoredPin { Type = type, Pos = pos, Name = name ?? "", Checked = isChecked };
		MarkStoreDirty();
	}

	private static void StoreUpdate(string rpc, object[] args)
	{
		// Only the server with pin sharing on keeps a store; on clients this does nothing.
		if (ZNet.instance == null || !ZNet.instance.IsServer() || !Plugin.SharePins.Value)
		{
			return;
		}

		EnsureStore();
		// args come in the order the RPCs carry them: type, position, then a name or a checked
		// flag.
		int type = (int)args[0];
		var pos = (Vector3)args[1];
		var key = PinKey(type, pos);
		if (rpc == AddRpc)
		{
			StoreAdd(type, pos, (string)args[2], false);
		}
		else if (rpc == RemoveRpc)
		{
			Store.Remove(key);
			Tombs[key] = new[] { type, Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z) };
			MarkStoreDirty();
		}
		else if (rpc == RenameRpc)
		{
			// A rename of a pin the server has not stored adds it, unchecked, under the new name.
			if (Store.TryGetValue(key, out var p))
			{
				p.Name = (string)args[2];
				MarkStoreDirty();
			}
			else
			{
				StoreAdd(type, pos, (string)args[2], false);
			}
		}
		else if (rpc == CheckRpc && Store.TryGetValue(key, out var q))
		{
			// Check only changes stored pins; for an unknown pin nothing happens.
			q.Checked = (bool)args[2];
			MarkStoreDirty();
		}
	}

	private static ZPackage BuildMyPins()
	{
		var mine = new List<Minimap.PinData>();
		foreach (var pin in PinsRef.Invoke(Minimap.instance))
		{
			if (IsShared(pin))
			{
				mine.Add(pin);
			}
		}

		// The layout written here is count, then type, position, cleaned name and checked flag per
		// pin, and HandleHello reads it in the same order.
		var pkg = new ZPackage();
		pkg.Write(mine.Count);
		foreach (var pin in mine)
		{
			pkg.Write((int)pin.m_type);
			pkg.Write(pin.m_pos);
			pkg.Write(CleanName(pin.m_name));
			pkg.Write(pin.m_checked);
		}

		return pkg;
	}

	/// <summary>
	/// A client's whole list, on joining: pins the server has neither stored nor buried are added
	/// to its list and passed on to the others, unless the server's list replaces the clients' own.
	/// The server's list is then sent back to the client.
	/// </summary>
	private static void HandleHello(ZRpc rpc, ZPackage pkg)
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer() || !Plugin.SharePins.Value)
		{
			return;
		}

		EnsureStore();
		// With the replace setting on, no client pin is adopted; the client only receives the
		// server's list.
		bool removeMissing = Plugin.RemovePinsNotOnServer.Value;
		int n = pkg.ReadInt();
		for (int i = 0; i < n; i++)
		{
			int type = pkg.ReadInt();
			var pos = pkg.ReadVector3();
			var name = CleanName(pkg.ReadString());
			bool isChecked = pkg.ReadBool();
			var key = PinKey(type, pos);
			// Skips types that are not placed, buried pins and pins already stored, so a late
			// joiner cannot revive a pin removed elsewhere.
			if (!IsPlacedType((Minimap.PinType)type) || Tombs.ContainsKey(key) || Store.ContainsKey(key) || removeMissing)
			{
				continue;
			}

			StoreAdd(type, pos, name, isChecked);
			// rpc is the sender, so only the other clients get it; when the server greets itself
			// rpc is null and every peer gets it.
			Relay(rpc, AddRpc, new object[] { type, pos, name });
			if (isChecked)
			{
				Relay(rpc, CheckRpc, new object[] { type, pos, true });
			}

			// Also placed on the server's own map.
			ApplyAdd(type, pos, name);
		}

		// Reply layout: replace flag, stored pins, then tombs, read in the same order by
		// ApplySnapshot.
		var reply = new ZPackage();
		reply.Write(removeMissing);
		reply.Write(Store.Count);
		foreach (var p in Store.Values)
		{
			reply.Write(p.Type);
			reply.Write(p.Pos);
			reply.Write(p.Name ?? "");
			reply.Write(p.Checked);
		}

		reply.Write(Tombs.Count);
		foreach (var t in Tombs.Values)
		{
			reply.Write(t[0]);
			reply.Write(t[1]);
			reply.Write(t[2]);
		}

		if (rpc != null)
		{
			rpc.Invoke(SnapshotRpc, new object[] { reply });
		}
		else
		{
			// Rewound before being read locally, since writing left its position past the data.
			reply.SetPos(0);
			ApplySnapshot(null, reply);
		}
	}

	/// <summary>
	/// Matches the local map to the server's list: buried pins go, and with the replace setting on
	/// also those the server does not have; the server's pins are added or get its checked state.
	/// </summary>
	private static void ApplySnapshot(ZRpc rpc, ZPackage pkg)
	{
		var map = Minimap.instance;
		if (map == null || !ColorSync.SharePinsEffective)
		{
			return;
		}

		bool removeMissing = pkg.ReadBool();
		// A client takes on the server's replace setting; _adoptingReplace is set meanwhile so the
		// change is not sent back as an admin change.
		if (ZNet.instance != null && !ZNet.instance.IsServer() && Plugin.RemovePinsNotOnServer.Value != removeMissing)
		{
			_adoptingReplace = true;
			try
			{
				Plugin.RemovePinsNotOnServer.Value = removeMissing;
			}
			finally
			{
				_adoptingReplace = false;
			}
		}

		var store = new List<StoredPin>();
		// Keys of every server pin, used to decide which local pins the replace setting removes.
		var keep = new HashSet<string>();
		int count = pkg.ReadInt();
		for (int i = 0; i < count; i++)
		{
			var p = new StoredPin
			{
				Type = pkg.ReadInt(), Pos = pkg.ReadVector3(),
				Name = pkg.ReadString(), Checked = pkg.ReadBool()
			};
			store.Add(p);
			keep.Add(PinKey(p.Type, p.Pos));
		}

		var tombs = new HashSet<string>();
		int tc = pkg.ReadInt();
		for (int i = 0; i < tc; i++)
		{
			tombs.Add($"{pkg.ReadInt()}|{pkg.ReadInt()}|{pkg.ReadInt()}");
		}

		int removed = 0;
		int added = 0;
		_remote = true;
		try
		{
			// Walks a copy so the removals below do not change the list being walked.
			foreach (var pin in new List<Minimap.PinData>(PinsRef.Invoke(map)))
			{
				if (!IsShared(pin))
				{
					continue;
				}

				var key = PinKey((int)pin.m_type, pin.m_pos);
				// Removed when buried or, with replace on, when the server lacks it; _remote keeps
				// these removals from being sent out again.
				if (tombs.Contains(key) || removeMissing && !keep.Contains(key))
				{
					map.RemovePin(pin);
					removed++;
				}
			}
		}
		finally
		{
			_remote = false;
		}

		foreach (var p in store)
		{
			if (!IsPlacedType((Minimap.PinType)p.Type))
			{
				continue;
			}

			// Matched within one unit so a pin already present is not duplicated; it only takes
			// the server's checked state, and its name is left as it is.
			var existing = Find(map, p.Type, p.Pos);
			if (existing == null)
			{
				map.AddPin(p.Pos, (Minimap.PinType)p.Type, p.Name, true, p.Checked, 0, default);
				added++;
			}
			else
			{
				existing.m_checked = p.Checked;
			}
		}

		Plugin.Log.LogInfo($"Pins matched to the server's list: {added} added, {removed} removed");
	}

	/// <summary>
	/// A change of the replace setting made by an admin on a client is passed on to the server.
	/// </summary>
	internal static void OnReplaceSettingChanged()
	{
		var server = ZNet.instance;
		// Does nothing while the server's value is being adopted, and on the server itself.
		if (_adoptingReplace || server == null || server.IsServer())
		{
			return;
		}

		// Sent only by an apparent admin to a modded server; the server checks its admin list
		// itself.
		if (ColorSync.ServerHasMod && ColorSync.LocalLooksLikeAdmin())
		{
			server.GetServerRPC()?.Invoke(AdminSetReplaceRpc, new object[] { Plugin.RemovePinsNotOnServer.Value });
		}
	}

	private static void RPC_AdminSetReplace(ZRpc rpc, bool value)
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer())
		{
			return;
		}

		// The sender is known by its socket's host name, which must be on the server's admin list.
		var who = rpc?.GetSocket()?.GetHostName();
		if (string.IsNullOrEmpty(who) || !ColorSync.IsOnAdminList(ZNet.instance.GetAdminList(), who))
		{
			Plugin.Log.LogWarning($"Ignored a ServerPinsReplaceMine change from non-admin {who}");
			return;
		}

		Plugin.Log.LogInfo($"Admin {who} set ServerPinsReplaceMine = {value}");
		Plugin.RemovePinsNotOnServer.Value = value;
	}

	/// <summary>
	/// Says hello to the server once the world, the player and the map exist, once per connection.
	/// On the server the hello is handled locally.
	/// </summary>
	private static void SendHelloWhenReady()
	{
		var zn = ZNet.instance;
		// Waits for the network, the local player and the map, and stays quiet for a ZNet already
		// greeted.
		if (zn == null || _helloFor == zn || Player.m_localPlayer == null || Minimap.instance == null)
		{
			return;
		}

		// _helloFor is not set when sharing is off or the server lacks the mod, so the hello can
		// still go out later in the same session if that changes.
		if (!ColorSync.SharePinsEffective || (!zn.IsServer() && !ColorSync.ServerHasMod))
		{
			return;
		}

		_helloFor = zn;
		var pkg = BuildMyPins();
		if (zn.IsServer())
		{
			pkg.SetPos(0);
			HandleHello(null, pkg);
		}
		else
		{
			zn.GetServerRPC()?.Invoke(HelloRpc, new object[] { pkg });
		}
	}

	/// <summary>
	/// Sends queued pins a few at a time, saves the server's list when due, says hello and updates
	/// which settings are shown.
	/// </summary>
	internal static void Tick()
	{
		// At most 20 queued sends per call; for example, 50 queued pins go out over three calls.
		for (int i = 0; i < 20 && Outbox.Count > 0; i++)
		{
			Outbox.Dequeue()();
		}

		if (_storeDirty && Time.unscaledTime >= _storeSaveAt)
		{
			SaveStore();
		}

		SendHelloWhenReady();
		if (Time.unscaledTime < _nextAdminCheck)
		{
			return;
		}

		_nextAdminCheck = Time.unscaledTime + 2f;
		// Replace and enforce settings are shown offline, on the server, with an unmodded server
		// or to an apparent admin; the sync button is shown only to an apparent admin connected to
		// a modded server with sharing on.
		Plugin.ReplaceTags.Browsable = !ZNet.instance || ZNet.instance.IsServer() || !ColorSync.ServerHasMod || ColorSync.LocalLooksLikeAdmin();
		Plugin.EnforceTags.Browsable = Plugin.ReplaceTags.Browsable;
		Plugin.SyncPinsTags.Browsable = ZNet.instance != null && ColorSync.ServerHasMod && ColorSync.LocalLooksLikeAdmin() && ColorSync.SharePinsEffective;
	}

	internal static void DrawSyncButton(BepInEx.Configuration.ConfigEntryBase entry)
	{
		if (GUILayout.Button("Sync everybody's pins now", GUILayout.ExpandWidth(true)))
		{
			RequestForceSync();
		}
	}

	private static void RequestForceSync()
	{
		var zn = ZNet.instance;
		if (zn == null)
		{
			return;
		}

		// The host runs the sync directly; a client asks the server, which checks that the request
		// comes from an admin.
		if (zn.IsServer())
		{
			ForceSyncFromServer();
		}
		else
		{
			zn.GetServerRPC()?.Invoke(ForceSyncRpc, Array.Empty<object>());
		}

		Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Asked everybody to share their map pins");
	}

	/// <summary>
	/// Asks everyone to send their own pins to the server again, whose own forwarding does the rest.
	/// </summary>
	private static void ForceSyncFromServer()
	{
		if (!ColorSync.SharePinsEffective)
		{
			return;
		}

		foreach (var peer in ZNet.instance.GetPeers())
		{
			// Each peer answers by queuing its own shared pins, which come back as add and check
			// messages; the server queues its own as well.
			peer.m_rpc?.Invoke(SendPinsRpc, Array.Empty<object>());
		}

		QueueMyPins();
	}

	private static void RPC_ForceSync(ZRpc rpc)
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer())
		{
			return;
		}

		// Same admin test as RPC_AdminSetReplace, by socket host name.
		var who = rpc?.GetSocket()?.GetHostName();
		if (string.IsNullOrEmpty(who) || !ColorSync.IsOnAdminList(ZNet.instance.GetAdminList(), who))
		{
			Plugin.Log.LogWarning($"Ignored a pin sync request from non-admin {who}");
			return;
		}

		Plugin.Log.LogInfo($"Admin {who} asked everybody to share their pins");
		ForceSyncFromServer();
	}

	private static void RPC_SendPins(ZRpc rpc)
	{
		QueueMyPins();
	}

	/// <summary>
	/// Queues all shared pins of this player to be sent again, with their checked state.
	/// </summary>
	private static void QueueMyPins()
	{
		var map = Minimap.instance;
		if (map == null || !ColorSync.SharePinsEffective)
		{
			return;
		}

		foreach (var pin in new List<Minimap.PinData>(PinsRef.Invoke(map)))
		{
			if (IsShared(pin))
			{
				// Values are copied into locals so each queued send carries the pin as it was when
				// queued, even if it changes or is removed before Tick sends it.
				int type = (int)pin.m_type;
				var pos = pin.m_pos;
				var name = CleanName(pin.m_name);
				var isChecked = pin.m_checked;
				Outbox.Enqueue(() =>
				{
					Send(AddRpc, new object[] { type, pos, name });
					if (isChecked)
					{
						Send(CheckRpc, new object[] { type, pos, true });
					}
				});
			}
		}
	}

	/// <summary>
	/// Only the five icon types count; pins of other types are never sent or stored.
	/// </summary>
	private static bool IsPlacedType(Minimap.PinType type) =>
		type == Minimap.PinType.Icon0 || type == Minimap.PinType.Icon1 || type == Minimap.PinType.Icon2
		|| type == Minimap.PinType.Icon3 || type == Minimap.PinType.Icon4;

	/// <summary>
	/// Saved, unowned, placed pins; this one test decides what is sent, tinted, matched and stored.
	/// </summary>
	private static bool IsShared(Minimap.PinData pin) =>
		pin != null && pin.m_save && pin.m_ownerID == 0 && IsPlacedType(pin.m_type);

	private static Minimap.PinData Find(Minimap map, int type, Vector3 pos)
	{
		foreach (var pin in PinsRef.Invoke(map))
		{
			// One unit of tolerance on the ground plane; height is ignored.
			if (IsShared(pin) && (int)pin.m_type == type && Utils.DistanceXZ(pin.m_pos, pos) < 1f)
			{
				return pin;
			}
		}

		return null;
	}

	private static string CleanName(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return "";
		}

		// '|' is replaced so a name cannot add fields to a store line, and line breaks so it
		// cannot add lines; for example, "a|b" becomes "a b".
		name = name.Replace('$', ' ').Replace('<', ' ').Replace('>', ' ').Replace('|', ' ').Replace('\n', ' ').Replace('\r', ' ');
		// Names longer than 60 characters are cut to 60.
		return name.Length <= 60 ? name : name.Substring(0, 60);
	}

	/// <summary>
	/// On the server the change is stored and relayed to every client; on a client it goes to the server.
	/// </summary>
	private static void Send(string rpc, params object[] args)
	{
		var server = ZNet.instance;
		if (server == null)
		{
			return;
		}

		if (server.IsServer())
		{
			// On the server Relay gets no exception and so reaches every peer.
			StoreUpdate(rpc, args);
			Relay(null, rpc, args);
		}
		else
		{
			server.GetServerRPC()?.Invoke(rpc, args);
		}
	}

	private static void Relay(ZRpc except, string rpc, object[] args)
	{
		foreach (var peer in ZNet.instance.GetPeers())
		{
			// Peers without an rpc are skipped, and so is except, normally the peer that sent the
			// change.
			if (peer.m_rpc != null && peer.m_rpc != except)
			{
				peer.m_rpc.Invoke(rpc, args);
			}
		}
	}

	/// <summary>
	/// A pin coming from a peer: on the server it is stored and relayed to everyone but the sender,
	/// then added to the local map.
	/// </summary>
	private static void RPC_Add(ZRpc rpc, int type, Vector3 pos, string name)
	{
		if (!IsPlacedType((Minimap.PinType)type))
		{
			return;
		}

		name = CleanName(name);
		// The server stores and passes the change on before applying it, so the store and other
		// clients are updated even when the server has no map.
		if (ZNet.instance != null && ZNet.instance.IsServer())
		{
			StoreUpdate(AddRpc, new object[] { type, pos, name });
			Relay(rpc, AddRpc, new object[] { type, pos, name });
		}

		// ApplyAdd adds nothing when a matching pin exists, so an echo of one's own pin changes
		// nothing.
		ApplyAdd(type, pos, name);
	}

	private static void RPC_Remove(ZRpc rpc, int type, Vector3 pos)
	{
		if (!IsPlacedType((Minimap.PinType)type))
		{
			return;
		}

		if (ZNet.instance != null && ZNet.instance.IsServer())
		{
			StoreUpdate(RemoveRpc, new object[] { type, pos });
			Relay(rpc, RemoveRpc, new object[] { type, pos });
		}

		ApplyRemove(type, pos);
	}

	private static void RPC_Rename(ZRpc rpc, int type, Vector3 pos, string name)
	{
		if (!IsPlacedType((Minimap.PinType)type))
		{
			return;
		}

		name = CleanName(name);
		if (ZNet.instance != null && ZNet.instance.IsServer())
		{
			StoreUpdate(RenameRpc, new object[] { type, pos, name });
			Relay(rpc, RenameRpc, new object[] { type, pos, name });
		}

		ApplyRename(type, pos, name);
	}

	private static void RPC_Check(ZRpc rpc, int type, Vector3 pos, bool isChecked)
	{
		if (!IsPlacedType((Minimap.PinType)type))
		{
			return;
		}

		if (ZNet.instance != null && ZNet.instance.IsServer())
		{
			StoreUpdate(CheckRpc, new object[] { type, pos, isChecked });
			Relay(rpc, CheckRpc, new object[] { type, pos, isChecked });
		}

		var map = Minimap.instance;
		if (map == null || !ColorSync.SharePinsEffective)
		{
			return;
		}

		var pin = Find(map, type, pos);
		if (pin != null)
		{
			// The flag is set in place; no pin is removed, so _remote is not needed.
			pin.m_checked = isChecked;
		}
	}

	private static void ApplyAdd(int type, Vector3 pos, string name)
	{
		var map = Minimap.instance;
		if (map == null || !ColorSync.SharePinsEffective)
		{
			return;
		}

		if (Find(map, type, pos) == null)
		{
			// Added unchecked; a separate check message follows when needed.
			map.AddPin(pos, (Minimap.PinType)type, name, true, false, 0, default);
		}
	}

	private static void ApplyRemove(int type, Vector3 pos)
	{
		var map = Minimap.instance;
		if (map == null || !ColorSync.SharePinsEffective)
		{
			return;
		}

		var pin = Find(map, type, pos);
		if (pin == null)
		{
			return;
		}

		// _remote keeps the patched RemovePin from sending this removal out again.
		_remote = true;
		try
		{
			map.RemovePin(pin);
		}
		finally
		{
			_remote = false;
		}
	}

	private static void ApplyRename(int type, Vector3 pos, string name)
	{
		var map = Minimap.instance;
		if (map == null || !ColorSync.SharePinsEffective)
		{
			return;
		}

		var pin = Find(map, type, pos);
		// The name changes by removing and re-adding the pin with its checked state carried over;
		// with no matching pin, a new unchecked one is added.
		bool isChecked = pin != null && pin.m_checked;
		if (pin != null)
		{
			_remote = true;
			try
			{
				map.RemovePin(pin);
			}
			finally
			{
				_remote = false;
			}
		}

		map.AddPin(pos, (Minimap.PinType)type, name, true, isChecked, 0, default);
	}

	private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
	{
		var ab = b - a;
		// t is p's projection onto the segment, clamped to 0..1 so points beyond an end measure to
		// that end; a = (0,0), b = (10,0), p = (15,3) gives t = 1 and a distance to (10,0) of
		// about 5.83.
		float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
		return Vector2.Distance(p, a + ab * t);
	}

	[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
	private static class ZNet_OnNewConnection_Patch
	{
		/// <summary>
		/// Runs for each new connection, so each peer's rpc knows every pin message before any is
		/// sent.
		/// </summary>
		private static void Postfix(ZNetPeer peer)
		{
			peer.m_rpc.Register<int, Vector3, string>(AddRpc, RPC_Add);
			peer.m_rpc.Register<int, Vector3>(RemoveRpc, RPC_Remove);
			peer.m_rpc.Register<int, Vector3, string>(RenameRpc, RPC_Rename);
			peer.m_rpc.Register<int, Vector3, bool>(CheckRpc, RPC_Check);
			peer.m_rpc.Register(ForceSyncRpc, new ZRpc.RpcMethod.Method(RPC_ForceSync));
			peer.m_rpc.Register(SendPinsRpc, new ZRpc.RpcMethod.Method(RPC_SendPins));
			peer.m_rpc.Register<bool>(AdminSetReplaceRpc, RPC_AdminSetReplace);
			QuickPin.RegisterRpcs(peer.m_rpc);
			peer.m_rpc.Register<ZPackage>(HelloRpc, HandleHello);
			peer.m_rpc.Register<ZPackage>(SnapshotRpc, ApplySnapshot);
		}
	}

	[HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
	private static class Minimap_ShowPinNameInput_Patch
	{
		private static void Postfix(Minimap __instance)
		{
			// The pin is sent with an empty name when the name input is shown; the typed name
			// follows as a rename from OnPinTextEntered.
			var pin = NamePinRef.Invoke(__instance);
			if (ColorSync.SharePinsEffective && IsShared(pin))
			{
				Send(AddRpc, new object[] { (int)pin.m_type, pin.m_pos, "" });
			}
		}
	}

	[HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
	private static class Minimap_OnPinTextEntered_Patch
	{
		private static Minimap.PinData _pin;
		private static string _before;

		private static void Prefix(Minimap __instance)
		{
			// Taken before the game handles the text, and Postfix compares the name against
			// _before.
			_pin = NamePinRef.Invoke(__instance);
			_before = _pin?.m_name;
		}

		private static void Postfix()
		{
			var pin = _pin;
			// Cleared so a later call cannot reuse a stale pin.
			_pin = null;
			if (pin != null && ColorSync.SharePinsEffective && IsShared(pin) && pin.m_name != _before)
			{
				Send(RenameRpc, new object[] { (int)pin.m_type, pin.m_pos, pin.m_name });
			}
		}
	}

	[HarmonyPatch(typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) })]
	private static class Minimap_RemovePin_Patch
	{
		private static void Prefix(Minimap.PinData pin)
		{
			// Removals made by this code set _remote and are ignored here.
			if (pin == null || _remote)
			{
				return;
			}

			// Any saved pin loses its follow state when removed, whether shared or not.
			if (pin.m_save)
			{
				SetTracked(pin, false);
			}

			if (ColorSync.SharePinsEffective && IsShared(pin))
			{
				Send(RemoveRpc, new object[] { (int)pin.m_type, pin.m_pos });
			}
		}
	}

	[HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
	private static class Minimap_OnMapLeftClick_Patch
	{
		private static readonly Dictionary<Minimap.PinData, bool> Before = new();

		private static void Prefix(Minimap __instance)
		{
			// Records each pin's checked state before the game handles the click.
			Before.Clear();
			foreach (var pin in PinsRef.Invoke(__instance))
			{
				if (pin != null)
				{
					Before[pin] = pin.m_checked;
				}
			}
		}

		/// <summary>
		/// A click that unchecks a pin starts following it; one that checks a followed pin stops
		/// following it and leaves it unchecked. Changes of shared pins are sent on.
		/// </summary>
		private static void Postfix(Minimap __instance)
		{
			bool changed = false;
			foreach (var pin in PinsRef.Invoke(__instance))
			{
				if (pin != null && Before.TryGetValue(pin, out var wasChecked) && pin.m_checked != wasChecked)
				{
					changed = true;
					// Checked to unchecked makes the pin followed; unchecked to checked on a
					// followed pin puts it back to unchecked and unfollowed, so clicks cycle
					// plain, checked, followed, plain.
					if (wasChecked)
					{
						SetTracked(pin, true);
					}
					else if (IsTracked(pin))
					{
						pin.m_checked = false;
						SetTracked(pin, false);
					}

					// Tested again because the state may have been put back above, in which case
					// nothing is sent.
					if (pin.m_checked != wasChecked && ColorSync.SharePinsEffective && IsShared(pin))
					{
						Send(CheckRpc, new object[] { (int)pin.m_type, pin.m_pos, pin.m_checked });
					}
				}
			}

			Before.Clear();
			// World pins are tried only when no map pin changed, so one click affects one pin.
			if (!changed)
			{
				ClickWorldPin(__instance);
			}
		}

		/// <summary>
		/// Cycles the nearest visible unsaved pin of type None under the pointer through checked,
		/// followed and plain.
		/// </summary>
		private static void ClickWorldPin(Minimap map)
		{
			var traverse = Traverse.Create(map);
			// ScreenToWorldPoint and PinInteractRadius are reached by reflection because they are
			// not public.
			var point = traverse.Method("ScreenToWorldPoint", new[] { typeof(Vector3) }, new object[] { ZInput.pointerPosition }).GetValue<Vector3>();
			float radius = traverse.Property("PinInteractRadius").GetValue<float>();
			Minimap.PinData closest = null;
			float best = float.MaxValue;
			foreach (var pin in PinsRef.Invoke(map))
			{
				// Candidates are unsaved, unowned pins of type None whose icon is showing; the
				// nearest one inside the radius wins.
				if (pin != null && !pin.m_save && pin.m_ownerID == 0 && pin.m_type == Minimap.PinType.None
					&& pin.m_iconElement != null && pin.m_iconElement.gameObject.activeInHierarchy)
				{
					float distance = Utils.DistanceXZ(point, pin.m_pos);
					if (distance < radius && distance < best)
					{
						closest = pin;
						best = distance;
					}
				}
			}

			if (closest == null)
			{
				return;
			}

			if (IsTracked(closest))
			{
				SetTracked(closest, false);
				return;
			}

			if (closest.m_checked)
			{
				closest.m_checked = false;
				SetTracked(closest, true);
				return;
			}

			closest.m_checked = true;
		}
	}

	[HarmonyPatch(typeof(Minimap), "UpdatePins")]
	private static class Minimap_UpdatePins_Patch
	{
		private static readonly Dictionary<Minimap.PinData, RectTransform> Glasses = new();

		/// <summary>
		/// Tints the icons of unowned pins and keeps a ring under each followed pin that is shown;
		/// rings of pins that are gone are destroyed.
		/// </summary>
		private static void Postfix(Minimap __instance)
		{
			foreach (var pin in PinsRef.Invoke(__instance))
			{
				if (pin?.m_iconElement == null)
				{
					continue;
				}

				// Only unowned pins are tinted, and the colour is written only when it differs.
				if (pin.m_ownerID == 0)
				{
					var tint = TintOf(pin);
					if (pin.m_iconElement.color != tint)
					{
						pin.m_iconElement.color = tint;
					}
				}

				var ui = pin.m_uiElement;
				if (IsTracked(pin) && ui != null && ui.gameObject.activeInHierarchy)
				{
					// A ring is made the first time a followed pin is shown, or again if its
					// object was destroyed.
					if (!Glasses.TryGetValue(pin, out var glass) || glass == null)
					{
						Glasses[pin] = glass = CreateGlass(ui.parent);
					}

					if (glass.parent != ui.parent)
					{
						glass.SetParent(ui.parent, false);
					}

					glass.anchorMin = ui.anchorMin;
					glass.anchorMax = ui.anchorMax;
					glass.pivot = ui.pivot;
					glass.anchoredPosition = ui.anchoredPosition;
					// Same anchors, pivot and position as the pin at one and a half times its
					// size, so the ring surrounds the icon.
					glass.sizeDelta = ui.rect.size * 1.5f;
					if (!glass.gameObject.activeSelf)
					{
						glass.gameObject.SetActive(true);
					}

					if (glass.GetSiblingIndex() > ui.GetSiblingIndex())
					{
						// Moving to the pin's sibling index puts the ring just before the pin, so
						// it is drawn beneath it.
						glass.SetSiblingIndex(ui.GetSiblingIndex());
					}
				}
				else if (Glasses.TryGetValue(pin, out var hidden) && hidden != null && hidden.gameObject.activeSelf)
				{
					// Rings of pins no longer followed or not shown are switched off, not
					// destroyed.
					hidden.gameObject.SetActive(false);
				}
			}

			// Rings whose object, pin or UI element is gone, or whose pin has left the map, are
			// collected first and removed after the loop, since a dictionary cannot change while
			// it is walked.
			if (Glasses.Count > 0)
			{
				List<Minimap.PinData> stale = null;
				foreach (var entry in Glasses)
				{
					var pin = entry.Key;
					if (entry.Value == null || pin == null || pin.m_uiElement == null || !PinsRef.Invoke(__instance).Contains(pin))
					{
						(stale ??= new List<Minimap.PinData>()).Add(pin);
					}
				}

				if (stale != null)
				{
					foreach (var pin in stale)
					{
						if (pin != null && Glasses.TryGetValue(pin, out var glass) && glass != null)
						{
							Object.Destroy(glass.gameObject);
						}

						Glasses.Remove(pin);
					}
				}
			}
		}

		private static RectTransform CreateGlass(Transform parent)
		{
			// Takes the parent's layer, and raycastTarget is off so clicks pass through to the
			// pin.
			var go = new GameObject(GlassName, typeof(RectTransform), typeof(Image)) { layer = parent.gameObject.layer };
			go.transform.SetParent(parent, false);
			var image = go.GetComponent<Image>();
			image.sprite = GlassSprite;
			image.color = GlassColor;
			image.raycastTarget = false;
			return go.GetComponent<RectTransform>();
		}
	}
}
