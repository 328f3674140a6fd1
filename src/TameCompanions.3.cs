/*
 * A BepInEx plugin registers a keyboard hotkey and two gamepad hint buttons with Jotunn's
 * InputManager and applies Harmony patches. Each frame, Update polls the key or a gamepad combo
 * and toggles all companions of the local player. OnGUI draws a follower-count label scaled
 * against a 1080-pixel-tall reference screen. PadInput reads the Input System gamepad purely
 * through reflection and caches each resolved button/property path, including failed lookups.
 * Cfg.Init runs first in Awake, before any config value is read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Jotunn rejects peers that lack the mod or whose version differs at the minor level.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TameCompanionsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velveren.MuchBetterTames";
        public const string ModName = "MuchBetterTames";
        public const string Version = "1.0.0";

        internal static TameCompanionsPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ButtonConfig CommandAllButton;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg.Init(Config);

            // The key is read from config only here, so changing it later does not rebind this
            // button.
            CommandAllButton = new ButtonConfig { Name = "TC_CommandAll", Key = Cfg.CommandAllKey.Value, ActiveInGUI = false, ActiveInCustomGUI = false };
            InputManager.Instance.AddButton(Guid, CommandAllButton);
            // A failure here is only logged, so the main hotkey and the Harmony patches still
            // load.
            try
            {
                // Combo buttons used only to show the right gamepad icon in hover text (keyboard unaffected).
                InputManager.Instance.AddButton(Guid, new ButtonConfig { Name = HintMainName, GamepadConfig = Cfg.CommandAllPad, ActiveInGUI = false, ActiveInCustomGUI = false });
                InputManager.Instance.AddButton(Guid, new ButtonConfig { Name = HintModName, GamepadConfig = Cfg.CommandAllPadModifier, ActiveInGUI = false, ActiveInCustomGUI = false });
            }
            catch (Exception e)
            {
                Log.LogWarning("Hint-Buttons: " + e.Message);
            }

            // Patches every Harmony patch class in this assembly, after the buttons are
            // registered.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(ModName + " " + Version + " geladen.");
        }

        internal const string HintMainName = "TC_HintMain";
        internal const string HintModName = "TC_HintMod";

        /// <summary>
        /// Resolved once. If the field is missing it stays null, and IsHudHidden then reports the
        /// HUD as shown.
        /// </summary>
        static readonly FieldInfo HudRoot = AccessTools.Field(typeof(Hud), "m_rootObject");
        GUIStyle _style;
        GUIStyle _shadow;
        /// <summary>
        /// Font size the cached styles were built for, so they are rebuilt only when the scaled
        /// size changes.
        /// </summary>
        int _styleSize;

        void OnGUI()
        {
            // Unity calls OnGUI for several event types per frame, so drawing only on Repaint
            // keeps the label to one pass.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!Cfg.Enabled.Value || !Cfg.ShowFollowerCount.Value) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            // If the inventory check throws, the label is still drawn.
            try { if (InventoryGui.IsVisible()) return; } catch { }
            int n = CompanionManager.CountFollowers(p);
            if (n <= 0) return;
            if (IsHudHidden()) return;

            // Example: a 1440-pixel-tall screen gives 1.333, so a configured size of 20 becomes
            // 27, with a floor of 8.
            float s = Screen.height / 1080f;

            int size = Mathf.Max(8, Mathf.RoundToInt(Cfg.FollowerCountSize.Value * s));
            if (_style == null || _styleSize != size)
            {
                _styleSize = size;
                _style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold, wordWrap = false };
                _style.normal.textColor = new Color(1f, 1f, 1f, 1f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            }
            string text = Loc.T("follow_n", n);
            Vector2 sz = _style.CalcSize(new GUIContent(text));
            float w = sz.x + 4f, h = sz.y + 2f;
            float dx = Cfg.FollowerCountX.Value * s, dy = Cfg.FollowerCountY.Value * s;
            string a = Cfg.FollowerCountAnchor.Value;
            float x = dx, y = dy;
            // "Right" is tested before "Center". With dx 20, width 1920 and w 100, a right anchor
            // gives x 1800. Vertically the label only sits at the top or, with a "Bottom" prefix,
            // at the bottom.
            if (a.Contains("Right")) x = Screen.width - dx - w;
            else if (a.Contains("Center")) x = Screen.width * 0.5f - w * 0.5f + dx;
            if (a.StartsWith("Bottom")) y = Screen.height - dy - h;
            Rect r = new Rect(x, y, w, h);
            // The shadow is drawn first, one pixel down and right, so the white text lands on top
            // of it.
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, _shadow);
            GUI.Label(r, text, _style);
        }

        static bool IsHudHidden()
        {
            try
            {
                // With no Hud instance the label is suppressed. A reflection error below returns
                // false, so the label then still shows.
                if (Hud.instance == null) return true;
                var go = HudRoot != null ? HudRoot.GetValue(Hud.instance) as GameObject : null;
                return go != null && !go.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        void Update()
        {
            // Runs before the Enabled check, so it happens even when the mod is disabled. Any
            // exception is swallowed.
            try { BarColors.PublishOwn(); } catch { }
            if (!Cfg.Enabled.Value) return;
            var p = Player.m_localPlayer;
            if (p == null || !CompanionManager.CanTakeInput(p)) return;
            try
            {
                // The keyboard button and the gamepad combo trigger the same toggle.
                if (ZInput.GetButtonDown(CommandAllButton.Name) || PadInput.ComboPressed()) CompanionManager.ToggleAll(p);
            }
            catch (Exception e)
            {
                Log.LogWarning("Input-Fehler: " + e.Message);
            }
        }
    }

    // Reads Unity's new Input System gamepad state directly via reflection.
    // Used for the combo hotkey, polled in Update().
    internal static class PadInput
    {
        /// <summary>
        /// Init sets _init before it tries anything, so detection runs once even when it fails.
        /// </summary>
        static bool _init, _ok;
        static PropertyInfo _current;
        /// <summary>
        /// Keyed "button|prop". Null results are stored too, so a failed lookup is not retried.
        /// </summary>
        static readonly Dictionary<string, Res> Cache = new Dictionary<string, Res>();

        class Res
        {
            /// <summary>
            /// Properties walked from the pad to the control, then Prop is read on that control.
            /// </summary>
            public PropertyInfo[] Path;
            public PropertyInfo Prop;
        }

        static void Init()
        {
            _init = true;
            try
            {
                Type gp = null;
                // The Gamepad type is found by name in the loaded assemblies, so no compile-time
                // reference is needed.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    gp = asm.GetType("UnityEngine.InputSystem.Gamepad", false);
                    if (gp != null) break;
                }
                if (gp == null) return;
                _current = gp.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                _ok = _current != null;
            }
            catch
            {
                _ok = false;
            }
        }

        static string[] Names(string e)
        {
            switch (e)
            {
                case "DPadUp": return new[] { "dpad", "up" };
                case "DPadDown": return new[] { "dpad", "down" };
                case "DPadLeft": return new[] { "dpad", "left" };
                case "DPadRight": return new[] { "dpad", "right" };
                case "Start": return new[] { "startButton" };
                case "Select": return new[] { "selectButton" };
                // Other names lowercase their first letter, e.g. "ButtonSouth" becomes
                // "buttonSouth".
                default: return new[] { char.ToLowerInvariant(e[0]) + e.Substring(1) };
            }
        }

        /// <summary>
        /// Walks the chain on the live pad using runtime types. For example, DPadUp resolves
        /// pad.dpad.up and then looks up prop on that control.
        /// </summary>
        static Res Resolve(object pad, string e, string prop)
        {
            object o = pad;
            var path = new List<PropertyInfo>();
            foreach (var n in Names(e))
            {
                var pr = o.GetType().GetProperty(n);
                if (pr == null) return null;
                path.Add(pr);
                o = pr.GetValue(o, null);
                if (o == null) return null;
            }
            var P = o.GetType().GetProperty(prop);
            if (P == null) return null;
            return new Res { Path = path.ToArray(), Prop = P };
        }

        static bool Query(string button, string prop)
        {
            try
            {
                if (string.IsNullOrEmpty(button) || button == "None") return false;
                if (!_init) Init();
                if (!_ok) return false;
                // The current gamepad is read on every call, and the cached path is applied to it.
                object pad = _current.GetValue(null, null);
                if (pad == null) return false;
                string key = button + "|" + prop;
                Res r;
                if (!Cache.TryGetValue(key, out r))
                {
                    r = Resolve(pad, button, prop);
                    Cache[key] = r;
                }
                if (r == null) return false;
                object o = pad;
                foreach (var pr in r.Path) o = pr.GetValue(o, null);
                // Casts the property to bool. Any exception, including a failed cast, becomes
                // false through the catch.
                return o != null && (bool)r.Prop.GetValue(o, null);
            }
            catch { return false; }
        }

        // Combo polled in Update(): button itself newly pressed this frame + modifier held.
        internal static bool ComboPressed()
        {
            // Both settings are compared as their string names, with "None" meaning unset.
            string mod = Cfg.CommandAllPadModifier.Value.ToString();
            string main = Cfg.CommandAllPad.Value.ToString();
            if (!Query(main, "wasPressedThisFrame")) return false;
            // The modifier is only checked once the main button has fired this frame. "None" lets
            // the main button act alone.
            return mod == "None" || Query(mod, "isPressed");
        }
    }
}
