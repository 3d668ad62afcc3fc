/*
 * Binds the user settings, applies the Harmony patches, and each frame drives the map-pin and
 * bed-scan ticks and the manager hotkey, while OnGUI hands all drawing to the menu. On a machine
 * with no graphics device it patches only the bed-lookup class and returns early, so none of the
 * other patches are applied there. The static Instance, Log and config entries are shared state
 * that the other classes read.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("zolantris.DynamicLocations", BepInDependency.DependencyFlags.SoftDependency)]
    public class ChooseYourBedPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.obdenia.chooseyourbed";
        public const string NAME = "Choose Your Bed";
        public const string VERSION = "1.3.0";

        /// <summary>
        /// Set once in Awake and read through these statics by the rest of the code.
        /// </summary>
        public static ChooseYourBedPlugin Instance;
        public static ManualLogSource Log;

        public static ConfigEntry<KeyCode> ManagerKey;
        public static ConfigEntry<bool> ShowMenuWithOneBed;
        public static ConfigEntry<int> MaxBeds;
        public static ConfigEntry<float> MenuScale;
        public static ConfigEntry<MenuStyle> DeathMenuStyle;
        public static ConfigEntry<bool> ShowBedPins;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            ManagerKey = Config.Bind("General", "ManagerKey", KeyCode.F7, "Key that opens the bed manager while alive (rename / forget / set spawn).");
            ShowMenuWithOneBed = Config.Bind("General", "ShowMenuWithOneBed", false, "Show the respawn menu on death even when only one bed is saved.");
            MaxBeds = Config.Bind("General", "MaxBeds", 30, "Maximum number of saved beds per character per world. Oldest is dropped when exceeded.");
            MenuScale = Config.Bind("General", "MenuScale", 1.0f, "Size multiplier for the menu (1.0 = normal). It also grows automatically above 1080p.");
            DeathMenuStyle = Config.Bind("General", "DeathMenuStyle", MenuStyle.Map, "What the respawn screen opens with: Map (click a bed on the map) or List.");
            ShowBedPins = Config.Bind("General", "ShowBedPinsOnMap", true, "Show a named pin for every saved bed on the normal in-game map.");

            // On a dedicated server only the bed-lookup patch is needed.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // A failure here is only logged as a warning, so the server keeps starting without
                // the boat-bed lookup.
                try
                {
                    new Harmony(GUID).CreateClassProcessor(typeof(BedLookup.RegisterPatch)).Patch();
                    Logger.LogInfo("Dedicated server: only the bed lookup for beds on moving boats is active.");
                }
                catch (System.Exception e) { Logger.LogWarning("Bed lookup could not be set up on the server: " + e.Message); }
                // Returning here skips PatchAll, so only RegisterPatch is active on the server.
                return;
            }

            _harmony = new Harmony(GUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo(NAME + " " + VERSION + " loaded." + (DynamicSpawn.Present ? " ValheimRAFT dynamic spawn found; it will follow the bed you pick." : ""));
        }

        private void Update()
        {
            MapPins.Tick();
            BedScan.Tick();
            // The two ticks run before this guard, so pins and scans keep updating while dead or
            // while the death menu is open; only the hotkey handling is gated.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || BedMenu.DeathMenuOpen) return;

            if (Input.GetKeyDown(ManagerKey.Value))
            {
                // The key toggles the manager, and any half-finished rename is discarded both when
                // it opens and when it closes.
                BedMenu.ManagerOpen = !BedMenu.ManagerOpen;
                BedMenu.ResetEdit();
                // Returning keeps the Escape check below from running in the same frame as the
                // toggle.
                return;
            }
            if (BedMenu.ManagerOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                BedMenu.ManagerOpen = false;
                BedMenu.ResetEdit();
            }
        }

        private void OnGUI()
        {
            BedMenu.Draw();
        }
    }
}
