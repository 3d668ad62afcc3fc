/*
 * Starts a client Play with three settings in its config file. It checks the load message and that
 * the three given settings and the three defaults are bound. It also checks which methods Harmony
 * reports as patched under the plug-in's GUID.
 */
using System.IO;
using System.Linq;
using ChooseYourBed;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingOnAClientBindsTheSixSettingsFromTheConfigFileAndAppliesEveryPatch()
    {
        using var play = new Play("ManagerKey = F8\nMaxBeds = 5\nDeathMenuStyle = List");

        Assert.Contains("[Info   : Choose Your Bed] Choose Your Bed 1.3.0 loaded.\n", play.Output);
        Assert.Equal(KeyCode.F8, ChooseYourBedPlugin.ManagerKey.Value);
        Assert.Equal(5, ChooseYourBedPlugin.MaxBeds.Value);
        Assert.Equal(MenuStyle.List, ChooseYourBedPlugin.DeathMenuStyle.Value);
        // These three settings are not in the config text, so their defaults are checked: false, 1
        // and true.
        Assert.False(ChooseYourBedPlugin.ShowMenuWithOneBed.Value);
        Assert.Equal(1f, ChooseYourBedPlugin.MenuScale.Value);
        Assert.True(ChooseYourBedPlugin.ShowBedPins.Value);
        // The settings that were missing are written with their defaults, for the user to edit.
        string config = File.ReadAllText(play.ConfigFile);
        Assert.Contains("ManagerKey = F8", config);
        // The key in the file is ShowBedPinsOnMap, although the property is named ShowBedPins.
        Assert.Contains("ShowBedPinsOnMap = True", config);

        // Each patched method becomes "Type.Method" and the list is sorted, so the expected array
        // must be in that order. It holds 17 entries: 3 on Bed, 5 on Game, 1 on GameCamera and 8
        // on ZInput.
        var patched = new Harmony(ChooseYourBedPlugin.GUID).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[]
        {
            "Bed.Awake", "Bed.GetHoverText", "Bed.Interact",
            "Game.FindSpawnPoint", "Game.RemoveCustomSpawnPoint", "Game.RequestRespawn", "Game.Start", "Game.UpdateRespawn",
            "GameCamera.UpdateMouseCapture",
            "ZInput.GetButton", "ZInput.GetButtonDown", "ZInput.GetButtonUp", "ZInput.GetKey", "ZInput.GetKeyDown",
            "ZInput.GetKeyUp", "ZInput.GetMouseButton", "ZInput.GetMouseButtonDown",
        }, patched);
    }
}
