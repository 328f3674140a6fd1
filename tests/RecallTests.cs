using UnityEngine;
using Xunit;

public class RecallTests
{
    static bool Snapped(Character c) { return c.GetComponent<ZNetView>().GetZDO().GetBool("TC_Snap"); }

    /// <summary>A follower far behind is brought to the player about a second after a portal trip.</summary>
    [Fact]
    public void PortalTeleportRecallsAFollower()
    {
        var player = Scene.Fresh();
        Scene.Set("TeleportEnabled", false); // only the recall may move it, not the follow teleport
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.CommandAll();
        var dest = new Vector3(1000, 0, 0);

        Assert.True(player.TeleportTo(dest, Quaternion.identity, true));
        Scene.Run(40);

        Assert.True(Vector3.Distance(wolf.transform.position, dest) < 5f);
    }

    /// <summary>A tame told to stay is left where it is and not marked for the recall.</summary>
    [Fact]
    public void PortalRecallLeavesAStayingTame()
    {
        var player = Scene.Fresh();
        Scene.Set("TeleportEnabled", false);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(-4, 0, 0));
        Scene.CommandAll();
        Scene.Tap(boar, player);
        Assert.Null(Scene.FollowTarget(boar));
        var dest = new Vector3(1000, 0, 0);

        player.TeleportTo(dest, Quaternion.identity, true);
        Scene.Run(40);

        Assert.True(Vector3.Distance(wolf.transform.position, dest) < 5f);
        Assert.True(Vector3.Distance(boar.transform.position, new Vector3(-4, 0, 0)) < 1f);
        Assert.False(Snapped(boar));
    }

    /// <summary>After death and respawn followers come to the spawn point only while RecallOnDeath is on.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RespawnAfterDeathRecallsFollowersWithRecallOnDeath(bool recallOnDeath)
    {
        var player = Scene.Fresh();
        Scene.Set("TeleportEnabled", false);
        Scene.Set("RecallOnDeath", recallOnDeath);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.CommandAll();
        player.Damage(new HitData { m_damage = 1000f });
        Assert.True(player.IsDead());
        Scene.Run(20);
        var spawn = new Vector3(-300, 0, 0);

        player.transform.position = spawn;
        player.OnSpawned();
        Scene.Run(80);

        Assert.Equal(recallOnDeath, Vector3.Distance(wolf.transform.position, spawn) < 5f);
    }

    /// <summary>A spawn that follows no death (such as joining the world) recalls nobody.</summary>
    [Fact]
    public void SpawnWithoutDeathDoesNotRecall()
    {
        var player = Scene.Fresh();
        Scene.Set("TeleportEnabled", false);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.CommandAll();
        var spawn = new Vector3(-300, 0, 0);

        player.transform.position = spawn;
        player.OnSpawned();
        Scene.Run(80);

        Assert.True(Vector3.Distance(wolf.transform.position, spawn) > 250f);
        Assert.False(Snapped(wolf));
    }

    /// <summary>Tames named in DungeonExcluded (trimmed, any case) stay outside when the player enters a dungeon.</summary>
    [Theory]
    [InlineData("Lox", "Lox", false)]
    [InlineData(" boar , WOLF ", "Wolf", false)]
    [InlineData(",,Lox", "Wolf", true)]
    public void DungeonExcludedNamesStayOutside(string excluded, string name, bool follows)
    {
        var player = Scene.Fresh();
        Scene.Set("DungeonExcluded", excluded);
        new GameObject("Prefabs", typeof(ZNetScene)).GetComponent<ZNetScene>().m_prefabs.Add(new GameObject(name));
        var tame = Scene.Tame(name, new Vector3(4, 0, 0));
        Scene.CommandAll();
        var dungeon = new Vector3(0, 5000, 0);

        player.TeleportTo(dungeon, Quaternion.identity, true);
        Scene.Run(80); // past the recall and the hold after arrival

        Assert.Equal(follows, Vector3.Distance(tame.transform.position, dungeon) < 5f);
        Assert.Equal(follows, tame.transform.position.y > 4000f);
        if (!follows) Assert.False(Snapped(tame));
    }
}
