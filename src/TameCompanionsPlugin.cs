/*
 * BepInEx plugin entry point. Awake loads config, registers the command-all key and two gamepad
 * buttons with Jotunn's InputManager, and then applies every Harmony patch in the assembly. Update
 * publishes the local bar colour on every frame (PublishOwn throttles itself) and toggles all
 * companions when the key or gamepad combo is pressed. OnGUI draws a follower-count overlay scaled
 * to screen height.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Reflection;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace TameCompanions
{
    /// <summary>
    /// Jotunn requires every client to run this mod, with a matching minor version.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TameCompanionsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velveren.MuchBetterTames";
        public const string ModName = "MuchBetterTames";
        public const string Version = "1.1.0";

        internal static TameCompanionsPlugin Instance;
        internal static ManualLogSource Log;

        internal static ButtonConfig CommandAllButton;
        internal const string HintMainName = "TC_HintMain";
        internal const string HintModName = "TC_HintMod";

        private GUIStyle _style, _shadow;
        private int _styleSize;
        static readonly FieldInfo HudRoot = AccessTools.Field(typeof(Hud), "m_rootObject");

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config has to be loaded first, because the buttons and the patches read Cfg values.
            Cfg.Init(Config);

            // The key is read from config once, at startup.
            CommandAllButton = new ButtonConfig
            {
                Name = "TC_CommandAll",
                Key = Cfg.CommandAllKey.Value,
                ActiveInGUI = false,            // nie im Menue/Chat ausloesen
                ActiveInCustomGUI = false
            };
            InputManager.Instance.AddButton(Guid, CommandAllButton);

            // Gamepad-Knoepfe der Kombination als eigene Buttons registrieren
            try
            {
                // If registering the gamepad buttons fails, the error is only logged, so the
                // keyboard button and the patches still load.
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = HintMainName, GamepadConfig = Cfg.CommandAllPad,
                    ActiveInGUI = false, ActiveInCustomGUI = false
                });
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = HintModName, GamepadConfig = Cfg.CommandAllPadModifier,
                    ActiveInGUI = false, ActiveInCustomGUI = false
                });
            }
            catch (Exception e) { Log.LogWarning("Hint-Buttons: " + e.Message); }

            // Patches are applied after config and input are set up, because they read Cfg.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(ModName + " " + Version + " geladen.");
        }

        // Anzahl folgender Begleiter als Text-Overlay. Unsichtbar ohne Anhaenger,
        // bei offenem Inventar oder ausgeblendetem HUD.
        void OnGUI()
        {
            // OnGUI runs for several event types per frame; drawing only on Repaint avoids
            // duplicate work.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!Cfg.Enabled.Value || !Cfg.ShowFollowerCount.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try { if (InventoryGui.IsVisible()) return; } catch { }   // Inventar offen: nichts zeichnen
            int n = CompanionManager.CountFollowers(p);
            if (n <= 0) return;
            if (IsHudHidden()) return;

            // At 1440 pixels of screen height the scale is 1.333, so a size of 18 becomes 24. The
            // result never drops below 8.
            float uiScale = Screen.height / 1080f;                                  // auf 1080p bezogen
            int fs = Mathf.Max(8, Mathf.RoundToInt(Cfg.FollowerCountSize.Value * uiScale));
            // The styles are rebuilt only when the computed font size changes.
            if (_style == null || _styleSize != fs)
            {
                _styleSize = fs;
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = fs, fontStyle = FontStyle.Bold, wordWrap = false
                };
                _style.normal.textColor = new Color(1f, 1f, 1f, 1f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            }
            string txt = Loc.T("follow_n", n);
            Vector2 sz = _style.CalcSize(new GUIContent(txt));
            float w = sz.x + 4f, h = sz.y + 2f;
            float px = Cfg.FollowerCountX.Value * uiScale, py = Cfg.FollowerCountY.Value * uiScale;
            string an = Cfg.FollowerCountAnchor.Value;
            float x = px, y = py;
            // Anchors containing Right measure px from the right edge, Center centres the box and
            // shifts it by px, and anchors starting with Bottom measure py from the bottom.
            // Anything else is top-left.
            if (an.Contains("Right")) x = Screen.width - px - w;
            else if (an.Contains("Center")) x = Screen.width * 0.5f - w * 0.5f + px;
            if (an.StartsWith("Bottom")) y = Screen.height - py - h;

            Rect r = new Rect(x, y, w, h);
            // The shadow is drawn one pixel down and right, before the text, so the text sits on
            // top.
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), txt, _shadow);
            GUI.Label(r, txt, _style);
        }

        // Vanilla-HUD ausgeblendet? (m_rootObject inaktiv)
        static bool IsHudHidden()
        {
            try
            {
                // A missing Hud instance counts as hidden; a reflection error counts as visible.
                if (Hud.instance == null) return true;
                GameObject root = HudRoot != null
                    ? HudRoot.GetValue(Hud.instance) as GameObject : null;
                return root != null && !root.activeInHierarchy;
            }
            catch { return false; }
        }

        void Update()
        {
            // Publishing runs even when the mod is disabled, so other players still see this
            // player's colour choice.
            try { BarColors.PublishOwn(); } catch { }   // eigene Balkenfarbe veroeffentlichen
            if (!Cfg.Enabled.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null || !CompanionManager.CanTakeInput(player)) return;
            try
            {
                // Haupttaste oder Gamepad-Kombination schaltet alle Begleiter um.
                if (ZInput.GetButtonDown(CommandAllButton.Name) || PadInput.ComboPressed())
                    CompanionManager.ToggleAll(player);
            }
            catch (Exception e) { Log.LogWarning("Input-Fehler: " + e.Message); }
        }
    }
}
