using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed
{
	// While our menu is open the game must not see the keyboard (so typing "b"
	// into the name box does not also fire the game's keybind toggles) or steal
	// the cursor back.
	[HarmonyPatch]
	public static class InputPatches
	{
		private static bool Block() { return BedMenu.ManagerOpen; }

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
		[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseButtonDown))] [HarmonyPrefix]
		public static bool GetMouseButtonDown_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }
		[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseButton))] [HarmonyPrefix]
		public static bool GetMouseButton_Prefix(ref bool __result) { if (!Block()) return true; __result = false; return false; }

		// The camera would re-lock the cursor; keep it free while the menu wants it.
		[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")] [HarmonyPrefix]
		public static bool UpdateMouseCapture_Prefix()
		{
			if (!BedMenu.WantsCursor()) return true;
			ZCursor.LockState = CursorLockMode.None;
			ZCursor.Show();
			return false;
		}
	}
}
