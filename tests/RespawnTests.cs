/*
 * Checks the respawn chooser shown on death, both as a list and as a map, through a Play host.
 * Beds A and B are saved, then the player walks or dies. The tests read the drawn screen, click
 * buttons or press number keys, and then check Player.m_localPlayer for life state and position.
 * Config text given to Play sets DeathMenuStyle, ShowMenuWithOneBed and MenuScale; without it, the
 * map style is drawn. Map tests find markers by their drawn rectangles so they can hover, scroll
 * and drag, and compare the chooser's texture with the game's minimap texture pixel by pixel.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ChooseYourBed;
using UnityEngine;
using Xunit;

// Jobs 6 and 7: the respawn chooser on death, as a list and as a map.
public class RespawnTests
{
    /// <summary>
    /// Bed B sits at z = -200 here, so the distances differ from the manager tests.
    /// </summary>
    const string TwoBeds = "bed A 100 40\nsleep A\nbed B 300 -200\nsleep B";
    static readonly Vector3 AtA = new Vector3(100f, 0.5f, 40f), AtB = new Vector3(300f, 0.5f, -200f);

    static Player Me => Player.m_localPlayer;

    // The middle of a button that the last repaint drew.
    static Vector2 Button(Play play, string text)
    {
        // The regex captures x, y, width and height; x and y may be negative once the map is
        // panned. For example, (10, 20, 30 x 40) gives a middle of (25, 40).
        var m = Regex.Match(play.Run("screen"), "Button \"" + text + "\" at \\(([-\\d.]+), ([-\\d.]+), ([\\d.]+) x ([\\d.]+)\\)");
        // InvariantCulture makes "." the decimal point whatever the machine's locale.
        float At(int group) => float.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
        return new Vector2(At(1) + At(3) / 2f, At(2) + At(4) / 2f);
    }

    [Fact]
    public void OnDeathTheListHoldsTheRespawnAndANumberKeyPicksABed()
    {
        using var play = new Play("DeathMenuStyle = List");
        // Walking to (500, 500) moves the death spot. Bed A is then √(400² + 460²) ≈ 610 m away
        // and bed B √(200² + 700²) ≈ 728 m.
        play.Run(TwoBeds + "\nwalk 500 500\ndie\nwait 1");

        string screen = play.Run("screen");
        Assert.True(Me.IsDead());
        Assert.Contains("Label \"Where do you want to respawn?\"", screen);
        Assert.Contains("Label \"1. Meadows bed 1\"\nLabel \"Meadows  •  610 m\"\nButton \"Respawn\"", screen);
        Assert.Contains("Label \"2. Meadows bed 2  (current)\"\nLabel \"Meadows  •  728 m\"\nButton \"Respawn\"", screen);
        Assert.Contains("Button \"0. Respawn at the start stones\"\nButton \"Map view\"", screen);

        // Alpha2 picks row 2, which respawns at bed B and closes the menu.
        play.Run("key Alpha2");
        Assert.False(Me.IsDead());
        Assert.Equal(AtB, Me.transform.position);
    }

    [Fact]
    public void TheListPicksByRowButtonOrStonesAndIgnoresANumberPastTheList()
    {
        using var play = new Play("DeathMenuStyle = List");
        play.Run(TwoBeds + "\ndie\nclick Respawn 1");
        Assert.Equal(AtA, Me.transform.position);

        // Alpha7 is past the two rows, so it is ignored: the player stays dead and the menu stays
        // open.
        play.Run("die\nkey Alpha7");
        Assert.True(Me.IsDead());
        Assert.True(BedMenu.DeathMenuOpen);

        // Alpha0 picks the start stones at (-20, 0, 20) and clears the custom spawn point.
        play.Run("key Alpha0");
        Assert.False(Me.IsDead());
        Assert.Equal(new Vector3(-20f, 0f, 20f), Me.transform.position);
        Assert.False(Game.instance.GetPlayerProfile().HaveCustomSpawnPoint());
    }

    [Fact]
    public void WithNoBedOrOneBedTheRespawnGoesOnUnlessShowMenuWithOneBedIsSet()
    {
        using (var play = new Play())
        {
            // With no bed there is nothing to choose, so the respawn goes on at once.
            Assert.Contains("Respawn: 0 saved bed(s), so there is nothing to choose between; respawning the normal way.\n", play.Run("die"));
            Assert.False(Me.IsDead());

            // With one bed, the respawn goes straight to it, and the message points to the
            // setting.
            Assert.Contains("(Set ShowMenuWithOneBed = true in the config to be asked anyway.)", play.Run("bed A 100 40\nsleep A\ndie"));
            Assert.Equal(AtA, Me.transform.position);
        }
        using var asked = new Play("ShowMenuWithOneBed = true");
        // With the setting on, one bed opens the chooser, and the player stays dead until a pick.
        Assert.Contains("Respawn: 1 saved beds, opening the selection screen.", asked.Run("bed A 100 40\nsleep A\ndie"));
        Assert.True(Me.IsDead());
    }

    [Fact]
    public void OnDeathTheMapShowsNumberedBedsTheDeathSpotAndTheStonesAndAClickPicks()
    {
        using var play = new Play();
        play.Run(TwoBeds + "\nwalk 500 500\ndie");

        string screen = play.Run("screen");
        // Map style is the default: a 256x256 texture with numbered marker buttons, where 0 is the
        // stones.
        Assert.Contains("texture 256x256 showing", screen);
        foreach (var text in new[] { "Button \"0\"", "Button \"1\"", "Button \"2\"", "Label \"You died here\"", "Label \"Start stones\"" })
            Assert.Contains(text, screen);

        play.Run("click 2");
        Assert.False(Me.IsDead());
        Assert.Equal(AtB, Me.transform.position);
    }

    [Fact]
    public void TheWheelZoomsAboutThePointerADragPansAndAHoveredMarkerSaysWhereItIs()
    {
        using var play = new Play();
        play.Run(TwoBeds + "\ndie");
        Vector2 one = Button(play, "1"), two = Button(play, "2");

        // Hovering marker 1 shows its label. 122 m is √(120² + 20²) from a death at the start
        // stones.
        Assert.Contains("Label \"Meadows bed 1   —   Meadows   —   122 m from where you died   —   click to respawn here\"",
            play.Run($"mouse {one.x} {one.y}\nscreen"));

        play.Run($"scroll {one.x} {one.y} up");
        Vector2 oneZoomed = Button(play, "1"), twoZoomed = Button(play, "2");
        // Zooming keeps the point under the pointer fixed to within a pixel and spreads the
        // markers apart.
        Assert.True(Math.Abs(oneZoomed.x - one.x) < 1f && Math.Abs(oneZoomed.y - one.y) < 1f);
        Assert.True(twoZoomed.x - oneZoomed.x > two.x - one.x);

        // A drag moves each marker by the drag's own offset.
        play.Run("drag 100 50");
        Vector2 twoDragged = Button(play, "2");
        Assert.Equal(twoZoomed.x + 100f, twoDragged.x, 1f);
        Assert.Equal(twoZoomed.y + 50f, twoDragged.y, 1f);
    }

    [Fact]
    public void ListViewAndMapViewSwitchAndAMissingMapFallsBackToTheList()
    {
        using var play = new Play();
        // The list view offers "Map view", and the map view offers the list for renaming and
        // forgetting.
        play.Run(TwoBeds + "\ndie\nclick List view");
        Assert.Contains("Button \"Map view\"", play.Run("screen"));
        play.Run("click Map view");
        Assert.Contains("Button \"List view (rename / forget beds)\"", play.Run("screen"));
        // Picking bed 1 closes the chooser so the next death starts fresh.
        play.Run("key Alpha1");

        // With no minimap, the next death falls back to the list.
        UnityEngine.Object.Destroy(Minimap.instance);
        play.Run("die");
        Assert.Contains("Button \"Map view\"", play.Run("screen"));
    }

    [Fact]
    public void MenuScaleSizesWhatIsDrawn()
    {
        using var play = new Play("MenuScale = 2\nDeathMenuStyle = List");
        play.Run(TwoBeds + "\ndie");

        // At scale 2 the box is 1280 x 592, and its middle lands at (320 + 640, 244 + 296) = (960,
        // 540).
        Assert.Contains("Box at (320, 244, 1280 x 592)", play.Run("screen"));
    }

    [Fact]
    public void TheMapShowsExploredLandAsTheGameDrewItSeabedInBlueAndUnexploredGroundDark()
    {
        using var play = new Play();
        play.Run(TwoBeds + "\ndie");
        // The first drawn item with texture coordinates is the map's texture.
        Color32[] map = GUIPass.Drawn.First(d => d.TexCoords != null).Texture.GetPixels32();
        Color32[] game = Minimap.instance.m_mapTexture.GetPixels32();
        // The texture's middle is the world's middle, 64 m a pixel.
        int At(float x, float z) => (128 + (int)(z / 64f)) * 256 + 128 + (int)(x / 64f);

        // At(200, 0) gives row 128 and column 128 + 3, so 128·256 + 131 = 32899. A meadow pixel
        // keeps the game's green within 3, while the forest is drawn at 80 %.
        int meadow = At(200f, 0f), forest = At(2000f, 0f);
        Assert.InRange(map[meadow].g, game[meadow].g - 3, game[meadow].g + 3);
        Assert.InRange(map[forest].g, game[forest].g * 0.8f - 3, game[forest].g * 0.8f + 3);

        // x = 7000 falls in column 128 + 109 = 237, where the seabed has blue > green > red.
        Color32 seabed = map[At(7000f, 0f)];
        Assert.True(seabed.b > seabed.g && seabed.g > seabed.r && seabed.r >= 24 && seabed.b <= 134);

        // Unexplored ground is a dark tint whose red is in 30–37, with green 3 lower and blue 6
        // lower.
        Color32 unexplored = map[At(-5000f, 0f)];
        Assert.InRange(unexplored.r, 30, 37);
        Assert.Equal((unexplored.r - 3, unexplored.r - 6), (unexplored.g, unexplored.b));
    }
}
