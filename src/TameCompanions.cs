/*
 * Registers a command-all button and two gamepad hint buttons, patches with Harmony, then polls
 * input each frame so a key press or a gamepad combo calls CompanionManager.ToggleAll for the
 * local player. OnGUI draws a shadowed follower-count label: the count from
 * CompanionManager.CountFollowers is cached for a quarter second and the text width for as long as
 * text and font size stay the same. PadInput reads the gamepad through reflection over whatever
 * input-system assembly is loaded, so a missing device or type simply yields no combo press.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TameCompanions
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [Jotunn.Utils.NetworkCompatibility(
        Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Minor)]
    public class TameCompanionsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velveren.MuchBetterTames";
        public const string ModName = "MuchBetterTames";
        public const string Version = "1.1.2";

        /// <summary>
        /// Assigned in Awake; Log is then the logger the other classes in this file write warnings
        /// to.
        /// </summary>
        internal static TameCompanionsPlugin Instance;
        internal static ManualLogSource Log;
        internal static Jotunn.Configs.ButtonConfig CommandAllButton;
        internal const string HintMainName = "TC_HintMain";
        internal const string HintModName = "TC_HintMod";

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Runs before any Cfg entry is read below, since the button config and everything
            // after it take their values from Cfg.
            Cfg.Init(Config);

            CommandAllButton = new Jotunn.Configs.ButtonConfig
            {
                Name = "TC_CommandAll",
                Key = Cfg.CommandAllKey.Value,
                ActiveInGUI = false,
                ActiveInCustomGUI = false
            };
            Jotunn.Managers.InputManager.Instance.AddButton(Guid, CommandAllButton);
            // Hint-Buttons: Gamepad-Haupttaste und Modifier registrieren.
            try
            {
                // Both hint registrations share one try block, so an exception skips any
                // registration not yet made, but Harmony patching and the load message still
                // follow.
                Jotunn.Managers.InputManager.Instance.AddButton(Guid, new Jotunn.Configs.ButtonConfig
                {
                    Name = HintMainName,
                    GamepadConfig = Cfg.CommandAllPad,
                    ActiveInGUI = false, ActiveInCustomGUI = false
                });
                Jotunn.Managers.InputManager.Instance.AddButton(Guid, new Jotunn.Configs.ButtonConfig
                {
                    Name = HintModName,
                    GamepadConfig = Cfg.CommandAllPadModifier,
                    ActiveInGUI = false, ActiveInCustomGUI = false
                });
            }
            catch (Exception ex) { Log.LogWarning("Hint-Buttons: " + ex.Message); }

            new Harmony(Guid).PatchAll();
            Log.LogInfo(ModName + " " + Version + " geladen.");
        }

        // ----- "X Follower" HUD-Label -------------------------------------
        static readonly FieldInfo HudRoot = AccessTools.Field(typeof(Hud), "m_rootObject");
        /// <summary>
        /// The start time of -99 lies far enough in the past that the first frame's check of
        /// elapsed time (more than 0.25 s) passes.
        /// </summary>
        float _cntAt = -99f; string _cntText = ""; // perf: Zähl-Cache <-> OnGUI
        GUIStyle _style, _shadow;
        int _styleSize;
        /// <summary>
        /// The hidden flag is refreshed together with the count, so a hidden HUD also takes up to
        /// 0.25 s to hide the label.
        /// </summary>
        int _cntN = 0; bool _cntHidden;
        Vector2 _cntSize;

        void OnGUI()
        {
            // OnGUI läuft jeden Frame: nur im Repaint-Event zeichnen, Textbreite
            // nur bei Text-/Größenwechsel neu messen (CalcSize), Zählung im
            // 0,25-s-Cache.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!Cfg.Enabled.Value || !Cfg.ShowFollowerCount.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try { if (InventoryGui.IsVisible()) return; } catch { }

            // In Referenz-Pixeln (1080p), auf die tatsächliche Auflösung
            // skaliert (Screen.height/1080).
            float refScale = Screen.height / 1080f;
            // At 1440 px height with size 20: 20 × 1.333 = 26.67, rounded to 27; at 360 px it
            // would be 6.67 → 7, lifted to the floor of 8.
            int size = Mathf.Max(8, Mathf.RoundToInt(Cfg.FollowerCountSize.Value * refScale));
            bool styleNew = false;
            // The shadow copies the label style and only changes its colour, so both always share
            // a font size and their measured sizes match.
            if (_style == null || _styleSize != size)
            {
                _styleSize = size;
                _style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold, wordWrap = false };
                _style.normal.textColor = new Color(1f, 1f, 1f, 1f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                styleNew = true;
            }
            float t = Time.unscaledTime;
            // A rebuilt style forces a recount and remeasure at once, because the cached width was
            // measured with the old font size.
            if (styleNew || t - _cntAt > 0.25f)
            {
                _cntAt = t;
                // Checking the HUD is only needed when there is something to show, so a count of
                // zero skips the reflection call.
                _cntN = CompanionManager.CountFollowers(p);
                // Ausgeblendetes Hud blendet auch das Label aus.
                _cntHidden = _cntN > 0 && IsHudHidden();
                // Textbreite nur bei Text-/Größenwechsel messen.
                string nt = _cntN > 0 ? Loc.T("follow_n", _cntN) : "";
                if (styleNew || nt != _cntText)
                {
                    _cntText = nt;
                    // An empty text keeps the old size, which is harmless because a zero count
                    // returns before the size is used.
                    if (nt.Length > 0) _cntSize = _style.CalcSize(new GUIContent(nt));
                }
            }
            if (_cntN <= 0 || _cntHidden) return;

            float w = _cntSize.x + 4f, h = _cntSize.y + 2f;
            float offX = Cfg.FollowerCountX.Value * refScale;
            float offY = Cfg.FollowerCountY.Value * refScale;
            string anchor = Cfg.FollowerCountAnchor.Value;
            float rx = offX, ry = offY;
            // The "Right" test runs first; any anchor containing neither "Right" nor "Center" is
            // measured from the left edge. Example on 1920 px with offset 10 and width 100: Right
            // gives 1810, Center gives 960 − 50 + 10 = 920.
            if (anchor.Contains("Right")) rx = Screen.width - offX - w; else if (anchor.Contains("Center")) rx = Screen.width * 0.5f - w * 0.5f + offX;
            // Only anchors starting with "Bottom" flip vertically; at 1080 px, offset 10 and
            // height 30 the label sits at y 1040, all others at y = offY.
            if (anchor.StartsWith("Bottom")) ry = Screen.height - offY - h;
            Rect r = new Rect(rx, ry, w, h);

            // Schatten 1 px versetzt, darüber der Text
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), _cntText, _shadow);
            GUI.Label(r, _cntText, _style);
        }

        // True wenn Valheims Hud fehlt oder sein Root-Objekt inaktiv ist.
        // Zugriff per Reflection auf das private Feld.
        static bool IsHudHidden()
        {
            try
            {
                if (Hud.instance == null) return true;
                var root = HudRoot != null ? HudRoot.GetValue(Hud.instance) as GameObject : null;
                // If the field or its value is missing, root is null and the HUD counts as
                // visible; an exception also counts as visible.
                return root != null && !root.activeInHierarchy;
            }
            catch { return false; }
        }

        void Update()
        {
            // Eigene Bar-Farbe melden
            try { BarColors.PublishOwn(); } catch { }
            if (!Cfg.Enabled.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null || !CompanionManager.CanTakeInput(p)) return;
            try
            {
                // Tastatur-/Maus-Button oder Gamepad-Combo
                if (ZInput.GetButtonDown(CommandAllButton.Name) || PadInput.ComboPressed())
                    CompanionManager.ToggleAll(p);
            }
            catch (Exception e) { Log.LogWarning("Input-Fehler: " + e.Message); }
        }
    }

    // Gamepad-Combo über Unitys Input System (UnityEngine.InputSystem.Gamepad).
    // Reines Reflection, kein Compile-time-Reference auf UnityEngine.InputSystem.
    internal static class PadInput
    {
        /// <summary>
        /// Keyed by "button|property"; a null result is stored too, so an unsupported button is
        /// resolved only once and afterwards returns false at once.
        /// </summary>
        static readonly Dictionary<string, Res> Cache = new Dictionary<string, Res>();
        class Res { public PropertyInfo[] Path; public PropertyInfo Prop; }
        static bool _init, _ok;
        static PropertyInfo _current;

        static void Init()
        {
            // Set before the lookup, so a failed search is not retried on later calls.
            _init = true;
            try
            {
                // Typ in allen geladenen Assemblies suchen.
                Type g = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    g = asm.GetType("UnityEngine.InputSystem.Gamepad", false);
                    if (g != null) break;
                }
                if (g == null) return;
                _current = g.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                _ok = _current != null;
            }
            catch { _ok = false; }
        }

        // Config-Tastenname -> Property-Pfad am Gamepad.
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
                // Other names just get a lower-case first letter, e.g. "ButtonSouth" becomes
                // "buttonSouth"; Query rejects empty names before this runs.
                default: return new[] { char.ToLowerInvariant(e[0]) + e.Substring(1) };
            }
        }

        // Property-Pfad zur Taste und die abzufragende Eigenschaft ermitteln;
        // null, wenn das Gerät sie nicht hat.
        static Res Resolve(object pad, string e, string prop)
        {
            object o = pad;
            var path = new List<PropertyInfo>();
            foreach (string nm in Names(e))
            {
                // Walks one property per name, e.g. dpad then up, ending on the control object
                // whose state property is read.
                PropertyInfo p2 = o.GetType().GetProperty(nm);
                if (p2 == null) return null;
                path.Add(p2);
                o = p2.GetValue(o, null);
                if (o == null) return null;
            }
            PropertyInfo last = o.GetType().GetProperty(prop);
            if (last == null) return null;
            return new Res { Path = path.ToArray(), Prop = last };
        }

        static bool Query(string button, string prop)
        {
            try
            {
                if (string.IsNullOrEmpty(button) || button == "None") return false;
                if (!_init) Init();
                if (!_ok) return false;
                // The current gamepad is read again on every call, so a switched or unplugged
                // device is seen at once; null means no input.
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
                foreach (PropertyInfo pp in r.Path) o = pp.GetValue(o, null);
                // The state property is unboxed as bool; a null control along the path counts as
                // not pressed.
                return o != null && (bool)r.Prop.GetValue(o, null);
            }
            catch { return false; }
        }

        internal static bool ComboPressed()
        {
            string mod = Cfg.CommandAllPadModifier.Value.ToString();
            string main = Cfg.CommandAllPad.Value.ToString();
            // The main button must go down in this very frame, so holding it fires only once; the
            // modifier only has to be held, and "None" means the main button alone triggers.
            if (!Query(main, "wasPressedThisFrame")) return false;
            return mod == "None" || Query(mod, "isPressed");
        }
    }
}
