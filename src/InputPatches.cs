/*
 * Harmony prefixes on ZInput's button, key and mouse queries force each one to return false
 * without running the original while BedMenu.ManagerOpen is true, and let the original run
 * otherwise. A separate prefix on GameCamera.UpdateMouseCapture takes over whenever
 * BedMenu.WantsCursor() is true: it unlocks and shows the cursor and skips the camera's own
 * capture logic.
 */
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed;

// While our menu is open, the player must not move or swing. Block Valheim's
// input polling while the manager is open.
[HarmonyPatch]
public static class InputPatches
{
    static bool Block() => BedMenu.ManagerOpen;

    /// <summary>
    /// A prefix that returns false skips the original, so the caller receives the false written to
    /// __result. Returning true leaves input untouched.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))] [HarmonyPrefix]
    public static bool GetButtonDown_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))] [HarmonyPrefix]
    public static bool GetButton_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))] [HarmonyPrefix]
    public static bool GetButtonUp_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKey))] [HarmonyPrefix]
    public static bool GetKey_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown))] [HarmonyPrefix]
    public static bool GetKeyDown_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyUp))] [HarmonyPrefix]
    public static bool GetKeyUp_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
    /// <summary>
    /// These two methods are named by string, so a missing name only shows up when Harmony patches
    /// at runtime.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "GetMouseButtonDown")] [HarmonyPrefix]
    public static bool GetMouseButtonDown_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
    [HarmonyPatch(typeof(ZInput), "GetMouseButton")] [HarmonyPrefix]
    public static bool GetMouseButton_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")] [HarmonyPrefix]
    public static bool UpdateMouseCapture_Prefix()
    {
        // This depends on WantsCursor, not ManagerOpen, so freeing the cursor and blocking input
        // are decided separately.
        if (!BedMenu.WantsCursor()) return true;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        return false;
    }
}
