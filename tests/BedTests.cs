/*
 * Checks saved beds through a Play instance: each fact runs a script of example commands, then
 * asserts on the text that was printed, on the static BedStore.Beds list and on the lines of the
 * bed file. One group of facts drives BedStore directly: Register, Forget, Seen and MoveTo. The
 * last three facts work in a temporary directory. There they check what a new Play reads back,
 * what it skips and what it keeps in the file. Each Play is disposed by using before the next one
 * is made in the same directory.
 */
using System.IO;
using System.Linq;
using ChooseYourBed;
using UnityEngine;
using Xunit;

// Jobs 3, 4, 5 and 13: beds are recorded and kept.
public class BedTests
{
    [Fact]
    public void ClaimingABedThatBecomesTheSpawnPointSavesItUnderItsBiome()
    {
        using var play = new Play();
        // One Run returns both the on-screen message and the log line, so the two asserts check
        // the same claim; the bed at x 100 takes the name "Meadows bed 1" from its biome and its
        // number.
        string said = play.Run("bed A 100 40\nsleep A");

        Assert.Contains("[TopLeft message] Bed saved as \"Meadows bed 1\" (1 saved)", said);
        Assert.Contains("Saved bed \"Meadows bed 1\" at (100, 0, 40) (claimed). 1 saved.", said);
    }

    [Fact]
    public void ClaimingAgainOrClaimingSomeoneElsesBedSavesNothingMore()
    {
        using var play = new Play();
        play.Run("bed A 100 40\nsleep A\nbed O 50 50 other");

        // After A is saved, sleeping in A again, or in O, which was placed with the "other" flag,
        // must print no new "Bed saved" message, and the store still holds only A.
        Assert.DoesNotContain("Bed saved", play.Run("sleep A\nsleep O"));
        Assert.Equal("Meadows bed 1", BedStore.Beds.Single().Name);
    }

    [Fact]
    public void ABedOfOnesOwnThatWakesUpIsFoundWithinThreeSecondsAndSomeoneElsesIsNot()
    {
        using var play = new Play();
        // B, placed at x 2500 with "mine", is named after a different biome than the beds near the
        // origin, and it is saved without any sleep. C, flagged "other", is left out. The 4-second
        // wait is longer than the three-second window named in the test.
        string said = play.Run("bed B 2500 0 mine\nbed C 0 300 other\nwait 4");

        Assert.Contains("Saved bed \"Black Forest bed 1\" at (2500, 0, 0) (found: already yours). 1 saved.", said);
        Assert.Single(BedStore.Beds);
    }

    [Fact]
    public void ABedOnADriftingBoatIsFollowedAndSoIsTheSpawnPoint()
    {
        using var play = new Play();
        play.Run("bed R 300 300 raft\nsleep R\nmove R 303 300\nwait 4");

        // The stored y is 0.5 although the bed was placed at height 0; the same shifted point is
        // expected for the saved bed and for the profile's spawn point.
        var drifted = new Vector3(303f, 0.5f, 300f);
        Assert.Equal(drifted, BedStore.Beds.Single().Pos);
        Assert.Equal(drifted, Game.instance.GetPlayerProfile().GetCustomSpawnPoint());
        // The expected line holds the record tag B, the ZDO id 1:1, '#' with the stable hash of
        // the bed's name R, then x, y, z and the name, all separated by '|'.
        Assert.Contains("B|1:1#" + "R".GetStableHashCode() + "|303|0.5|300|Meadows bed 1", File.ReadAllLines(play.BedFile));
    }

    [Fact]
    public void MaxBedsCapsWhatTheScanFindsWhileAClaimStillAddsAndDropsTheOldest()
    {
        // With MaxBeds at 2 the scan stops at two of the three "mine" beds. Claiming W then still
        // adds it: it goes to the end, index 1, and the oldest entry, index 0, is dropped.
        using var play = new Play("MaxBeds = 2");
        play.Run("bed X 100 0 mine\nbed Y 200 0 mine\nbed Z 300 0 mine\nwait 4");
        Assert.Equal(2, BedStore.Beds.Count);
        var oldest = BedStore.Beds[0];

        play.Run("bed W 400 0\nsleep W");

        Assert.Equal(2, BedStore.Beds.Count);
        Assert.DoesNotContain(oldest, BedStore.Beds);
        Assert.Equal(new Vector3(400f, 0.5f, 0f), BedStore.Beds[1].Pos);
    }

    [Fact]
    public void AForgottenSpotBlocksOnlyImplicitFindsUntilAClaimClearsIt()
    {
        using var play = new Play();
        var spot = new Vector3(10f, 0f, 10f);
        BedStore.Register(spot);
        BedStore.Forget(BedStore.Beds.Single());
        Assert.Empty(BedStore.Beds);

        // A spot half a metre from the forgotten one still blocks the implicit register (false),
        // so the forgotten check allows some distance. The explicit register (true) at the spot
        // itself adds the bed and removes the spot.
        BedStore.Register(spot + new Vector3(0.5f, 0f, 0f), false);
        Assert.Empty(BedStore.Beds);

        BedStore.Register(spot, true);
        Assert.Single(BedStore.Beds);
        Assert.False(BedStore.IsForgotten(spot));
    }

    [Fact]
    public void SeenMatchesASavedBedByPidThenBySessionIdThenByPosition()
    {
        using var play = new Play();
        // The first call creates the bed with persistent id 77. The second call has a new session
        // id and a position 30 m away, but it matches by that id and takes over both the position
        // and the id "1:60". The third call has no persistent id and matches by "1:60". The fourth
        // call has an empty id and matches by position, 0.5 m off, and it leaves the saved
        // position at 70.
        BedStore.Seen("1:50", new Vector3(10f, 0f, 10f), true, 77);
        var bed = BedStore.Beds.Single();

        BedStore.Seen("1:60", new Vector3(40f, 0f, 10f), false, 77);
        Assert.Equal(new Vector3(40f, 0f, 10f), bed.Pos);
        Assert.Equal("1:60", bed.Id);

        BedStore.Seen("1:60", new Vector3(70f, 0f, 10f), false);
        Assert.Equal(new Vector3(70f, 0f, 10f), bed.Pos);

        BedStore.Seen("", new Vector3(70.5f, 0f, 10f), false);
        Assert.Equal(new Vector3(70f, 0f, 10f), bed.Pos);
        Assert.Single(BedStore.Beds);

        // An id the game did not hand out this session may belong to another bed.
        BedStore.SessionIds.Clear();
        // Once SessionIds is emptied, "1:60" no longer matches, and a bed 130 m away is added as a
        // second entry instead of moving the first.
        BedStore.Seen("1:60", new Vector3(200f, 0f, 10f), false);
        Assert.Equal(2, BedStore.Beds.Count);
        Assert.Equal(new Vector3(70f, 0f, 10f), bed.Pos);
    }

    [Fact]
    public void MoveToRewritesTheFileOnlyPastTwoMetresAndTakesTheSpawnPointAlong()
    {
        using var play = new Play();
        var spot = new Vector3(10f, 0f, 10f);
        BedStore.Register(spot);
        var bed = BedStore.Beds.Single();
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(spot);

        // A 1.5 m move leaves the written line at 10|0|10 but moves the spawn point at once.
        BedStore.MoveTo(bed, new Vector3(11.5f, 0f, 10f));
        Assert.Contains("|10|0|10|", File.ReadAllText(play.BedFile));
        Assert.Equal(new Vector3(11.5f, 0f, 10f), Game.instance.GetPlayerProfile().GetCustomSpawnPoint());

        // The bed is now at 11.5, so this move is only 1 m from its current place but 2.5 m from
        // the written 10. The rewrite shows that the two metres are counted from the position last
        // written.
        BedStore.MoveTo(bed, new Vector3(12.5f, 0f, 10f));
        Assert.Contains("|12.5|0|10|", File.ReadAllText(play.BedFile));
    }

    [Fact]
    public void TheHoverTextOfASavedBedEndsWithItsName()
    {
        using var play = new Play();
        play.Run("bed A 100 40\nbed U 200 40\nsleep A");

        // Only the bed that was saved gets the final coloured line; U is placed but never slept
        // in.
        Assert.EndsWith("\n<color=#ffd27f>Saved as: Meadows bed 1</color>", play.Run("hover A").TrimEnd());
        Assert.DoesNotContain("Saved as", play.Run("hover U"));
    }

    [Fact]
    public void SavedBedsAndForgottenSpotsAreReadBackForTheSameWorldAndCharacterOnly()
    {
        string dir = Directory.CreateTempSubdirectory("cyb").FullName;
        using (var play = new Play(dir: dir, player: 71))
        {
            // The script saves A, renames it to "Home|Hut" through the F7 manager, saves B and
            // then forgets it. Skip(1) passes over the file's first line.
            play.Run("bed A 100 40\nsleep A\nkey F7\nclick Rename 1\ntype Home|Hut\nclick Save\nbed B 300 40\nsleep B\nclick Forget 2");
            // The typed '|' is stored as '/' because '|' separates the fields. The forgotten B is
            // kept as a '!' line that holds only its position.
            Assert.Equal(new[] { "B|1:1|100|0.5|40|Home/Hut", "!300|0.5|40" }, File.ReadAllLines(play.BedFile).Skip(1));
        }
        using (var other = new Play(dir: dir, player: 72))
        {
            // A different player number in the same directory loads successfully but sees none of
            // player 71's beds.
            Assert.True(BedStore.EnsureLoaded());
            Assert.Empty(BedStore.Beds);
        }
        using var again = new Play(dir: dir, player: 71);

        again.Run("bed A 100 40");
        Assert.EndsWith("Saved as: Home/Hut</color>", again.Run("hover A").TrimEnd());
        Assert.True(BedStore.IsForgotten(new Vector3(300f, 0.5f, 40f)));
    }

    [Fact]
    public void OlderLinesWithoutAnIdAreRead()
    {
        string dir = Directory.CreateTempSubdirectory("cyb").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config", "ChooseYourBed"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "ChooseYourBed", "Example_73.txt"),
            "# old\n100|0.5|40|Old bed\nB|1:9#7|1|2|3|My|bed\nnot a bed\n");
        using var play = new Play(dir: dir, player: 73);
        Assert.True(BedStore.EnsureLoaded());

        // "My|bed" shows that the name is the whole rest of the line after the fifth field, '|'
        // included.
        Assert.Equal(new[] { "Old bed", "My|bed" }, BedStore.Beds.Select(b => b.Name));
        Assert.Equal(new Vector3(100f, 0.5f, 40f), BedStore.Beds[0].Pos);
        // A line in the older format gets an empty id and persistent id 0; "1:9#7" splits into the
        // id 1:9 and the persistent id 7.
        Assert.Equal(("", 0), (BedStore.Beds[0].Id, BedStore.Beds[0].Pid));
        Assert.Equal(("1:9", 7), (BedStore.Beds[1].Id, BedStore.Beds[1].Pid));
    }

    [Fact]
    public void ASaveFileThatCannotBeReadForAMomentIsReadLaterAndNotOverwritten()
    {
        string dir = Directory.CreateTempSubdirectory("cyb").FullName;
        string file = Path.Combine(dir, "BepInEx", "config", "ChooseYourBed", "Example_74.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "B|1:9|5|0.5|5|Old bed\n");
        // FileShare.None keeps the save file unreadable while the Play starts and A is claimed;
        // the lock is released before B is claimed.
        var locked = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
        using var play = new Play(dir: dir, player: 74);
        play.Run("bed A 100 40\nsleep A");
        locked.Dispose();

        play.Run("bed B 200 40\nsleep B");

        Assert.Equal(new[] { "Old bed", "Meadows bed 1" }, BedStore.Beds.Select(b => b.Name));
        // The old line is still in the file, so the failed read was not treated as an empty list
        // that the next save could overwrite.
        Assert.Contains("B|1:9|5|0.5|5|Old bed", File.ReadAllLines(file));
    }
}
