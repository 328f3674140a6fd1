using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class SingleTameTests
{
    const string GroupHint = "\n[<color=yellow><b>H</b></color>] All follow / stay";

    static long Leader(Character c) { return c.GetComponent<ZNetView>().GetZDO().GetLong("TC_Leader"); }

    /// <summary>A tap on Interact makes the tame follow the player, the next tap makes it stay; the hover text follows suit.</summary>
    [Fact]
    public void TapTogglesFollowAndStayWithHoverHints()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var tameable = wolf.GetComponent<Tameable>();
        Scene.Run(5);
        Assert.Equal("Wolf ( Tame )\n[E] Follow" + GroupHint, tameable.GetHoverText());

        Assert.True(tameable.Interact(player, false, false));
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
        Assert.Equal(7L, Leader(wolf));
        Assert.Equal("Wolf Follow", MessageHud.instance.m_centerText);
        Assert.Equal("Wolf ( Tame )\n[E] Stay" + GroupHint, tameable.GetHoverText());

        Scene.Run(25);
        Assert.True(tameable.Interact(player, false, false));
        Assert.Null(Scene.FollowTarget(wolf));
        Assert.Equal(0L, Leader(wolf));
        Assert.Equal("Wolf Stay", MessageHud.instance.m_centerText);
    }

    /// <summary>A second tap within a second of the first is consumed but does not toggle the tame back.</summary>
    [Fact]
    public void QuickSecondTapIsSwallowed()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var tameable = wolf.GetComponent<Tameable>();
        Scene.Run(5);

        tameable.Interact(player, false, false);
        Scene.Run(10);
        Assert.True(tameable.Interact(player, false, false));

        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
        Assert.Equal(7L, Leader(wolf));
    }

    /// <summary>Holds, alt presses, non-commandable and untamed creatures get the host's own Interact, not the toggle.</summary>
    [Theory]
    [InlineData(true, true, true, false, false)]
    [InlineData(true, true, false, true, true)]
    [InlineData(true, false, false, false, false)]
    [InlineData(false, true, false, false, false)]
    public void OtherInteractionsFallThroughToTheHost(bool tamed, bool commandable, bool hold, bool alt, bool hostResult)
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0), commandable);
        wolf.SetTamed(tamed);
        Scene.Run(5);

        Assert.Equal(hostResult, wolf.GetComponent<Tameable>().Interact(player, hold, alt));

        // The host's Interact sets only the AI target; the plug-in's toggle would also store the leader and say so.
        Assert.Equal(hostResult ? player.gameObject : null, Scene.FollowTarget(wolf));
        Assert.Equal(0L, Leader(wolf));
        Assert.Equal("", MessageHud.instance.m_centerText);
    }

    /// <summary>With the plug-in switched off a tap is the host's plain follow, without the stored leader.</summary>
    [Fact]
    public void DisabledPluginLeavesTheTapToTheHost()
    {
        var player = Scene.Fresh();
        Scene.Set("Enabled", false);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var tameable = wolf.GetComponent<Tameable>();
        Scene.Run(5);

        Assert.True(tameable.Interact(player, false, false));
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
        Assert.Equal(0L, Leader(wolf));
        Assert.Equal("Wolf ( Tame )\n[E] Stay", tameable.GetHoverText());
    }

    /// <summary>No group-key line for a non-commandable tame or when ShowGroupKeyHint is off.</summary>
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void GroupKeyHintIsLeftOut(bool commandable, bool showHint)
    {
        Scene.Fresh();
        Scene.Set("ShowGroupKeyHint", showHint);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0), commandable);
        Scene.Run(5);

        Assert.DoesNotContain("All follow / stay", wolf.GetComponent<Tameable>().GetHoverText());
    }

    /// <summary>With a gamepad the group-key hint names the pad buttons, with or without the modifier.</summary>
    [Theory]
    [InlineData(InputManager.GamepadButton.LeftTrigger, "L2/LT + ✕/A")]
    [InlineData(InputManager.GamepadButton.None, "✕/A")]
    public void GroupKeyHintOnGamepad(InputManager.GamepadButton modifier, string keys)
    {
        Scene.Fresh();
        Scene.Set("GroupModifier", modifier);
        Gamepad.current = new Gamepad();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(5);

        Assert.EndsWith("\n[<color=yellow><b>" + keys + "</b></color>] All follow / stay", wolf.GetComponent<Tameable>().GetHoverText());
    }

    /// <summary>An untamed boar being tamed (600 s in all) with the given time left.</summary>
    static Tameable Taming(float left, float fedDuration = 600f)
    {
        var boar = Scene.Tame("Boar", new Vector3(4, 0, 0));
        boar.SetTamed(false);
        var tameable = boar.GetComponent<Tameable>();
        tameable.m_tamingTime = 600f;
        tameable.m_fedDuration = fedDuration;
        Scene.Run(5);
        boar.GetComponent<ZNetView>().GetZDO().Set("TameTimeLeft", left);
        return tameable;
    }

    /// <summary>An untamed creature being tamed shows the time left, the total and the progress.</summary>
    [Fact]
    public void TamingTimerShowsTimeLeftAndProgress()
    {
        Scene.Fresh();
        var tameable = Taming(450f);

        Assert.Equal("Boar\nTaming: <color=yellow>7:30</color> / 10:00  (25%)", tameable.GetHoverText());
    }

    /// <summary>A hungry creature's taming timer says that taming is paused.</summary>
    [Fact]
    public void TamingTimerSaysPausedWhileHungry()
    {
        Scene.Fresh();
        var tameable = Taming(300f, 0.1f);

        Assert.EndsWith("(50%)\n<color=orange>Paused - hungry, feed it!</color>", tameable.GetHoverText());
    }

    /// <summary>No taming timer before taming has really started, or when ShowTimer is off.</summary>
    [Theory]
    [InlineData(600f, true)]
    [InlineData(599.6f, true)]
    [InlineData(450f, false)]
    public void TamingTimerIsLeftOut(float left, bool showTimer)
    {
        Scene.Fresh();
        Scene.Set("ShowTimer", showTimer);
        var tameable = Taming(left);

        Assert.Equal("Boar", tameable.GetHoverText());
    }
}
