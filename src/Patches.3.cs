/*
 * Hooks the game's taming, AI, damage, death, teleport, respawn and enemy-HUD methods with Harmony
 * so that tamed creatures carrying a CompanionController behave as companions while Cfg.Enabled is
 * on. The Tameable.Awake postfix attaches the controller, and later patches find it again through
 * GetComponent or the ByCharacter and ByAi lookups, then hand off to it or to CompanionManager for
 * interaction, following, being downed instead of dying, kill awards and recalls. Provoke and the
 * IsEnemy and UpdateAI patches decide hostility, with the provocation timestamp stored on the
 * victim's ZDO so every client reads the same value. BarColors computes a per-player colour
 * assignment that comes out the same on all clients, and the EnemyHud patch uses it to tint
 * companion health bars by leader and to add a cloned text line under the bar. Most patch bodies
 * catch their exceptions, so a failure lets the original method run or leaves its result as it
 * was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Adds a CompanionController unless one is already present, so a repeated Awake does not stack
    /// a second component on the same object.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class P_Tameable_Awake
    {
        private static void Postfix(Tameable __instance)
        {
            try
            {
                if (__instance.GetComponent<CompanionController>() == null)
                    __instance.gameObject.AddComponent<CompanionController>();
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("Tameable.Awake: " + e.Message); }
        }
    }

    /// <summary>
    /// Appends the controller's ExtraHover text to the vanilla string; when disabled or without a
    /// controller the vanilla text stays unchanged, and exceptions are swallowed so hover text
    /// never fails.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class P_Tameable_Hover
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return;
                CompanionController cc = __instance.GetComponent<CompanionController>();
                if (cc != null) __result = __result + cc.ExtraHover();
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class P_Tameable_Interact
    {
        /// <summary>
        /// A Harmony prefix that returns false while setting __result = true skips
        /// Tameable.Interact and reports the interaction as handled; returning true lets vanilla
        /// run.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return true;
                CompanionController cc = __instance.GetComponent<CompanionController>();
                Player player = user as Player;
                // Vanilla handles users that are not a Player, creatures without a controller, and
                // cases where the IsTamed check through cc.Ch fails.
                if (cc == null || player == null || !cc.Ch.IsTamed()) return true;

                // While downed, every interaction is consumed; a press (not a hold) calls Help at
                // most once per 0.4 s. Example: a press at t=10.0 runs Help and stores 10.0, a
                // press at 10.3 is only swallowed, a press at 10.5 runs Help again.
                if (cc.IsDowned)
                {
                    // blockt im Knockdown alle Standard-Interaktionen
                    if (!hold && Time.time - CompanionManager.LastGroupCommand > 0.4f)
                    {
                        // The debounce timestamp is a static on CompanionManager, so it is shared
                        // across all companions rather than kept per creature.
                        CompanionManager.LastGroupCommand = Time.time;
                        cc.Help();
                    }
                    __result = true;
                    return false;
                }

                if (Cfg.DebugLog.Value)
                    TameCompanionsPlugin.Log.LogInfo($"Interact {cc.name}: hold={hold} alt={alt} gamepad={ZInput.IsGamepadActive()} locked={cc.ActionLocked}");

                // Only a plain tap (neither hold nor alt) on a commandable tame counts as the
                // single toggle; hold, alt and non-commandable cases fall through to vanilla
                // Interact.
                bool single = !hold && !alt && __instance.m_commandable;

                if (single)
                {
                    // With ActionLocked set, the tap is still swallowed but changes nothing.
                    if (!cc.ActionLocked) CompanionManager.ToggleSingle(cc, player);
                    __result = true;
                    return false; // verhindert das Vanilla-Folgen/-Stehen des Gefaehrten selbst
                }
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("Interact: " + e.Message); }
            // Reached for non-single interactions and after an exception, so vanilla Interact
            // runs.
            return true;
        }
    }

    [HarmonyPatch]
    internal static class P_BaseAI_Follow
    {
        /// <summary>
        /// Resolves the Follow(GameObject, float) overload by its exact signature; Prepare returns
        /// false when it is absent, which makes Harmony skip this patch instead of failing.
        /// </summary>
        private static MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(BaseAI), "Follow", new[] { typeof(GameObject), typeof(float) });

        private static bool Prepare() => TargetMethod() != null;

        private static bool Prefix(BaseAI __instance, GameObject go)
        {
            try
            {
                if (!Cfg.Enabled.Value) return true;
                // Creatures without a controller in ByAi keep vanilla following.
                if (!CompanionController.ByAi.TryGetValue(__instance, out CompanionController cc) || cc == null) return true;
                // Inverted because a false prefix result skips the original: when HoldFollow
                // returns true, vanilla Follow does not run this call.
                return !cc.HoldFollow(go);
            }
            catch { return true; }
        }
    }

    // abgelegter Gefaehrte statt Tod
    [HarmonyPatch]
    internal static class P_OnDeath
    {
        // Character.OnDeath ist 'virtual' -> Humanoid zusaetzlich patchen
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Character), "OnDeath");
            MethodBase h = AccessTools.DeclaredMethod(typeof(Humanoid), "OnDeath");
            // The Humanoid override is yielded only when it is declared there, so no null target
            // is handed to Harmony for that type.
            if (h != null) yield return h;
        }

        private static bool Prefix(Character __instance)
        {
            try
            {
                // Vanilla death proceeds when the mod or tame protection is off, for players, and
                // for untamed characters.
                if (!Cfg.Enabled.Value || !Cfg.TamesProtected()) return true;
                if (__instance == null || __instance.IsPlayer() || !__instance.IsTamed())
                    return true;
                // Only characters registered in ByCharacter are protected; other tames die
                // normally.
                if (!CompanionController.ByCharacter.TryGetValue(__instance, out CompanionController cc))
                    return true;
                // With OnlyButcherKnifeKills on, a companion whose ButcherActive flag is set is
                // the one case allowed to die.
                if (Cfg.OnlyButcherKnifeKills.Value && cc.ButcherActive)
                    return true;   // Henkersmesser-Opfer: Vanilla-Tod darf geschehen
                // EnterDowned takes the place of death, and returning false means the original
                // OnDeath body never runs for this call.
                cc.EnterDowned();
                return false;      // Tod unterdruecken: Gefaehrte fallen
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("OnDeath: " + e.Message); }
            // After an exception the vanilla death runs.
            return true;
        }
    }

    // Reizung: markierter Wildling wird feindlich (Marker liegt netzweit auf dem Opfer-ZDO)
    internal static class Provoke
    {
        /// <summary>
        /// Key names the ZDO field holding the mark time; WindowMs is 30000 ms, so a mark counts
        /// for 30 seconds.
        /// </summary>
        internal const string Key = "TC_Prov";
        internal const long WindowMs = 30000;

        /// <summary>
        /// Converts ZNet's network time in seconds to whole milliseconds by truncation, e.g.
        /// 1234.5678 s becomes 1234567 ms; writer and reader use this same clock.
        /// </summary>
        private static long NowMs() => (long)(ZNet.instance.GetTimeSeconds() * 1000.0);

        // Besitzer setzt den Marker (verteilt per Vanilla-ZDO-Sync)
        internal static void Mark(Character victim)
        {
            if (ZNet.instance == null || victim == null) return;
            ZNetView nv = victim.GetComponent<ZNetView>();
            // Only the owner of the victim's ZNetView writes the mark; on other clients the call
            // does nothing and the value arrives through ZDO sync.
            if (nv != null && nv.IsValid() && nv.IsOwner())
                nv.GetZDO().Set(Key, NowMs());
        }

        // ist die Reizung noch aktiv? (netzweit konsistent per ZDO)
        internal static bool IsProvoked(Character c)
        {
            if (ZNet.instance == null || c == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            long ts = nv.GetZDO().GetLong(Key, 0L);
            // A stored 0 is the default and means never marked. Example: marked at 100000 ms,
            // checked at 125000 gives 25000 < 30000 so provoked; at 130000 the strict comparison
            // fails.
            return ts != 0 && NowMs() - ts < WindowMs;
        }
    }

    // Schaden: geschuetzter Gefaehrte nimmt 0 Schaden; Kill-Zaehlung
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class P_RPC_Damage
    {
        /// <summary>
        /// __state carries "alive before this hit" to the Postfix so a kill is awarded only on the
        /// hit that takes health from above 0 to 0 or below.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __state)
        {
            __state = false;
            try
            {
                // A downed or recover-protected companion takes no damage: returning false skips
                // the whole RPC_Damage call unless the butcher exception applies. Harmony still
                // runs the Postfix, but __state stays false, so no kill is awarded.
                if (Cfg.Enabled.Value && Cfg.TamesProtected() && __instance.IsTamed()
                    && CompanionController.ByCharacter.TryGetValue(__instance, out CompanionController cc)
                    && (cc.IsDowned || cc.RecoverProtected)
                    && (!Cfg.OnlyButcherKnifeKills.Value || !cc.ButcherActive))
                    return false; // Schaden wird uebersprungen
                __state = __instance.GetHealth() > 0f;
            }
            catch { }
            return true;
        }

        // Reizung: ein Treffer durch Spieler oder Gezaehmte macht den Passiven zum Feind (nur der Besitzer markiert)
        private static void MarkProvoked(Character victim, HitData hit)
        {
            // Only untamed non-player victims can be provoked, and only while PassiveUntilProvoked
            // is on.
            if (!Cfg.PassiveUntilProvoked.Value || victim == null || victim.IsPlayer() || victim.IsTamed()) return;
            Character atk = hit.GetAttacker();
            // Hits from players or tames mark the victim; wild attackers leave it unmarked.
            if (atk != null && (atk.IsPlayer() || atk.IsTamed()))
                Provoke.Mark(victim);
        }

        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            // Kept in its own try so a failure while marking cannot stop the kill check below.
            try { if (hit != null && Cfg.Enabled.Value) MarkProvoked(__instance, hit); }
            catch { }

            try
            {
                if (!__state || hit == null || !Cfg.Enabled.Value) return;
                // Example: health was 20 before the hit (__state true) and is now 0, so AwardKill
                // gets the hit's attacker; if health was already 0 before, __state is false and no
                // second award happens.
                if (__instance.GetHealth() > 0f) return;
                CompanionManager.AwardKill(__instance, hit.GetAttacker());
            }
            catch { }
        }
    }

    // Spieler-Schaden mit dem Henkersmesser gegen Gefaehrten vermerken
    [HarmonyPatch(typeof(Character), "Damage", new[] { typeof(HitData) })]
    internal static class P_Character_Damage_Butcher
    {
        // Reports a hit on a registered companion to NotifyButcher when the local player dealt it
        // holding a weapon that IsButcherKnife accepts.
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.OnlyButcherKnifeKills.Value || hit == null) return;
                Player local = Player.m_localPlayer;
                if (local == null || __instance == null || __instance.IsPlayer() || !__instance.IsTamed())
                    return;
                // Only hits whose attacker is the local player are considered here.
                if (hit.GetAttacker() != local) return;
                if (!CompanionManager.IsButcherKnife(local.GetCurrentWeapon())) return;
                if (CompanionController.ByCharacter.TryGetValue(__instance, out CompanionController cc))
                    cc.NotifyButcher();
            }
            catch { }
        }
    }

    // Feindbestimmung: am Boden liegende Gefaehrte sowie passive Gefaehrte gegen
    // gewoehnliche Wildlinge sind kein Feind
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    internal static class P_IsEnemy
    {
        // Adjusts the vanilla verdict in three stages: downed companions, passivity against wild
        // creatures, then defence.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (a == null || b == null || a == b) return;
            // A downed tame on either side makes the pair non-enemies regardless of vanilla, while
            // DownedIgnoredByEnemies is on.
            if (Cfg.Enabled.Value && Cfg.DownedIgnoredByEnemies.Value
                && (CompanionController.IsDownedTame(a) || CompanionController.IsDownedTame(b)))
            {
                __result = false;
                return;
            }

            // Passivitaet greift nur bei Vanilla-Feindschaft; die Defense-Logik unten darf
            // Gefaehrte weiter gegen angreifende Monster schuetzen
            if (__result && Cfg.Enabled.Value && Cfg.PassiveUntilProvoked.Value)
            {
                // Passivity applies only when a is one of the registered companions and b is an
                // untamed non-player; the reverse order (wild a, companion b) is not changed by
                // this block.
                bool aComp = a.IsTamed()
                          && CompanionController.ByCharacter.ContainsKey(a);
                if (aComp && !b.IsTamed() && !b.IsPlayer())
                {
                    BaseAI bAi = b.GetBaseAI();
                    bool alerted = bAi != null && bAi.IsAlerted();
                    // The wild creature stays a non-enemy to the companion until its AI is alerted
                    // or it holds an unexpired provocation mark.
                    if (!alerted && !Provoke.IsProvoked(b))
                    {
                        __result = false;
                        return;
                    }
                }
            }

            if (__result) return;                    // schon regulaer Feind
            if (!Cfg.DefenseEnabled.Value || !Cfg.Enabled.Value) return;

            // Defence stage: vanilla said not an enemy, and exactly one of the two is tamed.
            bool aComp2 = a.IsTamed();
            bool bComp2 = b.IsTamed();
            if (aComp2 == bComp2) return;            // nur Tame vs. Wild

            Character comp = aComp2 ? a : b;
            Character other = aComp2 ? b : a;
            // Pairs involving a player are left alone, as are tames not in ByCharacter.
            if (other.IsPlayer() || comp.IsPlayer()) return;
            if (!CompanionController.ByCharacter.ContainsKey(comp)) return; // nur unsere Gefaehrten

            // Only wild creatures driven by MonsterAI count, judged by their current target.
            // Example: a wild creature targeting a player makes the companion and it enemies, even
            // though vanilla said no.
            MonsterAI mai = other.GetBaseAI() as MonsterAI;
            if (mai == null) return;
            Character tgt = mai.GetTargetCreature();
            if (tgt == null) return;
            // Wildling greift einen Spieler oder Gezaehmten an -> Feind
            if (tgt.IsPlayer() || tgt.IsTamed())
                __result = true;
        }
    }

    // bereits gesetztes feindliches Ziel wird fuer downed Gefaehrte verworfen
    [HarmonyPatch]
    internal static class P_MonsterAI_DropDownedTarget
    {
        /// <summary>
        /// Target field read and written through reflection; Prepare disables the patch if either
        /// the field or UpdateAI is missing.
        /// </summary>
        private static readonly FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        private static MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");

        private static bool Prepare() => FTarget != null && TargetMethod() != null;

        private static void Prefix(MonsterAI __instance)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.DownedIgnoredByEnemies.Value) return;
                Character t = __instance.GetTargetCreature();
                if (t == null) return;
                // Clears the stored target before UpdateAI runs, so this pass does not start with
                // a downed companion as its target.
                if (CompanionController.IsDownedTame(t))
                    FTarget.SetValue(__instance, null);
            }
            catch { }
        }
    }

    // TC-RPC registrieren
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class P_Game_Start
    {
        private static void Postfix()
        {
            try
            {
                // Registers the TC_Recall routed RPC with a long and a Vector3 argument, handled
                // by CompanionManager.RPC_Recall; skipped when no ZRoutedRpc instance exists yet.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.Register<long, Vector3>("TC_Recall",
                        CompanionManager.RPC_Recall);
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("RPC-Registrierung: " + e.Message); }
        }
    }

    // Portal durchschritten -> Gefaehrten nachrufen
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class P_Player_TeleportTo
    {
        private static void Postfix(Player __instance, bool __result)
        {
            try
            {
                // Only a successful teleport of the local player triggers the recall.
                if (!__result || __instance != Player.m_localPlayer) return;
                if (!Cfg.Enabled.Value || !Cfg.FollowPortals.Value) return;
                // The recall runs as a coroutine hosted on the plugin instance.
                TameCompanionsPlugin.Instance.StartCoroutine(CompanionManager.RecallAfterTeleport(__instance));
            }
            catch { }
        }
    }

    // Vanilla-Tod-Flag
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class P_Player_OnDeath
    {
        private static void Prefix(Player __instance)
        {
            // Set before death so the OnSpawned postfix can tell a respawn after death from any
            // other spawn.
            if (__instance == Player.m_localPlayer) CompanionManager.PlayerDied = true;
        }
    }

    // Wiederbelebung -> Gefaehrten rufen
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class P_Player_OnSpawned
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Respawns without a recorded death are ignored.
                if (__instance != Player.m_localPlayer || !CompanionManager.PlayerDied) return;
                // Cleared even when RecallOnDeath is off, so a later ordinary spawn does not
                // trigger a stale recall.
                CompanionManager.PlayerDied = false;
                if (Cfg.Enabled.Value && Cfg.RecallOnDeath.Value)
                    TameCompanionsPlugin.Instance.StartCoroutine(CompanionManager.RecallAfterRespawn(__instance));
            }
            catch { }
        }
    }

    // ---------------------------------------------------------------
    // Gruppen-Farben: jeder Spieler publiziert seine Wunschfarbe auf seinem Spieler-ZDO.
    // Jede Farbe wird deterministisch (auf allen Clients gleich) hoechstens einmal vergeben;
    // Spieler ohne Wunsch oder mit vergebener Farbe erhalten eine freie Farbe.
    internal static class BarColors
    {
        /// <summary>
        /// ZDO key for a player's wanted colour index; reading with a default of -1 means nothing
        /// has been published.
        /// </summary>
        internal const string Key = "TC_BarColor";

        /// <summary>
        /// _next throttles Recompute to once per second, _nextPublish throttles PublishOwn to once
        /// per two seconds, and _assigned is replaced as a whole on each recompute.
        /// </summary>
        private static float _next;
        private static float _nextPublish;
        private static Dictionary<long, int> _assigned = new Dictionary<long, int>();

        // SplitMix64-artige Mischung: deterministisch, ueber alle Clients identisch
        private static ulong Mix(long id, int salt)
        {
            // Same id and salt give the same value on every client; the salt is the colour index
            // for conflicts, 1 for ordering and 7919 for picking a free slot.
            ulong h = (ulong)id * 0x9E3779B97F4A7C15UL + (ulong)salt * 0xBF58476D1CE4E5B9UL;
            h ^= h >> 30; h *= 0xBF58476D1CE4E5B9UL;
            h ^= h >> 27; h *= 0x94D049BB133111EBUL;
            h ^= h >> 31;
            return h;
        }

        // eigene Farbe auf dem lokalen Spieler-ZDO publizieren (hoechstens alle 2 s);
        // der ZDO-Sync verteilt sie
        internal static void PublishOwn()
        {
            if (Time.time < _nextPublish) return;
            _nextPublish = Time.time + 2f;
            Player local = Player.m_localPlayer;
            if (local == null) return;
            ZNetView ln = local.GetComponent<ZNetView>();
            if (ln == null || !ln.IsValid() || !ln.IsOwner()) return;
            int want = Cfg.GetBarColorIndex();
            // Writes only when the stored value differs, so an unchanged colour is not set again.
            if (ln.GetZDO().GetInt(Key, -1) != want) ln.GetZDO().Set(Key, want);
        }

        private static void Recompute()
        {
            _next = Time.time + 1f;
            // Colour indices run from 0 to n-1.
            int n = Cfg.ColorCount;

            // alle bekannten Spieler mit ihrer Farbe (eigen lokal / fremd per Spieler-ZDO)
            List<long> allIds = new List<long>();
            Dictionary<long, int> pref = new Dictionary<long, int>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                long pid = p.GetPlayerID();
                // Player id 0 is skipped, and a duplicate id keeps its first entry.
                if (pid == 0 || pref.ContainsKey(pid)) continue;
                int ci = -1;
                // The local player's wish is taken straight from config; everyone else's comes
                // from their player ZDO.
                if (p == Player.m_localPlayer)
                    ci = Cfg.GetBarColorIndex();
                else
                {
                    ZNetView nv = p.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) ci = nv.GetZDO().GetInt(Key, -1);
                }
                // Any index outside 0..n-1 becomes -1, meaning no preference.
                if (ci < 0 || ci >= n) ci = -1;         // Zufalls-Marker bewusst ausgeschlossen
                allIds.Add(pid);
                pref[pid] = ci;
            }
            // Sorting makes every client walk the ids in the same order.
            allIds.Sort();

            Dictionary<long, int> assigned = new Dictionary<long, int>();
            List<long> random = new List<long>();
            // SortedDictionary processes the wanted colours in ascending index order.
            SortedDictionary<int, List<long>> byColor = new SortedDictionary<int, List<long>>();
            foreach (long pid in allIds)
            {
                int ci = pref[pid];
                if (ci < 0) random.Add(pid);
                else { if (!byColor.TryGetValue(ci, out List<long> l)) { l = new List<long>(); byColor[ci] = l; } l.Add(pid); }
            }

            // pro Farbe: der Spieler mit dem kleinsten Mischwert gewinnt, die anderen -> zufaellig
            foreach (KeyValuePair<int, List<long>> kv in byColor)
            {
                // Example: players 5 and 9 both want colour 2; whichever has the smaller Mix(id,
                // 2) keeps it, and the other joins the no-preference list. On a tie the earlier,
                // smaller id keeps it because the comparison is strict.
                List<long> g = kv.Value;
                long winner = g[0];
                ulong best = Mix(winner, kv.Key);
                for (int i = 1; i < g.Count; i++)
                {
                    ulong h = Mix(g[i], kv.Key);
                    if (h < best) { best = h; winner = g[i]; }
                }
                foreach (long pid in g)
                {
                    if (pid == winner) assigned[pid] = kv.Key;
                    else random.Add(pid);
                }
            }

            // Zufalls-Spieler: deterministisch auf freie Farben verteilen
            List<int> free = new List<int>();
            // Free colours are those no winner holds.
            for (int i = 0; i < n; i++) if (!assigned.ContainsValue(i)) free.Add(i);
            // Ordered by Mix(id, 1) so the result does not depend on which way a player entered
            // the list.
            random.Sort((x, y) => Mix(x, 1).CompareTo(Mix(y, 1)));
            foreach (long pid in random)
            {
                if (free.Count > 0)
                {
                    // Example: with free = {0, 3, 5} and Mix(pid, 7919) % 3 == 1, the player gets
                    // colour 3 and it is removed, so the next player picks from {0, 5}.
                    int k = (int)(Mix(pid, 7919) % (ulong)free.Count);
                    assigned[pid] = free[k];
                    free.RemoveAt(k);
                }
                else
                {
                    // With no free colours left, the player falls back to their own wish or to
                    // colour 0, so colours can repeat.
                    int ci = pref[pid];
                    assigned[pid] = ci >= 0 ? ci : 0;   // mehr Spieler als Farben: gleiche Farbe erlaubt
                }
            }
            _assigned = assigned;
        }

        /// <summary>
        /// Recomputes lazily at most once per second; ids not in the assignment return false with
        /// white.
        /// </summary>
        internal static bool TryGet(long playerId, out Color color)
        {
            if (Time.time >= _next) Recompute();
            if (_assigned.TryGetValue(playerId, out int ci))
            {
                color = Cfg.ColorAt(ci);
                return true;
            }
            color = Color.white;
            return false;
        }
    }

    // Gefaehrten-Lebensbalken im Farbton des Follower-Spielers, dazu eine Namens-Zeile
    // (TC_Label) unter der Bar. Zugriff auf die HUD-Daten per Reflection; fragil bei
    // Vanilla-Umbenennungen -> try/catch.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class P_EnemyHud_UpdateHuds
    {
        /// <summary>
        /// Pairs an Image component with its colour at collection time, so the bar can be restored.
        /// </summary>
        private class Tint { public Component Img; public Color Orig; }

        /// <summary>
        /// Per-character list of tinted images, rebuilt when all of them are destroyed.
        /// </summary>
        private static readonly Dictionary<Character, List<Tint>> Cache = new Dictionary<Character, List<Tint>>();
        /// <summary>
        /// EnemyHud's per-character HUD dictionary; when the field is missing the Postfix returns
        /// right away.
        /// </summary>
        private static readonly FieldInfo FHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Colour property resolved from the first Image found and reused for all later images.
        /// </summary>
        private static PropertyInfo _colorProp;
        private static float _cleanup;

        // TC-Labels (unter der Bar)
        private static readonly Dictionary<Character, Component> Labels = new Dictionary<Character, Component>();
        // Balkenfelder, deren Unterkante die Label-Position bestimmt
        private static readonly string[] BarFieldNames =
            { "m_healthFastFriendly", "m_healthFast", "m_healthSlow", "m_healthSlowFriendly" };
        /// <summary>
        /// Reflection lookups resolved once from the first HUD's type; _nameResolved makes the
        /// m_name lookup and its warning happen only once, and _warned limits label errors to one
        /// log entry.
        /// </summary>
        private static FieldInfo[] _barFields;
        private static FieldInfo _fName;
        private static bool _nameResolved;
        private static bool _warned;

        /// <summary>
        /// Finds public or non-public instance fields on the type; GetField does not return private
        /// fields declared on base types.
        /// </summary>
        private static FieldInfo Fld(Type t, string name) =>
            t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // beschreibbare Property entlang der Typhierarchie suchen
        private static PropertyInfo FindProp(Type t, string name)
        {
            // Walks from the most derived type upward and returns the first writable public
            // property with that name.
            for (Type c = t; c != null; c = c.BaseType)
                foreach (PropertyInfo p in c.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (p.Name == name && p.CanWrite) return p;
            return null;
        }

        // Typ-sichere Property-Zuweisung (Enums werden aus dem Namen geparst)
        private static void SetProp(Component c, string name, object value)
        {
            PropertyInfo p = FindProp(c.GetType(), name);
            if (p == null) return;
            object v = value;
            // A string such as "Overflow" becomes the enum member of that name; other mismatched
            // values go through Convert.ChangeType, e.g. a float to int. A missing property is a
            // silent no-op, so one call works for whichever text component is present.
            if (p.PropertyType.IsEnum) v = Enum.Parse(p.PropertyType, value.ToString());
            else if (value != null && p.PropertyType != value.GetType()) v = Convert.ChangeType(value, p.PropertyType);
            p.SetValue(c, v, null);
        }

        // Label = Klon des Namensfelds; bei leerem Text wird es ausgeblendet
        private static void SetLabel(object hud, Character ch)
        {
            if (!_nameResolved)
            {
                _nameResolved = true;
                _fName = Fld(hud.GetType(), "m_name");
                if (_fName == null) TameCompanionsPlugin.Log.LogWarning("HUD-Label: Feld m_name nicht gefunden - Zeile wird nicht angezeigt.");
            }
            if (_fName == null) return;
            Component nameC = _fName.GetValue(hud) as Component;
            if (nameC == null) return;

            string text = "";
            CompanionController cc;
            // Any case without label text leads to the label being hidden below.
            if (Cfg.Enabled.Value && Cfg.ShowHudLabel.Value && ch.IsTamed()
                && CompanionController.ByCharacter.TryGetValue(ch, out cc))
                text = cc.HudLabel();

            bool have = Labels.TryGetValue(ch, out Component lab) && lab != null;
            // An existing label is hidden when the text is empty; none is created for such
            // characters.
            if (text.Length == 0) { if (have && lab.gameObject.activeSelf) lab.gameObject.SetActive(false); return; }

            if (!have)
            {
                // Klon des Namensfelds unter demselben Parent; Komponente vom Typ des Namensfelds
                GameObject go = UnityEngine.Object.Instantiate(nameC.gameObject, nameC.transform.parent);
                if (go == null) return;
                go.name = "TC_Label";
                lab = go.GetComponent(nameC.GetType());
                // A clone without that component is destroyed and nothing is stored, so creation
                // is tried again on a later update.
                if (lab == null) { UnityEngine.Object.Destroy(go); return; }
                Labels[ch] = lab;
                // Overflow statt Umbruch, kein automatisches Anpassen der Schriftgroesse
                try { SetProp(lab, "horizontalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "verticalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "overflowMode", "Overflow"); } catch { }   // TMP
                try { SetProp(lab, "resizeTextForBestFit", false); } catch { }
                try { SetProp(lab, "enableAutoSizing", false); } catch { }
                // Each setting sits in its own try so one failure does not skip the rest.
                try { SetProp(lab, "color", Color.white); } catch { }
            }
            if (!lab.gameObject.activeSelf) lab.gameObject.SetActive(true);
            // Setting the text is outside any try here, so a failure reaches the per-entry catch
            // in the Postfix.
            SetProp(lab, "text", text);
            // automatische Groessenanpassung bei jedem Update erneut abschalten
            try { SetProp(lab, "resizeTextForBestFit", false); SetProp(lab, "enableAutoSizing", false); } catch { }
            // The configured size is rounded, e.g. 13.6 becomes 14.
            SetProp(lab, "fontSize", Mathf.RoundToInt(Cfg.HudLabelSize.Value));
            PositionBelowBar(hud, lab, nameC);
        }

        // Positionierung per World-Space unter die gemeinsame Unterkante aktiver Balken;
        // ohne aktiven Balken lokal unter das Namensfeld
        private static void PositionBelowBar(object hud, Component lab, Component nameC)
        {
            // Bar fields resolved once from the first HUD's type and reused for every HUD.
            if (_barFields == null)
            {
                List<FieldInfo> fs = new List<FieldInfo>();
                foreach (string n in BarFieldNames) { FieldInfo f = Fld(hud.GetType(), n); if (f != null) fs.Add(f); }
                _barFields = fs.ToArray();
            }
            bool have = false;
            // botY tracks the lowest corner, minX and maxX the horizontal span, and wz the z of
            // the last bar used.
            float botY = float.MaxValue, minX = float.MaxValue, maxX = float.MinValue, wz = 0f;
            Vector3[] wc = new Vector3[4];
            foreach (FieldInfo f in _barFields)
            {
                Component bar = f.GetValue(hud) as Component;
                if (bar == null || !bar.gameObject.activeInHierarchy) continue;
                RectTransform rt = bar.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(wc);
                // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so wc[3]
                // - wc[0] is the bottom edge; a zero-length edge marks a collapsed bar that is
                // skipped.
                if ((wc[3] - wc[0]).sqrMagnitude < 1e-8f) continue; // entarteter Balken
                have = true;
                wz = wc[0].z;
                for (int i = 0; i < 4; i++)
                {
                    if (wc[i].y < botY) botY = wc[i].y;
                    if (wc[i].x < minX) minX = wc[i].x;
                    if (wc[i].x > maxX) maxX = wc[i].x;
                }
            }
            // The label's world scale converts the config values into world units; a scale near
            // zero is treated as 1.
            float sy = Mathf.Abs(lab.transform.lossyScale.y);
            if (sy < 0.0001f) sy = 1f;

            if (have)
            {
                // Example: size 14, offset 4 and scale 0.01 give half = 0.07 and off = 0.04, so
                // the label's centre sits 0.11 world units below the bars' bottom, centred between
                // minX and maxX.
                float half = Cfg.HudLabelSize.Value * 0.5f * sy;
                float off = Cfg.HudLabelOffset.Value * sy;
                lab.transform.position = new Vector3((minX + maxX) * 0.5f, botY - half - off, wz);
            }
            else lab.transform.localPosition = nameC.transform.localPosition
                                               + Vector3.down * (Cfg.HudLabelSize.Value + Cfg.HudLabelOffset.Value + 10f);
        }

        private static List<Tint> Collect(object hud)
        {
            List<Tint> list = new List<Tint>();
            // Images are collected under the friendly fast bar, or the plain fast bar if that
            // field is missing, including inactive children.
            FieldInfo f = Fld(hud.GetType(), "m_healthFastFriendly") ?? Fld(hud.GetType(), "m_healthFast");
            Component root = f != null ? f.GetValue(hud) as Component : null;
            if (root == null) return list;

            Component[] all = root.GetComponentsInChildren<Component>(true);
            foreach (Component comp in all)
            {
                // Images are matched by runtime type name and read through the cached colour
                // property.
                if (comp == null || comp.GetType().Name != "Image") continue;
                if (_colorProp == null) _colorProp = comp.GetType().GetProperty("color");
                if (_colorProp == null) continue;
                list.Add(new Tint { Img = comp, Orig = (Color)_colorProp.GetValue(comp, null) });
            }
            return list;
        }

        // Balken nur einfaerben, nie verstecken; ohne Farbe wird die Originalfarbe wiederhergestellt
        private static void Postfix(EnemyHud __instance)
        {
            try
            {
                IDictionary dict = FHuds != null ? FHuds.GetValue(__instance) as IDictionary : null;
                Player local = Player.m_localPlayer;
                if (dict == null || local == null) return;
                long localId = local.GetPlayerID();

                foreach (DictionaryEntry kv in dict)
                {
                    Character ch = kv.Key as Character;
                    if (ch == null || kv.Value == null) continue;

                    // Each entry's label runs in its own try; the first failure is logged with the
                    // full exception, later ones silently.
                    try { SetLabel(kv.Value, ch); }
                    catch (Exception e) { if (!_warned) { _warned = true; TameCompanionsPlugin.Log.LogWarning("HUD-Label: " + e); } }

                    // Farbe nach der Leader-Spieler-ID des Gefaehrten
                    bool hasColor = false;
                    Color c = Color.white;
                    if (Cfg.Enabled.Value && Cfg.FollowerBarEnabled.Value && ch.IsTamed()
                        && CompanionController.ByCharacter.TryGetValue(ch, out CompanionController cc)
                        && cc.Nv != null && cc.Nv.IsValid())
                    {
                        // A LeaderId of 0 counts as no leader set.
                        long leader = cc.LeaderId;
                        // ohne gesetzten Leader: folgt er mir, gilt meine ID
                        if (leader == 0 && cc.FollowsPlayer(local)) leader = localId;
                        // Without a leader or an assigned colour, hasColor stays false.
                        if (leader != 0) hasColor = BarColors.TryGet(leader, out c);
                    }

                    // Cache verwerfen, wenn alle gemerkten Images zerstoert sind
                    bool has = Cache.TryGetValue(ch, out List<Tint> tints);
                    // Destroyed Unity objects compare equal to null, so when every cached image is
                    // gone the HUD was rebuilt and the images are collected again.
                    if (has && tints.TrueForAll(t => t.Img == null)) { Cache.Remove(ch); has = false; }
                    if (!has)
                    {
                        // HUDs never tinted are left untouched; once cached, later updates without
                        // a colour restore each image's original colour.
                        if (!hasColor) continue;        // fremder Gefaehrter: Vanilla unveraendert
                        tints = Collect(kv.Value);
                        Cache[ch] = tints;
                    }

                    foreach (Tint t in tints)
                    {
                        if (t.Img == null) continue;
                        _colorProp.SetValue(t.Img, hasColor ? c : t.Orig, null);
                    }
                }
                // Every 30 s, entries whose character or label component has been destroyed are
                // pruned.
                if (Time.time - _cleanup > 30f)
                {
                    _cleanup = Time.time;
                    List<Character> rm = new List<Character>();
                    // Keys are gathered first and removed afterwards because changing a dictionary
                    // while enumerating it throws.
                    foreach (Character k in Cache.Keys) if (k == null) rm.Add(k);
                    foreach (Character k in rm) Cache.Remove(k);
                    List<Character> rm2 = new List<Character>();
                    foreach (KeyValuePair<Character, Component> kv in Labels) if (kv.Key == null || kv.Value == null) rm2.Add(kv.Key);
                    foreach (Character k in rm2) Labels.Remove(k);
                }
            }
            catch { }
        }
    }
}
