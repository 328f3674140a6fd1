using UnityEngine;
using Xunit;

public class StartTests
{
    /// <summary>Loads the plug-in as the mod loader does and presses its command-all key.</summary>
    [Fact]
    public void CommandAllKeyMakesANearbyTameFollow()
    {
        new GameObject("World", typeof(ZNet), typeof(Game), typeof(MessageHud));
        var player = new GameObject("Player", typeof(ZNetView)).AddComponent<Player>();
        player.m_playerID = 7;
        Player.m_localPlayer = player;
        new GameObject("Plugin").AddComponent<TameCompanions.TameCompanionsPlugin>();
        var wolf = new GameObject("Wolf", typeof(ZNetView));
        wolf.transform.position = new Vector3(4, 0, 0);
        wolf.AddComponent<Character>().SetTamed(true);
        var ai = wolf.AddComponent<MonsterAI>();
        wolf.AddComponent<Tameable>().m_commandable = true;
        for (int i = 0; i < 20; i++) Engine.Frame();
        Assert.Null(ai.GetFollowTarget());

        ZInput.PressKey(KeyCode.H);
        Engine.Frame();

        Assert.Same(player.gameObject, ai.GetFollowTarget());
    }
}
