/*
 * Static helpers behind tamed-companion commands. Group and single follow/stay toggles pick
 * companions from CompanionController.All, call SetFollow, then play pet effects and show a centre
 * message. Input hints are resolved through localization, trying sprite glyphs first and plain
 * labels second. Spot searches raycast behind the leader. Recall runs as a coroutine on the local
 * client, which sends routed RPCs; the server's Sweep then moves matching ZDOs next to the leader.
 * Shared static state includes the group-command debounce, the portal hold deadline set by
 * RecallRoutine and read by PortalHold, a one-cell area-ready cache, and per-leader sweep times.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TameCompanions
{
    internal static class CompanionManager
    {
        /// <summary>
        /// Routed RPC names. The retry variant makes Sweep also skip companions already within the
        /// normal teleport distance.
        /// </summary>
        internal const string RecallRpc = "TC_Recall";
        internal const string RecallRetryRpc = "TC_RecallRetry";

        internal static bool PlayerDied;
        /// <summary>
        /// Time.time of the last group toggle. ToggleAll ignores presses that come less than 0.6 s
        /// after it.
        /// </summary>
        internal static float LastGroupCommand;

        /// <summary>
        /// Layer mask built lazily on first use. A value of -1 means it has not been built yet.
        /// </summary>
        private static int _mask = -1;
        /// <summary>
        /// Reflection handles to members reached through AccessTools. If a lookup returns null, the
        /// wrappers below fall back to a default instead of calling it.
        /// </summary>
        private static readonly MethodInfo TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// Remembers each "name|value" pair already written to the debug log, so glyph probing logs
        /// each result once.
        /// </summary>
        private static readonly HashSet<string> GlyphLogged = new HashSet<string>();
        /// <summary>
        /// Realtime of the last sweep for each leader id, used to drop repeat sweeps within 0.75 s.
        /// </summary>
        private static readonly Dictionary<long, float> LastSweep = new Dictionary<long, float>();
        private static readonly MethodInfo IsAreaReadyMethod = AccessTools.Method(typeof(ZNetScene), "IsAreaReady", new[] { typeof(Vector3) });
        /// <summary>
        /// One-entry cache for AreaReady, keyed by 64-unit cell and time. _arX starts at
        /// int.MinValue so the first call can never hit the cache.
        /// </summary>
        private static int _arX = int.MinValue;
        private static int _arZ;
        private static float _arTime = -99f;
        private static bool _arValue = true;
        /// <summary>
        /// The running recall coroutine, kept so a new recall replaces it rather than running
        /// alongside it.
        /// </summary>
        private static Coroutine _recallRoutine;
        /// <summary>
        /// Time.time until which PortalHold reports true for the local player. RecallRoutine sets
        /// it once a teleport has ended.
        /// </summary>
        private static float _holdUntil;
        /// <summary>
        /// Layers used by every ground raycast, line-of-sight test and capsule check in the spot
        /// search.
        /// </summary>
        private static int Mask
        {
            get
            {
                if (_mask < 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                return _mask;
            }
        }

        /// <summary>
        /// Shows floating NPC-style text above the object through Chat's SetNpcText, looked up by
        /// reflection on each call. Any failure is swallowed, so a missing chat just shows nothing.
        /// </summary>
        internal static void Say(GameObject go, string text)
        {
            try
            {
                if (Chat.instance == null || go == null) return;
                var method = AccessTools.Method(typeof(Chat), "SetNpcText");
                if (method == null) return;
                method.Invoke(Chat.instance, new object[] { go, Vector3.up * 2f, 25f, 4f, "", text, false });
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the method could not be found or the call throws, so input counts as
        /// allowed by default.
        /// </summary>
        internal static bool CanTakeInput(Player p)
        {
            try { return TakeInputMethod == null || (bool)TakeInputMethod.Invoke(p, null); }
            catch { return true; }
        }

        internal static void SetAlerted(MonsterAI ai, bool alerted)
        {
            try { if (SetAlertedMethod != null) SetAlertedMethod.Invoke(ai, new object[] { alerted }); }
            catch { }
        }

        /// <summary>
        /// Matches the butcher knife either by its shared name token or by its drop prefab name.
        /// </summary>
        internal static bool IsButcherKnife(ItemDrop.ItemData w)
        {
            if (w == null || w.m_shared == null) return false;
            if (w.m_shared.m_name == "$item_knife_butcher") return true;
            return w.m_dropPrefab != null && w.m_dropPrefab.name == "KnifeButcher";
        }

        /// <summary>
        /// Strips Unity's "(Clone)" suffix and surrounding spaces; null becomes an empty string.
        /// </summary>
        private static string CleanName(string n) => (n ?? "").Replace("(Clone)", "").Trim();

        /// <summary>
        /// Checks the name against the comma-separated DungeonExcluded list, trimming each entry
        /// and ignoring case. For example, "Wolf(Clone)" is matched by the entry " wolf". An empty
        /// name is never excluded.
        /// </summary>
        internal static bool IsExcludedName(string prefabName)
        {
            string n = CleanName(prefabName);
            if (n.Length == 0) return false;
            foreach (string part in Cfg.DungeonExcluded.Value.Split(','))
                if (string.Equals(part.Trim(), n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static bool IsDungeonExcluded(GameObject go) => IsExcludedName(go.name);

        /// <summary>
        /// Returns tamed, commandable companions within CommandRadius of the player that are valid,
        /// not downed and not action-locked.
        /// </summary>
        private static List<CompanionController> Nearby(Player p)
        {
            Vector3 pos = p.transform.position;
            float r = Cfg.CommandRadius.Value;
            return CompanionController.All.Where(c => c != null && c.Nv != null && c.Nv.IsValid() && c.Ch.IsTamed() && c.Tm.m_commandable && !c.IsDowned && !c.ActionLocked && Vector3.Distance(c.transform.position, pos) <= r).ToList();
        }

        /// <summary>
        /// Sets follow or stay on every listed companion first. Pet effects are then staggered by a
        /// coroutine, and the message shows the count.
        /// </summary>
        private static void ApplyAll(Player p, List<CompanionController> list, bool follow)
        {
            foreach (var c in list) c.SetFollow(p, follow);
            try { TameCompanionsPlugin.Instance.StartCoroutine(PetEffects(list)); } catch { }
            p.Message(MessageHud.MessageType.Center, follow ? Loc.T("follow_n", list.Count) : Loc.T("stay_n", list.Count));
        }

        internal static void PlayPet(CompanionController c)
        {
            try
            {
                if (c == null || c.Tm == null || c.Tm.m_petEffect == null) return;
                c.Tm.m_petEffect.Create(c.transform.position, c.transform.rotation, null, 1f);
            }
            catch { }
        }

        private static System.Collections.IEnumerator PetEffects(List<CompanionController> list)
        {
            // The spacing spreads the effects over about 1.2 s, clamped per gap. With 3
            // companions, 0.4 is clamped to 0.2; with 10, the gap is 0.12; with 40, 0.03 is raised
            // to 0.04.
            float gap = Mathf.Clamp(1.2f / Mathf.Max(1, list.Count), 0.04f, 0.2f);
            for (int i = 0; i < list.Count; i++)
            {
                PlayPet(list[i]);
                // Each wait is a random value between half the gap and the full gap; there is no
                // wait after the last effect.
                if (i < list.Count - 1)
                    yield return new WaitForSeconds(UnityEngine.Random.Range(gap * 0.5f, gap));
            }
        }

        /// <summary>
        /// If any nearby companion already follows this player, all of them are told to stay;
        /// otherwise all follow. Having no companions nearby only shows the "none" message.
        /// </summary>
        internal static void ToggleAll(Player p)
        {
            if (Time.time - LastGroupCommand < 0.6f) return;
            LastGroupCommand = Time.time;
            var list = Nearby(p);
            if (list.Count == 0) { p.Message(MessageHud.MessageType.Center, Loc.T("none")); return; }
            bool anyFollow = list.Any(c => c.FollowsPlayer(p));
            ApplyAll(p, list, !anyFollow);
        }

        /// <summary>
        /// Counts every valid tamed companion whose LeaderId is this player's id, with no distance
        /// limit.
        /// </summary>
        internal static int CountFollowers(Player p)
        {
            long id = p.GetPlayerID();
            int n = 0;
            foreach (var c in CompanionController.All)
            {
                if (c == null || c.Nv == null || !c.Nv.IsValid() || c.Ch == null || !c.Ch.IsTamed()) continue;
                if (c.LeaderId == id) n++;
            }
            return n;
        }

        internal static void ToggleSingle(CompanionController c, Player p)
        {
            // Downed or locked companions ignore the toggle, and each companion has its own 1 s
            // debounce.
            if (c.IsDowned || c.ActionLocked) return;
            if (Time.time - c.LastToggle < 1.0f) return;
            c.LastToggle = Time.time;
            // A companion counts as following when it has any leader id, or when this client owns
            // it and its AI has a follow target.
            bool following = c.LeaderId != 0 || (c.Nv.IsOwner() && c.Ai.GetFollowTarget() != null);
            bool follow = !following;
            c.SetFollow(p, follow);
            PlayPet(c);
            p.Message(MessageHud.MessageType.Center, SingleMessage(c, follow));
            if (Cfg.DebugLog.Value)
                TameCompanionsPlugin.Log.LogInfo($"ToggleSingle {c.name}: follow={follow}");
        }

        /// <summary>
        /// Builds "name verb" from the hover name and the game's own tame follow/stay strings. It
        /// falls back to the raw m_name and the mod's Loc strings when localization is missing or
        /// throws.
        /// </summary>
        private static string SingleMessage(CompanionController c, bool follow)
        {
            string name = c.Ch.m_name;
            string verb = null;
            try
            {
                if (Localization.instance != null)
                {
                    string raw = c.Ch.GetHoverName();
                    name = Localization.instance.Localize(string.IsNullOrEmpty(raw) ? c.Ch.m_name : raw);
                    verb = Localization.instance.Localize(follow ? "$hud_tamefollow" : "$hud_tamestay");
                    // A result that is empty, bracketed or still holds "$" is treated as
                    // untranslated and replaced by the mod's own text.
                    if (string.IsNullOrEmpty(verb) || verb.StartsWith("[") || verb.Contains("$")) verb = null;
                }
            }
            catch { verb = null; }
            if (verb == null) verb = Loc.T(follow ? "tame_follow" : "tame_stay");
            return name + " " + verb;
        }

        /// <summary>
        /// Maps gamepad enum names to short console-style labels. Any button not listed shows its
        /// enum name.
        /// </summary>
        private static string PadName(InputManager.GamepadButton b)
        {
            switch (b.ToString())
            {
                case "RightStickButton": return "R3";
                case "LeftStickButton": return "L3";
                case "LeftTrigger": return "L2/LT";
                case "RightTrigger": return "R2/RT";
                case "LeftShoulder": return "L1/LB";
                case "RightShoulder": return "R1/RB";
                case "ButtonSouth": return "✕/A";
                case "ButtonEast": return "○/B";
                case "ButtonWest": return "□/X";
                case "ButtonNorth": return "△/Y";
                case "DPadUp": return "D-Pad ↑";
                case "DPadDown": return "D-Pad ↓";
                case "DPadLeft": return "D-Pad ←";
                case "DPadRight": return "D-Pad →";
                default: return b.ToString();
            }
        }

        /// <summary>
        /// Uses the game's localized Use binding when it resolves to valid text. Otherwise it shows
        /// the north face button label on a gamepad or "E" on the keyboard.
        /// </summary>
        internal static string UseKeyHint()
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }
            try
            {
                if (Localization.instance != null)
                {
                    string k = Localization.instance.Localize("$KEY_Use");
                    if (IsValidKeyText(k)) return k;
                }
            }
            catch { }
            return pad ? PadName(InputManager.GamepadButton.ButtonNorth) : "E";
        }

        /// <summary>
        /// Rejects key text that is empty, still holds a token, is bracketed, or reads as a missing
        /// or undefined binding.
        /// </summary>
        private static bool IsValidKeyText(string k)
        {
            if (string.IsNullOrEmpty(k)) return false;
            if (k.Contains("$") || k.StartsWith("[")) return false;
            if (k.IndexOf("MISSING", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (k.IndexOf("BUTTON DEF", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (k.Contains("TC_Hint")) return false;
            return true;
        }

        /// <summary>
        /// Names of the game's own gamepad bindings for each button. TryPadGlyph tries these after
        /// the mod's hint name. Unknown buttons give an empty array.
        /// </summary>
        private static string[] VanillaPadNames(string b)
        {
            switch (b)
            {
                case "ButtonSouth": return new[] { "JoyButtonA" };
                case "ButtonEast": return new[] { "JoyButtonB" };
                case "ButtonWest": return new[] { "JoyButtonX" };
                case "ButtonNorth": return new[] { "JoyButtonY" };
                case "LeftShoulder": return new[] { "JoyLBumper" };
                case "RightShoulder": return new[] { "JoyRBumper" };
                case "LeftTrigger": return new[] { "JoyLTrigger" };
                case "RightTrigger": return new[] { "JoyRTrigger" };
                case "LeftStickButton": return new[] { "JoyLStick" };
                case "RightStickButton": return new[] { "JoyRStick" };
                case "Start": return new[] { "JoyStart" };
                case "Select": return new[] { "JoyBack" };
                case "DPadUp": return new[] { "JoyDPadUp" };
                case "DPadDown": return new[] { "JoyDPadDown" };
                case "DPadLeft": return new[] { "JoyDPadLeft" };
                case "DPadRight": return new[] { "JoyDPadRight" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// A glyph is valid key text that holds a sprite tag.
        /// </summary>
        private static bool IsGlyph(string g)
        {
            return IsValidKeyText(g) && g.IndexOf("<sprite", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns null when localization is unavailable or throws.
        /// </summary>
        private static string LocalizeKey(string name)
        {
            try
            {
                if (Localization.instance != null)
                    return Localization.instance.Localize("$KEY_" + name);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the mod's hint binding first and then the game's binding names for the button. The
        /// first one that localizes to a sprite glyph wins; null means none did.
        /// </summary>
        private static string TryPadGlyph(string hintName, InputManager.GamepadButton btn)
        {
            var names = new List<string> { hintName };
            names.AddRange(VanillaPadNames(btn.ToString()));
            string chosen = null;
            foreach (var n in names)
            {
                string val = LocalizeKey(n);
                if (Cfg.DebugLog.Value && GlyphLogged.Add(n + "|" + val))
                    TameCompanionsPlugin.Log.LogInfo($"Glyph-Test $KEY_{n} -> '{val}' (Symbol={IsGlyph(val)})");
                if (IsGlyph(val)) { chosen = val; break; }
            }
            return chosen;
        }

        internal static string GroupKeyHint()
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }

            // On the keyboard the configured key's enum name is shown as is.
            if (!pad) return Cfg.CommandAllKey.Value.ToString();

            // The modifier counts as absent when its enum reads "None".
            bool hasMod = Cfg.CommandAllPadModifier.Value.ToString() != "None";
            string main = TryPadGlyph(TameCompanionsPlugin.HintMainName, Cfg.CommandAllPad.Value);
            string mod = hasMod ? TryPadGlyph(TameCompanionsPlugin.HintModName, Cfg.CommandAllPadModifier.Value) : null;
            // Glyphs are used only when every part they need resolved, so a hint never mixes a
            // glyph with a text label.
            if (main != null && (!hasMod || mod != null))
                return hasMod ? (mod + " + " + main) : main;

            string mainFb = PadName(Cfg.CommandAllPad.Value);
            return hasMod ? (PadName(Cfg.CommandAllPadModifier.Value) + " + " + mainFb) : mainFb;
        }

        /// <summary>
        /// Sprite hints are left bare and only followed by a space. Text hints get yellow bold
        /// brackets; a null hint gives empty brackets.
        /// </summary>
        internal static string WrapHint(string hint)
        {
            if (hint != null && hint.Contains("<sprite")) return hint + " ";
            return "[<color=yellow><b>" + hint + "</b></color>] ";
        }

        /// <summary>
        /// Tests for a free body-sized space with a capsule check. For radius 0.3: the capsule
        /// radius is 0.25 and the height 1.0, so the ends sit 0.45 and 0.75 above the feet. For
        /// radius 0.5 both ends sit at 0.6, which makes it a sphere. Errors count as free.
        /// </summary>
        internal static bool IsFreeSpot(Vector3 feet, float radius)
        {
            try
            {
                float cr = Mathf.Clamp(radius * 0.8f, 0.25f, 1.5f);
                float ch = Mathf.Clamp(radius * 2.0f, 1.0f, 1.8f);
                Vector3 a = feet + Vector3.up * (cr + 0.2f);
                Vector3 b = feet + Vector3.up * Mathf.Max(cr + 0.2f, ch - cr);
                return !Physics.CheckCapsule(a, b, cr, Mask, QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
        }

        /// <summary>
        /// A spot is taken when any other companion, including ones led by other players, is closer
        /// than max(1.1, 1.5 × radius); for radius 1 that is 1.5.
        /// </summary>
        private static bool Taken(Vector3 pos, CompanionController self, float radius)
        {
            float minD = Mathf.Max(1.1f, radius * 1.5f);
            float minSq = minD * minD;
            foreach (var c in CompanionController.All)
            {
                if (c == null || c == self) continue;
                if ((c.transform.position - pos).sqrMagnitude < minSq) return true;
            }
            return false;
        }

        /// <summary>
        /// The rotation faces the leader's horizontal forward, or world forward when the leader
        /// looks straight up or down. A first pass avoids other tames; the second allows crowding.
        /// If both fail, it returns a point 0.3 above the leader.
        /// </summary>
        internal static Vector3 FindBehind(Player leader, float dist, out Quaternion rot, float radius = 0.5f, CompanionController self = null)
        {
            Vector3 lp = leader.transform.position;
            Vector3 fwd = leader.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            fwd.Normalize();
            rot = Quaternion.LookRotation(fwd);

            if (SearchBehind(lp, fwd, dist, radius, self, true, out Vector3 spot)) return spot;
            if (SearchBehind(lp, fwd, dist, radius, self, false, out spot)) return spot;
            return lp + Vector3.up * 0.3f;
        }

        /// <summary>
        /// Candidates are tried in a fixed order, and the first that passes wins. Distance scales
        /// come first, each with angles fanning out from straight back. Then comes a point 1.5
        /// behind. Last come rings of 8 directions at 45° steps from behind, which also reach in
        /// front of the leader.
        /// </summary>
        private static bool SearchBehind(Vector3 lp, Vector3 fwd, float dist, float radius, CompanionController self, bool avoidTames, out Vector3 result)
        {
            result = Vector3.zero;
            float[] scales = { 1.0f, 0.7f, 1.5f, 2.2f };
            float[] angles = { 0f, 25f, -25f, 50f, -50f, 75f, -75f };
            Vector3 eye = lp + Vector3.up * 1.2f;

            foreach (float s in scales)
            {
                for (int ai = 0; ai < angles.Length; ai++)
                {
                    Vector3 dir = Quaternion.AngleAxis(angles[ai], Vector3.up) * (-fwd);
                    // Skips directions that are not clearly behind, meaning a dot above -0.2. At
                    // 75° off, the dot is about -0.26, so all listed angles pass.
                    if (Vector3.Dot(dir, fwd) > -0.2f) continue;
                    Vector3 flat = lp + dir * (dist * s);
                    Vector3 skyOrigin = new Vector3(flat.x, lp.y + 1.5f, flat.z);
                    // Ground must lie within 4.5 below the leader's height (a 6-unit ray starting
                    // 1.5 above). A normal.y below 0.6 rejects slopes steeper than about 53°.
                    if (!Physics.Raycast(skyOrigin, Vector3.down, out RaycastHit hit, 6f, Mask)) continue;
                    if (hit.normal.y < 0.6f) continue;
                    Vector3 feet = hit.point + Vector3.up * 0.15f;
                    // Needs a clear line from the leader's eye height to 1 unit above the spot, so
                    // companions are not placed behind walls.
                    if (Physics.Linecast(eye, feet + Vector3.up * 1.0f, Mask)) continue;
                    if (!IsFreeSpot(feet, radius)) continue;
                    if (avoidTames && Taken(feet, self, radius)) continue;
                    result = feet;
                    return true;
                }
            }

            Vector3 back = lp - fwd * 1.5f + Vector3.up * 0.2f;
            if (IsFreeSpot(back, radius) && (!avoidTames || !Taken(back, self, radius)))
            {
                result = back;
                return true;
            }

            float[] rings = { 1.2f, 2.0f, 2.8f };
            for (int ri = 0; ri < rings.Length; ri++)
            {
                for (int k = 0; k < 8; k++)
                {
                    Vector3 dir = Quaternion.AngleAxis(k * 45f, Vector3.up) * (-fwd);
                    Vector3 flat = lp + dir * rings[ri];
                    // The ring search uses a shorter 4-unit ray, so ground there may be at most
                    // 2.5 below the leader.
                    if (!Physics.Raycast(new Vector3(flat.x, lp.y + 1.5f, flat.z), Vector3.down, out RaycastHit hit, 4f, Mask)) continue;
                    if (hit.normal.y < 0.6f) continue;
                    Vector3 feet = hit.point + Vector3.up * 0.15f;
                    if (Physics.Linecast(eye, feet + Vector3.up * 1.0f, Mask)) continue;
                    if (!IsFreeSpot(feet, radius)) continue;
                    if (avoidTames && Taken(feet, self, radius)) continue;
                    result = feet;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Caches ZNetScene's IsAreaReady result for 0.4 s within one 64-unit cell. For example,
        /// x=100 gives floor(132/64)=2, while x=95 gives floor(127/64)=1. A missing method, missing
        /// scene or any error reports ready.
        /// </summary>
        internal static bool AreaReady(Vector3 pos)
        {
            try
            {
                if (IsAreaReadyMethod == null || ZNetScene.instance == null) return true;
                int ax = Mathf.FloorToInt((pos.x + 32f) / 64f);
                int az = Mathf.FloorToInt((pos.z + 32f) / 64f);
                if (ax == _arX && az == _arZ && Time.time - _arTime < 0.4f) return _arValue;
                _arValue = (bool)IsAreaReadyMethod.Invoke(ZNetScene.instance, new object[] { pos });
                _arX = ax; _arZ = az; _arTime = Time.time;
                return _arValue;
            }
            catch { return true; }
        }

        /// <summary>
        /// Holds while the leader is teleporting, and for the local player until _holdUntil
        /// expires.
        /// </summary>
        internal static bool PortalHold(Player leader)
        {
            if (leader == null) return false;
            try { if (leader.IsTeleporting()) return true; } catch { }
            return leader == Player.m_localPlayer && Time.time < _holdUntil;
        }

        internal static void StartRecall(Player p, bool respawn)
        {
            try
            {
                var host = TameCompanionsPlugin.Instance;
                if (host == null || p == null) return;
                // Stops a pending recall so a new teleport or respawn restarts the schedule.
                if (_recallRoutine != null) host.StopCoroutine(_recallRoutine);
                _recallRoutine = host.StartCoroutine(RecallRoutine(p, respawn));
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("StartRecall: " + e.Message); }
        }

        private static System.Collections.IEnumerator RecallRoutine(Player p, bool respawn)
        {
            float[] waits;
            if (respawn)
            {
                // After a respawn, recall fires at about 3, 7 and 15 s.
                waits = new[] { 3.0f, 4.0f, 8.0f };
            }
            else
            {
                // Two frames pass first so the teleport state can become visible before it is
                // polled.
                yield return null;
                yield return null;
                float guard = 0f;
                // Waits at most 60 s of frame time for the teleport to end, then holds followers
                // for 2.5 s. Recalls follow at about 1, 6.5 and 15.5 s.
                while (p != null && p.IsTeleporting() && guard < 60f)
                { guard += Time.deltaTime; yield return null; }
                _holdUntil = Time.time + 2.5f;
                waits = new[] { 1.0f, 5.5f, 9.0f };
            }

            for (int i = 0; i < waits.Length; i++)
            {
                yield return new WaitForSeconds(waits[i]);
                // Stops if the player changed, died or started teleporting again. Sends after the
                // first are retries.
                if (p == null || p != Player.m_localPlayer || p.IsDead()) yield break;
                bool tp = false;
                try { tp = p.IsTeleporting(); } catch { }
                if (tp) yield break;
                SendRecall(p, retry: i > 0);
            }
        }

        /// <summary>
        /// Sends the leader's id and current position. Only the server acts on it in Sweep.
        /// </summary>
        internal static void SendRecall(Player p, bool retry = false)
        {
            try
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                rpc.InvokeRoutedRPC(0L, retry ? RecallRetryRpc : RecallRpc, p.GetPlayerID(), p.transform.position);
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("Recall-Fehler: " + e.Message); }
        }

        internal static void RPC_Recall(long sender, long leaderId, Vector3 pos) => Sweep(leaderId, pos, false);
        internal static void RPC_RecallRetry(long sender, long leaderId, Vector3 pos) => Sweep(leaderId, pos, true);

        /// <summary>
        /// Runs only on the server, and at most once per 0.75 s realtime per leader, shared by
        /// normal sends and retries. It reads ZDOMan's private object table so companions in
        /// unloaded areas are found too.
        /// </summary>
        private static void Sweep(long leaderId, Vector3 pos, bool retry)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                if (!Cfg.Enabled.Value) return;

                float now = Time.realtimeSinceStartup;
                if (LastSweep.TryGetValue(leaderId, out float last) && now - last < 0.75f) return;
                LastSweep[leaderId] = now;

                var fld = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                var dict = fld != null ? fld.GetValue(ZDOMan.instance) as System.Collections.IDictionary : null;
                if (dict == null) return;

                // A position above 3000 height is treated as being inside a dungeon.
                bool dungeon = pos.y > 3000f;
                float minDist = Cfg.NoTeleportNear.Value;
                // Retries raise the minimum distance to the teleport distance, so companions that
                // are already close are left alone.
                if (retry)
                    minDist = Mathf.Max(minDist, dungeon ? Cfg.DungeonTeleportDistance.Value
                                                         : Cfg.TeleportDistance.Value);

                var list = new List<ZDO>();
                foreach (var value in dict.Values)
                {
                    var zdo = value as ZDO;
                    if (zdo == null) continue;
                    if (zdo.GetLong(CompanionController.H_Leader, 0L) != leaderId) continue;
                    if (Vector3.Distance(zdo.GetPosition(), pos) < minDist) continue;
                    // Inside a dungeon only companions are moved, and only when FollowDungeons is
                    // on and their prefab is not excluded.
                    if (dungeon)
                    {
                        if (!Cfg.FollowDungeons.Value) continue;
                        var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                        if (pf != null && IsExcludedName(pf.name)) continue;
                    }
                    list.Add(zdo);
                }

                for (int i = 0; i < list.Count; i++)
                {
                    var zdo = list[i];
                    // Spreads companions on a spiral at 137.5° steps, 0.5 above ground. The radius
                    // grows 0.2 per companion from 1.0 and is capped at 2.5, so the ninth
                    // companion (i=8, 2.6) lands at 2.5.
                    float angle = i * 137.5f;
                    float radius = Mathf.Min(1.0f + 0.2f * i, 2.5f);
                    Vector3 spot = pos + Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward * radius + Vector3.up * 0.5f;
                    // Ownership is taken before writing the snap flag and position, then set back
                    // to 0.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(CompanionController.K_Snap, true);
                    zdo.SetPosition(spot);
                    zdo.SetOwner(0L);
                }
                if (list.Count > 0)
                    TameCompanionsPlugin.Log.LogInfo($"Recall{(retry ? " (Nachzuegler)" : "")}: {list.Count} Tame(s) zu Spieler {leaderId} verschoben.");
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("Recall: " + e); }
        }

        /// <summary>
        /// XP is max health × (1 + 0.3 per level above 1) × 2 for bosses × XpMult. For example, a
        /// level-3 non-boss with 100 HP at multiplier 1 gives 160. Kills by tamed players or by
        /// weak victims give nothing.
        /// </summary>
        internal static void AwardKill(Character victim, Character attacker)
        {
            if (!Cfg.StarsEnabled.Value || Cfg.MaxStars.Value <= 0) return;
            if (victim == null || attacker == null) return;
            if (victim.IsTamed() || victim.IsPlayer()) return;
            float hp = victim.GetMaxHealth();
            if (hp < Cfg.MinVictimHp.Value) return;
            float xp = hp * (1f + 0.3f * (victim.GetLevel() - 1)) * (victim.IsBoss() ? 2f : 1f) * Cfg.XpMult.Value;

            CompanionController killer = null;
            long who = 0;
            // A tame that kills gets the full XP. A player kill gives no direct XP and only drives
            // the sharing below. Any other attacker, or a killer with no leader, awards nothing.
            if (attacker.IsTamed() && CompanionController.ByCharacter.TryGetValue(attacker, out killer))
            {
                killer.GiveXp(xp);
                who = killer.LeaderId;
            }
            else if (attacker is Player pl)
            {
                who = pl.GetPlayerID();
            }
            if (who == 0) return;

            Vector3 vPos = victim.transform.position;
            // Iterates a snapshot of All. Other companions of the same leader within XpShareRadius
            // of the victim get XP × XpShare, and the killer is skipped.
            foreach (var c in CompanionController.All.ToList())
            {
                if (c == null || c == killer || !c.Ch.IsTamed()) continue;
                if (c.LeaderId != who) continue;
                if (Vector3.Distance(c.transform.position, vPos) > Cfg.XpShareRadius.Value) continue;
                c.GiveXp(xp * Cfg.XpShare.Value);
            }
        }
    }
}
