using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed
{
	// Making a bed your spawn point is enough to remember it.
	[HarmonyPatch(typeof(Bed))]
	public static class BedPatches
	{
		[HarmonyPatch(nameof(Bed.Interact))]
		[HarmonyPostfix]
		public static void Interact_Postfix(Bed __instance, Humanoid human)
		{
			try
			{
				if (human == null || human != Player.m_localPlayer) return;
				if (!__instance.IsCurrent()) return;
				BedStore.Register(__instance.GetSpawnPoint());
			}
			catch (System.Exception e)
			{
				ChooseYourBedPlugin.Log.LogWarning("Bed.Interact postfix failed: " + e.Message);
			}
		}

		// A remembered bed shows its saved name on hover.
		[HarmonyPatch(nameof(Bed.GetHoverText))]
		[HarmonyPostfix]
		public static void GetHoverText_Postfix(Bed __instance, ref string __result)
		{
			try
			{
				if (!BedStore.EnsureLoaded()) return;
				var b = BedStore.Find(__instance.GetSpawnPoint());
				if (b != null) __result += "\n<color=#ffd27f>Saved as: " + b.Name + "</color>";
			}
			catch { }
		}
	}
}
