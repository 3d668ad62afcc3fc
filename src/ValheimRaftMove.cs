/*
 * Finds the DynamicLocations types by name through reflection on first use, and uses them to tell
 * whether that add-on is loaded and whether its dynamic spawn setting is on. Point writes the
 * chosen bed's persistent ID into the player's custom data under DynamicLocations' spawn key and
 * removes the offset key. DynamicSpawnPatch runs as a prefix on MovePlayerToSpawnPoint. It lets
 * the move run unchanged unless RespawnPatches.MenuChoice is set. When it is set, the prefix
 * consumes that flag and BedMissing and hands over LastChoice, then lets the move go ahead only if
 * the bed was missing and the handover succeeded.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed;

// Bridge to DynamicLocations (shipped with ValheimRAFT), found by reflection.
// It can move a player to a saved respawn point; this decides which bed it
// uses and stops the move unless the player chose a bed from our menu.
public static class DynamicSpawn
{
    static bool _looked;
    static Type _ctl, _loc;
    static PropertyInfo _enabled;
    static MethodInfo _keyM, _offKeyM;

    static void Look()
    {
        // _looked is set before searching, so a failed search is never retried and any type not
        // found leaves its fields null.
        if (_looked) return;
        _looked = true;
        try
        {
            _ctl = Find("DynamicLocations.Controllers.PlayerSpawnController");
            _loc = Find("DynamicLocations.Controllers.LocationController");
            var dl = Find("DynamicLocations.Config.DynamicLocationsConfig");
            if (dl != null) _enabled = AccessTools.Property(dl, "EnableDynamicSpawnPoint");
            if (_loc != null)
            {
                _keyM = AccessTools.Method(_loc, "GetSpawnZdoKey");
                _offKeyM = AccessTools.Method(_loc, "GetSpawnZdoOffsetKey");
            }
        }
        catch (Exception e)
        {
            ChooseYourBedPlugin.Log.LogWarning("ValheimRAFT spawn check failed: " + e.Message);
        }
    }

    static Type Find(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            try { var x = asm.GetType(name, false); if (x != null) return x; } catch { }
        return null;
    }

    public static bool Present { get { Look(); return _ctl != null; } }

    public static MethodBase MoveMethod
    {
        get { Look(); return _ctl == null ? null : AccessTools.Method(_ctl, "MovePlayerToSpawnPoint"); }
    }

    // Is the dynamic spawn point setting on? Assumed on when it cannot be read.
    public static bool Active
    {
        get
        {
            if (!Present) return false;
            try
            {
                // A read failure, or a value that is not a ConfigEntry<bool>, falls through to
                // true, so the setting counts as on whenever the add-on is present.
                if (_enabled != null && _enabled.GetValue(null) is ConfigEntry<bool> c) return c.Value;
            }
            catch { }
            return true;
        }
    }

    static readonly int PidHash = StringExtensionMethods.GetStableHashCode("PersistentID");

    // The bed's persistent ID, or 0 when it has none.
    public static int PidOf(Bed bed)
    {
        try
        {
            var nv = bed != null ? bed.GetComponent<ZNetView>() : null;
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // The value is read from the ZDO under the stable hash of "PersistentID", with 0 as
            // the default when it is unset.
            return z == null ? 0 : z.GetInt(PidHash, 0);
        }
        catch { return 0; }
    }

    // The key DynamicLocations uses, or one built from the world UID when it
    // cannot be asked.
    static string Key(MethodInfo m, string what)
    {
        try
        {
            // A null or empty answer falls back to the built key. For example, what "SpawnZdo"
            // with world UID 42 gives "DynamicLocations_Dynamic_SpawnZdo_42". Without ZNet the key
            // is empty.
            if (m != null) { var s = m.Invoke(null, null) as string; if (!string.IsNullOrEmpty(s)) return s; }
        }
        catch { }
        return ZNet.instance != null
            ? "DynamicLocations_Dynamic_" + what + "_" + ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "";
    }

    // Points DynamicLocations' saved respawn at the given bed's persistent ID
    // and drops the saved offset. Beds without a persistent ID clear it.
    public static bool Point(Player p, SavedBed bed)
    {
        if (p == null || !Present) return false;
        try
        {
            string spawnKey = Key(_keyM, "SpawnZdo");
            string offKey = Key(_offKeyM, "SpawnZdoOffset");
            if (spawnKey.Length == 0) return false;

            // The offset is removed before either branch, so a successful handover never leaves an
            // offset from an earlier bed.
            p.m_customData.Remove(offKey);
            if (bed != null && bed.Pid != 0)
            {
                p.m_customData[spawnKey] = bed.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            // Without a persistent ID there is nothing to hand over.
            p.m_customData.Remove(spawnKey);
        }
        catch (Exception e)
        {
            ChooseYourBedPlugin.Log.LogWarning("Could not update ValheimRAFT's respawn bed: " + e.Message);
        }
        return false;
    }

    // The bed DynamicLocations was allowed to take us to.
    public static SavedBed Following;
}

// Runs only when DynamicLocations is loaded.
[HarmonyPatch]
public static class DynamicSpawnPatch
{
    /// <summary>
    /// When MoveMethod is null, Prepare returns false and Harmony skips this patch class entirely.
    /// </summary>
    static bool Prepare() => DynamicSpawn.MoveMethod != null;
    static MethodBase TargetMethod() => DynamicSpawn.MoveMethod;

    [HarmonyPrefix]
    static bool Prefix()
    {
        try
        {
            // Only a choice made in our menu lets DynamicLocations move the player.
            if (!RespawnPatches.MenuChoice) return true;

            // Both flags are reset here, so one menu choice governs one move and the next call
            // without a new choice passes straight through.
            RespawnPatches.MenuChoice = false;
            bool missing = RespawnPatches.BedMissing;
            RespawnPatches.BedMissing = false;

            var want = RespawnPatches.LastChoice;
            bool published = DynamicSpawn.Point(Player.m_localPlayer, want);

            // A bed that still stands, or one with Pid 0 (which makes Point return false), falls
            // through and blocks DynamicLocations' move.
            if (want != null && missing && published)
            {
                DynamicSpawn.Following = want;
                ChooseYourBedPlugin.Log.LogInfo($"Respawn: ValheimRAFT is taking you to \"{want.Name}\" where it is now.");
                return true;
            }

            ChooseYourBedPlugin.Log.LogInfo($"Respawn: kept you at {(want != null ? "\"" + want.Name + "\"" : "the start stones")} and stopped ValheimRAFT moving you to the last bed you claimed.");
            return false;
        }
        catch (Exception e)
        {
            ChooseYourBedPlugin.Log.LogWarning("ValheimRAFT respawn check failed: " + e.Message);
            // An exception lets the original move run, just as when no menu choice was made.
            return true;
        }
    }
}
