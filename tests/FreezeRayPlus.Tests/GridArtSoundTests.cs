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
    static float Row(AbilityGrid g)
    {
        var e = g.GetComponentsInChildren<AbilityGridEntry>();
        return e[0].rectTrans.anchoredPosition.y - e[g.columns].rectTrans.anchoredPosition.y;
    }

    static void Wheel(float y, int frames)
    {
        Mouse.current.scroll.value = new Vector2(0f, y);
        try { Frames(frames); } finally { Mouse.current.scroll.value = Vector2.zero; }
    }

    [Fact]
    public void GridOfTwelveRowsShowsTenAndScrollsToTheSelection()
    {
        Game.NewLevel();
        var grid = StandInScene.AbilityGrid(60);
        var viewport = grid.transform.Find("MitarelMod_GridViewport");
        var content = Content(grid);
        Assert.All(grid.GetComponentsInChildren<AbilityGridEntry>(), e => Assert.Same(content, e.transform.parent));
        Assert.Same(content, grid.selectionCircle.parent);
        float row = Row(grid);
        var pad = viewport.GetComponent<RectMask2D>().padding;
        Assert.InRange((800f - pad.y - pad.w) / row, 10f, 11f);
        var thumb = (RectTransform)grid.transform.Find("MitarelMod_GridScrollbar/Thumb");
        Assert.NotNull(thumb.GetComponent<Image>());

        Frames(1);
        float top = content.anchoredPosition.y, thumbTop = thumb.anchoredPosition.y;
        grid.SelectedIcon = 49; // last visible row
        Frames(60);
        Assert.Equal(top, content.anchoredPosition.y, 2);
        grid.SelectedIcon = 57; // row 12
        Frames(60);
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
        Assert.Equal(keyboardAndMouse ? top + 2 * row : top, content.anchoredPosition.y, 2);
        Wheel(120f, 1);
        Frames(60);
        Assert.Equal(keyboardAndMouse ? top + row : top, content.anchoredPosition.y, 2);
        Assert.Equal(0, grid.SelectedIcon);
    }

    [Theory]
    [InlineData(50)]
    [InlineData(7)]
    public void TenRowsOrFewerNeverScroll(int abilities)
    {
        Game.NewLevel();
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
}
