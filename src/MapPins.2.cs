using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed
{
// Your beds as pins on the game's own world map.
public static class MapPins
{
	private static readonly Dictionary<SavedBed, Minimap.PinData> _pins = new Dictionary<SavedBed, Minimap.PinData>();
	private static readonly Dictionary<SavedBed, string> _names = new Dictionary<SavedBed, string>();
	private static Minimap _mm;
	private static float _next;
	private static bool _failed;

	// Set true to refresh the pins on the next Tick instead of waiting for the interval.
	public static bool Dirty = true;

	public static void Tick()
	{
		if (_failed) return;
		// Once a second, or at once when Dirty.
		if (!Dirty && Time.unscaledTime < _next) return;
		_next = Time.unscaledTime + 1f;
		try
		{
			Minimap m = Minimap.instance;
			if (m == null || Player.m_localPlayer == null) return;
			if (!MapAccess.Init()) { _failed = true; return; }
			if (!BedStore.EnsureLoaded()) return;
			Dirty = false;

			// Switching characters replaces the Minimap: un-track stale pins.
			if (m != _mm) { _pins.Clear(); _names.Clear(); _mm = m; }
			List<Minimap.PinData> game = MapAccess.Pins(m);
			if (game == null) return;

			bool want = ChooseYourBedPlugin.ShowBedPins.Value;
			// Remove pins that are gone, disabled, or renamed.
			List<SavedBed> dead = null;
			foreach (var kv in _pins)
			{
				bool still = game.Contains(kv.Value);
				_names.TryGetValue(kv.Key, out string named);
				if (!want || !still || !BedStore.Beds.Contains(kv.Key) || named != kv.Key.Name)
				{
					if (still) m.RemovePin(kv.Value);
					(dead ?? (dead = new List<SavedBed>())).Add(kv.Key);
				}
			}
			if (dead != null) foreach (var d in dead) { _pins.Remove(d); _names.Remove(d); }

			if (!want) return;
			foreach (var b in BedStore.Beds)
			{
				if (_pins.ContainsKey(b)) continue;
				// The game's own bed icon.
				_pins[b] = m.AddPin(b.Pos, Minimap.PinType.Bed, b.Name, save: false, isChecked: false);
				_names[b] = b.Name;
			}
		}
		catch (System.Exception e)
		{
			// The game's internals drifted: stop retrying every second, keep the mod working.
			_failed = true;
			ChooseYourBedPlugin.Log.LogWarning("Bed pins on the map disabled: " + e.Message);
		}
	}
}
}
