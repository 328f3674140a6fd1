using UnityEngine;
using Xunit;

public class StructureGuardTests
{
    /// <summary>A built wall piece at the given spot.</summary>
    static WearNTear Wall(Vector3 at)
    {
        var wall = new GameObject("Wall", typeof(Piece), typeof(WearNTear)).GetComponent<WearNTear>();
        wall.transform.position = at;
        return wall;
    }

    /// <summary>A tame that follows the player by the command-all key.</summary>
    static Character Follower(Player player)
    {
        var tame = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.CommandAll();
        Assert.Same(player.gameObject, Scene.FollowTarget(tame));
        return tame;
    }

    /// <summary>A follower's hit on a built wall is held off; the player's hit goes through.</summary>
    [Fact]
    public void TameHitOnWallIsHeldOffPlayerHitGoesThrough()
    {
        var player = Scene.Fresh();
        var wolf = Follower(player);
        var wall = Wall(new Vector3(8, 0, 0));

        wall.Damage(new HitData { m_damage = 30f, m_attacker = wolf });
        Assert.Equal(100f, wall.m_health);
        wall.Damage(new HitData { m_damage = 30f, m_attacker = player });

        Assert.Equal(70f, wall.m_health);
    }

    /// <summary>A tame's hit on a Destructible is held off only when it is a built piece.</summary>
    [Theory]
    [InlineData(true, 10f)]
    [InlineData(false, 0f)]
    public void TameHitOnDestructibleIsHeldOffOnlyForPieces(bool built, float health)
    {
        var player = Scene.Fresh();
        var wolf = Follower(player);
        var go = built ? new GameObject("Fence", typeof(Piece), typeof(Destructible)) : new GameObject("Rock", typeof(Destructible));
        var target = go.GetComponent<Destructible>();

        target.Damage(new HitData { m_damage = 10f, m_attacker = wolf });

        Assert.Equal(health, target.m_health);
    }

    /// <summary>A tame's hit on a wall goes through with TamesIgnoreStructures or the mod off.</summary>
    [Theory]
    [InlineData("TamesIgnoreStructures")]
    [InlineData("Enabled")]
    public void TameHitOnWallGoesThroughWhenSwitchedOff(string key)
    {
        var player = Scene.Fresh();
        var wolf = Follower(player);
        var wall = Wall(new Vector3(8, 0, 0));
        Scene.Set(key, false);

        wall.Damage(new HitData { m_damage = 30f, m_attacker = wolf });

        Assert.Equal(70f, wall.m_health);
    }

    /// <summary>A wild creature's hit on a wall goes through.</summary>
    [Fact]
    public void WildHitOnWallGoesThrough()
    {
        Scene.Fresh();
        var wall = Wall(new Vector3(8, 0, 0));
        var boar = new GameObject("Boar", typeof(ZNetView)).AddComponent<Character>();

        wall.Damage(new HitData { m_damage = 30f, m_attacker = boar });

        Assert.Equal(70f, wall.m_health);
    }

    /// <summary>A creature that went for a wall while wild drops it once tamed, unless TamesIgnoreStructures is off.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NewlyTamedCreatureDropsItsWallTarget(bool ignore)
    {
        Scene.Fresh();
        Scene.Set("TamesIgnoreStructures", ignore);
        var wall = Wall(new Vector3(50, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(40, 0, 0));
        boar.SetTamed(false);
        Scene.Run(2);
        float before = boar.transform.position.x;
        Assert.True(before > 40f);

        boar.SetTamed(true);
        Scene.Run(20);

        Assert.Equal(ignore, boar.transform.position.x - before < 0.5f);
    }
}
