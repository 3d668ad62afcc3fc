/*
 * Coordinates the death-respawn flow through static flags shared with the menu and the bed store.
 * A new request clears the per-attempt state, and UpdateRespawn is skipped frame after frame while
 * the menu is open and ChoiceMade is false. FindSpawnPoint is bracketed to see whether the custom
 * point survived: if not, the bed is flagged as moved, re-queried, or removed, and ChoiceMade is
 * cleared so the player picks again. Bed hooks record the bed slept at, hand new beds to the
 * scanner and label saved beds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed;

// ------------------------------------------------------------------------------------------------------------------
//  The points patching the game:
//
//  Game.RequestRespawn      (postfix)  a new respawn attempt: reset the choice.
//  Game.UpdateRespawn       (prefix)   holds the respawn back while the selection screen is open.
//  Game.FindSpawnPoint      (prefix+postfix)  notices that the game ignored our custom point, so the bed can be
//          re-asked or forgotten.
//  Game.RemoveCustomSpawnPoint (postfix)  forgets a bed the game has discarded.
// ------------------------------------------------------------------------------------------------------------------
[HarmonyPatch]
public static class RespawnPatches
{
    /// <summary>
    /// True lets UpdateRespawn run normally; cleared on each new attempt and whenever the chosen
    /// bed is refused, so the menu can reopen.
    /// </summary>
    public static bool ChoiceMade;
    public static SavedBed LastChoice;       // the bed the game actually respawned us at
    public static bool MenuChoice;            // the player PICKED one this time, rather than being sent default
    public static bool BedMissing;            // the game refused our point because the boat under the bed moved

    /// <summary>
    /// Direct references to private Game fields, read without per-call reflection.
    /// </summary>
    static readonly AccessTools.FieldRef<Game, bool> RequestRespawn = AccessTools.FieldRefAccess<Game, bool>("m_requestRespawn");
    static readonly AccessTools.FieldRef<Game, bool> RespawnAfterDeath = AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");

    // New attempt: nothing picked yet, and the map is rebuilt.
    [HarmonyPatch(typeof(Game), "RequestRespawn")]
    [HarmonyPostfix]
    public static void RequestRespawn_Postfix()
    {
        ChoiceMade = false;
        LastChoice = null;
        MenuChoice = false;
        BedMissing = false;
        BedMenu.DeathMenuOpen = false;
        BedMenu.Notice = "";
        MapView.Invalidate();     // a new attempt = a freshly explored map, so the map and pin are rebuilt
    }

    // Returning false holds the respawn until the player has chosen a bed.
    [HarmonyPatch(typeof(Game), "UpdateRespawn")]
    [HarmonyPrefix]
    public static bool UpdateRespawn_Prefix(Game __instance)
    {
        // Only a respawn after death is ever held; any other respawn passes straight through.
        if (!RequestRespawn(__instance) || !RespawnAfterDeath(__instance)) return true;
        if (ChoiceMade) return true;
        // If the store cannot load, the respawn is never blocked.
        if (!BedStore.EnsureLoaded()) return true;

        int n = BedStore.Beds.Count;
        // Zero beds, or a single bed with ShowMenuWithOneBed off, skip the menu.
        if (n == 0 || (n == 1 && !ChooseYourBedPlugin.ShowMenuWithOneBed.Value))
        {
            ChoiceMade = true;     // stop asking about THIS attempt (this flag resets every attempt)
            ChooseYourBedPlugin.Log.LogInfo("Respawn: " + n + " saved bed(s), so there is nothing to choose between; respawning the normal way."
                                          + (n == 1 ? " (Set ShowMenuWithOneBed = true in the config to be asked anyway.)" : ""));
            return true;
        }
        if (!BedMenu.DeathMenuOpen)
        {
            ChooseYourBedPlugin.Log.LogInfo("Respawn: " + n + " saved beds, opening the selection screen.");
            BedMenu.OpenDeathMenu();
        }
        // Skipping the original here means it runs again next frame, so the prefix is re-checked
        // until ChoiceMade is set.
        return false;
    }

    // Remember the custom point the game had going in, so the postfix can tell whether it was honoured.
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    [HarmonyPrefix]
    public static void FindSpawnPoint_Prefix(Game __instance, out Vector3 __state)
    {
        // Vector3.zero means no custom point, so the postfix ignores a point exactly at the
        // origin.
        __state = Vector3.zero;
        // Any exception is swallowed so this prefix can never stop the spawn search.
        try { var p = __instance.GetPlayerProfile(); if (p != null && p.HaveCustomSpawnPoint()) __state = p.GetCustomSpawnPoint(); } catch { }
    }

    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    [HarmonyPostfix]
    public static void FindSpawnPoint_Postfix(Game __instance, Vector3 __state)
    {
        if (__state == Vector3.zero) return;       // there was no custom point in the first place
        try
        {
            var prof = __instance.GetPlayerProfile();
            // The point still being present after the original ran means the game used it.
            if (prof == null || prof.HaveCustomSpawnPoint()) return;       // the game honoured it

            // Three outcomes for a refused point: a bed with a nonzero Pid picked from the menu
            // while DynamicSpawn is active is kept and flagged; a bed the server still knows is
            // re-queried and kept; any other saved bed is deleted.
            SavedBed b = BedStore.Find(__state);

            // ---- A bed on a boat that moved: respawn at the start stones and let ValheimRAFT take over. ----
            if (b != null && b.Pid != 0 && RespawnAfterDeath(__instance) && MenuChoice && DynamicSpawn.Active)
            {
                BedMissing = true;
                ChooseYourBedPlugin.Log.LogInfo("Respawn: \"" + b.Name + "\" is not where it was saved (a boat that moved?). Respawning at the start stones; ValheimRAFT then takes you to the bed wherever it is now.");
                return;
            }

            // ---- A bed the server has answered for and not reported gone: ask again and let the player re-pick. ----
            if (b != null && !string.IsNullOrEmpty(b.Id) && BedStore.SessionIds.Contains(b.Id) && BedLookup.ServerAnswered && !BedLookup.Gone.Contains(b.Id))
            {
                // Only during a death respawn: clearing ChoiceMade makes the UpdateRespawn prefix
                // hold again and show the Notice.
                if (RespawnAfterDeath(__instance))
                {
                    ChoiceMade = false;
                    BedLookup.AskAll();
                    BedMenu.Notice = "\"" + b.Name + "\" was not where it was last seen. Pick again.";
                }
            }
            else if (b != null)
            {
                // The bed is gone: take it out of the list.
                BedStore.Remove(__state);
                // The bed is removed in every case, but re-picking is offered only when beds
                // remain; with none, the prefix lets the normal respawn through.
                if (RespawnAfterDeath(__instance) && BedStore.Beds.Count > 0)
                {
                    ChoiceMade = false;
                    BedMenu.Notice = "\"" + b.Name + "\" no longer exists and was removed. Pick another.";
                }
            }
        }
        catch { }
    }

    // The game discarded a custom point: forget the bed that was saved there.
    [HarmonyPatch(typeof(Game), "RemoveCustomSpawnPoint")]
    [HarmonyPostfix]
    public static void RemoveCustomSpawnPoint_Postfix(Vector3 point)
    {
        // Find runs before Remove, which deletes the entry, so the name is still there for the
        // message.
        var b = BedStore.Find(point);
        if (b != null && BedStore.Remove(point) && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Forgot bed \"" + b.Name + "\"");
    }
}

// When you sleep at a bed, the game (re)sets your custom spawn point to that bed; if it did, the bed is recorded.
// Every bed that wakes up is handed to the scanner, and a saved bed shows its name in the hover text.
[HarmonyPatch(typeof(Bed))]
public static class BedPatches
{
    [HarmonyPatch("Interact")]
    [HarmonyPostfix]
    public static void Interact_Postfix(Bed __instance, Humanoid human)
    {
        try
        {
            if (human == null || human != Player.m_localPlayer) return;
            var prof = Game.instance.GetPlayerProfile();
            Vector3 point = __instance.GetSpawnPoint();
            // The bed is recorded only if the game's custom spawn point now lies within 1 m of
            // this bed's spawn point, meaning this interaction set it.
            if (prof.HaveCustomSpawnPoint() && Vector3.Distance(prof.GetCustomSpawnPoint(), point) < 1f)
                BedStore.Seen(BedScan.IdOf(__instance), point, true, DynamicSpawn.PidOf(__instance));
        }
        catch (Exception e) { ChooseYourBedPlugin.Log.LogWarning("Bed.Interact postfix failed: " + e.Message); }
    }

    [HarmonyPatch("Awake")]
    [HarmonyPostfix]
    public static void Awake_Postfix(Bed __instance)
    {
        BedScan.Track(__instance);
    }

    [HarmonyPatch("GetHoverText")]
    [HarmonyPostfix]
    public static void GetHoverText_Postfix(Bed __instance, ref string __result)
    {
        try
        {
            if (!BedStore.EnsureLoaded()) return;
            // Beds are matched by spawn point, the same key used when they were recorded.
            SavedBed b = BedStore.Find(__instance.GetSpawnPoint());
            if (b != null) __result += "\n<color=#ffd27f>Saved as: " + b.Name + "</color>";
        }
        catch { }
    }
}
