using System.Linq;
using UnityEngine;
using Xunit;

public class FollowerCountTests
{
    static Rect[] Labels(string text)
    {
        return GUI.Drawn.Where(d => d.Text == text).Select(d => d.Rect).ToArray();
    }

    /// <summary>Draws "N tame(s) following you" with a 1 px shadow at the default Top Left anchor and keeps the count current.</summary>
    [Fact]
    public void DrawsTheFollowerCountTopLeft()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(-4, 0, 0));
        Scene.Tap(wolf, player);
        Scene.Tap(boar, player);
        Scene.Run(10);

        Rect[] r = Labels("2 tame(s) following you");
        Assert.Equal(2, r.Length);
        Assert.Equal((16.0, 109.0), ((double)r[0].x, (double)r[0].y));
        Assert.Equal((15.0, 108.0), ((double)r[1].x, (double)r[1].y));

        Scene.Run(20);
        Scene.Tap(boar, player);
        Scene.Run(10);
        Assert.Empty(Labels("2 tame(s) following you"));
        Assert.Equal(2, Labels("1 tame(s) following you").Length);
    }

    /// <summary>The label sits at FollowerCountX/Y from the chosen anchor, scaled by the screen height, with its font size floored at 8.</summary>
    [Theory]
    [InlineData("Top Right", 1920, 1080, 15f, 108f, 1680.2, 108.0)]
    [InlineData("Bottom Center", 1920, 1080, 15f, 108f, 862.6, 950.8)]
    [InlineData("Bottom Left", 1920, 1080, -30f, 0f, -30.0, 1058.8)]
    [InlineData("Bottom Right", 1920, 1200, 15f, 108f, 1650.9, 1056.4)]
    [InlineData("Bottom Right", 640, 360, 15f, 108f, 520.6, 312.4)]
    public void PlacesTheLabelAtTheAnchor(string anchor, int width, int height, float x, float y, double expectX, double expectY)
    {
        var player = Scene.Fresh();
        Scene.Set("FollowerCountAnchor", anchor);
        Scene.Set("FollowerCountX", x);
        Scene.Set("FollowerCountY", y);
        Scene.Tap(Scene.Tame("Wolf", new Vector3(4, 0, 0)), player);
        try
        {
            Screen.width = width; Screen.height = height;
            Scene.Run(10);

            Rect r = Labels("1 tame(s) following you").Last();
            Assert.Equal(expectX, r.x, 1);
            Assert.Equal(expectY, r.y, 1);
        }
        finally { Screen.width = 1920; Screen.height = 1080; }
    }

    /// <summary>Nothing is drawn while no tame follows the player, even with a tame nearby.</summary>
    [Fact]
    public void NothingWithoutAFollower()
    {
        Scene.Fresh();
        Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(10);

        Assert.Empty(GUI.Drawn);
    }

    /// <summary>A hidden HUD (inactive root or no HUD), an open inventory, ShowFollowerCount or Enabled off hide the label; it comes back after.</summary>
    [Theory]
    [InlineData("hud root")]
    [InlineData("no hud")]
    [InlineData("inventory")]
    [InlineData("ShowFollowerCount")]
    [InlineData("Enabled")]
    public void HiddenWhenTheHudIsHiddenOrItIsSwitchedOff(string reason)
    {
        var player = Scene.Fresh();
        Scene.Tap(Scene.Tame("Wolf", new Vector3(4, 0, 0)), player);
        Scene.Run(10);
        Assert.Equal(2, Labels("1 tame(s) following you").Length);
        GameObject hudRoot = Hud.instance.GetComponentsInChildren<Transform>(true)
            .Select(t => t.gameObject).First(g => g.name == "HudRoot");

        if (reason == "hud root") hudRoot.SetActive(false);
        else if (reason == "no hud") Object.Destroy(Hud.instance);
        else if (reason == "inventory") InventoryGui.instance.m_open = true;
        else Scene.Set(reason, false);
        Scene.Run(10);
        Assert.Empty(GUI.Drawn);

        if (reason == "no hud") return;
        hudRoot.SetActive(true);
        InventoryGui.instance.m_open = false;
        if (reason.StartsWith("Show") || reason == "Enabled") Scene.Set(reason, true);
        Scene.Run(10);
        Assert.Equal(2, Labels("1 tame(s) following you").Length);
    }
}
