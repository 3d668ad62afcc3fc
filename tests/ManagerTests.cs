/*
 * Checks the bed manager window and the bed map pins by driving a Play host with text commands and
 * reading what it prints. "screen" lists the drawn labels and buttons in order, "status" reports
 * the cursor and spawn point, and "pins" lists the pins. Each test saves beds by placing and
 * sleeping in them, opens the manager with a key and clicks rows by number. Results are also read
 * from the static BedMenu and BedStore state and from the bed file on disk, so the tests must not
 * run in parallel.
 */
using System.IO;
using ChooseYourBed;
using UnityEngine;
using Xunit;

// Jobs 8 and 9: the bed manager and the map pins.
public class ManagerTests
{
    /// <summary>
    /// Bed B is slept in last, so it is the current bed.
    /// </summary>
    const string TwoBeds = "bed A 100 40\nsleep A\nbed B 300 40\nsleep B";

    [Fact]
    public void TheManagerKeyOpensTheManagerWhichBlocksTheGamesControlsAndFreesTheCursor()
    {
        using var play = new Play();
        play.Run(TwoBeds + "\nkey F7");

        string screen = play.Run("screen");
        Assert.Contains("Label \"Saved beds\"", screen);
        // Rows are numbered from 1 in saving order. Distances are from the start stones at (-20,
        // 20): for bed A, √(120² + 20²) ≈ 122 m.
        Assert.Contains("Label \"1. Meadows bed 1\"\nLabel \"Meadows  •  122 m\"\nButton \"Set spawn\"\nButton \"Rename\"\nButton \"Forget\"", screen);
        Assert.Contains("Label \"2. Meadows bed 2  (current)\"\nLabel \"Meadows  •  321 m\"\nButton \"Spawn ✓\"", screen);
        Assert.EndsWith("Button \"Close\"\n", screen);
        Assert.Contains("cursor: free", play.Run("status"));
        // While the manager is open, Space prints no jump, so game controls are blocked.
        Assert.DoesNotContain("The player jumps.", play.Run("key Space"));

        play.Run("key F7");
        Assert.Contains("The player jumps.", play.Run("key Space"));
        Assert.Contains("cursor: locked", play.Run("status"));
    }

    [Fact]
    public void TheConfiguredKeyOpensEscapeOrCloseShutsAndNothingOpensWhileDead()
    {
        using var play = new Play("ManagerKey = F8");
        // With ManagerKey = F8, the default F7 no longer opens anything.
        play.Run(TwoBeds + "\nkey F7");
        Assert.False(BedMenu.ManagerOpen);

        play.Run("key F8\nkey Escape");
        Assert.False(BedMenu.ManagerOpen);
        play.Run("key F8\nclick Close");
        Assert.False(BedMenu.ManagerOpen);

        // Dying opens the death menu, and the manager key is then ignored.
        play.Run("die\nkey F8");
        Assert.False(BedMenu.ManagerOpen);
        Assert.True(BedMenu.DeathMenuOpen);
    }

    [Fact]
    public void RenameSavesWithTheButtonOrReturnAndABlankNameChangesNothing()
    {
        using var play = new Play();
        play.Run(TwoBeds + "\nkey F7\nclick Rename 1\ntype Home\nclick Save");
        Assert.Contains("Label \"1. Home\"", play.Run("screen"));
        Assert.EndsWith("Saved as: Home</color>", play.Run("hover A").TrimEnd());
        // The new name is written to the bed file after a "|".
        Assert.Contains("|Home", File.ReadAllText(play.BedFile));

        // Return saves like the button does. The blank rename of row 1 keeps "Home".
        play.Run("click Rename 2\ntype Hut\nkey Return\nclick Rename 1\ntype\nclick Save");
        Assert.Equal(new[] { "Home", "Hut" }, new[] { BedStore.Beds[0].Name, BedStore.Beds[1].Name });
    }

    [Fact]
    public void AForgottenBedLeavesTheListAndTheScanDoesNotBringItBack()
    {
        using var play = new Play();
        // Bed B still stands in the world, so the wait gives a rescan time to find it; it must
        // stay forgotten.
        play.Run(TwoBeds + "\nkey F7\nclick Forget 2\nwait 4");

        Assert.Equal("Meadows bed 1", Assert.Single(BedStore.Beds).Name);
        Assert.DoesNotContain("Meadows bed 2", File.ReadAllText(play.BedFile));
    }

    [Fact]
    public void SetSpawnMakesTheBedTheGamesSpawnPoint()
    {
        using var play = new Play();
        // Bed C is current before the click, and row 2 (bed B) becomes current after it. The spawn
        // height is 0.5 above the bed's given x and z.
        play.Run(TwoBeds + "\nbed C 500 40\nsleep C\nkey F7\nclick Set spawn 2");

        Assert.Contains("spawn point: (300.0, 0.5, 40.0) at bed B", play.Run("status"));
        Assert.Contains("Label \"2. Meadows bed 2  (current)\"\nLabel \"Meadows  •  321 m\"\nButton \"Spawn ✓\"", play.Run("screen"));
    }

    [Fact]
    public void EverySavedBedHasANamedPinThatFollowsARenameAndAForget()
    {
        using var play = new Play();
        play.Run(TwoBeds + "\nwait 1");
        // There is one pin per saved bed, in saving order, named as the bed is named.
        Assert.Equal("Bed pin \"Meadows bed 1\" at (100.0, 0.5, 40.0)\nBed pin \"Meadows bed 2\" at (300.0, 0.5, 40.0)\n", play.Run("pins"));

        play.Run("key F7\nclick Rename 1\ntype Home\nclick Save\nclick Forget 2\nwait 1");
        Assert.Equal("Bed pin \"Home\" at (100.0, 0.5, 40.0)\n", play.Run("pins"));
    }

    [Fact]
    public void ThePinsAreDroppedWhenTheSettingIsTurnedOff()
    {
        using var play = new Play();
        play.Run(TwoBeds + "\nwait 1");

        ChooseYourBedPlugin.ShowBedPins.Value = false;
        // A wait of more than a second lets the pins notice the setting, so "pins" then prints
        // nothing.
        Assert.Equal("", play.Run("wait 1.1\npins"));
    }
}
