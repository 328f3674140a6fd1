using UnityEngine;
using Xunit;

public class TeleportTests
{
    // Plays frames until the tame is within 10 m of the player (a walk could not get it there in
    // one frame); false if it never is.
    static bool ArrivesNear(Character c, Player p, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Engine.Frame();
            if (Vector3.Distance(c.transform.position, p.transform.position) < 10f) return true;
        }
        return false;
    }

    /// <summary>A follower farther than TeleportDistance is set BehindDistance behind the way the player faces.</summary>
    [Theory]
    [InlineData(0f, 3f, 0f, -3f)]
    [InlineData(90f, 6f, -6f, 0f)]
    public void FarFollowerIsPlacedBehindTheLeader(float yaw, float behind, float x, float z)
    {
        var player = Scene.Fresh();
        Scene.Set("BehindDistance", behind);
        player.transform.rotation = Quaternion.Euler(0, yaw, 0);
        var wolf = Scene.Follower(player, new Vector3(50, 0, 50));

        Assert.True(ArrivesNear(wolf, player, 20));

        Assert.Equal(new Vector3(x, 0.15f, z), wolf.transform.position);
    }

    /// <summary>Only a follower beyond TeleportDistance is teleported at once, and none while TeleportEnabled is off.</summary>
    [Theory]
    [InlineData(40f, true, false)]
    [InlineData(20f, true, true)]
    [InlineData(20f, false, false)]
    public void TeleportNeedsTheDistanceAndTheSwitch(float limit, bool enabled, bool teleported)
    {
        var player = Scene.Fresh();
        Scene.Set("TeleportDistance", limit);
        Scene.Set("TeleportEnabled", enabled);
        var wolf = Scene.Follower(player, new Vector3(30, 0, 0));

        Assert.Equal(teleported, ArrivesNear(wolf, player, 20));
    }

    /// <summary>A follower held more than 15 m away (but within TeleportDistance) is teleported once StuckSeconds have run out.</summary>
    [Fact]
    public void FollowerStuckFarAwayIsTeleportedAfterStuckSeconds()
    {
        var player = Scene.Fresh();
        Scene.Set("StuckSeconds", 5f);
        var wolf = Scene.Follower(player, new Vector3(20, 0, 0));
        wolf.m_speed = 0f;

        Assert.False(ArrivesNear(wolf, player, 70));
        Assert.True(ArrivesNear(wolf, player, 70));
    }

    /// <summary>A follower that cannot move is teleported by the stuck escalation after about 6.5 s, but only beyond NoTeleportNear.</summary>
    [Theory]
    [InlineData(25f, true)]
    [InlineData(40f, false)]
    public void StuckEscalationTeleportsOnlyBeyondNoTeleportNear(float noTeleportNear, bool teleported)
    {
        var player = Scene.Fresh();
        Scene.Set("StuckSeconds", 60f);
        Scene.Set("NoTeleportNear", noTeleportNear);
        var wolf = Scene.Follower(player, new Vector3(30, 0, 0));
        wolf.m_speed = 0f;

        Assert.False(ArrivesNear(wolf, player, 100));
        Assert.Equal(teleported, ArrivesNear(wolf, player, 80));
    }

    /// <summary>A follower fighting a wild creature is only teleported when the player is beyond CombatTeleportDistance.</summary>
    [Theory]
    [InlineData(90f, false)]
    [InlineData(45f, true)]
    public void FightingFollowerStaysUnderCombatTeleportDistance(float combatDistance, bool teleported)
    {
        var player = Scene.Fresh();
        Scene.Set("PassiveUntilProvoked", false);
        Scene.Set("CombatTeleportDistance", combatDistance);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var troll = new GameObject("Troll", typeof(ZNetView)).AddComponent<Character>();
        troll.m_health = 10000f;
        troll.transform.position = new Vector3(6, 0, 6);
        Scene.CommandAll();
        Assert.Same(troll, wolf.GetComponent<MonsterAI>().GetTargetCreature());

        player.transform.position = new Vector3(-46, 0, 0);

        Assert.Equal(teleported, ArrivesNear(wolf, player, 20));
    }
}
