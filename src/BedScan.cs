/*
 * Keeps a list of beds passed to Track, and at most once every three seconds Tick reports some of
 * them to BedStore.Seen with their ID, spawn point and persistent ID. Tick does nothing until
 * there is a living local player, a game instance, a loaded BedStore and a player profile. A
 * tracked bed is reported when its spawn point is within 1 unit of the profile's custom spawn
 * point. While Bed.GetOwner can be bound, a bed is also reported when its owner matches the
 * profile's player ID, and destroyed beds are dropped from the list during that pass.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed;

// Tracks loaded beds and records the ones that belong to the local player.
public static class BedScan
{
    static float _next;
    static readonly System.Collections.Generic.List<Bed> _beds = new();

    // ID: the ZDO's user part plus its number.
    public static string IdOf(Bed bed)
    {
        try
        {
            var nv = bed.GetComponent<ZNetView>();
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // An invalid network view or any exception gives an empty string instead of an ID.
            if (z == null) return "";
            // For example, UserID 123 and ID 45 give "123:45", which is the form
            // BedLookup.Server_Where splits on ':' and parses back with the same invariant
            // culture.
            return z.m_uid.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   z.m_uid.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return ""; }
    }

    public static void Track(Bed bed)
    {
        if (bed != null && !_beds.Contains(bed)) _beds.Add(bed);
    }

    public static void Tick()
    {
        // Unscaled time keeps the 3-second interval steady even when Time.timeScale changes.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 3f;
        try
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Game.instance == null) return;
            if (!BedStore.EnsureLoaded()) return;
            var profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;

            // Record the tracked bed that the current spawn point belongs to.
            if (profile.HaveCustomSpawnPoint())
            {
                var cur = profile.GetCustomSpawnPoint();
                foreach (var b in _beds)
                    if (b != null && Vector3.Distance(b.GetSpawnPoint(), cur) < 1f)
                    {
                        BedStore.Seen(IdOf(b), b.GetSpawnPoint(), false, DynamicSpawn.PidOf(b));
                        break;
                    }
            }

            if (!_ownerFailed)
            {
                if (_getOwner == null)
                {
                    try
                    {
                        // The delegate is bound by reflection only once. If binding throws,
                        // _ownerFailed skips the owner pass on every later tick, while the
                        // spawn-point match above keeps running.
                        _getOwner = AccessTools.MethodDelegate<Func<Bed, long>>(
                            AccessTools.Method(typeof(Bed), "GetOwner"));
                    }
                    catch (Exception e)
                    {
                        _ownerFailed = true;
                        ChooseYourBedPlugin.Log.LogWarning("Automatic pickup of beds you already own is disabled: " + e.Message);
                        return;
                    }
                }
                long me = profile.GetPlayerID();
                // Walking backwards lets RemoveAt drop destroyed beds without skipping the next
                // element.
                for (int i = _beds.Count - 1; i >= 0; i--)
                {
                    var b = _beds[i];
                    if (b == null) { _beds.RemoveAt(i); continue; }

                    long owner;
                    try { owner = _getOwner(b); } catch { continue; }
                    // An owner of 0 never matches, so an unowned bed is not reported even when the
                    // profile ID is 0.
                    if (owner != 0 && owner == me)
                        BedStore.Seen(IdOf(b), b.GetSpawnPoint(), false, DynamicSpawn.PidOf(b));
                }
            }
        }
        catch (Exception e)
        {
            ChooseYourBedPlugin.Log.LogWarning("Bed scan failed: " + e.Message);
        }
    }

    static bool _ownerFailed;
    static Func<Bed, long> _getOwner;
}
