/*
 * Every plug-in setting is a static ConfigEntry field, and Init fills each one by binding it to
 * the loader's ConfigFile. Until Init runs, all of these fields are null, so it must be called
 * before any other code reads a .Value. Every binding goes through B, which appends a sync note to
 * the description and tags the entry with ConfigurationManagerAttributes carrying the admin flag.
 * Besides the raw entries, the class offers TamesProtected, which combines the two survival
 * switches, and a fixed palette of 24 named colours. The follower bar colour is looked up in that
 * palette by its configured name.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace TameCompanions
{
    internal static class Cfg
    {
        /// <summary>
        /// Stored by Init and used by every B call, so B cannot bind anything before Init has set
        /// it.
        /// </summary>
        static ConfigFile _c;

        /// <summary>
        /// The grouping in the config comes from the section string passed in Init, such as "2
        /// Follow" or "3 Survival", not from the order of these declarations.
        /// </summary>
        public static ConfigEntry<bool> Enabled, TeleportEnabled, FollowPortals, FollowDungeons, RecallOnDeath, Immortal, OnlyButcherKnifeKills, DownedIgnoredByEnemies;
        public static ConfigEntry<bool> RegenEnabled, ShowTimer, StarsEnabled, DefenseEnabled, PassiveUntilProvoked, DebugLog, FollowerBarEnabled;
        public static ConfigEntry<float> TeleportDistance, DungeonTeleportDistance, StuckSeconds, CombatTeleportDistance, BehindDistance, CommandRadius;
        public static ConfigEntry<float> DownedSeconds, DownedStarReduction, LeaderNearSpeed, RecoverHealthPct, HelpSeconds, RecoverLockSeconds, RecoverProtectSeconds;
        public static ConfigEntry<float> RegenRestPct, RegenCombatPct, FedMult, HungryMult, CombatCooldown;
        public static ConfigEntry<float> XpStar1, XpStar2, XpMult, XpShare, XpShareRadius, MinVictimHp;
        public static ConfigEntry<float> NoTeleportNear, FollowStopDistance, FollowResumeDistance, ShipBoardDistance;
        public static ConfigEntry<bool> ShipEnabled;
        public static ConfigEntry<string> ShipExcluded;
        public static ConfigEntry<int> MaxStars;
        public static ConfigEntry<string> DungeonExcluded;
        public static ConfigEntry<string> Language;
        public static ConfigEntry<KeyCode> CommandAllKey;
        public static ConfigEntry<InputManager.GamepadButton> CommandAllPad;
        public static ConfigEntry<InputManager.GamepadButton> CommandAllPadModifier;
        public static ConfigEntry<bool> ShowFollowerCount, ShowGroupKeyHint, ShowHudLabel;
        public static ConfigEntry<float> FollowerCountX, FollowerCountY, FollowerCountSize;
        public static ConfigEntry<float> HudLabelSize, HudLabelOffset;
        public static ConfigEntry<string> FollowerCountAnchor;
        public static ConfigEntry<string> FollowerBarColorName;
        public static ConfigEntry<bool> DefenseNonFollowers, TamesIgnoreStructures;
        public static ConfigEntry<int> MaxTameHuds;
        public static ConfigEntry<float> TameHudDistance, HudUpdateInterval, NarrowWidth;
        public static ConfigEntry<string> PassThroughMode;

        /// <summary>
        /// Returns true if either survival switch is on, which is the case with the defaults. It
        /// reads .Value directly, so it needs Init to have run first.
        /// </summary>
        public static bool TamesProtected() { return Immortal.Value || OnlyButcherKnifeKills.Value; }

        /// <summary>
        /// ColorNames and ColorValues are parallel arrays: the name at index i belongs to the
        /// colour at index i. Adding, removing or reordering an entry in one means doing the same
        /// in the other. ColorNames is also the allowed-values list of FollowerBarColorName, so a
        /// renamed entry changes which stored values are accepted.
        /// </summary>
        static readonly string[] ColorNames = {
            "Blue", "Light Blue", "Sky Blue", "Cyan", "Turquoise", "Teal", "Mint", "Lime", "Green", "Yellow",
            "Gold", "Orange", "Red", "Crimson", "Pink", "Hot Pink", "Magenta", "Purple", "Violet", "Lavender",
            "Brown", "White", "Silver", "Black"
        };
        static readonly Color[] ColorValues = {
            new Color(0.25f, 0.55f, 1f),    // Blue
            new Color(0.5f, 0.75f, 1f),     // Light Blue
            new Color(0.35f, 0.8f, 1f),     // Sky Blue
            new Color(0f, 1f, 1f),          // Cyan
            new Color(0.25f, 0.88f, 0.82f), // Turquoise
            new Color(0f, 0.6f, 0.6f),      // Teal
            new Color(0.6f, 1f, 0.8f),      // Mint
            new Color(0.7f, 1f, 0.2f),      // Lime
            new Color(0.2f, 0.8f, 0.2f),    // Green
            new Color(1f, 0.95f, 0.2f),     // Yellow
            new Color(1f, 0.8f, 0.1f),      // Gold
            new Color(1f, 0.55f, 0.1f),     // Orange
            new Color(1f, 0.2f, 0.2f),      // Red
            new Color(0.75f, 0.1f, 0.25f),  // Crimson
            new Color(1f, 0.6f, 0.8f),      // Pink
            new Color(1f, 0.25f, 0.6f),     // Hot Pink
            new Color(1f, 0.1f, 1f),        // Magenta
            new Color(0.6f, 0.2f, 0.9f),    // Purple
            new Color(0.5f, 0.4f, 1f),      // Violet
            new Color(0.78f, 0.68f, 1f),    // Lavender
            new Color(0.55f, 0.35f, 0.15f), // Brown
            new Color(1f, 1f, 1f),          // White
            new Color(0.75f, 0.75f, 0.78f), // Silver
            new Color(0.12f, 0.12f, 0.12f)  // Black
        };
        public static int ColorCount { get { return ColorValues.Length; } }
        /// <summary>
        /// Out-of-range indices are clamped rather than rejected. For example, -3 gives Blue at
        /// index 0 and 99 gives Black at index 23.
        /// </summary>
        public static Color ColorAt(int i) { return ColorValues[Mathf.Clamp(i, 0, ColorValues.Length - 1)]; }

        /// <summary>
        /// The configured name is matched exactly and case-sensitively against ColorNames. Before
        /// Init the entry is null and the first name is used; an unknown name also falls back to
        /// index 0. For example, "Gold" gives 10, while "gold" gives 0.
        /// </summary>
        public static int GetBarColorIndex()
        {
            string v = FollowerBarColorName != null ? FollowerBarColorName.Value : ColorNames[0];
            int idx = Array.IndexOf(ColorNames, v);
            return idx >= 0 ? idx : 0;
        }
        /// <summary>
        /// Chains the name lookup with the palette: "Orange" maps to index 11 and so to the colour
        /// (1, 0.55, 0.1).
        /// </summary>
        public static Color GetBarColor()
        {
            return ColorAt(GetBarColorIndex());
        }

        /// <summary>
        /// Binds one entry through _c, with admin defaulting to true. An entry is therefore
        /// labelled server-synced and marked IsAdminOnly unless a call passes false. The same flag
        /// picks the suffix appended to desc. A range, when given, becomes the entry's acceptable
        /// values and is applied whenever a value is set. T is inferred from def, so a literal 2
        /// makes an int entry and 2f a float entry. The receiving field must have the matching
        /// type.
        /// </summary>
        static ConfigEntry<T> B<T>(string section, string key, T def, string desc, bool admin = true, AcceptableValueBase range = null)
        {
            string sync = admin ? " (Server-synced)" : " (Local only, not synced)";
            return _c.Bind(section, key, def, new ConfigDescription(desc + sync, range, new object[] { new ConfigurationManagerAttributes { IsAdminOnly = admin } }));
        }

        /// <summary>
        /// Stores the file first, because B reads _c, and then binds every entry. Calling Init
        /// again on the same file hands back the entries already bound there, since Bind returns
        /// the existing entry for a known section and key.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            _c = c;
            Enabled = B("1 General", "Enabled", true, "Enable/disable the whole mod (server-synced).");
            DebugLog = B("1 General", "DebugLog", false, "Write interaction details (follow/stay toggles) to the BepInEx log. Useful for bug reports. Local setting.", false);
            // Language accepts only the values in Loc.Options; any other value set later is
            // replaced by the first option.
            Language = B("1 General", "Language", "English", "Language of in-game mod texts (hover text, messages). 'Auto' follows the Valheim language. Local setting.", false, new AcceptableValueList<string>(Loc.Options));

            TeleportEnabled = B("2 Follow", "TeleportEnabled", true, "Teleport tames that fell behind to you (always BEHIND you).");
            // Ranges are enforced whenever a value is set: a TeleportDistance of 200 becomes 150,
            // and one of 5 becomes 10.
            TeleportDistance = B("2 Follow", "TeleportDistance", 40f, "Distance (meters) from which a tame is teleported.", true, new AcceptableValueRange<float>(10f, 150f));
            DungeonTeleportDistance = B("2 Follow", "DungeonTeleportDistance", 20f, "Same as above, but inside dungeons (tighter spaces).", true, new AcceptableValueRange<float>(6f, 80f));
            StuckSeconds = B("2 Follow", "StuckSeconds", 10f, "A tame stuck more than 15 m away is teleported after this many seconds.", true, new AcceptableValueRange<float>(3f, 60f));
            CombatTeleportDistance = B("2 Follow", "CombatTeleportDistance", 90f, "Tames that are fighting are only teleported beyond this distance.", true, new AcceptableValueRange<float>(20f, 300f));
            BehindDistance = B("2 Follow", "BehindDistance", 3f, "Distance behind you where tames appear (meters).", true, new AcceptableValueRange<float>(1.5f, 8f));
            CommandRadius = B("2 Follow", "CommandRadius", 10f, "Only tames within this distance (meters) of you react to the group commands (all follow / all stay).", true, new AcceptableValueRange<float>(3f, 100f));
            NoTeleportNear = B("2 Follow", "NoTeleportNear", 25f, "Tames that are already within this distance (meters) of you are NEVER teleported (not by portal/respawn recall, not by the stuck handling). They simply walk.", true, new AcceptableValueRange<float>(5f, 100f));
            FollowStopDistance = B("2 Follow", "FollowStopDistance", 4.5f, "Following tames stop this far (meters, plus half their body size) from you and stay put, so they do not crowd or push you.", true, new AcceptableValueRange<float>(3f, 15f));
            // The stop range (3–15) and the resume range (4–25) overlap, so a resume distance at
            // or below the stop distance passes binding. Cfg itself keeps no gap between the two.
            FollowResumeDistance = B("2 Follow", "FollowResumeDistance", 7.5f, "A waiting tame only starts walking after you again once you are farther away than this (meters, plus half its body size). Always kept at least 1.5 m above the stop distance.", true, new AcceptableValueRange<float>(4f, 25f));
            // The key stored in the config is the string "ShipSupport", not the field name
            // ShipEnabled. Renaming the field is harmless, but changing the string leaves any
            // value stored under the old key unread.
            ShipEnabled = B("2 Follow", "ShipSupport", true, "While you are on a boat (passenger or helmsman), tames are placed on the deck ONCE and stay there. They are no longer teleported behind you over and over (which damages the boat or drops them into the water).");
            ShipBoardDistance = B("2 Follow", "ShipBoardDistance", 12f, "Tames that are not on your boat and farther away than this (or any time the boat is moving) are placed on the deck.", true, new AcceptableValueRange<float>(4f, 60f));
            // The value stays one raw string of comma-separated prefab names; Cfg neither splits
            // nor checks it. The default "Lox" is a single name.
            ShipExcluded = B("2 Follow", "ShipExcluded", "Lox", "Prefab names (comma separated) that are never placed on boats (too big).");
            FollowPortals = B("2 Follow", "FollowPortals", true, "Tames follow you through portals / teleporters.");
            FollowDungeons = B("2 Follow", "FollowDungeons", true, "Tames follow you into dungeons.");
            DungeonExcluded = B("2 Follow", "DungeonExcluded", "Lox", "Prefab names (comma separated) that do NOT follow into dungeons (large animals).");
            RecallOnDeath = B("2 Follow", "RecallOnDeath", true, "After you die and respawn, following tames are teleported to you.");

            // Both this switch and OnlyButcherKnifeKills feed TamesProtected, so turning off only
            // one of them still reports tames as protected.
            Immortal = B("3 Survival", "Immortal", true, "Tames do not die; on lethal damage they are knocked out and recover.");
            OnlyButcherKnifeKills = B("3 Survival", "OnlyButcherKnifeKills", true, "Tames can only be killed with the Butcher Knife. Everything else (monsters, other weapons, fall damage...) only knocks them out.");
            DownedIgnoredByEnemies = B("3 Survival", "DownedIgnoredByEnemies", true, "Knocked-out tames are ignored by monsters: they are no longer targeted or attacked until they recover.");
            DownedSeconds = B("3 Survival", "DownedSeconds", 45f, "Base duration (seconds) of being knocked out.", true, new AcceptableValueRange<float>(5f, 600f));
            DownedStarReduction = B("3 Survival", "DownedStarReduction", 0.15f, "Each star shortens the knock-out time by this fraction.", true, new AcceptableValueRange<float>(0f, 0.4f));
            LeaderNearSpeed = B("3 Survival", "LeaderNearSpeed", 2f, "Recovery speed multiplier while a player is within 15 m.", true, new AcceptableValueRange<float>(1f, 5f));
            HelpSeconds = B("3 Survival", "HelpSeconds", 5f, "First aid (interact with a knocked-out tame) reduces the timer by this many seconds.", true, new AcceptableValueRange<float>(0f, 60f));
            // Both this range and RecoverProtectSeconds include 0, the value their descriptions
            // give for switching the feature off.
            RecoverLockSeconds = B("3 Survival", "RecoverLockSeconds", 2f, "After first aid / recovery, follow/stay commands (single and group) are blocked for this many seconds, so you do not trigger them by accident. 0 = off.", true, new AcceptableValueRange<float>(0f, 10f));
            RecoverProtectSeconds = B("3 Survival", "RecoverProtectSeconds", 4f, "After waking up a tame is invulnerable for this many seconds, so it cannot be knocked out again immediately. 0 = off.", true, new AcceptableValueRange<float>(0f, 30f));
            RecoverHealthPct = B("3 Survival", "RecoverHealthPct", 30f, "Health (%) after waking up.", true, new AcceptableValueRange<float>(5f, 100f));

            RegenEnabled = B("4 Regeneration", "RegenEnabled", true, "Automatic health regeneration for tames.");
            RegenRestPct = B("4 Regeneration", "RegenRestPct", 0.8f, "% of max health per second while out of combat.", true, new AcceptableValueRange<float>(0f, 10f));
            RegenCombatPct = B("4 Regeneration", "RegenCombatPct", 0.1f, "% of max health per second while in combat.", true, new AcceptableValueRange<float>(0f, 10f));
            FedMult = B("4 Regeneration", "FedMult", 1.5f, "Regeneration multiplier while the tame is fed.", true, new AcceptableValueRange<float>(0.5f, 5f));
            HungryMult = B("4 Regeneration", "HungryMult", 0.5f, "Regeneration multiplier while the tame is hungry.", true, new AcceptableValueRange<float>(0f, 2f));
            CombatCooldown = B("4 Regeneration", "CombatCooldown", 8f, "Seconds after taking damage during which the tame counts as 'in combat'.", true, new AcceptableValueRange<float>(1f, 60f));

            ShowTimer = B("5 Taming", "ShowTimer", true, "Show the remaining taming time in the hover text (local setting).", false);

            StarsEnabled = B("6 Stars", "StarsEnabled", true, "Tames gain experience from kills and earn stars.");
            // The int literal 2 makes this a ConfigEntry<int>. A stored 5 is clamped to 2 and a
            // stored -1 to 0.
            MaxStars = B("6 Stars", "MaxStars", 2, "Maximum stars earned through experience (0-2).", true, new AcceptableValueRange<int>(0, 2));
            // XpStar1 and XpStar2 share the same range but are clamped independently. Nothing here
            // keeps the star 2 total above the star 1 threshold.
            XpStar1 = B("6 Stars", "XpStar1", 15000f, "Experience needed for star 1.", true, new AcceptableValueRange<float>(10f, 1000000f));
            XpStar2 = B("6 Stars", "XpStar2", 35000f, "Total experience needed for star 2.", true, new AcceptableValueRange<float>(10f, 1000000f));
            XpMult = B("6 Stars", "XpMult", 1f, "Global XP multiplier.", true, new AcceptableValueRange<float>(0.1f, 20f));
            XpShare = B("6 Stars", "XpShare", 0.25f, "Fraction of the XP that other tames of the same owner nearby receive.", true, new AcceptableValueRange<float>(0f, 1f));
            XpShareRadius = B("6 Stars", "XpShareRadius", 30f, "Radius for XP sharing (meters).", true, new AcceptableValueRange<float>(5f, 100f));
            MinVictimHp = B("6 Stars", "MinVictimHp", 20f, "Enemies with less max health than this give no XP.", true, new AcceptableValueRange<float>(0f, 500f));

            PassiveUntilProvoked = B("7 Defense", "PassiveUntilProvoked", true, "Tames only attack a monster once it is ALERTED (red exclamation mark) or after a player/tame has attacked it. They no longer engage monsters that merely noticed something (yellow dot) or have not noticed anyone.");
            DefenseEnabled = B("7 Defense", "DefenseEnabled", true, "Tames defend themselves/their owner against wild creatures (incl. same species, e.g. wolves) that are attacking.");
            DefenseNonFollowers = B("7 Defense", "DefenseNonFollowers", true, "Tames that are not commandable followers defend too.");
            TamesIgnoreStructures = B("7 Defense", "TamesIgnoreStructures", true, "Tames never target or damage built pieces.");
            // Grouped under "2 Follow" even though it is bound among the defence entries. Its only
            // allowed values are the three PassThrough mode constants, and ModeNarrow is the
            // default, so an unknown stored mode falls back to ModeNarrow.
            PassThroughMode = B("2 Follow", "PassThroughMode", PassThrough.ModeNarrow, "Let tames pass through players so nobody gets shoved.", true, new AcceptableValueList<string>(PassThrough.ModeNarrow, PassThrough.ModeAlways, PassThrough.ModeOff));
            NarrowWidth = B("2 Follow", "NarrowWidth", 2.5f, "With 'Narrow & Dungeons', a spot narrower than this (meters) counts as narrow.", true, new AcceptableValueRange<float>(0.5f, 6f));

            // Bound with admin false, so it is local and labelled "not synced". The same holds for
            // the two controller entries below.
            CommandAllKey = B("8 Keyboard", "CommandAllKey", KeyCode.H, "Key: nearby tames follow / stay (keyboard only, restart required).", false);
            // The stored keys are "GroupModifier" and "GroupButton", which differ from the field
            // names. Changing these strings, unlike renaming the fields, leaves values saved under
            // the old keys unread.
            CommandAllPadModifier = B("9 Controller", "GroupModifier", InputManager.GamepadButton.LeftTrigger, "Hold this button together with GroupButton for 'all follow / stay' (controller only). Default: LeftTrigger (L2 / LT). Set to None to use GroupButton alone.", false);
            CommandAllPad = B("9 Controller", "GroupButton", InputManager.GamepadButton.ButtonSouth, "Button pressed while holding GroupModifier: nearby tames follow / stay (controller only). Default: ButtonSouth (X on PlayStation, A on Xbox). Default combo: L2 + X.", false);

            FollowerBarEnabled = B("10 Visual", "FollowerBarEnabled", true, "Tint the health bars of tames that follow a player, in that player's chosen color. Local setting: only decides whether YOU see the colors.", false);
            // The default is ColorNames[0], "Blue", and only palette names are accepted.
            // GetBarColorIndex's fallback to index 0 therefore mainly matters before Init has run.
            FollowerBarColorName = B("10 Visual", "FollowerBarColorName", ColorNames[0], "Your color (dropdown). Other players see your tames in this color too. If two players pick the same color, one of them (chosen pseudo-randomly, same on every client) is automatically assigned a free random color.", false, new AcceptableValueList<string>(ColorNames));
            ShowFollowerCount = B("10 Visual", "ShowFollowerCount", true, "Show how many tames follow you below the standard hotbar (top left).", false);
            // Only these six anchor strings are accepted; any other value becomes "Top Left".
            FollowerCountAnchor = B("10 Visual", "FollowerCountAnchor", "Top Left", "Screen corner/edge the follower counter is placed relative to. X/Y below are the distance from it. Local setting.", false, new AcceptableValueList<string>("Top Left", "Top Center", "Top Right", "Bottom Left", "Bottom Center", "Bottom Right"));
            // X may be negative (-1500 to 1500) for offsets left of a centre anchor, while Y is
            // limited to 0–1000.
            FollowerCountX = B("10 Visual", "FollowerCountX", 15f, "Horizontal distance from the chosen anchor (pixels at 1080p; scales with resolution). With a Center anchor: offset from the middle (negative = left).", false, new AcceptableValueRange<float>(-1500f, 1500f));
            FollowerCountY = B("10 Visual", "FollowerCountY", 108f, "Vertical distance from the chosen anchor (pixels at 1080p; scales with resolution).", false, new AcceptableValueRange<float>(0f, 1000f));
            FollowerCountSize = B("10 Visual", "FollowerCountSize", 16f, "Font size of the follower counter (at 1080p; scales with resolution).", false, new AcceptableValueRange<float>(8f, 60f));
            ShowHudLabel = B("10 Visual", "ShowHudLabel", true, "Show a tiny line above the name in the health bar HUD: 'Knocked out' (with time) or which player the tame follows. Nothing is shown if it follows nobody. Local setting.", false);
            // Stored as "LabelFontSize", and HudLabelOffset below as "LabelGapBelowBar"; the key
            // strings, not the field names, decide where the values live.
            HudLabelSize = B("10 Visual", "LabelFontSize", 10f, "Font size of the small line directly below the health bar (who the tame follows). Local setting.", false, new AcceptableValueRange<float>(3f, 30f));
            HudLabelOffset = B("10 Visual", "LabelGapBelowBar", 2f, "Gap between the health bar and that line (HUD units). Local setting.", false, new AcceptableValueRange<float>(-20f, 40f));
            // An int entry from 0 to 50, where 0 is described as no limit. TameHudDistance and
            // HudUpdateInterval below also allow 0.
            MaxTameHuds = B("10 Visual", "MaxTameHuds", 10, "Most tame health bars shown at once, nearest first. 0 = no limit. Local setting.", false, new AcceptableValueRange<int>(0, 50));
            TameHudDistance = B("10 Visual", "TameHudDistance", 30f, "Tame health bars are only shown within this distance (meters). 0 = no limit. Local setting.", false, new AcceptableValueRange<float>(0f, 100f));
            HudUpdateInterval = B("10 Visual", "HudUpdateInterval", 0.25f, "Seconds between updates of a tame's bar label and colour. Local setting.", false, new AcceptableValueRange<float>(0f, 2f));
            ShowGroupKeyHint = B("10 Visual", "ShowGroupKeyHint", true, "Show the key/button for 'all follow / stay' in the hover text of your tames. Local setting.", false);
        }
    }
}
