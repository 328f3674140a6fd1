/*
 * Harmony patches that connect the game's tameable creatures to CompanionController and
 * CompanionManager. Every Tameable gets a controller when it wakes, and its hover text and
 * interaction are routed through it. Other patches intercept follow retargeting, death and
 * incoming damage so a protected tame is knocked out and kept from harm instead of dying, unless a
 * butcher-knife kill is active. Damage handling also marks creatures provoked when players or
 * tames hit them and awards kills when a hit takes a living creature to zero health.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class P_Tameable_Awake
    {
        private static void Postfix(Tameable __instance)
        {
            try
            {
                // Adds the controller at most once per object, so repeated Awake calls do not
                // stack components.
                if (__instance.GetComponent<CompanionController>() == null)
                    __instance.gameObject.AddComponent<CompanionController>();
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.Log.LogWarning("Tameable.Awake: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class P_Tameable_Hover
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return;
                CompanionController cc = __instance.GetComponent<CompanionController>();
                // The controller's extra lines are appended after the vanilla hover text.
                if (cc != null) __result = __result + cc.ExtraHover();
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class P_Tameable_Interact
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return true;
                CompanionController cc = __instance.GetComponent<CompanionController>();
                // Non-player users, untamed creatures and objects without a controller get the
                // vanilla interaction.
                if (cc == null || !(user is Player p) || !cc.Ch.IsTamed()) return true;
                if (cc.IsDowned)
                {
                    // Downed tames get help from any player on a tap, debounced against quick repeats.
                    if (!hold && Time.time - CompanionManager.LastGroupCommand > 0.4f)
                    {
                        CompanionManager.LastGroupCommand = Time.time;
                        cc.Help();
                    }

                    // Returning false skips vanilla Interact, so holds and alt presses on a downed
                    // tame are consumed as well, doing nothing.
                    __result = true;
                    return false;
                }

                if (Cfg.DebugLog.Value)
                    TameCompanionsPlugin.Log.LogInfo(
                        $"Interact {cc.name}: hold={hold} alt={alt} gamepad={ZInput.IsGamepadActive()} locked={cc.ActionLocked}");
                // A plain tap toggles this single tame; holds and alt presses fall through to vanilla.
                if (!hold && !alt && __instance.m_commandable)
                {
                    if (!cc.ActionLocked)
                        CompanionManager.ToggleSingle(cc, p);
                    // The tap is reported as handled even while ActionLocked blocks the toggle, so
                    // vanilla never runs for it.
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.Log.LogWarning("Interact: " + e.Message);
            }

            // Reached for holds, alt presses, non-commandable tames and exceptions, all of which
            // let vanilla run.
            return true;
        }
    }


    // While the companion holds its follow target, other BaseAI.Follow retargets are refused.
    [HarmonyPatch]
    internal static class P_BaseAI_Follow
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(BaseAI), "Follow", new[] { typeof(GameObject), typeof(float) });
        }

        private static bool Prepare()
        {
            // Harmony skips this patch when BaseAI has no Follow(GameObject, float), so no patch
            // fails to apply.
            return TargetMethod() != null;
        }

        private static bool Prefix(BaseAI __instance, GameObject go)
        {
            try
            {
                if (!Cfg.Enabled.Value) return true;
                if (!CompanionController.ByAi.TryGetValue(__instance, out CompanionController cc) || cc == null) return true;
                // A true HoldFollow skips vanilla Follow, so the companion keeps its current
                // target.
                return !cc.HoldFollow(go);
            }
            catch
            {
                return true;
            }
        }
    }

    // Covers Character.OnDeath and Humanoid's override: a protected tame is knocked out
    // instead of dying.
    [HarmonyPatch]
    internal static class P_OnDeath
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Humanoid's own OnDeath is patched as well because an override would otherwise run
            // without passing through the Character prefix.
            yield return AccessTools.DeclaredMethod(typeof(Character), "OnDeath");
            var humanoid = AccessTools.DeclaredMethod(typeof(Humanoid), "OnDeath");
            if (humanoid != null) yield return humanoid;
        }

        private static bool Prefix(Character __instance)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.TamesProtected()) return true;
                if (__instance == null || __instance.IsPlayer() || !__instance.IsTamed()) return true;
                if (!CompanionController.ByCharacter.TryGetValue(__instance, out CompanionController cc)) return true;
                // With knife-only kills, a recent butcher-knife hit lets the death proceed
                // normally.
                if (Cfg.OnlyButcherKnifeKills.Value && cc.ButcherActive) return true;
                cc.EnterDowned();
                // Skipping vanilla OnDeath keeps the creature alive in the downed state.
                return false;
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.Log.LogWarning("OnDeath: " + e.Message);
            }

            return true;
        }
    }


    // Downed or recovering protected tames take no damage. Hits from players or tames mark
    // the victim provoked, and kills are awarded.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class P_RPC_Damage
    {
        // __state: the victim was alive before the hit.
        private static bool Prefix(Character __instance, ref bool __state)
        {
            __state = false;
            try
            {
                if (Cfg.Enabled.Value && Cfg.TamesProtected() && __instance.IsTamed()
                    && CompanionController.ByCharacter.TryGetValue(__instance, out CompanionController cc)
                    && (cc.IsDowned || cc.RecoverProtected)
                    && (!Cfg.OnlyButcherKnifeKills.Value || !cc.ButcherActive)) return false;
                // The prefix skips the damage RPC entirely for a downed or recovering tame;
                // __state stays false then, so no kill is awarded.
                __state = __instance.GetHealth() > 0f;
            }
            catch
            {
            }

            return true;
        }

        private static void MarkProvoked(Character victim, HitData hit)
        {
            if (!Cfg.PassiveUntilProvoked.Value) return;
            if (victim == null || victim.IsPlayer() || victim.IsTamed()) return;
            Character att = hit.GetAttacker();
            // Only player and tame actions count.
            if (att != null && (att.IsPlayer() || att.IsTamed())) Provoke.Mark(victim);
        }

        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            try
            {
                if (hit != null && Cfg.Enabled.Value) MarkProvoked(__instance, hit);
            }
            catch { }

            try
            {
                // A kill needs the victim alive before the hit and at zero or less after it, so
                // hits on an already dead creature award nothing.
                if (!__state || hit == null || !Cfg.Enabled.Value) return;
                if (__instance.GetHealth() > 0f) return;
                CompanionManager.AwardKill(__instance, hit.GetAttacker());
            }
            catch
            {
            }
        }
    }


    // With butcher-knife-only kills, note the local player's knife hit on a tame before OnDeath runs.
    [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
    internal static class P_Character_Damage_Butcher
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.OnlyButcherKnifeKills.Value || hit == null) return;
                Player p = Player.m_localPlayer;
                if (p == null || __instance == null || __instance.IsPlayer() || !__instance.IsTamed()) return;
                // Only the local player's own hits count.
                if (hit.GetAttacker() != p) return;
                // The note is only made when the local player's current weapon counts as a butcher
                // knife to CompanionManager.
                if (!CompanionManager.IsButcherKnife(p.GetCurrentWeapon())) return;
                if (CompanionController.ByCharacter.TryGetValue(__instance, out CompanionController cc))
                    cc.NotifyButcher();
            }
            catch
            {
            }
        }
    }
}
