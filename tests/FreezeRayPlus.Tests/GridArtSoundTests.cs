/*
 * Checks the scrolling ability grid and the look and sound of the ice. The grid tests build a grid
 * through StandInScene.AbilityGrid and step frames of 1/60 s through PlayerLoopStandIn. They
 * measure the content's anchored y against a row height taken from the entries themselves. The ice
 * tests fire the Freeze Ray in a duel. They then inspect the IceBlock objects, their sprites and
 * textures, and the clips recorded in AudioSource.PlayedStandIn, including how soon each sound
 * kind may play again.
 */
using System.Linq;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class GridArtSoundTests
{
    static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoopStandIn.Step(1f / 60f); }
    static RectTransform Content(AbilityGrid g) => (RectTransform)g.transform.Find("MitarelMod_GridViewport/MitarelMod_GridContent");
    /// <summary>
    /// Entry g.columns is the first entry of the second row, so its distance below entry 0 is one
    /// row height.
    /// </summary>
    static float Row(AbilityGrid g)
    {
        var e = g.GetComponentsInChildren<AbilityGridEntry>();
        return e[0].rectTrans.anchoredPosition.y - e[g.columns].rectTrans.anchoredPosition.y;
    }

    static void Wheel(float y, int frames)
    {
        Mouse.current.scroll.value = new Vector2(0f, y);
        // The finally clears the wheel even if a frame throws, so later frames and tests see no
        // scroll.
        try { Frames(frames); } finally { Mouse.current.scroll.value = Vector2.zero; }
    }

    [Fact]
    public void GridOfTwelveRowsShowsTenAndScrollsToTheSelection()
    {
        Game.NewLevel();
        // Sixty abilities in twelve rows make five columns.
        var grid = StandInScene.AbilityGrid(60);
        var viewport = grid.transform.Find("MitarelMod_GridViewport");
        var content = Content(grid);
        Assert.All(grid.GetComponentsInChildren<AbilityGridEntry>(), e => Assert.Same(content, e.transform.parent));
        Assert.Same(content, grid.selectionCircle.parent);
        float row = Row(grid);
        var pad = viewport.GetComponent<RectMask2D>().padding;
        // The height of 800, less the top and bottom padding, holds between ten and eleven rows.
        Assert.InRange((800f - pad.y - pad.w) / row, 10f, 11f);
        var thumb = (RectTransform)grid.transform.Find("MitarelMod_GridScrollbar/Thumb");
        Assert.NotNull(thumb.GetComponent<Image>());

        // One frame lets the grid lay itself out before the starting position is read.
        Frames(1);
        float top = content.anchoredPosition.y, thumbTop = thumb.anchoredPosition.y;
        grid.SelectedIcon = 49; // last visible row
        Frames(60);
        Assert.Equal(top, content.anchoredPosition.y, 2);
        grid.SelectedIcon = 57; // row 12
        Frames(60);
        // Index 57 is in row 12 at five per row. The content therefore moves up by the two rows
        // beyond the ten shown, and the thumb moves down.
        Assert.Equal(top + 2 * row, content.anchoredPosition.y, 2);
        Assert.True(thumb.anchoredPosition.y < thumbTop);
        Assert.True((grid.selectionCircle.anchoredPosition - grid.GetComponentsInChildren<AbilityGridEntry>()[57].rectTrans.anchoredPosition).magnitude < 0.1f);
        grid.SelectedIcon = 3;
        Frames(60);
        Assert.Equal(top, content.anchoredPosition.y, 2);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WheelScrollsForAKeyboardAndMousePlayerOnly(bool keyboardAndMouse)
    {
        Game.NewLevel();
        var grid = StandInScene.AbilityGrid(60, keyboardAndMouse);
        var content = Content(grid);
        Frames(1);
        float top = content.anchoredPosition.y, row = Row(grid);
        Wheel(-120f, 5); // down past the end: stops at the last row
        Frames(60);
        // Only a keyboard-and-mouse player scrolls, and twelve rows less ten visible gives the
        // limit of two rows.
        Assert.Equal(keyboardAndMouse ? top + 2 * row : top, content.anchoredPosition.y, 2);
        Wheel(120f, 1);
        Frames(60);
        Assert.Equal(keyboardAndMouse ? top + row : top, content.anchoredPosition.y, 2);
        // Scrolling moves the view but never the selection.
        Assert.Equal(0, grid.SelectedIcon);
    }

    [Theory]
    [InlineData(50)]
    [InlineData(7)]
    public void TenRowsOrFewerNeverScroll(int abilities)
    {
        Game.NewLevel();
        // At five per row, 50 entries fill ten rows and 7 fill two. That leaves no scrollbar, and
        // neither selecting the last entry nor the wheel moves the content.
        var grid = StandInScene.AbilityGrid(abilities);
        var content = Content(grid);
        Assert.NotNull(content.parent.GetComponent<RectMask2D>());
        Assert.Null(grid.transform.Find("MitarelMod_GridScrollbar"));
        Frames(1);
        float top = content.anchoredPosition.y;
        grid.SelectedIcon = abilities - 1;
        Wheel(-120f, 3);
        Frames(60);
        Assert.Equal(top, content.anchoredPosition.y, 2);
    }

    static int Live<T>() where T : Object => Object.FindObjectsOfType<T>().Length;

    [Fact]
    public void FreezeAndShatterPaintAnimateSoundAndClearTheIce()
    {
        var (shooter, ray, target) = Game.Duel();
        var rock = StandInScene.Rock(Game.V(-3, 3));
        // The volume expected below is 0.55 times the two values passed here.
        StandInScene.Audio(0.8f, 0.5f);
        PlayerLoopStandIn.Exceptions.Clear();
        AudioSource.PlayedStandIn.Clear();
        // One shot is aimed right at the target and one up at the rock above the shooter, which
        // gives two freezes in one tick.
        StandInScene.Fire(ray, shooter, Game.V(1, 0));
        StandInScene.Fire(ray, shooter, Game.V(0, 1));
        StandInScene.Tick();

        var ice = Object.FindObjectsOfType<IceBlock>();
        Assert.Equal(2, ice.Length);
        var glaze = rock.transform.Find("MitarelMod_IceGlaze").GetComponent<SpriteRenderer>();
        Assert.Same(rock.GetComponent<SpriteRenderer>().sprite, glaze.sprite);
        Assert.True(Live<ColdAura>() >= 2 && Live<Debris>() > 0);
        var body = ice[0].transform.Find("Body");
        var block = body.Find("Block").GetComponent<SpriteRenderer>();
        var fresh = block.sprite;
        // This records the block body's height now, so the test can check that it grows over the
        // next tick while the sprite stays the same.
        float grown = body.localScale.y;
        StandInScene.Tick();
        Assert.True(body.localScale.y > grown);
        Assert.Same(fresh, block.sprite);
        var px = fresh.texture;
        // Two opposite corners are clear, and between half and 95% of the pixels are mostly
        // opaque.
        Assert.Equal(0f, px.GetPixel(px.width - 1, 0).a);
        Assert.Equal(0f, px.GetPixel(0, px.height - 1).a);
        Assert.InRange(px.GetPixels().Count(c => c.a > 0.5f) / (float)(px.width * px.height), 0.5f, 0.95f);

        var (src, clip, volume, pitch) = AudioSource.PlayedStandIn[0];
        Assert.StartsWith("MitarelIceFreeze", clip.name);
        // The expected volume is 0.55 × 0.8 × 0.5 = 0.22.
        Assert.Equal(0.55f * 0.8f * 0.5f, volume, 4);
        Assert.InRange(pitch, 0.93f, 1.07f);
        var samples = new float[clip.samples];
        clip.GetData(samples, 0);
        // The clip's peak sample lies between 0.89 and 0.901.
        Assert.InRange(samples.Max(System.Math.Abs), 0.89f, 0.901f);
        // The object playing the sound carries ten AudioSources.
        Assert.Equal(10, src.GetComponents<AudioSource>().Length);

        // After 160 more ticks, the block's sprite and its pixels have both changed.
        StandInScene.Tick(160);
        Assert.NotEqual(fresh, block.sprite);
        Assert.NotEqual(fresh.texture.GetPixels(), block.sprite.texture.GetPixels());
        // At 182 ticks after the shots the player is free, and only the rock's block is left.
        StandInScene.Tick(20);
        Assert.False(FreezeManager.IsFrozen(target));
        Assert.Equal(1, Live<IceBlock>());
        var shatter = AudioSource.PlayedStandIn.Last(p => p.clip.name.StartsWith("MitarelIceShatter"));
        // The shatter plays on a different AudioSource that belongs to the same object as the
        // freeze sound.
        Assert.NotSame(src, shatter.source);
        Assert.Same(src.gameObject, shatter.source.gameObject);
        StandInScene.Tick(120);
        // Unity's == null is true for a destroyed glaze, and by 302 ticks the rock's ice is gone
        // too.
        Assert.True(glaze == null && Live<IceBlock>() == 0);
        StandInScene.Tick(120);
        Assert.Equal(0, Live<Debris>() + Live<ColdAura>());
        // No frame threw during the whole run.
        Assert.Empty(PlayerLoopStandIn.Exceptions);
    }

    static int Played(string kind) => AudioSource.PlayedStandIn.Count(p => p.clip.name.StartsWith("MitarelIce" + kind));

    [Fact]
    public void EachSoundKindWaitsItsOwnMinimumGap()
    {
        var (shooter, ray, target) = Game.Duel();
        var jump = PlayerHandler.Get().GetPlayer(2).StandInInputs;
        AudioSource.PlayedStandIn.Clear();
        StandInScene.Fire(ray, shooter, Game.V(1, 0));
        StandInScene.Fire(ray, shooter, Game.V(1, 0)); // a second layer at once: its freeze sound waits
        Assert.Equal(1, Played("Freeze"));
        int[] heard = new int[3];
        for (int press = 0; press < 3; press++) // a press every other frame: 0, 1/30 s, 1/15 s
        {
            jump.jumpButton_IS_DOWN = true;
            StandInScene.Tick();
            // Presses come two ticks apart. The second press, 2 ticks after the first, is silent,
            // and the third, 4 ticks after the first, plays. So the crack gap is more than 2 ticks
            // and at most 4.
            heard[press] = Played("Crack");
            jump.jumpButton_IS_DOWN = false;
            StandInScene.Tick();
        }
        var frozen = FreezeManager.Entries.OfType<FrozenPlayer>().Single();
        // The two shots made two layers, and all three presses were counted.
        Assert.Equal((2, 3), (frozen.IceLayers, frozen.MashCount));
        Assert.Equal(new[] { 1, 1, 2 }, heard); // the first plays right after the freeze: the gap is per kind
    }
}
