using UnityEngine;
using Xunit;

public class PassThroughTests
{
    /// <summary>Two wall boxes on the default layer 1.8 m apart: a corridor along x, centred on x, of the given length.</summary>
    static void Corridor(float x, float length = 40)
    {
        foreach (float z in new[] { 1.0f, -1.0f })
        {
            var wall = new GameObject("Wall", typeof(Collider));
            wall.transform.position = new Vector3(x, 0, z);
            wall.GetComponent<Collider>().size = new Vector3(length, 3, 0.2f);
        }
    }

    /// <summary>A tame at the given spot that follows the player by the command-all key.</summary>
    static Character Follower(Player player, Vector3 at)
    {
        var tame = Scene.Tame("Wolf", at);
        Scene.CommandAll();
        Assert.Same(player.gameObject, Scene.FollowTarget(tame));
        return tame;
    }

    static bool Ghosted(Player player, Character tame)
    {
        return Physics.GetIgnoreCollision(player.GetComponent<Collider>(), tame.GetComponent<Collider>());
    }

    /// <summary>In a corridor 1.8 m wide the follower ghosts through the player in every mode but Off.</summary>
    [Theory]
    [InlineData("Narrow & Dungeons", true)]
    [InlineData("Always", true)]
    [InlineData("Off", false)]
    public void FollowerInANarrowCorridorGhostsUnlessOff(string mode, bool ghosted)
    {
        var player = Scene.Fresh();
        Scene.Set("PassThroughMode", mode);
        Corridor(0);
        var wolf = Follower(player, new Vector3(2, 0, 0));

        Scene.Run(20);

        Assert.Equal(ghosted, Ghosted(player, wolf));
    }

    /// <summary>In the open only Always ghosts the follower through the player.</summary>
    [Theory]
    [InlineData("Narrow & Dungeons", false)]
    [InlineData("Always", true)]
    public void FollowerInTheOpenGhostsOnlyWithAlways(string mode, bool ghosted)
    {
        var player = Scene.Fresh();
        Scene.Set("PassThroughMode", mode);
        var wolf = Follower(player, new Vector3(2, 0, 0));

        Scene.Run(20);

        Assert.Equal(ghosted, Ghosted(player, wolf));
    }

    /// <summary>High up (a dungeon) Narrow &amp; Dungeons ghosts the follower without any walls.</summary>
    [Fact]
    public void FollowerInADungeonGhosts()
    {
        var player = Scene.Fresh();
        var floor = new GameObject("Floor", typeof(Collider));
        floor.transform.position = new Vector3(0, 4999, 0);
        floor.GetComponent<Collider>().size = new Vector3(40, 1, 40);
        player.transform.position = new Vector3(0, 5000, 0);
        var wolf = Follower(player, new Vector3(2, 5000, 0));

        Scene.Run(20);

        Assert.True(Ghosted(player, wolf));
    }

    /// <summary>A 1.8 m corridor is not narrow when NarrowWidth is set below its width.</summary>
    [Fact]
    public void CorridorWiderThanNarrowWidthIsNotNarrow()
    {
        var player = Scene.Fresh();
        Scene.Set("NarrowWidth", 1.5f);
        Corridor(0);
        var wolf = Follower(player, new Vector3(2, 0, 0));

        Scene.Run(20);

        Assert.False(Ghosted(player, wolf));
    }

    /// <summary>A short corridor around only the player (x -1) or only the follower (x 3.5) is enough.</summary>
    [Theory]
    [InlineData(-1f)]
    [InlineData(3.5f)]
    public void ANarrowSpotAtEitherPlaceIsEnough(float corridorX)
    {
        var player = Scene.Fresh();
        Corridor(corridorX, 4);
        var wolf = Follower(player, new Vector3(2.5f, 0, 0));

        Scene.Run(20);

        Assert.True(Ghosted(player, wolf));
    }

    /// <summary>When no longer wanted the ghosting ends after the 1.5 s release delay.</summary>
    [Theory]
    [InlineData("PassThroughMode", "Off")]
    [InlineData("Enabled", false)]
    public void GhostingEndsAfterTheReleaseDelay(string key, object value)
    {
        var player = Scene.Fresh();
        Scene.Set("PassThroughMode", "Always");
        var wolf = Follower(player, new Vector3(2, 0, 0));
        Scene.Run(20);
        Assert.True(Ghosted(player, wolf));

        Scene.Set(key, value);
        Scene.Run(20);
        Assert.True(Ghosted(player, wolf));
        Scene.Run(40);

        Assert.False(Ghosted(player, wolf));
    }

    /// <summary>A follower still overlapping the player stays ghosted after the need ends.</summary>
    [Fact]
    public void OverlappingFollowerStaysGhosted()
    {
        var player = Scene.Fresh();
        Scene.Set("PassThroughMode", "Always");
        var wolf = Follower(player, new Vector3(1, 0, 0));
        Scene.Run(20);

        Scene.Set("PassThroughMode", "Off");
        Scene.Run(100);

        Assert.True(Ghosted(player, wolf));
    }

    /// <summary>A trigger collider on the player gets no ignore pair; its solid one does.</summary>
    [Fact]
    public void TriggerCollidersAreNotPaired()
    {
        var player = Scene.Fresh();
        Scene.Set("PassThroughMode", "Always");
        var sensor = new GameObject("Sensor", typeof(Collider));
        sensor.transform.parent = player.transform;
        sensor.GetComponent<Collider>().isTrigger = true;
        var wolf = Follower(player, new Vector3(2, 0, 0));

        Scene.Run(20);

        Assert.True(Ghosted(player, wolf));
        Assert.False(Physics.GetIgnoreCollision(sensor.GetComponent<Collider>(), wolf.GetComponent<Collider>()));
    }

    /// <summary>Other players up to 14 m from the follower are ghosted too, farther ones not.</summary>
    [Theory]
    [InlineData(14f, true)]
    [InlineData(17f, false)]
    public void OtherPlayersWithin14MetresAreGhostedToo(float x, bool ghosted)
    {
        var player = Scene.Fresh();
        Scene.Set("PassThroughMode", "Always");
        var other = new GameObject("Other", typeof(ZNetView), typeof(Collider)).AddComponent<Player>();
        other.transform.position = new Vector3(x, 0, 0);
        var wolf = Follower(player, new Vector3(2, 0, 0));

        Scene.Run(20);

        Assert.Equal(ghosted, Ghosted(other, wolf));
    }
}
