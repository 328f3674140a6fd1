using UnityEngine;
using Xunit;

public class XpTests
{
    static float Xp(Character c) { return c.GetComponent<ZNetView>().GetZDO().GetFloat("TC_Xp"); }

    /// <summary>Two tames follow the player by the command-all key; a third, far off, follows by a tap; a fourth, nearby, follows nobody.</summary>
    static Character[] Followers(Player player)
    {
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(-4, 0, 0));
        var lox = Scene.Tame("Lox", new Vector3(0, 0, 38));
        var cat = Scene.Tame("Cat", new Vector3(0, 0, -4), false);
        Scene.CommandAll();
        Scene.Tap(lox, player);
        return new[] { wolf, boar, lox, cat };
    }

    static Character Victim(float health, int level = 1, bool boss = false)
    {
        var go = new GameObject("Troll", typeof(ZNetView));
        go.transform.position = new Vector3(6, 0, 0);
        var troll = go.AddComponent<Character>();
        troll.m_health = health;
        troll.m_boss = boss;
        troll.SetLevel(level);
        return troll;
    }

    /// <summary>The killer gets the victim's health as XP, the owner's other tames within XpShareRadius get the XpShare part; a player's kill gives each the share.</summary>
    [Theory]
    [InlineData(true, 100f, 25f)]
    [InlineData(false, 25f, 25f)]
    public void KillGivesXpSharedWithNearbyTamesOfTheOwner(bool tameKills, float killerXp, float sharedXp)
    {
        var player = Scene.Fresh();
        var tames = Followers(player);
        var troll = Victim(100f);

        troll.Damage(new HitData { m_damage = 1000f, m_attacker = tameKills ? tames[0] : player });
        Engine.Frame();

        Assert.Equal(killerXp, Xp(tames[0]));
        Assert.Equal(sharedXp, Xp(tames[1]));
        Assert.Equal(0f, Xp(tames[2]));
        Assert.Equal(0f, Xp(tames[3]));
    }

    /// <summary>Level and boss raise the XP; none under MinVictimHp, with StarsEnabled off or for an untamed killer.</summary>
    [Theory]
    [InlineData(100f, 2, true, true, true, 260f)]
    [InlineData(15f, 1, false, true, true, 0f)]
    [InlineData(100f, 1, false, false, true, 0f)]
    [InlineData(100f, 1, false, true, false, 0f)]
    public void XpFollowsTheVictimAndTheRules(float health, int level, bool boss, bool starsEnabled, bool killerTamed, float xp)
    {
        var player = Scene.Fresh();
        Scene.Set("StarsEnabled", starsEnabled);
        var tames = Followers(player);
        tames[0].SetTamed(killerTamed);
        var troll = Victim(health, level, boss);

        troll.Damage(new HitData { m_damage = 1000f, m_attacker = tames[0] });
        Engine.Frame();

        Assert.Equal(xp, Xp(tames[0]));
    }

    /// <summary>XpStar1 and XpStar2 raise the level and restore full health, MaxStars caps it, MaxStars 0 gives no XP.</summary>
    [Theory]
    [InlineData(90f, 35000f, 2, 2)]
    [InlineData(50f, 90f, 2, 3)]
    [InlineData(50f, 90f, 1, 2)]
    [InlineData(50f, 90f, 0, 1)]
    [InlineData(150f, 35000f, 2, 1)]
    public void XpThresholdsRaiseTheLevelUpToMaxStars(float star1, float star2, int maxStars, int level)
    {
        var player = Scene.Fresh();
        Scene.Set("XpStar1", star1);
        Scene.Set("XpStar2", star2);
        Scene.Set("MaxStars", maxStars);
        var wolf = Followers(player)[0];
        wolf.SetHealth(40f);
        var troll = Victim(100f);

        troll.Damage(new HitData { m_damage = 1000f, m_attacker = wolf });
        Engine.Frame();

        Assert.Equal(level, wolf.GetLevel());
        if (level > 1) Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());
    }
}
