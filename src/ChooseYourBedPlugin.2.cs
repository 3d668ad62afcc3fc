using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChooseYourBed
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class ChooseYourBedPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.obdenia.chooseyourbed";
        public const string NAME = "Choose Your Bed";
        public const string VERSION = "1.1.0";

        public static ChooseYourBedPlugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;

        // The key that opens the bed manager (rename, forget, set spawn) outside the death screen
        public static ConfigEntry<KeyCode> ManagerKey;

        // Whether the respawn menu also opens on death when only one bed is saved
        public static ConfigEntry<bool> ShowMenuWithOneBed;

        // Cap on stored beds per character and world, clamped to at least 1. The oldest bed is
        // dropped when the list grows past this
        public static ConfigEntry<int> MaxBeds;

        // Size of the menu, 1.0 being the default. It also grows with the screen resolution
        public static ConfigEntry<float> MenuScale;

        // What the death screen opens with. If the map can't be shown the list is used instead
        public static ConfigEntry<MenuStyle> DeathMenuStyle;

        // Whether saved beds also get a named pin on the normal in-game map
        public static ConfigEntry<bool> ShowBedPins;

        private Harmony _harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            ManagerKey = Config.Bind("General", "ManagerKey", KeyCode.F7,
                "Key that opens the bed manager while alive (rename / forget / set spawn).");

            ShowMenuWithOneBed = Config.Bind("General", "ShowMenuWithOneBed", false,
                "Show the respawn menu on death even when only one bed is saved.");

            MaxBeds = Config.Bind("General", "MaxBeds", 30,
                "Maximum number of saved beds per character per world. Oldest is dropped when exceeded.");

            MenuScale = Config.Bind("General", "MenuScale", 1.0f,
                "Size multiplier for the menu (1.0 = normal). It also grows automatically above 1080p.");

            DeathMenuStyle = Config.Bind("General", "DeathMenuStyle", MenuStyle.Map,
                "What the respawn screen opens with: Map (click a bed on the map) or List.");

            ShowBedPins = Config.Bind("General", "ShowBedPinsOnMap", true,
                "Show a named pin for every saved bed on the normal in-game map.");

            // A headless server has no player to show a menu to
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Logger.LogInfo("Headless server detected, Choose Your Bed is client-side only; not patching.");
                return;
            }

            _harmony = new Harmony(GUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        void Update()
        {
            MapPins.Tick();

            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                return;

            // The manager only toggles while alive and with no death menu up
            if (BedMenu.DeathMenuOpen)
                return;

            if (Input.GetKeyDown(ManagerKey.Value))
            {
                BedMenu.ManagerOpen = !BedMenu.ManagerOpen;
                BedMenu.ResetEdit();
                return;
            }

            if (BedMenu.ManagerOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                BedMenu.ManagerOpen = false;
                BedMenu.ResetEdit();
            }
        }

        void OnGUI()
        {
            BedMenu.Draw();
        }
    }
}
