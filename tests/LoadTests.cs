/*
 * Checks plug-in startup: Awake binds the config entries, registers the input buttons from them
 * and applies the Harmony patches under the plug-in's GUID. It also checks that the Enabled switch
 * blocks both kinds of command-all input. Each test starts from Scene.Fresh.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TameCompanions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class LoadTests
{
    /// <summary>Awake binds the config and registers the command-all button and both gamepad hint buttons from it.</summary>
    [Fact]
    public void AwakeBindsTheConfigAndAddsTheThreeButtons()
    {
        Scene.Fresh();
        // Clearing the buttons before the second Fresh means the buttons checked below were added
        // by that later startup, not left over from the first.
        InputManager.Instance.Buttons.Clear();
        Scene.Fresh();

        var entries = Scene.Plugin.Config.Entries.ToDictionary(e => e.Key);
        Assert.Equal(true, entries["Enabled"].BoxedValue);
        Assert.Equal(KeyCode.H, entries["CommandAllKey"].BoxedValue);
        var buttons = InputManager.Instance.Buttons;
        Assert.Equal(KeyCode.H, buttons["TC_CommandAll"].Key);
        // Assert.Same shows the hint buttons hold the config entries themselves, so a changed
        // GroupButton or GroupModifier shows up in the hints.
        Assert.Same(entries["GroupButton"], buttons["TC_HintMain"].GamepadConfig);
        Assert.Same(entries["GroupModifier"], buttons["TC_HintMod"].GamepadConfig);
        Assert.Equal(InputManager.GamepadButton.ButtonSouth, buttons["TC_HintMain"].GamepadConfig.Value);
        Assert.Equal(InputManager.GamepadButton.LeftTrigger, buttons["TC_HintMod"].GamepadConfig.Value);
    }

    /// <summary>Every [HarmonyPatch] class of the plug-in is applied under the plug-in's GUID, and no other patch is.</summary>
    [Fact]
    public void AwakeAppliesEveryHarmonyPatch()
    {
        Scene.Fresh();

        var declared = typeof(TameCompanionsPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
            .Select(t => t.FullName).OrderBy(n => n).ToList();
        // A class that patches several methods, or adds more than one kind of patch, appears once
        // after Distinct.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == TameCompanionsPlugin.Guid)
            .Select(p => p.PatchMethod.DeclaringType.FullName).Distinct().OrderBy(n => n).ToList();
        // Without this check, two empty lists would pass the equality below.
        Assert.NotEmpty(declared);
        Assert.Equal(declared, applied);
    }

    /// <summary>With Enabled off neither the command-all key nor the gamepad combo commands a nearby tame.</summary>
    [Fact]
    public void DisabledModIgnoresTheCommandAllInput()
    {
        Scene.Fresh();
        Scene.Set("Enabled", false);
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        var pad = new Gamepad();
        Gamepad.current = pad;
        Scene.Run(20);

        // The key and the whole default combo go down in one frame, and the empty centre text
        // shows no message was posted either.
        ZInput.PressKey(KeyCode.H);
        pad.leftTrigger.Press();
        pad.buttonSouth.Press();
        Engine.Frame();

        Assert.Null(Scene.FollowTarget(wolf));
        Assert.Equal("", MessageHud.instance.m_centerText);
    }
}
