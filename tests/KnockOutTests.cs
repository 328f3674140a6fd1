using UnityEngine;
using Xunit;

public class KnockOutTests
{
    /// <summary>A tame far from any player (no speed-up), with regeneration off so health stays exact.</summary>
    static Character Setup()
    {
        Scene.Fresh();
        Scene.Set("RegenEnabled", false);
        return Scene.Tame("Wolf", new Vector3(40, 0, 0));
    }

    static void Hit(Character c, float damage, Character attacker = null)
    {
        c.Damage(new HitData { m_damage = damage, m_attacker = attacker });
    }

    static float DownLeft(Character c) { return c.GetComponent<ZNetView>().GetZDO().GetFloat("TC_DownLeft"); }

    static string Hover(Character c) { return c.GetComponent<Tameable>().GetHoverText(); }

    static Player HoldKnife(Player p, string name, string prefab = null)
    {
        p.m_rightItem = new ItemDrop.ItemData();
        p.m_rightItem.m_shared.m_name = name;
        if (prefab != null) p.m_rightItem.m_dropPrefab = new GameObject(prefab);
        return p;
    }

    /// <summary>A lethal hit knocks the tame out for DownedSeconds; then it wakes with RecoverHealthPct health.</summary>
    [Fact]
    public void LethalHitKnocksOutAndTheTameRecoversAfterTheTimer()
    {
        var wolf = Setup();
        Scene.Set("DownedSeconds", 10f);
        Scene.Set("RecoverHealthPct", 50f);
        Scene.Run(5);

        Hit(wolf, 1000);
        Assert.Equal(10f, DownLeft(wolf), 1);
        Engine.Frame();

        Assert.False(wolf == null);
        Assert.Equal(1f, wolf.GetHealth());
        Scene.Run(180);
        Assert.True(DownLeft(wolf) > 0f);
        Assert.Equal(1f, wolf.GetHealth());

        Scene.Run(30);
        Assert.Equal(0f, DownLeft(wolf));
        Assert.Equal(50f, wolf.GetHealth());
    }

    /// <summary>Each star shortens the knock-out by DownedStarReduction, never below 30 % of DownedSeconds.</summary>
    [Theory]
    [InlineData(1, 0.2f, 100f)]
    [InlineData(2, 0.2f, 80f)]
    [InlineData(3, 0.2f, 60f)]
    [InlineData(3, 0.4f, 30f)]
    public void StarsShortenTheKnockOut(int level, float reduction, float expected)
    {
        var wolf = Setup();
        Scene.Set("DownedSeconds", 100f);
        Scene.Set("DownedStarReduction", reduction);
        wolf.SetLevel(level);

        Hit(wolf, 1000);

        Assert.Equal(expected, DownLeft(wolf), 2);
    }

    /// <summary>The hover text shows the remaining knock-out time counting down and drops it after waking.</summary>
    [Fact]
    public void HoverShowsTheCountdown()
    {
        var wolf = Setup();
        Scene.Set("DownedSeconds", 61f);
        Assert.DoesNotContain("Knocked out", Hover(wolf));

        Hit(wolf, 1000);
        Assert.Contains("Knocked out: 1:01", Hover(wolf));
        Scene.Run(410);
        Assert.Contains("Knocked out: 0:41", Hover(wolf));

        Scene.Run(850);
        Assert.DoesNotContain("Knocked out", Hover(wolf));
    }

    /// <summary>After waking the tame takes no damage for RecoverProtectSeconds, then it does again.</summary>
    [Fact]
    public void RecoveredTameIsProtectedForRecoverProtectSeconds()
    {
        var wolf = Setup();
        Scene.Set("DownedSeconds", 5f);
        Scene.Set("RecoverProtectSeconds", 4f);
        Hit(wolf, 1000);
        Hit(wolf, 10);
        Assert.Equal(1f, wolf.GetHealth());
        Scene.Run(110);
        Assert.Equal(30f, wolf.GetHealth());

        Hit(wolf, 1000);
        Assert.Equal(30f, wolf.GetHealth());
        Assert.Equal(0f, DownLeft(wolf));

        Scene.Run(80);
        Hit(wolf, 10);
        Assert.Equal(20f, wolf.GetHealth());
    }

    /// <summary>A tame dies when neither Immortal nor OnlyButcherKnifeKills protects it.</summary>
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void ProtectionSettingsDecideDeath(bool immortal, bool butcherOnly, bool dies)
    {
        var wolf = Setup();
        Scene.Set("Immortal", immortal);
        Scene.Set("OnlyButcherKnifeKills", butcherOnly);

        Hit(wolf, 1000);
        Engine.Frame();

        Assert.Equal(dies, wolf == null);
        if (!dies) Assert.True(DownLeft(wolf) > 0f);
    }

    /// <summary>A knocked-out tame stands up at once when both protections are switched off.</summary>
    [Fact]
    public void DownedTameWakesWhenProtectionIsSwitchedOff()
    {
        var wolf = Setup();
        Hit(wolf, 1000);
        Scene.Run(20);
        Assert.True(DownLeft(wolf) > 0f);

        Scene.Set("Immortal", false);
        Scene.Set("OnlyButcherKnifeKills", false);
        Scene.Run(20);

        Assert.Equal(0f, DownLeft(wolf));
        Assert.Equal(30f, wolf.GetHealth());
    }

    /// <summary>Only the local player's hit with the butcher knife (by item name or drop prefab) kills a tame.</summary>
    [Theory]
    [InlineData("$item_knife_butcher", null, true, true, true)]
    [InlineData("$item_other", "KnifeButcher", true, true, true)]
    [InlineData("$item_knife_flint", "KnifeFlint", true, true, false)]
    [InlineData("$item_knife_butcher", null, false, true, false)]
    [InlineData("$item_knife_butcher", null, true, false, false)]
    public void ButcherKnifeKills(string item, string prefab, bool byPlayer, bool butcherOnly, bool dies)
    {
        var wolf = Setup();
        var player = HoldKnife(Player.m_localPlayer, item, prefab);
        Scene.Set("OnlyButcherKnifeKills", butcherOnly);
        var other = new GameObject("Other", typeof(ZNetView)).AddComponent<Humanoid>();

        Hit(wolf, 1000, byPlayer ? player : other);
        Engine.Frame();

        Assert.Equal(dies, wolf == null);
    }

    /// <summary>A knocked-out tame is finished off by a butcher knife hit.</summary>
    [Fact]
    public void ButcherKnifeFinishesADownedTame()
    {
        var wolf = Setup();
        var player = HoldKnife(Player.m_localPlayer, "$item_knife_butcher");
        Hit(wolf, 1000);
        Scene.Run(5);
        Assert.False(wolf == null);

        Hit(wolf, 5, player);
        Engine.Frame();

        Assert.True(wolf == null);
    }
}
