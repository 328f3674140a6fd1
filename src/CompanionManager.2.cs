/*
 * Static helpers for tamed companions: group and single follow/stay toggles with pet effects and
 * HUD messages, key-hint text, finding a ground spot behind a player, recalling companions after a
 * teleport or respawn, and sharing XP after kills. Group commands gather nearby companions from
 * CompanionController.All, set follow on each, and then stagger the pet effects in a coroutine. A
 * recall runs in two steps: the client sends a routed RPC after a delay, and the server moves
 * every ZDO whose leader field holds that player ID. Some game methods are reached through
 * reflection, and most wrappers swallow exceptions so the caller gets a default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TameCompanions
{
    internal static class CompanionManager
    {
        /// <summary>
        /// SendRecall invokes this name with a player ID and a position, which matches the
        /// parameters of RPC_Recall after the sender.
        /// </summary>
        internal const string RecallRpc = "TC_Recall";

        internal static bool PlayerDied;

        /// <summary>
        /// A value of -1 means the mask has not been built. Mask builds it on first read and caches
        /// it, and any non-negative value counts as ready.
        /// </summary>
        private static int _mask = -1;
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
        /// Both handles are resolved once when the class loads. If a method is not found the handle
        /// is null, and the wrappers below fall back instead of throwing.
        /// </summary>
        private static readonly MethodInfo TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted");

        internal static void Say(GameObject go, string text)
        {
            try
            {
                if (Chat.instance == null || go == null) return;
                // This lookup runs on every call. The argument array must match the method's
                // parameter list exactly, or Invoke throws and the catch silences it.
                MethodInfo m = AccessTools.Method(typeof(Chat), "SetNpcText");
                if (m == null) return;
                m.Invoke(Chat.instance, new object[] { go, Vector3.up * 2f, 25f, 4f, "", text, false });
            }
            catch { }
        }

        internal static bool CanTakeInput(Player p)
        {
            // A missing method or a failed invoke both count as "input allowed", so callers are
            // never blocked by a reflection failure.
            try { return TakeInputMethod == null || (bool)TakeInputMethod.Invoke(p, null); }
            catch { return true; }
        }

        internal static void SetAlerted(MonsterAI ai, bool alerted)
        {
            try { if (SetAlertedMethod != null) SetAlertedMethod.Invoke(ai, new object[] { alerted }); }
            catch { }
        }

        /// <summary>
        /// The knife is recognised either by its shared name token or by its drop prefab name, so
        /// an item that matches only one of them still counts.
        /// </summary>
        internal static bool IsButcherKnife(ItemDrop.ItemData w)
        {
            if (w == null || w.m_shared == null) return false;
            if (w.m_shared.m_name == "$item_knife_butcher") return true;
            return w.m_dropPrefab != null && w.m_dropPrefab.name == "KnifeButcher";
        }

        private static string CleanName(string n)
        {
            // Null becomes "", and the "(Clone)" suffix Unity adds to instantiated objects is
            // removed. For example, " Troll(Clone) " becomes "Troll".
            return (n ?? "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Each comma-separated entry of Cfg.DungeonExcluded is trimmed and compared
        /// case-insensitively, so " troll" matches "Troll(Clone)". An empty cleaned name is never
        /// excluded, so blank entries from ",," can't match anything.
        /// </summary>
        internal static bool IsExcludedName(string prefabName)
        {
            string n = CleanName(prefabName);
            if (n.Length == 0) return false;
            foreach (string part in Cfg.DungeonExcluded.Value.Split(','))
            {
                if (string.Equals(part.Trim(), n, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static bool IsDungeonExcluded(GameObject go)
        {
            return IsExcludedName(go.name);
        }

        /// <summary>
        /// Keeps companions that are valid, tamed, commandable, not downed and not action-locked,
        /// within Cfg.CommandRadius of the player in full 3D distance.
        /// </summary>
        private static List<CompanionController> Nearby(Player p)
        {
            Vector3 pos = p.transform.position;
            float r = Cfg.CommandRadius.Value;
            return CompanionController.All
                .Where(c => c != null && c.Nv != null && c.Nv.IsValid() && c.Ch.IsTamed() &&
                            c.Tm.m_commandable && !c.IsDowned && !c.ActionLocked &&
                            Vector3.Distance(c.transform.position, pos) <= r)
                .ToList();
        }

        private static void ApplyAll(Player p, List<CompanionController> list, bool follow)
        {
            foreach (CompanionController c in list) c.SetFollow(p, follow);
            // Effects are started after every follow state is set. A failure to start the
            // coroutine is caught so the center message still shows.
            try { TameCompanionsPlugin.Instance.StartCoroutine(PetEffects(list)); }
            catch { }
            p.Message(MessageHud.MessageType.Center,
                follow ? Loc.T("follow_n", list.Count) : Loc.T("stay_n", list.Count));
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

        private static IEnumerator PetEffects(List<CompanionController> list)
        {
            // Spreads the effects over about 1.2 s in total. For example, 3 companions give 0.4,
            // clamped to 0.2; 40 companions give 0.03, raised to 0.04. Each wait is random between
            // half the gap and the full gap.
            float gap = Mathf.Clamp(1.2f / Mathf.Max(1, list.Count), 0.04f, 0.2f);
            for (int i = 0; i < list.Count; i++)
            {
                PlayPet(list[i]);
                // No wait follows the last effect, so a single companion finishes at once.
                if (i < list.Count - 1)
                    yield return new WaitForSeconds(UnityEngine.Random.Range(gap * 0.5f, gap));
            }
        }

        internal static float LastGroupCommand;

        internal static void ToggleAll(Player p)
        {
            // A shared 0.6 s debounce, so a repeated press can't flip the group back immediately.
            if (Time.time - LastGroupCommand < 0.6f) return;
            LastGroupCommand = Time.time;

            List<CompanionController> list = Nearby(p);
            if (list.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("none"));
                return;
            }

            // If even one nearby companion follows p, the whole group is told to stay. Only a
            // group with no followers is told to follow.
            bool anyFollowing = list.Any(c => c.FollowsPlayer(p));
            ApplyAll(p, list, !anyFollowing);
        }

        /// <summary>
        /// Unlike Nearby, this counts tamed companions led by p at any distance, including downed
        /// or non-commandable ones.
        /// </summary>
        internal static int CountFollowers(Player p)
        {
            long pid = p.GetPlayerID();
            int n = 0;
            foreach (CompanionController c in CompanionController.All)
            {
                if (c == null || c.Nv == null || !c.Nv.IsValid() || c.Ch == null) continue;
                if (!c.Ch.IsTamed()) continue;
                if (c.LeaderId == pid) n++;
            }
            return n;
        }

        internal static void ToggleSingle(CompanionController c, Player p)
        {
            if (c.IsDowned || c.ActionLocked) return;
            // A per-companion debounce of 1 s, stored on the companion itself.
            if (Time.time - c.LastToggle < 1.0f) return;
            c.LastToggle = Time.time;

            // A companion counts as following if it has any leader, not only p, or if this peer
            // owns it and its AI has a follow target. So a companion following another player is
            // switched to stay here.
            bool following = c.LeaderId != 0 || (c.Nv.IsOwner() && c.Ai.GetFollowTarget() != null);
            c.SetFollow(p, !following);
            PlayPet(c);
            p.Message(MessageHud.MessageType.Center, SingleMessage(c, !following));
            if (Cfg.DebugLog.Value)
                TameCompanionsPlugin.Log.LogInfo($"ToggleSingle {c.name}: follow={!following}");
        }

        /// <summary>
        /// Prefers the game's localized hover name and the game's own follow/stay word. A
        /// translation that is empty, starts with "[" or still contains "$" is treated as missing,
        /// and Loc.T supplies the word. Example result: "Wolf is following you".
        /// </summary>
        private static string SingleMessage(CompanionController c, bool follow)
        {
            string name = c.Ch.m_name;
            string verb = null;
            try
            {
                if (Localization.instance != null)
                {
                    string hn = c.Ch.GetHoverName();
                    name = Localization.instance.Localize(string.IsNullOrEmpty(hn) ? c.Ch.m_name : hn);
                    verb = Localization.instance.Localize(follow ? "$hud_tamefollow" : "$hud_tamestay");
                    if (string.IsNullOrEmpty(verb) || verb.StartsWith("[") || verb.Contains("$")) verb = null;
                }
            }
            catch { verb = null; }
            if (verb == null) verb = Loc.T(follow ? "tame_follow" : "tame_stay");
            return name + " " + verb;
        }

        private static string PadName(InputManager.GamepadButton b)
        {
            // Switches on the enum's name string. Buttons not listed fall back to that name.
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
        /// Returns the game's translation of "$" + key, or null when localization is absent,
        /// throws, or yields an empty, bracketed or unresolved ("$") result.
        /// </summary>
        private static string LocAny(string key)
        {
            try
            {
                if (Localization.instance != null)
                {
                    string s = Localization.instance.Localize("$" + key);
                    if (!string.IsNullOrEmpty(s) && !s.Contains("$") && !s.StartsWith("[")) return s;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A localized KEY_Use binding wins. Only without one does the gamepad check choose between
        /// the north-button label and "E".
        /// </summary>
        internal static string UseKeyHint()
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }
            string k = LocAny("KEY_Use");
            if (k != null) return k;
            return pad ? PadName(InputManager.GamepadButton.ButtonNorth) : "E";
        }

        private static string PadGlyph(string hintName, InputManager.GamepadButton b)
        {
            string loc = LocAny("KEY_" + hintName);
            return loc ?? PadName(b);
        }

        /// <summary>
        /// Keyboard users get the configured key's name. On a gamepad the main glyph is shown,
        /// prefixed by the modifier glyph and " + " unless the modifier's enum name is "None". Each
        /// glyph prefers a localized KEY_TC_Hint* string.
        /// </summary>
        internal static string GroupKeyHint()
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }
            if (!pad) return Cfg.CommandAllKey.Value.ToString();
            string main = PadGlyph("TC_HintMain", Cfg.CommandAllPad.Value);
            if (Cfg.CommandAllPadModifier.Value.ToString() == "None") return main;
            return PadGlyph("TC_HintMod", Cfg.CommandAllPadModifier.Value) + " + " + main;
        }

        internal static string WrapHint(string hint)
        {
            // Text containing a sprite tag is already a rich-text glyph, so it only gets a
            // trailing space. Anything else, null included, is wrapped in yellow bold brackets.
            if (hint != null && hint.Contains("<sprite")) return hint + " ";
            return "[<color=yellow><b>" + hint + "</b></color>] ";
        }

        /// <summary>
        /// Tries 4 distance factors × 7 angles = 28 candidate spots behind the leader, nearest
        /// factor first, and returns the first one that is grounded, not too steep and in sight.
        /// rot always faces the leader's flattened forward direction.
        /// </summary>
        internal static Vector3 FindBehind(Player leader, float dist, out Quaternion rot)
        {
            Vector3 lp = leader.transform.position;
            Vector3 forward = leader.transform.forward;
            forward.y = 0f;
            // Looking straight up or down leaves almost no horizontal component, so world forward
            // is used to keep Normalize and LookRotation well defined.
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            forward.Normalize();
            rot = Quaternion.LookRotation(forward);

            float[] dists = { 1.0f, 0.7f, 1.5f, 2.2f };
            float[] angles = { 0f, 25f, -25f, 50f, -50f, 75f, -75f };
            Vector3 aheadPoint = lp + Vector3.up * 1.2f;
            foreach (float dm in dists)
                foreach (float ang in angles)
                {
                    Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * -forward;
                    // The dot product equals -cos(angle). Even 75° gives about -0.26, so every
                    // listed angle passes this check.
                    if (Vector3.Dot(dir, forward) > -0.2f) continue;
                    // With dist 3, the factors give radii of 3, 2.1, 4.5 and 6.6.
                    Vector3 flat = lp + dir * (dist * dm);
                    Vector3 top = new Vector3(flat.x, lp.y + 1.5f, flat.z);
                    // The ray starts 1.5 above the leader's height and is 6 long, so it finds
                    // ground from 1.5 above to 4.5 below the leader.
                    if (!Physics.Raycast(top, Vector3.down, out RaycastHit hit, 6f, Mask)) continue;
                    // A normal with y below 0.6 is a slope steeper than about 53°, which is
                    // rejected.
                    if (hit.normal.y < 0.6f) continue;
                    Vector3 spot = hit.point + Vector3.up * 0.15f;
                    // The sight line runs from 1.2 above the leader to 1 above the spot. A blocked
                    // line rejects spots behind walls or rocks.
                    if (Physics.Linecast(aheadPoint, spot + Vector3.up * 1.0f, Mask)) continue;
                    return spot;
                }
            // If all 28 candidates fail, the fallback is 1.5 straight behind and 0.2 up, with no
            // ground check.
            return lp - forward * 1.5f + Vector3.up * 0.2f;
        }

        internal static IEnumerator RecallAfterTeleport(Player p)
        {
            // Two frames pass first so the teleport state has started before it is polled.
            yield return null;
            yield return null;
            float waited = 0f;
            // The wait is capped at 40 s of summed frame time, so a teleport that never ends can't
            // stall the coroutine forever.
            while (p != null && p.IsTeleporting() && waited < 40f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(1.0f);
            // The recall is sent only if p is still the local player after all the waiting.
            if (p != null && p == Player.m_localPlayer) SendRecall(p);
        }

        internal static IEnumerator RecallAfterRespawn(Player p)
        {
            yield return new WaitForSeconds(3.0f);
            if (p != null && p == Player.m_localPlayer) SendRecall(p);
        }

        internal static void SendRecall(Player p)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                // The call is addressed with target 0. The handler returns unless it runs on the
                // server, so only the server acts on it.
                rpc.InvokeRoutedRPC(0L, RecallRpc, p.GetPlayerID(), p.transform.position);
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.Log.LogWarning("Recall-Fehler: " + e.Message);
            }
        }

        internal static void RPC_Recall(long sender, long leaderId, Vector3 pos)
        {
            try
            {
                if (ZNet.instance == null || (!ZNet.instance.IsServer())) return;
                if (ZDOMan.instance == null) return;
                if (!Cfg.Enabled.Value) return;
                // The private ID-to-ZDO dictionary is read by reflection. If the field is missing,
                // the recall quietly does nothing.
                FieldInfo fi = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                IDictionary dict = fi != null ? fi.GetValue(ZDOMan.instance) as IDictionary : null;
                if (dict == null) return;

                // A target above y = 3000 is treated as being inside a dungeon.
                bool inDungeon = pos.y > 3000f;
                // The values are copied into a list first, so the move loop doesn't enumerate the
                // live dictionary while objects are changed.
                List<ZDO> zdos = new List<ZDO>(dict.Count);
                foreach (object v in dict.Values)
                {
                    ZDO z = v as ZDO;
                    if (z != null) zdos.Add(z);
                }

                int moved = 0;
                foreach (ZDO z in zdos)
                {
                    if (z.GetLong(CompanionController.H_Leader, 0L) != leaderId) continue;
                    // Companions already within NoTeleportNear of the target are left where they
                    // are.
                    if (Vector3.Distance(z.GetPosition(), pos) < Cfg.NoTeleportNear.Value) continue;
                    if (inDungeon)
                    {
                        if (!Cfg.FollowDungeons.Value) continue;
                        GameObject pfR = ZNetScene.instance != null
                            ? ZNetScene.instance.GetPrefab(z.GetPrefab())
                            : null;
                        // Prefabs on the dungeon exclusion list stay outside. If the prefab can't
                        // be resolved, the companion is moved anyway.
                        if (pfR != null && IsExcludedName(pfR.name)) continue;
                    }
                    // Each write is made with the server's session ID as owner. After the move the
                    // owner is reset to 0, and the object lands half a unit above the target with
                    // TC_Snap set.
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set("TC_Snap", true);
                    z.SetPosition(pos + Vector3.up * 0.5f);
                    z.SetOwner(0L);
                    moved++;
                }
                if (moved > 0)
                    TameCompanionsPlugin.Log.LogInfo($"Recall: {moved} Tame(s) zu Spieler {leaderId} verschoben.");
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.Log.LogWarning("RPC_Recall: " + e);
            }
        }

        /// <summary>
        /// XP equals max HP × (1 + 0.3 × (level − 1)) × 2 for bosses × XpMult. For example, 200 HP
        /// at level 3, not a boss, XpMult 1 gives 200 × 1.6 = 320. Other companions of the same
        /// leader within XpShareRadius also get that amount × XpShare.
        /// </summary>
        internal static void AwardKill(Character victim, Character attacker)
        {
            if (!Cfg.StarsEnabled.Value || Cfg.MaxStars.Value <= 0) return;
            if (victim == null || attacker == null) return;
            if (victim.IsTamed() || victim.IsPlayer()) return;
            float maxhp = victim.GetMaxHealth();
            if (maxhp < Cfg.MinVictimHp.Value) return;

            CompanionController attacker_c = null;
            long leader;
            // A tamed killer found in ByCharacter gets full XP and passes on its leader. A player
            // killer gets none but shares with their own companions. Any other attacker ends here.
            if (attacker.IsTamed() && CompanionController.ByCharacter.TryGetValue(attacker, out attacker_c))
            {
                attacker_c.GiveXp(maxhp * (1f + 0.3f * (victim.GetLevel() - 1)) * (victim.IsBoss() ? 2f : 1f) * Cfg.XpMult.Value);
                leader = attacker_c.LeaderId;
            }
            else
            {
                Player pAttacker = attacker as Player;
                if (pAttacker == null) return;
                leader = pAttacker.GetPlayerID();
            }
            // A killer without a leader still keeps its own XP, but nothing is shared.
            if (leader == 0) return;

            Vector3 kill_pos = victim.transform.position;
            // Iterates a copy, so changes to All during GiveXp don't affect the loop. The killer
            // is skipped so it isn't paid twice.
            foreach (CompanionController c in CompanionController.All.ToList())
            {
                if (c == null || c == attacker_c || !c.Ch.IsTamed()) continue;
                if (c.LeaderId != leader) continue;
                if (Vector3.Distance(c.transform.position, kill_pos) > Cfg.XpShareRadius.Value) continue;
                c.GiveXp(maxhp * (1f + 0.3f * (victim.GetLevel() - 1)) * (victim.IsBoss() ? 2f : 1f) * Cfg.XpMult.Value * Cfg.XpShare.Value);
            }
        }
    }
}
