using UnityEngine;
using Xunit;

public class FollowingTests
{
    static float Flat(Character c, Player p)
    {
        Vector3 d = c.transform.position - p.transform.position;
        d.y = 0f;
        return d.magnitude;
    }

    /// <summary>A follower walks up to the player and stops at FollowStopDistance plus half its body, not at the host's own 3 m.</summary>
    [Fact]
    public void FollowerStopsAtTheStopDistance()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Follower(player, new Vector3(12, 0, 0));

        Scene.Run(80);

        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
        Assert.InRange(Flat(wolf, player), 4.6f, 4.9f);
    }

    /// <summary>The stop distance counts only horizontal distance and shrinks to 0.6 times when the leader is in a dungeon (above 3000 m).</summary>
    [Theory]
    [InlineData(4f, 0f, 4.5f, 4.9f)]
    [InlineData(3001f, 3001f, 8f, 5.04f)]
    public void StopDistanceIsFlatAndScaledInDungeons(float playerY, float wolfY, float stopSetting, float stop)
    {
        var player = Scene.Fresh();
        Scene.Set("FollowStopDistance", stopSetting);
        player.transform.position = new Vector3(0, playerY, 0);
        var wolf = Scene.Follower(player, new Vector3(12, wolfY, 0));

        Scene.Run(80);

        Assert.InRange(Flat(wolf, player), stop - 0.3f, stop);
    }

    /// <summary>A waiting follower stays put until the player is past FollowResumeDistance (at least 1.5 m over the stop distance), then walks after him.</summary>
    [Theory]
    [InlineData(4.5f, 10f, 10.2f, 10.6f)]
    [InlineData(8f, 4f, 9.7f, 10.1f)]
    public void WaitingFollowerResumesOnlyPastTheResumeDistance(float stopSetting, float resumeSetting, float stays, float walks)
    {
        var player = Scene.Fresh();
        Scene.Set("FollowStopDistance", stopSetting);
        Scene.Set("FollowResumeDistance", resumeSetting);
        var wolf = Scene.Follower(player, new Vector3(14, 0, 0));
        Scene.Run(80);
        Vector3 waiting = wolf.transform.position;

        player.transform.position = waiting - new Vector3(stays, 0, 0);
        Scene.Run(20);
        Assert.Equal(waiting, wolf.transform.position);

        player.transform.position = waiting - new Vector3(walks, 0, 0);
        Scene.Run(20);
        Assert.InRange(Flat(wolf, player), stopSetting, walks - 1f);
    }

    /// <summary>The hold is left to the host when the plug-in is off or the creature is not tame (a peaceful one): it walks in to the host's 3 m.</summary>
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void NoHoldWhenDisabledOrUntamed(bool enabled, bool tamed)
    {
        var player = Scene.Fresh();
        Scene.Set("Enabled", enabled);
        var wolf = Scene.Tame("Wolf", new Vector3(12, 0, 0));
        wolf.SetTamed(tamed);
        wolf.m_faction = Character.Faction.AnimalsVeg;
        wolf.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);

        Scene.Run(80);

        Assert.InRange(Flat(wolf, player), 2.7f, 3f);
    }
}
