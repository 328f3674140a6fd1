using UnityEngine;
using Xunit;

public class EnemyTests
{
    /// <summary>A wild creature as the host spawns one; with ai it hunts what it sees within view.</summary>
    static Character Wild(string name, Vector3 at, bool ai = true, float view = 20f)
    {
        var go = new GameObject(name, typeof(ZNetView), typeof(Collider));
        go.transform.position = at;
        var character = go.AddComponent<Character>();
        character.m_name = name;
        if (ai) go.AddComponent<MonsterAI>().m_viewRange = view;
        return character;
    }

    static Character Target(Character c) { return c.GetComponent<MonsterAI>().GetTargetCreature(); }

    /// <summary>A following tame leaves a creature that noticed nobody alone until the player hits it.</summary>
    [Fact]
    public void PassiveTameAttacksOnlyOnceThePlayerHitsTheCreature()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.CommandAll();
        var troll = Wild("Troll", new Vector3(12, 0, 0), view: 1f);
        Scene.Run(10);
        Assert.Null(Target(wolf));

        troll.Damage(new HitData { m_damage = 1f, m_attacker = player });
        Engine.Frame();

        Assert.Same(troll, Target(wolf));
    }

    /// <summary>A creature that has spotted someone (alerted) is fought; one that has not is left alone, unless the rule is off.</summary>
    [Theory]
    [InlineData(true, 30f, true)]
    [InlineData(true, 1f, false)]
    [InlineData(false, 1f, true)]
    public void TameFightsOnlyAlertedCreatures(bool passive, float creatureView, bool fights)
    {
        Scene.Fresh();
        Scene.Set("PassiveUntilProvoked", passive);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var troll = Wild("Troll", new Vector3(14, 0, 0), view: creatureView);

        Scene.Run(3);

        Assert.Equal(fights ? troll : null, Target(wolf));
    }

    /// <summary>Hits by the player or a tame provoke a creature; hits by a wild creature or with no attacker do not.</summary>
    [Theory]
    [InlineData("player", true)]
    [InlineData("tame", true)]
    [InlineData("wild", false)]
    [InlineData("none", false)]
    public void OnlyHitsByPlayersAndTamesProvoke(string attacker, bool provoked)
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var troll = Wild("Troll", new Vector3(40, 0, 0), ai: false);
        var boar = Wild("Boar", new Vector3(60, 0, 0), ai: false);
        Scene.Run(3);
        Assert.False(BaseAI.IsEnemy(wolf, troll));

        Character by = attacker == "player" ? player : attacker == "tame" ? wolf : attacker == "wild" ? boar : null;
        troll.Damage(new HitData { m_damage = 1f, m_attacker = by });

        Assert.Equal(provoked, BaseAI.IsEnemy(wolf, troll));
    }

    /// <summary>A provoked creature stays an enemy of tames for 30 seconds of network time.</summary>
    [Fact]
    public void ProvocationLastsThirtySeconds()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var troll = Wild("Troll", new Vector3(40, 0, 0), ai: false);
        Scene.Run(3);
        troll.Damage(new HitData { m_damage = 1f, m_attacker = player });

        Scene.Run(595);
        Assert.True(BaseAI.IsEnemy(wolf, troll));
        Scene.Run(10);
        Assert.False(BaseAI.IsEnemy(wolf, troll));
    }

    /// <summary>With the rule off every creature is an enemy, and hits then do not provoke once it is back on.</summary>
    [Fact]
    public void HitsWhilePassiveIsOffDoNotProvoke()
    {
        var player = Scene.Fresh();
        Scene.Set("PassiveUntilProvoked", false);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var troll = Wild("Troll", new Vector3(40, 0, 0), ai: false);
        Scene.Run(3);
        Assert.True(BaseAI.IsEnemy(wolf, troll));

        troll.Damage(new HitData { m_damage = 1f, m_attacker = player });
        Scene.Set("PassiveUntilProvoked", true);

        Assert.False(BaseAI.IsEnemy(wolf, troll));
    }

    /// <summary>A monster passing a knocked-out tame leaves it alone, unless DownedIgnoredByEnemies is off.</summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void MonstersIgnoreAKnockedOutTame(bool ignored, bool attacked)
    {
        Scene.Fresh();
        Scene.Set("DownedIgnoredByEnemies", ignored);
        var wolf = Scene.Tame("Wolf", new Vector3(40, 0, 0));
        Scene.Run(3);
        wolf.Damage(new HitData { m_damage = 1000f });
        var troll = Wild("Troll", new Vector3(48, 0, 0));

        Scene.Run(3);

        Assert.Equal(attacked ? wolf : null, Target(troll));
        Assert.Equal(1f, wolf.GetHealth());
    }

    /// <summary>A monster fighting a tame drops it as its target once the tame is knocked out.</summary>
    [Fact]
    public void MonsterDropsATameItFightsWhenTheTameIsKnockedOut()
    {
        Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(40, 0, 0));
        var troll = Wild("Troll", new Vector3(44, 0, 0));
        Scene.Run(3);
        Assert.Same(wolf, Target(troll));

        wolf.Damage(new HitData { m_damage = 1000f, m_attacker = troll });
        Engine.Frame();

        Assert.Null(Target(troll));
    }

    /// <summary>
    /// A boar that has gone for its prey and then turns into a harmless animal, which the host's
    /// check calls no enemy.
    /// </summary>
    static Character BoarHunting(Character prey)
    {
        var boar = Wild("Boar", prey.transform.position + new Vector3(0, 0, 1), view: 3f);
        Engine.Frame();
        Assert.Same(prey, Target(boar));
        boar.m_faction = Character.Faction.AnimalsVeg;
        return boar;
    }

    /// <summary>A tame defends against a creature that attacks the player, in either argument order, following or not, as the config allows.</summary>
    [Theory]
    [InlineData(true, true, true, true)]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, true, true)]
    [InlineData(true, false, false, false)]
    [InlineData(true, true, false, true)]
    public void TameDefendsAgainstAnAttacker(bool defense, bool nonFollowers, bool commandable, bool enemy)
    {
        var player = Scene.Fresh();
        Scene.Set("DefenseEnabled", defense);
        Scene.Set("DefenseNonFollowers", nonFollowers);
        var wolf = Scene.Tame("Wolf", new Vector3(10, 0, 0), commandable);
        Scene.Run(3);
        var boar = BoarHunting(player);

        Assert.Equal(enemy, BaseAI.IsEnemy(wolf, boar));
        Assert.Equal(enemy, BaseAI.IsEnemy(boar, wolf));
    }

    /// <summary>A creature hunting another tame is defended against; one hunting a wild creature is not.</summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void TameDefendsOnlyPlayersAndTames(bool preyIsTame, bool enemy)
    {
        Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(10, 0, 0));
        Character prey = preyIsTame ? Scene.Tame("Lox", new Vector3(0, 0, 40)) : Wild("Villager", new Vector3(0, 0, 40), ai: false);
        prey.m_faction = Character.Faction.Players;
        Scene.Run(3);
        var boar = BoarHunting(prey);

        Assert.Equal(enemy, BaseAI.IsEnemy(wolf, boar));
    }
}
