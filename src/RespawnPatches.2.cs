using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed
{
	[HarmonyPatch]
	public static class RespawnPatches
	{
		// A bed has been picked (or there was nothing to pick): let the game respawn.
		public static bool ChoiceMade;

		// The bed picked in the menu, if any.
		public static SavedBed LastChoice;

		private static readonly AccessTools.FieldRef<Game, bool> RequestRespawn = AccessTools.FieldRefAccess<Game, bool>("m_requestRespawn");
		private static readonly AccessTools.FieldRef<Game, bool> RespawnAfterDeath = AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");

		// A new respawn starts with a clean menu.
		[HarmonyPatch(typeof(Game), "RequestRespawn")]
		[HarmonyPostfix]
		public static void RequestRespawn_Postfix()
		{
			ChoiceMade = false;
			LastChoice = null;
			BedMenu.DeathMenuOpen = false;
			BedMenu.Notice = "";
			MapView.Invalidate();
		}

		// Hold the respawn after a death until a bed has been chosen.
		[HarmonyPatch(typeof(Game), "UpdateRespawn")]
		[HarmonyPrefix]
		public static bool UpdateRespawn_Prefix(Game __instance)
		{
			if (!RequestRespawn(__instance) || !RespawnAfterDeath(__instance)) return true;
			if (ChoiceMade) return true;
			if (!BedStore.EnsureLoaded()) return true;
			int count = BedStore.Beds.Count;
			if (count == 0 || (count == 1 && !ChooseYourBedPlugin.ShowMenuWithOneBed.Value))
			{
				ChoiceMade = true;
				return true;
			}
			if (!BedMenu.DeathMenuOpen) BedMenu.OpenDeathMenu();
			return false;
		}

		// Remember the spawn point the game is about to try.
		[HarmonyPatch(typeof(Game), "FindSpawnPoint")]
		[HarmonyPrefix]
		public static void FindSpawnPoint_Prefix(Game __instance, out Vector3 __state)
		{
			__state = Vector3.zero;
			try
			{
				PlayerProfile profile = __instance.GetPlayerProfile();
				if (profile != null && profile.HaveCustomSpawnPoint())
					__state = profile.GetCustomSpawnPoint();
			}
			catch { }
		}

		// The game dropped the spawn point because the bed is gone: forget it too.
		[HarmonyPatch(typeof(Game), "FindSpawnPoint")]
		[HarmonyPostfix]
		public static void FindSpawnPoint_Postfix(Game __instance, Vector3 __state)
		{
			if (__state == Vector3.zero) return;
			try
			{
				PlayerProfile profile = __instance.GetPlayerProfile();
				if (profile == null || profile.HaveCustomSpawnPoint()) return;
				SavedBed bed = BedStore.Find(__state);
				if (bed != null)
				{
					BedStore.Remove(__state);
					if (RespawnAfterDeath(__instance) && BedStore.Beds.Count > 0)
					{
						ChoiceMade = false;
						BedMenu.Notice = "\"" + bed.Name + "\" no longer exists and was removed. Pick another.";
					}
				}
			}
			catch { }
		}

		[HarmonyPatch(typeof(Game), "RemoveCustomSpawnPoint")]
		[HarmonyPostfix]
		public static void RemoveCustomSpawnPoint_Postfix(Vector3 point)
		{
			SavedBed bed = BedStore.Find(point);
			if (bed != null && BedStore.Remove(point) && Player.m_localPlayer != null)
				Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Forgot bed \"" + bed.Name + "\"");
		}
	}
}
