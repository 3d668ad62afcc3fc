/*
 * Tests the server-side bed lookup and what a client does with its answers. A Play started with
 * --server patches only Game.Start and answers obdenia_bed_where calls with obdenia_bed_at. On a
 * client, answers move saved beds or mark them in BedLookup.Gone, and a pick from the death menu
 * checks those answers. The last fact runs Example.dll in its own process with --raft to check the
 * handover to ValheimRAFT.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ChooseYourBed;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Jobs 2, 10, 11 and 12: the server's bed lookup, refused beds and the ValheimRAFT handover.
public class LookupTests
{
    /// <summary>
    /// Saves three beds at x 100, 300 and 500, named "Meadows bed 1" to "Meadows bed 3"; the later
    /// facts refer to them by the ids 1:1, 1:2 and 1:3.
    /// </summary>
    const string ThreeBeds = "bed A 100 40\nsleep A\nbed B 300 40\nsleep B\nbed C 500 40\nsleep C";

    [Fact]
    public void ADedicatedServerPatchesOnlyTheLookupAndAnswersWhereABedIs()
    {
        using var play = new Play(args: "--server");

        Assert.Contains("Dedicated server: only the bed lookup for beds on moving boats is active.", play.Output);
        Assert.Equal(new[] { "Game.Start" }, new Harmony(ChooseYourBedPlugin.GUID).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name));
        play.Run("bed A 100 40 other");
        // The reply names the peer that asked and gives the id, the position with one decimal and
        // a found flag. Its y is 0 here, while a saved bed of the same place holds 0.5.
        Assert.Equal("RPC to peer 7: obdenia_bed_at(1:1, (100.0, 0.0, 40.0), True)\n", play.Run("rpc 7 obdenia_bed_where 1:1"));
    }

    [Fact]
    public void TheServerAnswersAnUnknownBedAsNotFoundAndAMalformedIdNotAtAll()
    {
        using var play = new Play(args: "--server");
        play.Run("bed A 100 40");

        // An id with no bed gets a reply with the zero vector and False.
        Assert.Equal("RPC to peer 7: obdenia_bed_at(1:99, (0.0, 0.0, 0.0), False)\n", play.Run("rpc 7 obdenia_bed_where 1:99"));
        // Ids that do not have the shape number:number get no reply at all. That covers no colon,
        // two colons, a letter, a negative second part and an empty string.
        foreach (var id in new[] { "abc", "1:1:1", "x:1", "1:-1", "" })
            Assert.Equal("", play.Run("rpc 7 obdenia_bed_where " + id));
    }

    [Fact]
    public void WhenTheChooserOpensTheServerMarksAGoneBedAndMovesOneThatMovedOutOfSight()
    {
        using var play = new Play();
        play.Run(ThreeBeds + "\ngone A");
        // The boat under B moved while this client did not see it: the server knows where it is.
        ZDOMan.instance.GetZDO(new ZDOID(1, 2)).SetPosition(new Vector3(300f, 0f, 45f));

        // Opening the death menu asks about every bed. A is reported gone, and B's new z of 45, 5
        // m from 40, is taken over with y raised to 0.5.
        string said = play.Run("die");

        Assert.Equal(new[] { "1:1" }, BedLookup.Gone);
        Assert.Contains("\"Meadows bed 2\" has moved 5 m since you last saw it.", said);
        Assert.Equal(new Vector3(300f, 0.5f, 45f), BedStore.Beds[1].Pos);
    }

    [Fact]
    public void AnAnswerMovesASavedBedOnlyWhenItIsMoreThanFourMetresOff()
    {
        using var play = new Play();
        play.Run("bed A 100 40\nsleep A");
        var bed = BedStore.Beds.Single();

        // 103 is 3 m from the saved 100 and is ignored; 105 is 5 m off and moves the bed, with y
        // again 0.5.
        ZRoutedRpc.instance.HandleRoutedRPC(1, BedLookup.RpcAt, "1:1", new Vector3(103f, 0f, 40f), true);
        Assert.Equal(new Vector3(100f, 0.5f, 40f), bed.Pos);
        ZRoutedRpc.instance.HandleRoutedRPC(1, BedLookup.RpcAt, "1:1", new Vector3(105f, 0f, 40f), true);
        Assert.Equal(new Vector3(105f, 0.5f, 40f), bed.Pos);

        // A not-found answer puts the id into Gone, and a later found answer for the same id takes
        // it out again.
        ZRoutedRpc.instance.HandleRoutedRPC(1, BedLookup.RpcAt, "1:1", Vector3.zero, false);
        Assert.Contains("1:1", BedLookup.Gone);
        ZRoutedRpc.instance.HandleRoutedRPC(1, BedLookup.RpcAt, "1:1", new Vector3(105f, 0f, 40f), true);
        Assert.Empty(BedLookup.Gone);
    }

    [Fact]
    public void APickedBedThatNoLongerStandsIsRemovedWithANoticeAndThePlayerPicksAgain()
    {
        using var play = new Play("DeathMenuStyle = List");
        // A is gone, so picking it removes the bed, shows the notice and leaves the death menu
        // open with the two other beds.
        play.Run(ThreeBeds + "\ngone A\ndie\nclick Respawn 1");

        Assert.Contains("Label \"\"Meadows bed 1\" no longer exists and was removed. Pick another.\"", play.Run("screen"));
        Assert.True(BedMenu.DeathMenuOpen);
        Assert.Equal(new[] { "Meadows bed 2", "Meadows bed 3" }, BedStore.Beds.Select(b => b.Name));
    }

    [Fact]
    public void APickedBedTheServerStillKnowsIsAskedAboutAgainAndThePlayerPicksAgain()
    {
        using var play = new Play("DeathMenuStyle = List");
        // B is moved only after the menu opened. The first pick therefore reports the 300 m move
        // (600 - 300) and refuses; the second pick respawns at the new place.
        play.Run("bed A 100 40\nsleep A\nbed B 300 40\nsleep B\ndie\nmove B 600 40");

        Assert.Contains("\"Meadows bed 2\" has moved 300 m since you last saw it.", play.Run("click Respawn 2"));
        Assert.Contains("Label \"\"Meadows bed 2\" was not where it was last seen. Pick again.\"", play.Run("screen"));
        play.Run("click Respawn 2");
        Assert.Equal(new Vector3(600f, 0.5f, 40f), Player.m_localPlayer.transform.position);
    }

    [Fact]
    public void WhenThePickedBedWasTheLastOneTheRespawnGoesOnAtTheStones()
    {
        using var play = new Play("DeathMenuStyle = List\nShowMenuWithOneBed = true");
        // ShowMenuWithOneBed keeps the menu up for the single bed. Picking it when it is gone
        // empties the list and respawns the player at (-20, 0, 20) instead of leaving them dead.
        play.Run("bed A 100 40\nsleep A\ngone A\ndie\nclick Respawn 1");

        Assert.Empty(BedStore.Beds);
        Assert.False(Player.m_localPlayer.IsDead());
        Assert.Equal(new Vector3(-20f, 0f, 20f), Player.m_localPlayer.transform.position);
    }

    [Fact]
    public void ABedDestroyedInViewIsForgottenWithAMessage()
    {
        using var play = new Play();
        play.Run(ThreeBeds);

        // C is the third bed, so its name is "Meadows bed 3"; destroying it while in view takes it
        // out of the store with a top-left message.
        Assert.Contains("[TopLeft message] Forgot bed \"Meadows bed 3\"", play.Run("destroy C"));
        Assert.Equal(2, BedStore.Beds.Count);
    }

    // The DynamicLocations stand-in, once loaded, stays in a process: this one runs the example.
    [Fact]
    public void WithValheimRaftAPickDecidesWhetherThePlayerIsMovedToABedOnABoat()
    {
        // Output is read only after standard input is closed, so the whole script runs first and
        // the process ends on "quit".
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--raft", "--dir", Directory.CreateTempSubdirectory("cyb").FullName })
            start.ArgumentList.Add(arg);
        using var example = Process.Start(start);
        example.StandardInput.Write("bed R 300 300 raft\nsleep R\nbed A 100 40\nsleep A\n"
            + "die\nmove R 900 900\nclick 1\nwait 4\nstatus\n# kept\ndie\nclick 1\nstatus\n# no persistent id\ndie\nclick 2\nstatus\nquit\n");
        example.StandardInput.Close();
        string[] said = example.StandardOutput.ReadToEnd().Split('\n');
        example.WaitForExit();

        Assert.Contains("[Info   : Choose Your Bed] Choose Your Bed 1.3.0 loaded. ValheimRAFT dynamic spawn found; it will follow the bed you pick.", said);
        Assert.Equal(new[]
        {
            "[Info   : Choose Your Bed] Respawn: \"Meadows bed 1\" is not where it was saved (a boat that moved?). Respawning at the start stones; ValheimRAFT then takes you to the bed wherever it is now.",
            "The player respawns at (-20.0, 0.0, 20.0).",
            "[Info   : Choose Your Bed] Respawn: ValheimRAFT is taking you to \"Meadows bed 1\" where it is now.",
            "[Info   : DynamicLocations] Moved the player to their bed at (900.0, 0.5, 900.0).",
            "Player: alive at (900.0, 0.5, 900.0); spawn point: (900.0, 0.5, 900.0) at bed R; cursor: locked.",
            "The player respawns at (900.0, 0.5, 900.0).",
            "[Info   : Choose Your Bed] Respawn: kept you at \"Meadows bed 1\" and stopped ValheimRAFT moving you to the last bed you claimed.",
            "Player: alive at (900.0, 0.5, 900.0); spawn point: (900.0, 0.5, 900.0) at bed R; cursor: locked.",
            "The player respawns at (100.0, 0.5, 40.0).",
            "[Info   : Choose Your Bed] Respawn: kept you at \"Meadows bed 2\" and stopped ValheimRAFT moving you to the last bed you claimed.",
            "Player: alive at (100.0, 0.5, 40.0); spawn point: (100.0, 0.5, 40.0) at bed A; cursor: locked.",
        }, said.Where(l => l.Contains("Respawn: ") && !l.Contains("saved beds") || l.StartsWith("The player respawns") || l.Contains("DynamicLocations") || l.StartsWith("Player:")));
    }
}
