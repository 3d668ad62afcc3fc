// Stand-in for DynamicLocations, the add-on that ships with the ValheimRAFT mod: after a respawn it
// moves the player to the bed whose persistent id the player's custom data holds, wherever that
// bed is now. Only the members that the plug-in looks up by name, and the move the example runs.
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace DynamicLocations.Config
{
    public static class DynamicLocationsConfig
    {
        public static ConfigEntry<bool> EnableDynamicSpawnPoint { get; } =
            new ConfigFile(Path.Combine(Paths.ConfigPath, "zolantris.DynamicLocations.cfg"))
                .Bind("General", "EnableDynamicSpawnPoint", true, "Move the player to their bed after a respawn, wherever its boat is.");
    }
}

namespace DynamicLocations.Controllers
{
    public static class LocationController
    {
        public static string GetSpawnZdoKey() => "DynamicLocations_SpawnZdo_" + ZNet.instance.GetWorldUID();
        public static string GetSpawnZdoOffsetKey() => "DynamicLocations_SpawnZdoOffset_" + ZNet.instance.GetWorldUID();
    }

    public static class PlayerSpawnController
    {
        static readonly ManualLogSource Log = new ManualLogSource("DynamicLocations");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MovePlayerToSpawnPoint(Player player)
        {
            if (!Config.DynamicLocationsConfig.EnableDynamicSpawnPoint.Value
                || !player.m_customData.TryGetValue(LocationController.GetSpawnZdoKey(), out string value)
                || !int.TryParse(value, out int persistentId)) return;
            int key = "PersistentID".GetStableHashCode();
            foreach (var zdo in ZDOMan.instance.m_objects.Values)
            {
                if (zdo.GetInt(key) != persistentId) continue;
                player.transform.position = zdo.GetPosition() + Vector3.up * 0.5f;
                Log.LogInfo("Moved the player to their bed at " + player.transform.position + ".");
                return;
            }
        }
    }
}
