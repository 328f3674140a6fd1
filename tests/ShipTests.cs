using UnityEngine;
using Xunit;

public class ShipTests
{
    /// <summary>A ship whose deck is a 12 x 20 m child collider with its top 2 m up, at the given x.</summary>
    static Ship NewShip(float x, float speed)
    {
        var ship = new GameObject("Ship", typeof(Rigidbody)).AddComponent<Ship>();
        ship.transform.position = new Vector3(x, 0, 0);
        ship.GetComponent<Rigidbody>().velocity = new Vector3(0, 0, speed);
        var deck = new GameObject("Deck", typeof(Collider));
        deck.transform.parent = ship.transform;
        deck.transform.localPosition = new Vector3(0, 1, 0);
        deck.GetComponent<Collider>().size = new Vector3(12, 1, 20);
        return ship;
    }

    /// <summary>A tame at the given x that follows the player by the command-all key; the player then steps on the ship.</summary>
    static Character FollowerAndBoard(Player player, string name, float x, Ship ship)
    {
        var tame = Scene.Tame(name, new Vector3(x, 0, 0));
        Scene.CommandAll();
        Assert.Same(player.gameObject, Scene.FollowTarget(tame));
        player.transform.position = ship.transform.position + new Vector3(0, 2, 0);
        ship.m_players.Add(player);
        return tame;
    }

    static bool OnDeck(Character c) { return Mathf.Abs(c.transform.position.y - 2.25f) < 0.01f; }

    /// <summary>A nearby follower is put on the moving ship's deck and then left there.</summary>
    [Fact]
    public void FollowerIsPlacedOnTheMovingShipsDeckOnce()
    {
        var player = Scene.Fresh();
        var ship = NewShip(12, 4);
        var wolf = FollowerAndBoard(player, "Wolf", 4, ship);

        Scene.Run(20);
        Assert.True(OnDeck(wolf));
        Vector3 placed = wolf.transform.position;
        player.transform.position = new Vector3(placed.x, 2, placed.z + 2.9f); // a step away on deck
        Scene.Run(100);

        Assert.Equal(placed, wolf.transform.position);
    }

    /// <summary>On a ship at rest only followers beyond ShipBoardDistance are put on deck.</summary>
    [Theory]
    [InlineData(4f, false)]
    [InlineData(-8f, true)]
    public void ShipAtRestTakesOnlyFarFollowers(float x, bool placed)
    {
        var player = Scene.Fresh();
        var ship = NewShip(12, 0);
        var wolf = FollowerAndBoard(player, "Wolf", x, ship);

        Scene.Run(60);

        Assert.Equal(placed, OnDeck(wolf));
    }

    /// <summary>Tames named in ShipExcluded (trimmed, any case) are never put on deck, even when far behind.</summary>
    [Theory]
    [InlineData("Lox", "Lox")]
    [InlineData(" boar , WOLF ", "Wolf")]
    public void ShipExcludedNamesStayAshore(string excluded, string name)
    {
        var player = Scene.Fresh();
        Scene.Set("ShipExcluded", excluded);
        var ship = NewShip(60, 4);
        var tame = FollowerAndBoard(player, name, 4, ship);

        Scene.Run(100);

        Assert.True(tame.transform.position.y < 1f);
    }
}
