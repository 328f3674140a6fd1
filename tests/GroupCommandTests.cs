using UnityEngine;
using UnityEngine.InputSystem;
using Jotunn.Managers;
using Xunit;

public class GroupCommandTests
{
    static void PressCombo(Gamepad pad)
    {
        pad.leftTrigger.Press();
        pad.buttonSouth.Press();
        Engine.Frame();
    }

    /// <summary>The default gamepad combo makes every commandable tame in range follow, and pressed again makes them all stay.</summary>
    [Fact]
    public void ComboTogglesAllCommandableTamesInRange()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(0, 0, -6));
        var pad = new Gamepad();
        Gamepad.current = pad;
        Scene.Run(20);

        PressCombo(pad);
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
        Assert.Same(player.gameObject, Scene.FollowTarget(boar));
        Assert.Equal("2 tame(s) following you", MessageHud.instance.m_centerText);

        pad.leftTrigger.Release(); pad.buttonSouth.Release();
        Scene.Run(20);
        PressCombo(pad);
        Assert.Null(Scene.FollowTarget(wolf));
        Assert.Null(Scene.FollowTarget(boar));
        Assert.Equal("2 tame(s) staying", MessageHud.instance.m_centerText);
    }

    /// <summary>When one tame in range already follows, the key makes all of them stay instead of follow.</summary>
    [Fact]
    public void KeyMakesAllStayWhenOneAlreadyFollows()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var boar = Scene.Tame("Boar", new Vector3(-4, 0, 0));
        Scene.Run(20);
        Scene.Tap(wolf, player);
        Scene.Run(20);
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));

        ZInput.PressKey(KeyCode.H);
        Engine.Frame();

        Assert.Null(Scene.FollowTarget(wolf));
        Assert.Null(Scene.FollowTarget(boar));
    }

    /// <summary>A non-commandable tame and a tame beyond CommandRadius are left alone; with none in range the player is told so.</summary>
    [Fact]
    public void KeyLeavesNonCommandableAndFarTamesAlone()
    {
        var player = Scene.Fresh();
        var near = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var stubborn = Scene.Tame("Lox", new Vector3(-4, 0, 0), commandable: false);
        var far = Scene.Tame("Boar", new Vector3(0, 0, 10.5f));
        Scene.Run(20);

        ZInput.PressKey(KeyCode.H);
        Engine.Frame();
        Assert.Same(player.gameObject, Scene.FollowTarget(near));
        Assert.Null(Scene.FollowTarget(stubborn));
        Assert.Null(Scene.FollowTarget(far));
        Assert.Equal("1 tame(s) following you", MessageHud.instance.m_centerText);

        Object.Destroy(near.gameObject);
        Scene.CommandAll();
        Assert.Null(Scene.FollowTarget(stubborn));
        Assert.Null(Scene.FollowTarget(far));
        Assert.Equal("No tames in range", MessageHud.instance.m_centerText);
    }

    /// <summary>CommandRadius from the config decides: a tame right on the radius reacts, one just past it does not.</summary>
    [Theory]
    [InlineData(20f, true)]
    [InlineData(20.5f, false)]
    public void CommandRadiusBoundsTheGroup(float distance, bool follows)
    {
        var player = Scene.Fresh();
        Scene.Set("CommandRadius", 20f);
        var wolf = Scene.Tame("Wolf", new Vector3(distance, 0, 0));
        Scene.Run(20);

        ZInput.PressKey(KeyCode.H);
        Engine.Frame();

        Assert.Equal(follows ? player.gameObject : null, Scene.FollowTarget(wolf));
    }

    /// <summary>A second press within 0.6 s is ignored and does not restart the wait; one after it toggles.</summary>
    [Fact]
    public void GroupCommandsAreDebouncedBySixTenthsOfASecond()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(20);

        ZInput.PressKey(KeyCode.H);
        Engine.Frame();
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));

        Scene.Run(9);
        ZInput.PressKey(KeyCode.H);
        Engine.Frame(); // 0.5 s after the first
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));

        Scene.Run(2);
        ZInput.PressKey(KeyCode.H);
        Engine.Frame(); // 0.65 s after the first, 0.1 s after the ignored one
        Assert.Null(Scene.FollowTarget(wolf));
    }

    /// <summary>The main button alone, the modifier alone, or a main button held on after the combo fire nothing.</summary>
    [Fact]
    public void ComboNeedsTheModifierHeldAndAFreshMainPress()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var pad = new Gamepad();
        Gamepad.current = pad;
        Scene.Run(20);

        pad.buttonSouth.Press();
        Scene.Run(20);
        Assert.Null(Scene.FollowTarget(wolf));
        pad.buttonSouth.Release();
        pad.leftTrigger.Press();
        Scene.Run(20);
        Assert.Null(Scene.FollowTarget(wolf));

        pad.buttonSouth.Press();
        Scene.Run(16); // both held for 0.8 s, past the 0.6 s debounce: fires once
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
    }

    /// <summary>The combo follows the GroupButton / GroupModifier config, and a modifier of None lets the button work alone.</summary>
    [Theory]
    [InlineData(InputManager.GamepadButton.DPadUp, InputManager.GamepadButton.RightShoulder)]
    [InlineData(InputManager.GamepadButton.ButtonNorth, InputManager.GamepadButton.None)]
    public void ComboUsesTheConfiguredButtons(InputManager.GamepadButton main, InputManager.GamepadButton modifier)
    {
        var player = Scene.Fresh();
        Scene.Set("GroupButton", main);
        Scene.Set("GroupModifier", modifier);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var pad = new Gamepad();
        Gamepad.current = pad;
        Scene.Run(20);

        PressCombo(pad); // the default combo no longer fires
        Assert.Null(Scene.FollowTarget(wolf));

        Scene.Run(20);
        if (modifier == InputManager.GamepadButton.RightShoulder) pad.rightShoulder.Press();
        (main == InputManager.GamepadButton.DPadUp ? pad.dpad.up : pad.buttonNorth).Press();
        Engine.Frame();

        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
    }

    /// <summary>While the inventory is open neither the key nor the combo commands; once closed the key works again.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NoGroupCommandWhileTheInventoryIsOpen(bool usePad)
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var pad = new Gamepad();
        Gamepad.current = pad;
        Scene.Run(20);

        InventoryGui.instance.m_open = true;
        if (usePad) PressCombo(pad);
        else { ZInput.PressKey(KeyCode.H); Engine.Frame(); }
        Assert.Null(Scene.FollowTarget(wolf));
        Assert.Equal("", MessageHud.instance.m_centerText);

        InventoryGui.instance.m_open = false;
        Scene.CommandAll();
        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
    }
}
