using UnityEngine;
using Xunit;

public class RegenerationTests
{
    /// <summary>A tame far from the player with half its health lost to a hit, after the combat cooldown ran out.</summary>
    static Character Wounded(float cooldown = 1f)
    {
        Scene.Fresh();
        Scene.Set("CombatCooldown", cooldown);
        Scene.Set("RegenCombatPct", 0f);
        Scene.Set("FedMult", 1f);
        var wolf = Scene.Tame("Wolf", new Vector3(40, 0, 0));
        Scene.Run(5);
        wolf.Damage(new HitData { m_damage = 50f });
        return wolf;
    }

    /// <summary>Health gained over the given seconds.</summary>
    static float Healed(Character c, float seconds)
    {
        float before = c.GetHealth();
        Scene.Run(Mathf.RoundToInt(seconds / 0.05f));
        return c.GetHealth() - before;
    }

    /// <summary>Out of combat a tame heals RegenRestPct of its max health per second.</summary>
    [Fact]
    public void RestingTameHealsAtTheRestRate()
    {
        var wolf = Wounded();
        Scene.Set("RegenRestPct", 2f);
        Scene.Run(40);

        Assert.InRange(Healed(wolf, 5f), 9f, 11f);
    }

    /// <summary>For CombatCooldown seconds after damage a tame heals at RegenCombatPct, then at RegenRestPct.</summary>
    [Fact]
    public void DamagedTameHealsAtTheCombatRateUntilTheCooldownEnds()
    {
        var wolf = Wounded(10f);
        Scene.Set("RegenRestPct", 4f);
        Scene.Set("RegenCombatPct", 1f);

        Assert.InRange(Healed(wolf, 5f), 4f, 6f);
        Scene.Run(120);
        Assert.InRange(Healed(wolf, 5f), 18f, 22f);
    }

    /// <summary>A tame with an enemy as its target counts as in combat even when it takes no damage.</summary>
    [Fact]
    public void TameWithATargetHealsAtTheCombatRate()
    {
        var wolf = Wounded();
        Scene.Set("RegenRestPct", 4f);
        Scene.Set("RegenCombatPct", 1f);
        wolf.GetComponent<MonsterAI>().m_damage = 0f;
        var troll = new GameObject("Troll", typeof(ZNetView), typeof(Collider)).AddComponent<Character>();
        troll.transform.position = new Vector3(50, 0, 0);
        troll.gameObject.AddComponent<MonsterAI>().m_damage = 0f;
        Scene.Run(60);
        Assert.Same(troll, wolf.GetComponent<MonsterAI>().GetTargetCreature());

        Assert.InRange(Healed(wolf, 5f), 4f, 6f);
    }

    /// <summary>A fed tame heals FedMult times the rate, a hungry one HungryMult times.</summary>
    [Theory]
    [InlineData(false, 20f)]
    [InlineData(true, 5f)]
    public void FeedingScalesRegeneration(bool hungry, float expected)
    {
        var wolf = Wounded();
        Scene.Set("RegenRestPct", 2f);
        Scene.Set("FedMult", 2f);
        Scene.Set("HungryMult", 0.5f);
        if (hungry) wolf.GetComponent<Tameable>().m_fedDuration = 0f;
        Scene.Run(40);

        Assert.InRange(Healed(wolf, 5f), expected - 1.5f, expected + 1.5f);
    }

    /// <summary>With RegenEnabled off a tame does not heal.</summary>
    [Fact]
    public void NoRegenerationWhenDisabled()
    {
        var wolf = Wounded();
        Scene.Set("RegenEnabled", false);
        Scene.Run(40);

        Assert.Equal(0f, Healed(wolf, 5f));
    }
}
