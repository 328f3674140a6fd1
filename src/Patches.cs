/*
 * Harmony patches change how tamed creatures pick enemies and targets, and how their health bars
 * look. Enemy decisions pass through the IsEnemy postfix and two prefixes that clear targets
 * before MonsterAI.UpdateAI runs. StructureGuard cancels damage that tamed attackers deal to built
 * pieces. Player teleport, death and respawn hooks start a recall through CompanionManager, using
 * RPCs registered when the game starts. On the HUD, TestShow asks HudBudget whether a tame's bar
 * may show, and UpdateHuds adds a label under the bar and tints it with the colour BarColors
 * assigns to the followed player; the CompanionController registries are the shared lookups
 * throughout.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Postfix over the game's enemy check for a pair of characters. It rewrites __result in three
    /// stages: downed tames are not enemies, registered tames stay passive towards unprovoked wild
    /// creatures, and a wild MonsterAI that targets a player or a tame becomes an enemy of tames.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    static class P_IsEnemy
    {
        static void Postfix(Character a, Character b, ref bool __result)
        {
            // Missing characters or a character paired with itself keep the game's verdict; with
            // no registered companions there is nothing to change.
            if (a == null || b == null || a == b) return;
            if (CompanionController.All.Count == 0) return;

            // Niedergeschlagene Zaehmlinge sind fuer niemanden ein Gegner, und sie
            // selbst sehen auch keinen. Das wird vor allem anderen geprueft.
            if (Cfg.Enabled.Value && Cfg.DownedIgnoredByEnemies.Value && (CompanionController.IsDownedTame(a) || CompanionController.IsDownedTame(b)))
            {
                __result = false;
                return;
            }

            // Passiv bis provoziert: ein Zaehmling ignoriert fremdes Wild, solange es
            // weder aufgeschreckt noch provoziert ist.
            if (__result && Cfg.Enabled.Value && Cfg.PassiveUntilProvoked.Value
                && a.IsTamed() && !b.IsTamed() && !b.IsPlayer()
                && CompanionController.ByCharacter.ContainsKey(a))
            {
                // Aufgeschreckt muss der Angreifer sein, nicht irgendwas in seinem Umfeld.
                BaseAI bAi = b.GetBaseAI();
                // This stage only applies when the game already reports hostility, a is a
                // registered tame and b is neither tamed nor a player. A b without BaseAI counts
                // as not alerted, so it is ignored unless provoked.
                if ((bAi == null || !bAi.IsAlerted()) && !Provoke.IsProvoked(b))
                {
                    __result = false;
                    return;
                }
            }

            if (__result) return;                         // Spiel sieht schon einen Kampf
            if (!Cfg.DefenseEnabled.Value || !Cfg.Enabled.Value) return;
            // Exactly one side must be tamed. The pair is then split regardless of argument order,
            // e.g. (boar, wolf) with the wolf tamed gives tame = wolf and foe = boar.
            bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
            if (aTamed == bTamed) return;                 // nur Zaehmling gegen Wildtier
            Character tame = aTamed ? a : b;
            Character foe = aTamed ? b : a;
            // Players on either side leave the result false, so this stage never turns a tame and
            // a player into enemies.
            if (foe.IsPlayer() || tame.IsPlayer()) return;
            if (!CompanionController.ByCharacter.TryGetValue(tame, out var c) || c == null) return;
            // With DefenseNonFollowers off, only tames whose Tm exists and is commandable take
            // part in defence.
            if (!Cfg.DefenseNonFollowers.Value && (c.Tm == null || !c.Tm.m_commandable)) return;
            // Only a foe driven by MonsterAI has a target creature to inspect; any other AI leaves
            // the result false.
            if (!(foe.GetBaseAI() is MonsterAI mai)) return;
            Character t = mai.GetTargetCreature();
            if (t == null) return;
            // Verteidigung: greift das Wildtier einen Spieler oder einen Zaehmling an,
            // wird es zum Gegner
            if (t.IsPlayer() || t.IsTamed()) __result = true;
        }
    }

    // Loescht vor MonsterAI.UpdateAI das Ziel, wenn es ein niedergeschlagener Zaehmling ist.
    [HarmonyPatch]
    static class P_MonsterAI_DropDownedTarget
    {
        /// <summary>
        /// Reflected handle to MonsterAI's m_targetCreature; Prepare skips the patch when it is not
        /// found, so Prefix can use it without a null check.
        /// </summary>
        static readonly System.Reflection.FieldInfo FTarget =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        /// <summary>
        /// Harmony calls this to pick the patched method; DeclaredMethod only looks at methods
        /// declared on MonsterAI itself.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch class instead of failing to apply it.
        /// </summary>
        static bool Prepare() { return FTarget != null && TargetMethod() != null; }

        /// <summary>
        /// Runs before every UpdateAI. Nulling the field makes this update start without the downed
        /// tame as its target; exceptions are swallowed so the AI update still runs.
        /// </summary>
        static void Prefix(MonsterAI __instance)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.DownedIgnoredByEnemies.Value) return;
                Character t = __instance.GetTargetCreature();
                if (t == null) return;
                if (CompanionController.IsDownedTame(t))
                    FTarget.SetValue(__instance, null);
            }
            catch {}
        }
    }

    // Loescht vor MonsterAI.UpdateAI bei gezaehmten Begleitern ein gesetztes
    // statisches Ziel (m_targetStatic), damit sie keine Bauten angreifen.
    [HarmonyPatch]
    static class P_MonsterAI_NoStructureTarget
    {
        /// <summary>
        /// Reflected handle to the static (structure) target field that the prefix clears.
        /// </summary>
        static readonly System.Reflection.FieldInfo FStatic =
            AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        static readonly System.Reflection.FieldInfo FChar =
            AccessTools.Field(typeof(BaseAI), "m_character");

        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");
        }

        static bool Prepare() { return FStatic != null && FChar != null && TargetMethod() != null; }

        /// <summary>
        /// Only AIs registered in ByAi whose character is tamed are touched, and the field is
        /// written only when it holds a value.
        /// </summary>
        static void Prefix(MonsterAI __instance)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.TamesIgnoreStructures.Value) return;
                if (!CompanionController.ByAi.TryGetValue(__instance, out var c) || c == null) return;
                var ch = c.Ch;
                if (ch == null || !ch.IsTamed()) return;
                if (FStatic.GetValue(__instance) != null)
                    FStatic.SetValue(__instance, null);
            }
            catch {}
        }
    }

    // Gemeinsame Pruefung fuer beide Schadens-Patches darunter: blockiert Schaden,
    // den ein Zaehmling an einem gebauten Teil (Piece) anrichten wuerde.
    internal static class StructureGuard
    {
        /// <summary>
        /// Returns true to cancel damage only when the feature is on, the hit has an attacker that
        /// is tamed and not a player, and the target carries a Piece component. Any exception
        /// yields false, so the damage goes through.
        /// </summary>
        internal static bool Blocks(Component target, HitData hit)
        {
            try
            {
                if (hit == null || !Cfg.Enabled.Value || !Cfg.TamesIgnoreStructures.Value) return false;
                var attacker = hit.GetAttacker();
                if (attacker == null || attacker.IsPlayer() || !attacker.IsTamed()) return false;
                return target != null && target.GetComponent<Piece>() != null;
            }
            catch { return false; }
        }
    }

    // Normale Bauteile: WearNTear nimmt den Schaden entgegen.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    static class P_WearNTear_Damage
    {
        /// <summary>
        /// A prefix returning false skips WearNTear.Damage entirely, so a blocked hit deals no
        /// damage.
        /// </summary>
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            return !StructureGuard.Blocks(__instance, hit);
        }
    }

    // Gebaute Teile, die kein WearNTear sind, gehen ueber Destructible.
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    static class P_Destructible_Damage
    {
        /// <summary>
        /// Same rule as the WearNTear prefix: false from Blocks lets Destructible.Damage run, true
        /// skips it.
        /// </summary>
        static bool Prefix(Destructible __instance, HitData hit)
        {
            return !StructureGuard.Blocks(__instance, hit);
        }
    }

    // Rueckruf: die RPCs fuer das Zurueckholen der Zaehmlinge werden in Game.Start registriert.
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    static class P_Game_Start
    {
        /// <summary>
        /// Registers both recall handlers under fixed names with a long and a Vector3 argument.
        /// When ZRoutedRpc has no instance yet, nothing is registered.
        /// </summary>
        static void Postfix()
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.Register<long, Vector3>(CompanionManager.RecallRpc, CompanionManager.RPC_Recall);
                    ZRoutedRpc.instance.Register<long, Vector3>(CompanionManager.RecallRetryRpc, CompanionManager.RPC_RecallRetry);
                }
            }
            catch (System.Exception ex) { TameCompanionsPlugin.Log.LogWarning("RPC-Registrierung: " + ex.Message); }
        }
    }

    // Teleport des lokalen Spielers: Zaehmlinge folgen.
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    static class P_Player_TeleportTo
    {
        /// <summary>
        /// Only a successful teleport (__result true) of the local player starts a recall; the
        /// false argument marks this as the portal case, unlike the respawn call that passes true.
        /// </summary>
        static void Postfix(Player __instance, bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer) return;
                if (!Cfg.Enabled.Value || !Cfg.FollowPortals.Value) return;
                CompanionManager.StartRecall(__instance, false);
            }
            catch {}
        }
    }

    // merkt den Tod des lokalen Spielers fuer den naechsten Spawn vor
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    static class P_Player_OnDeath
    {
        /// <summary>
        /// Sets the flag before the game's death handling; the OnSpawned postfix consumes it.
        /// </summary>
        static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) CompanionManager.PlayerDied = true;
        }
    }

    // Respawn nach dem Tod: Zaehmlinge zum Spieler zurueckholen
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class P_Player_OnSpawned
    {
        static void Postfix(Player __instance)
        {
            try
            {
                // The flag is cleared before the config check, so with RecallOnDeath off it is
                // still reset and a later ordinary spawn does not recall.
                if (__instance != Player.m_localPlayer || !CompanionManager.PlayerDied) return;
                CompanionManager.PlayerDied = false;
                if (Cfg.Enabled.Value && Cfg.RecallOnDeath.Value) CompanionManager.StartRecall(__instance, true);
            }
            catch {}
        }
    }

    // Farbe des Spielers in der Umgebung aus dem ZDO lesen und als Leisten-Tint geben
    static class BarColors
    {
        /// <summary>
        /// ZDO key under which each player publishes the colour index they chose; readers use -1
        /// when it is absent.
        /// </summary>
        internal const string Key = "TC_BarColor";

        /// <summary>
        /// Time.time of the next Recompute, so TryGet rebuilds the assignment at most once per
        /// second.
        /// </summary>
        static float _next;
        static float _nextPublish;

        /// <summary>
        /// Deterministic 64-bit hash of a player id and a salt built from multiplications and
        /// xor-shifts; unchecked lets the products wrap. Every client gets the same value for the
        /// same inputs, so all clients settle colour contests alike.
        /// </summary>
        static ulong Mix(long id, int salt)
        {
            ulong x = unchecked((ulong)(id * -7046029254386353131L) + (ulong)salt * 13787848793156543929ul);
            x ^= x >> 30; x *= 13787848793156543929ul;
            x ^= x >> 27; x *= 10723151780598845931ul;
            x ^= x >> 31;
            return x;
        }

        // Eigene Wahl ins ZDO, damit alle mitlesen koennen.
        internal static void PublishOwn()
        {
            // Throttled to once every two seconds, and the ZDO is written only by its owner and
            // only when the stored value differs.
            if (Time.time < _nextPublish) return;
            _nextPublish = Time.time + 2f;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            int want = Cfg.GetBarColorIndex();
            if (nv.GetZDO().GetInt(Key, -1) != want) nv.GetZDO().Set(Key, want);
        }

        /// <summary>
        /// Builds a map from player id to colour index. Players with a valid wish are grouped by
        /// index; in each group the lowest Mix(id, index) keeps it, and the others plus players
        /// without a wish take free indices. Once none are free, a loser keeps its wish or 0, so
        /// colours can repeat.
        /// </summary>
        static void Recompute()
        {
            _next = Time.time + 1f;
            int n = Cfg.ColorCount;

            var ids = new List<long>();
            var own = new Dictionary<long, int>();
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                long id = p.GetPlayerID();
                // Id 0 and repeated ids are skipped. The local player's wish comes from its own
                // config, everyone else's from their published ZDO value.
                if (id == 0 || own.ContainsKey(id)) continue;
                int w = -1;
                if (p == Player.m_localPlayer) w = Cfg.GetBarColorIndex();
                else
                {
                    var nv = p.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) w = nv.GetZDO().GetInt(Key, -1);
                }
                // A wish outside 0..n-1 counts as no wish, e.g. index 7 with n = 6 becomes -1.
                if (w < 0 || w >= n) w = -1;
                ids.Add(id);
                own[id] = w;
            }
            // Sorting makes grouping and tie order independent of the order GetAllPlayers returns.
            ids.Sort();

            var assigned = new Dictionary<long, int>();
            var lostOwnFight = new List<long>();
            var byWanted = new SortedDictionary<int, List<long>>();
            foreach (var id in ids)
            {
                int w = own[id];
                if (w < 0) lostOwnFight.Add(id);
                else
                {
                    if (!byWanted.TryGetValue(w, out var list)) { list = new List<long>(); byWanted[w] = list; }
                    list.Add(id);
                }
            }
            // Wanted indices are handled in ascending order. Example: ids 5 and 9 both want index
            // 2; whichever has the lower Mix(id, 2) keeps 2 and the other joins lostOwnFight.
            foreach (var kv in byWanted)
            {
                var list = kv.Value;
                long win = list[0];
                ulong best = Mix(win, kv.Key);
                for (int i = 1; i < list.Count; i++)
                {
                    ulong h = Mix(list[i], kv.Key);
                    if (h < best) { best = h; win = list[i]; }
                }
                foreach (var id in list)
                {
                    if (id == win) assigned[id] = kv.Key;
                    else lostOwnFight.Add(id);
                }
            }

            var free = new List<int>();
            // Free indices are the ones no contest winner holds.
            for (int i = 0; i < n; i++) if (!assigned.ContainsValue(i)) free.Add(i);
            // Losers are ordered by Mix(id, 1) so every client hands out free indices in the same
            // sequence.
            lostOwnFight.Sort((x, y) => Mix(x, 1).CompareTo(Mix(y, 1)));
            foreach (var id in lostOwnFight)
            {
                if (free.Count > 0)
                {
                    // With free = [0, 4, 5] and Mix(id, 7919) % 3 == 1, the player gets index 4,
                    // which is then removed so no later loser receives it.
                    int k = (int)(Mix(id, 7919) % (ulong)free.Count);
                    assigned[id] = free[k];
                    free.RemoveAt(k);
                }
                else
                {
                    int w = own[id];
                    // With no free index left, a loser reuses its own wish, or index 0 if it had
                    // none.
                    assigned[id] = w >= 0 ? w : 0;
                }
            }

            // The finished map replaces the old one in one assignment, so TryGet never reads a
            // half-built map.
            _assigned = assigned;
        }

        /// <summary>
        /// Recomputes when due, then maps the player's index to a colour with Cfg.ColorAt. Unknown
        /// ids return white and false, which the caller treats as no tint.
        /// </summary>
        internal static bool TryGet(long playerId, out Color color)
        {
            if (Time.time >= _next) Recompute();
            if (_assigned.TryGetValue(playerId, out int idx))
            {
                color = Cfg.ColorAt(idx);
                return true;
            }
            color = Color.white;
            return false;
        }

        static Dictionary<long, int> _assigned = new Dictionary<long, int>();
    }

    // Welche Zaehmlinge ueberhaupt ein Leisten-HUD bekommen: begrenzt nach Anzahl
    // und Entfernung zum lokalen Spieler.
    static class HudBudget
    {
        /// <summary>
        /// Time.unscaledTime of the next Recompute; the allowed set is rebuilt at most every 0.3 s.
        /// </summary>
        static float _next;
        /// <summary>
        /// Tame characters whose bar may show, as of the last Recompute.
        /// </summary>
        static readonly HashSet<Character> Allowed = new HashSet<Character>();
        /// <summary>
        /// Reused buffer of candidates, emptied after each Recompute.
        /// </summary>
        static readonly List<Cand> Tmp = new List<Cand>();

        /// <summary>
        /// Returns true, meaning no restriction, for unregistered or untamed characters, when there
        /// is no local player, or when both limits are off; otherwise it answers from the cached
        /// set.
        /// </summary>
        internal static bool IsAllowed(Character c)
        {
            if (c == null || !CompanionController.ByCharacter.TryGetValue(c, out var comp) || comp == null) return true;
            int max = Cfg.MaxTameHuds.Value;
            float dist = Cfg.TameHudDistance.Value;
            // A value of zero or below switches that limit off.
            if (max <= 0 && dist <= 0f) return true;
            if (!c.IsTamed()) return true;
            if (Player.m_localPlayer == null) return true;

            if (Time.unscaledTime >= _next) Recompute(max, dist);
            return Allowed.Contains(c);
        }

        /// <summary>
        /// Collects tamed companions within the distance limit, scores each by distance (halved
        /// when downed), sorts ascending and admits entries up to the count cap.
        /// </summary>
        static void Recompute(int max, float distLimit)
        {
            _next = Time.unscaledTime + 0.3f;
            Vector3 at = Player.m_localPlayer.transform.position;
            Tmp.Clear();

            var list = CompanionController.All;
            for (int i = 0; i < list.Count; i++)
            {
                var cc = list[i];
                if (cc == null || cc.Ch == null || !cc.Ch.IsTamed()) continue;
                float d = Vector3.Distance(at, cc.transform.position);

                // Bereits angezeigte Leisten bekommen etwas Abstand obendrauf, damit sie
                // an der Grenze nicht flackern; Niedergeschlagene zaehlen als naeher.
                bool keep = Allowed.Contains(cc.Ch);
                // With a 30 m limit, a bar already shown stays up to 34 m while a new one must be
                // within 30 m.
                if (distLimit > 0f && d > (keep ? distLimit + 4f : distLimit)) continue;
                // A downed tame at 20 m scores 10 and ranks ahead of a standing one at 15 m.
                Tmp.Add(new Cand { C = cc.Ch, Score = d * (cc.IsDowned ? 0.5f : 1f), Keep = keep });
            }

            Tmp.Sort((x, y) => x.Score.CompareTo(y.Score));

            Allowed.Clear();
            int cap = max > 0 ? max : int.MaxValue;
            for (int i = 0; i < Tmp.Count; i++)
            {
                var cd = Tmp[i];
                // Already shown bars may sit two places past the cap: with max 5, a kept entry at
                // position 5 or 6 stays, while new entries need positions 0 to 4.
                bool inCap = cd.Keep
                    ? (max <= 0 || i < cap + 2)
                    : (max <= 0 || i < cap);
                if (inCap) Allowed.Add(cd.C);
            }
            Tmp.Clear();
        }

        struct Cand { public Character C; public float Score; public bool Keep; }
    }

    // Unterdrueckt in EnemyHud.TestShow die Leiste von Zaehmlingen, die nicht im
    // HUD-Budget liegen.
    [HarmonyPatch]
    static class P_EnemyHud_TestShow
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(EnemyHud), "TestShow");
        }

        /// <summary>
        /// Checks the signature so __0 binds to a Character and __result to a bool; otherwise the
        /// patch is skipped.
        /// </summary>
        static bool Prepare()
        {
            // Nur patchen, wenn TestShow bool liefert und als erstes einen Character nimmt.
            var mInfo = TargetMethod() as System.Reflection.MethodInfo;
            if (mInfo == null || mInfo.ReturnType != typeof(bool)) return false;
            var ps = mInfo.GetParameters();
            return ps.Length >= 1 && ps[0].ParameterType == typeof(Character);
        }

        /// <summary>
        /// Only hides bars the game would show; it never makes a bar appear.
        /// </summary>
        static void Postfix(Character __0, ref bool __result)
        {
            if (!__result) return;
            try
            {
                if (!Cfg.Enabled.Value) return;
                if (!HudBudget.IsAllowed(__0)) __result = false;
            }
            catch {}
        }
    }

    /// <summary>
    /// Postfix over UpdateHuds: for each hud whose character is a registered companion, it keeps
    /// per-character state and, on a jittered interval, refreshes the label and the bar tint.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    static class P_EnemyHud_UpdateHuds
    {
        /// <summary>
        /// Per-character state, reset whenever the game hands that character a different hud
        /// object.
        /// </summary>
        static readonly Dictionary<Character, HudState> States = new Dictionary<Character, HudState>();

        /// <summary>
        /// m_huds is read as a non-generic IDictionary whose keys are characters and whose values
        /// are hud objects.
        /// </summary>
        static readonly System.Reflection.FieldInfo FHuds =
            AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Writable public instance properties by type and name; null results are cached too, so a
        /// missing property is looked up only once.
        /// </summary>
        static readonly Dictionary<System.Type, Dictionary<string, System.Reflection.PropertyInfo>> PropCache =
            new Dictionary<System.Type, Dictionary<string, System.Reflection.PropertyInfo>>();
        /// <summary>
        /// The color property of the first Image type seen, reused for every later image.
        /// </summary>
        static System.Reflection.PropertyInfo _colorProp;
        /// <summary>
        /// Reused buffer for GetWorldCorners.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        // Die Lebensleisten-Felder des Huds, unter denen das Label ausgerichtet wird.
        static readonly string[] BarFieldNames = {"m_healthFastFriendly", "m_healthFast", "m_healthSlow", "m_healthSlowFriendly"};

        /// <summary>
        /// Resolved once from the first hud's type and reused for every hud.
        /// </summary>
        static System.Reflection.FieldInfo[] _barFields;

        // Namensfeld des Huds; es dient als Vorlage fuer das eigene Label.
        static System.Reflection.FieldInfo _fName;
        /// <summary>
        /// The name field is looked up only once; when it is missing, labels stay off from then on.
        /// </summary>
        static bool _nameResolved;
        /// <summary>
        /// Only the first exception from label or tint is logged.
        /// </summary>
        static bool _warned;

        /// <summary>
        /// Finds a public or non-public instance field by name.
        /// </summary>
        static System.Reflection.FieldInfo Fld(System.Type t, string name)
        {
            return t.GetField(name, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        }

        /// <summary>
        /// Walks from the type up through its base types, checking only properties declared at each
        /// level, and keeps the first writable match.
        /// </summary>
        static System.Reflection.PropertyInfo FindProp(System.Type t, string name)
        {
            if (!PropCache.TryGetValue(t, out var d)) { d = new Dictionary<string, System.Reflection.PropertyInfo>(); PropCache[t] = d; }
            if (d.TryGetValue(name, out var pi)) return pi;
            pi = null;
            for (var c = t; c != null && pi == null; c = c.BaseType)
                foreach (var p in c.GetProperties(System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance))
                    if (p.Name == name && p.CanWrite) { pi = p; break; }
            d[name] = pi;
            return pi;
        }

        /// <summary>
        /// Sets a property by name: enums are parsed from the value's text (e.g. "Overflow"), other
        /// values are converted with Convert.ChangeType when types differ, and a missing property
        /// is ignored.
        /// </summary>
        static void SetProp(Component c, string name, object value)
        {
            var pi = FindProp(c.GetType(), name);
            if (pi == null) return;
            object v = value;
            if (pi.PropertyType.IsEnum) v = System.Enum.Parse(pi.PropertyType, value.ToString());
            else if (value != null && pi.PropertyType != value.GetType()) v = System.Convert.ChangeType(value, pi.PropertyType);
            pi.SetValue(c, v, null);
        }

        // Rueckt das Label mittig unter die aktiven Lebensleisten des Huds. Gibt es
        // keine, wird es relativ zum Namen nach unten versetzt.
        static void PositionBelowBar(object hud, Component lab, Component nameC)
        {
            // The bar fields are resolved once, from the first hud's type.
            if (_barFields == null)
            {
                var fs = new List<System.Reflection.FieldInfo>();
                foreach (var n in BarFieldNames)
                {
                    var f = Fld(hud.GetType(), n);
                    if (f != null) fs.Add(f);
                }
                _barFields = fs.ToArray();
            }
            bool any = false;
            // Extents over all active, measurable bars; zRef comes from the last such bar.
            float minY = float.MaxValue, minX = float.MaxValue, maxX = float.MinValue, zRef = 0f;
            foreach (var f in _barFields)
            {
                var c = f.GetValue(hud) as Component;
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                var rt = c.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(Corners);
                // Leisten ohne messbare Breite werden nicht einbezogen.
                if ((Corners[3] - Corners[0]).sqrMagnitude < 1e-8f) continue;
                any = true;
                zRef = Corners[0].z;
                for (int k = 0; k < 4; k++)
                {
                    if (Corners[k].y < minY) minY = Corners[k].y;
                    if (Corners[k].x < minX) minX = Corners[k].x;
                    if (Corners[k].x > maxX) maxX = Corners[k].x;
                }
            }
            // `lossyScale` verrechnet alle Eltern-Skalierungen; Groesse und Abstand
            // sind in Pixeln angegeben.
            float scale = Mathf.Abs(lab.transform.lossyScale.y);
            // A near-zero scale is treated as 1 so the offsets do not collapse.
            if (scale < 0.0001f) scale = 1f;
            if (any)
            {
                // Mittig, halb unterhalb der Leiste; Platz fuer die Schriftgroesse.
                float half = Cfg.HudLabelSize.Value * 0.5f * scale;
                float gap  = Cfg.HudLabelOffset.Value * scale;
                // Example: bars spanning x 100 to 300 with lowest y 50, size 14, offset 4, scale 1
                // put the label centre at (200, 39).
                lab.transform.position = new Vector3((minX + maxX) * 0.5f, minY - half - gap, zRef);
            }
            else lab.transform.localPosition = nameC.transform.localPosition
                + Vector3.down * (Cfg.HudLabelSize.Value + Cfg.HudLabelOffset.Value + 10f);
        }

        /// <summary>
        /// One Image with its colour before tinting, so the colour can be restored.
        /// </summary>
        class Tint { public Component Img; public Color Orig; }

        // Sammelt alle Image-Komponenten unter der Lebensleiste samt Originalfarbe.
        static List<Tint> Collect(object hud)
        {
            var res = new List<Tint>();
            // Prefers the friendly fast bar; Images are matched by type name across all children,
            // including inactive ones.
            var fast = Fld(hud.GetType(), "m_healthFastFriendly") ?? Fld(hud.GetType(), "m_healthFast");
            var backObj = fast != null ? fast.GetValue(hud) as Component : null;
            if (backObj == null) return res;
            foreach (var c in backObj.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c.GetType().Name != "Image") continue;
                if (_colorProp == null) _colorProp = c.GetType().GetProperty("color");
                if (_colorProp == null) continue;
                res.Add(new Tint { Img = c, Orig = (Color)_colorProp.GetValue(c, null) });
            }
            return res;
        }

        // Das eigene Label anlegen bzw. pflegen
        static void RefreshLabel(HudState st, object hud, bool tamed, CompanionController c)
        {
            // The name field is resolved on the first call only.
            if (!_nameResolved)
            {
                _nameResolved = true;
                _fName = Fld(hud.GetType(), "m_name");
                if (_fName == null) TameCompanionsPlugin.Log.LogWarning("HUD-Label: Feld m_name nicht gefunden - Zeile wird nicht angezeigt.");
            }
            if (_fName == null) return;
            var nameComp = _fName.GetValue(hud) as Component;
            if (nameComp == null) return;

            // The label shows only when the mod and ShowHudLabel are on and the character is
            // tamed; an empty HudLabel hides it as well.
            bool show = Cfg.Enabled.Value && Cfg.ShowHudLabel.Value && tamed;
            string want = show ? c.HudLabel() : "";
            var lab = st.Lab;

            if (want.Length == 0)
            {
                // Hidden rather than destroyed so it is reused later; Text becomes "" so the next
                // non-empty text is written.
                if (lab != null && lab.gameObject.activeSelf) lab.gameObject.SetActive(false);
                st.Text = "";
                return;
            }

            if (lab == null)
            {
                // The name object is cloned under the same parent, and the clone's component of
                // the name's type becomes the label.
                var go = UnityEngine.Object.Instantiate(nameComp.gameObject, nameComp.transform.parent);
                if (go == null) return;
                go.name = "TC_Label";
                lab = go.GetComponent(nameComp.GetType());
                if (lab == null) { UnityEngine.Object.Destroy(go); return; }
                // Text null and Size -1 force the first text and font-size writes below.
                st.Lab = lab; st.Text = null; st.Size = -1;
                // Text nicht umbrechen oder abschneiden; automatische Schriftgroesse aus.
                try { SetProp(lab, "horizontalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "verticalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "overflowMode", "Overflow"); } catch { }
                try { SetProp(lab, "resizeTextForBestFit", false); } catch { }
                try { SetProp(lab, "enableAutoSizing", false); } catch { }
                try { SetProp(lab, "color", Color.white); } catch { }
            }
            if (!lab.gameObject.activeSelf) lab.gameObject.SetActive(true);
            // Text is written only when it changed.
            if (st.Text != want) { SetProp(lab, "text", want); st.Text = want; }
            int fs = Mathf.RoundToInt(Cfg.HudLabelSize.Value);
            if (st.Size != fs)
            {
                try { SetProp(lab, "resizeTextForBestFit", false); SetProp(lab, "enableAutoSizing", false); } catch { }
                SetProp(lab, "fontSize", fs);
                st.Size = fs;
            }
            // Repositioned on every refresh, because the bars can move.
            PositionBelowBar(hud, lab, nameComp);
        }

        // Eigene Farbe je nach Tame in das Image-Set
        static void RefreshTint(HudState st, object hud, bool want, Color target)
        {
            // Images are collected only the first time a tint is wanted; huds that are never
            // tinted are never scanned.
            if (st.Tints == null)
            {
                if (!want) return;
                st.Tints = Collect(hud);
            }
            if (_colorProp == null) return;
            if (want)
            {
                // The tint goes to every image; original colours are written back only once, when
                // the tint turns off.
                foreach (var t in st.Tints) if (t.Img != null) _colorProp.SetValue(t.Img, target, null);
                st.Tinted = true;
            }
            else if (st.Tinted)
            {
                foreach (var t in st.Tints) if (t.Img != null) _colorProp.SetValue(t.Img, t.Orig, null);
                st.Tinted = false;
            }
        }

        static void Postfix(EnemyHud __instance)
        {
            try
            {
                // Je Hud nur im eingestellten Intervall (mit etwas Streuung) nachziehen.
                var huds = FHuds != null ? FHuds.GetValue(__instance) as System.Collections.IDictionary : null;
                var player = Player.m_localPlayer;
                if (huds == null || player == null || huds.Count == 0) return;
                float now = Time.unscaledTime;
                float interval = Cfg.HudUpdateInterval.Value;

                foreach (System.Collections.DictionaryEntry en in huds)
                {
                    var ch = en.Key as Character;
                    var hud = en.Value;
                    if (ch == null || hud == null) continue;
                    if (!CompanionController.ByCharacter.TryGetValue(ch, out var c) || c == null) continue;

                    HudState st;
                    if (!States.TryGetValue(ch, out st)) { st = new HudState(); States[ch] = st; }
                    // When the game gives the character a new hud, every cached reference is
                    // dropped, so the label is cloned again under the new hud.
                    bool same = st.Hud == hud;
                    if (same && now < st.Next) continue;
                    if (!same) { st.Hud = hud; st.Lab = null; st.Text = null; st.Size = -1;
                        st.Tints = null; st.Tinted = false; }
                    // Jitter: an interval of 1 s schedules the next refresh 0.8 to 1.2 s later.
                    st.Next = now + interval * (0.8f + 0.4f * Random.value);

                    bool tamed = ch.IsTamed();

                    try { RefreshLabel(st, hud, tamed, c); }
                    catch (System.Exception ex) { if (!_warned) { _warned = true; TameCompanionsPlugin.Log.LogWarning("HUD-Label: " + ex); } }

                    bool want = false;
                    Color tint = Color.white;
                    if ((Cfg.Enabled.Value && Cfg.FollowerBarEnabled.Value) && tamed && c.Nv != null && c.Nv.IsValid())
                    {
                        // The colour belongs to the leader id; a tame without one that follows the
                        // local player uses that player's id. TryGet returning false means no
                        // tint.
                        long fol = c.LeaderId;
                        if (fol == 0 && c.FollowsPlayer(player)) fol = player.GetPlayerID();
                        if (fol != 0) want = BarColors.TryGet(fol, out tint);
                    }
                    try { RefreshTint(st, hud, want, tint); }
                    catch (System.Exception ex) { if (!_warned) { _warned = true; TameCompanionsPlugin.Log.LogWarning("HUD-Farbe: " + ex); } }
                }

                // Eintraege zerstoerter Wesen alle 30 s entfernen.
                if (now - _cleanup > 30f)
                {
                    _cleanup = now;
                    List<Character> rm = null;
                    foreach (var kv in States) if (kv.Key == null) { if (rm == null) rm = new List<Character>(); rm.Add(kv.Key); }
                    if (rm != null) foreach (var k in rm) States.Remove(k);
                }
            }
            catch {}
        }
        /// <summary>
        /// Time.unscaledTime of the last cleanup pass.
        /// </summary>
        static float _cleanup;

        /// <summary>
        /// Cached per-character references and values that let UpdateHuds skip work between
        /// refreshes.
        /// </summary>
        class HudState
        {
            public object Hud;
            public Component Lab;
            public string Text = "";
            public int Size = -1;
            public List<Tint> Tints;
            public bool Tinted;
            /// <summary>
            /// Time.unscaledTime of this hud's next refresh.
            /// </summary>
            public float Next;
        }
    }
}
