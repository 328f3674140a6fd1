using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class EnemyHudTests
{
    static readonly Color Blue = new Color(0.25f, 0.55f, 1f), Green = new Color(0.2f, 0.8f, 0.2f), Red = new Color(1f, 0.2f, 0.2f);
    /// <summary>A bar colour of the host's own, different from white.</summary>
    static readonly Color HostRed = new Color(0.8f, 0.1f, 0.1f);

    static EnemyHud.HudData Hud(Character c)
    {
        var huds = (IDictionary)typeof(EnemyHud).GetField("m_huds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EnemyHud.instance);
        return huds.Contains(c) ? (EnemyHud.HudData)huds[c] : null;
    }

    static Color Bar(Character c) { return Hud(c).m_healthFast.GetComponent<Image>().color; }

    /// <summary>The label shown under the bar, or null when none is shown.</summary>
    static Text Label(Character c) { return Hud(c).m_gui.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.gameObject.name == "TC_Label"); }

    /// <summary>Another player in the world whose own client has published the given colour index.</summary>
    static Player OtherPlayer(long id, int publishedColour)
    {
        var p = new GameObject("Other", typeof(ZNetView), typeof(Collider)).AddComponent<Player>();
        p.m_playerID = id;
        p.m_playerName = "Other";
        p.GetComponent<ZNetView>().GetZDO().Set("TC_BarColor", publishedColour);
        return p;
    }

    /// <summary>A tame that follows the local player gets its bar tinted in the player's chosen colour; others stay white.</summary>
    [Fact]
    public void FollowerBarIsTintedInTheLeadersColour()
    {
        var player = Scene.Fresh();
        Scene.Set("FollowerBarColorName", "Red");
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(-4, 0, 0));
        Scene.Run(5);
        Scene.Tap(wolf, player);
        Scene.Run(40);

        Assert.Equal(Red, Bar(wolf));
        Assert.Equal(Color.white, Bar(boar));
    }

    /// <summary>Switching FollowerBarEnabled off gives the bar back the colour the host gave it.</summary>
    [Fact]
    public void FollowerBarOffRestoresTheBarColour()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(10);
        Hud(wolf).m_healthFast.GetComponent<Image>().color = HostRed;
        Scene.Tap(wolf, player);
        Scene.Run(40);
        Assert.Equal(Blue, Bar(wolf));

        Scene.Set("FollowerBarEnabled", false);
        Scene.Run(20);

        Assert.Equal(HostRed, Bar(wolf));
    }

    /// <summary>When the leader leaves, its tame's bar gets the host's colour back and the label goes.</summary>
    [Fact]
    public void LeaderLeavingDropsTintAndLabel()
    {
        Scene.Fresh();
        var other = OtherPlayer(9, 8);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(10);
        Hud(wolf).m_healthFast.GetComponent<Image>().color = HostRed;
        Scene.Tap(wolf, other);
        Scene.Run(40);
        Assert.Equal(Green, Bar(wolf));

        Object.Destroy(other.gameObject);
        Scene.Run(40);

        Assert.Equal(HostRed, Bar(wolf));
        Assert.Null(Label(wolf));
    }

    /// <summary>The local player publishes its colour, and another player's tame shows the colour that player published.</summary>
    [Fact]
    public void EachPlayerPublishesItsColour()
    {
        var player = Scene.Fresh();
        Scene.Set("FollowerBarColorName", "Red");
        var other = OtherPlayer(9, 8);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(5);
        Scene.Tap(wolf, other);
        Scene.Run(60);

        Assert.Equal(12, player.GetComponent<ZNetView>().GetZDO().GetInt("TC_BarColor", -1));
        Assert.Equal(Green, Bar(wolf));
    }

    /// <summary>Two players on the same colour: one keeps it and the other gets a different one.</summary>
    [Fact]
    public void SameColourOfTwoPlayersIsResolved()
    {
        var player = Scene.Fresh();
        var other = OtherPlayer(9, 0);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(-4, 0, 0));
        Scene.Run(5);
        Scene.Tap(wolf, player);
        Scene.Tap(boar, other);
        Scene.Run(60);

        Assert.NotEqual(Color.white, Bar(wolf));
        Assert.NotEqual(Color.white, Bar(boar));
        Assert.NotEqual(Bar(wolf), Bar(boar));
        Assert.Contains(Blue, new[] { Bar(wolf), Bar(boar) });
    }

    /// <summary>A follower's bar has a label under it naming its leader; a tame that follows nobody has none.</summary>
    [Fact]
    public void LabelUnderTheBarNamesTheLeader()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(-4, 0, 0));
        Scene.Run(5);
        Scene.Tap(wolf, player);
        Scene.Run(40);

        var label = Label(wolf);
        Assert.Contains("Follows: Player", label.text);
        Assert.True(label.transform.position.y < Hud(wolf).m_healthFast.position.y);
        Assert.Null(Label(boar));
    }

    /// <summary>A knocked-out tame's label shows the knockout with its time left.</summary>
    [Fact]
    public void LabelShowsAKnockout()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(5);
        wolf.Damage(new HitData { m_damage = 1000f, m_attacker = player });
        Scene.Run(20);

        Assert.Matches("Knocked out \\d+:\\d\\d", Label(wolf).text);
    }

    /// <summary>Switching ShowHudLabel off hides a label already shown.</summary>
    [Fact]
    public void ShowHudLabelOffHidesTheLabel()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(5);
        Scene.Tap(wolf, player);
        Scene.Run(40);
        Assert.NotNull(Label(wolf));

        Scene.Set("ShowHudLabel", false);
        Scene.Run(20);

        Assert.Null(Label(wolf));
    }

    /// <summary>MaxTameHuds and TameHudDistance let only the nearest tame bars show; 0 switches a limit off.</summary>
    [Theory]
    [InlineData(2, 30f, "3 6")]
    [InlineData(0, 10f, "3 6 9")]
    [InlineData(3, 0f, "3 6 9")]
    public void OnlyTheNearestTameBarsShow(int max, float distance, string shown)
    {
        Scene.Fresh();
        Scene.Set("MaxTameHuds", max);
        Scene.Set("TameHudDistance", distance);
        var tames = new[] { 12, 3, 25, 9, 6 }.Select(x => Scene.Tame("T" + x, new Vector3(x, 0, 0), false)).ToList();
        Scene.Run(20);

        Assert.Equal(shown, string.Join(" ", tames.Where(t => Hud(t) != null).Select(t => t.transform.position.x).OrderBy(x => x)));
    }

    /// <summary>A bar already shown stays 4 m past TameHudDistance and two places past MaxTameHuds.</summary>
    [Fact]
    public void ShownBarsKeepSomeSlack()
    {
        Scene.Fresh();
        Scene.Set("MaxTameHuds", 0);
        Scene.Set("TameHudDistance", 10f);
        var tames = new[] { 2, 4, 6, 8 }.Select(x => Scene.Tame("T" + x, new Vector3(x, 0, 0), false)).ToList();
        Scene.Run(20);

        tames[3].transform.position = new Vector3(13, 0, 0);
        Scene.Run(20);
        Assert.NotNull(Hud(tames[3]));
        tames[3].transform.position = new Vector3(15, 0, 0);
        Scene.Run(20);
        Assert.Null(Hud(tames[3]));

        tames[3].transform.position = new Vector3(8, 0, 0);
        Scene.Run(20);
        Scene.Set("MaxTameHuds", 1);
        Scene.Run(20);
        Assert.Equal(new[] { true, true, true, false }, tames.Select(t => Hud(t) != null));
    }
}
