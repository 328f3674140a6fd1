// Stand-in for the mod loader's helper library (Jotunn) that the plug-in depends on: only the
// members the plug-in calls. InputManager keeps the registered buttons so that ZInput can
// report them by name.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients;
        public VersionStrictness EnforceSameVersion;
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
            EnforceModOnClients = level; EnforceSameVersion = strictness;
        }
    }
}

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name;
        public KeyCode Key;
        public ConfigEntry<Managers.InputManager.GamepadButton> GamepadConfig;
        public bool ActiveInGUI, ActiveInCustomGUI;
    }
}

namespace Jotunn.Managers
{
    public class InputManager
    {
        public enum GamepadButton
        {
            None, DPadLeft, DPadRight, DPadUp, DPadDown, ButtonNorth, ButtonSouth, ButtonWest, ButtonEast,
            LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, StartButton, SelectButton, LeftStickButton, RightStickButton
        }

        public static InputManager Instance { get; } = new InputManager();

        /// <summary>Registered buttons by name, with the plug-in GUID that added each.</summary>
        public readonly Dictionary<string, Configs.ButtonConfig> Buttons = new Dictionary<string, Configs.ButtonConfig>();

        public void AddButton(string modGuid, Configs.ButtonConfig button)
        {
            if (button == null || string.IsNullOrEmpty(button.Name)) throw new ArgumentException("button needs a name");
            Buttons[button.Name] = button;
        }
    }
}
