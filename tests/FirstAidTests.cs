using UnityEngine;
using Xunit;

public class FirstAidTests
{
    static ZDO Zdo(Character c) { return c.GetComponent<ZNetView>().GetZDO(); }

    /// <summary>A tame in a world with a player, knocked out by a lethal hit; frames run first so earlier taps are past their debounce.</summary>
    static Character DownedWolf()
    {
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(10);
        wolf.Damage(new HitData { m_damage = 1000f });
        return wolf;
    }

    /// <summary>A tap on a knocked-out tame cuts HelpSeconds off its knock-out time, with either protection setting.</summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void FirstAidCutsHelpSecondsOffTheKnockOut(bool immortal, bool butcherOnly)
    {
        var player = Scene.Fresh();
        Scene.Set("Immortal", immortal);
        Scene.Set("OnlyButcherKnifeKills", butcherOnly);
        Scene.Set("HelpSeconds", 8f);
        var wolf = DownedWolf();
        Scene.Run(3);
        float left = Zdo(wolf).GetFloat("TC_DownLeft");
        Assert.True(left > 40f);

        Assert.True(wolf.GetComponent<Tameable>().Interact(player, false, false));

        Assert.Equal(left - 8f, Zdo(wolf).GetFloat("TC_DownLeft"), 3);
        Assert.Null(Scene.FollowTarget(wolf));
    }

    /// <summary>First aid that leaves half a second or less wakes the tame at once; more leaves it down.</summary>
    [Theory]
    [InlineData(9.5f, true)]
    [InlineData(9.4f, false)]
    public void FirstAidNearTheEndWakesTheTame(float help, bool wakes)
    {
        var player = Scene.Fresh();
        Scene.Set("DownedSeconds", 10f);
        Scene.Set("HelpSeconds", help);
        var wolf = DownedWolf();

        Scene.Tap(wolf, player);

        Assert.Equal(wakes ? 0f : 10f - help, Zdo(wolf).GetFloat("TC_DownLeft"), 3);
        Assert.Equal(wakes ? 30f : 1f, wolf.GetHealth());
        Assert.Equal(wakes ? "*recovers*" : "*knocked out*", Chat.instance.m_npcTexts[wolf.gameObject]);
    }

    /// <summary>Holds and quick repeat taps on a knocked-out tame are consumed without giving first aid.</summary>
    [Fact]
    public void HoldsAndQuickRepeatsGiveNoFirstAid()
    {
        var player = Scene.Fresh();
        var wolf = DownedWolf();
        var tameable = wolf.GetComponent<Tameable>();

        Assert.True(tameable.Interact(player, true, false));
        Assert.Equal(45f, Zdo(wolf).GetFloat("TC_DownLeft"));

        tameable.Interact(player, false, false);
        Assert.True(tameable.Interact(player, false, false));
        Assert.Equal(40f, Zdo(wolf).GetFloat("TC_DownLeft"));
    }

    /// <summary>A knocked-out tame's hover shows the time left and the first-aid key instead of the group-key hint.</summary>
    [Fact]
    public void HoverShowsKnockOutTimeAndFirstAidKey()
    {
        Scene.Fresh();
        var wolf = DownedWolf();

        Assert.Equal("Wolf ( Tame )\n[E] Follow\n<color=red>Knocked out: 0:45</color>  [<color=yellow><b>E</b></color>] First aid",
            wolf.GetComponent<Tameable>().GetHoverText());
    }

    /// <summary>Runs frames until the knocked-out tame is back up.</summary>
    static void RunUntilRecovered(Character wolf)
    {
        for (int i = 0; i < 200 && Zdo(wolf).GetFloat("TC_DownLeft") > 0f; i++) Engine.Frame();
        Assert.Equal(0f, Zdo(wolf).GetFloat("TC_DownLeft"));
    }

    /// <summary>For RecoverLockSeconds after recovering, taps and the group key leave the tame alone; then a tap works again.</summary>
    [Fact]
    public void RecoverLockBlocksCommandsUntilItRunsOut()
    {
        var player = Scene.Fresh();
        Scene.Set("DownedSeconds", 5f);
        Scene.Set("RecoverLockSeconds", 3f);
        var wolf = DownedWolf();
        var tameable = wolf.GetComponent<Tameable>();
        RunUntilRecovered(wolf);
        Scene.Run(10);

        Assert.True(tameable.Interact(player, false, false));
        Assert.Null(Scene.FollowTarget(wolf));
        ZInput.PressKey(KeyCode.H);
        Engine.Frame();
        Assert.Null(Scene.FollowTarget(wolf));
        Assert.Equal("No tames in range", MessageHud.instance.m_centerText);

        Scene.Run(60);
        tameable.Interact(player, false, false);
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
    }
}
