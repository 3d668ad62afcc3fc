/*
 * Keeps one bed-type pin on the game's large map for each saved bed, reconciling at most once a
 * second, or on the next tick when Dirty is set. Each pin object and the name it was created with
 * are tracked per SavedBed. A pin is removed when the setting is off, its bed left the store, its
 * name changed or it vanished from the map's pin list; beds without a pin then get a new one. Any
 * exception or failed MapAccess setup turns the feature off until restart.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace ChooseYourBed;

// Your saved beds as bed pins on the large map as well.
public static class MapPins
{
    public static bool Dirty = true;                 // set when the bed list changes; forces a check on the next tick
    static Minimap _mm;
    static float _next;
    static bool _failed;
    static readonly Dictionary<SavedBed, Minimap.PinData> _pins = new Dictionary<SavedBed, Minimap.PinData>();
    /// <summary>
    /// Records the label each pin was created with, so a renamed bed is detected and its pin
    /// recreated.
    /// </summary>
    static readonly Dictionary<SavedBed, string> _names = new Dictionary<SavedBed, string>();

    public static void Tick()
    {
        if (_failed) return;
        // Unscaled time keeps the throttle running while the game is paused.
        if (!Dirty && Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        try
        {
            Minimap mm = Minimap.instance;
            if (mm == null || Player.m_localPlayer == null) return;
            // Give the pins up for good after the first failed lookup, not once per second forever.
            if (!MapAccess.Init()) { _failed = true; return; }
            if (!BedStore.EnsureLoaded()) return;
            // Cleared only after the store has loaded, so Dirty keeps bypassing the throttle until
            // a full pass can run.
            Dirty = false;
            // Pins tracked for an earlier Minimap belong to that map, so tracking starts over.
            if (mm != _mm) { _pins.Clear(); _names.Clear(); _mm = mm; }

            List<Minimap.PinData> all = MapAccess.Pins(mm);
            if (all == null) return;
            bool show = ChooseYourBedPlugin.ShowBedPins.Value;

            // drop pins that are stale
            List<SavedBed> gone = null;
            foreach (var kv in _pins)
            {
                // A pin missing from the map's list, for instance removed by the player, is
                // dropped from tracking and re-added below.
                bool present = all.Contains(kv.Value);
                _names.TryGetValue(kv.Key, out var pinnedName);
                if (!show || !present || !BedStore.Beds.Contains(kv.Key) || pinnedName != kv.Key.Name)
                {
                    if (present) mm.RemovePin(kv.Value);
                    (gone ?? (gone = new List<SavedBed>())).Add(kv.Key);
                }
            }
            // Removal happens after the loop, because changing a dictionary while enumerating it
            // throws.
            if (gone != null) foreach (var b in gone) { _pins.Remove(b); _names.Remove(b); }
            if (!show) return;

            foreach (var b in BedStore.Beds)
                if (!_pins.ContainsKey(b))
                {
                    _pins[b] = mm.AddPin(b.Pos, Minimap.PinType.Bed, b.Name, false, false, 0, default(PlatformUserID));
                    _names[b] = b.Name;
                }
        }
        catch (Exception e)
        {
            _failed = true;
            ChooseYourBedPlugin.Log.LogWarning("Bed pins on the map disabled: " + e.Message);
        }
    }
}
