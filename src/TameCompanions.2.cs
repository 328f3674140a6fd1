/*
 * Harmony patches that change how tamed companions pick enemies, choose targets, damage buildings,
 * follow the local player and appear on the enemy HUD. The IsEnemy postfix first removes downed
 * tames as enemies, then keeps companions passive toward calm wild creatures, and only then widens
 * hostility so tames attack wild creatures that are targeting players or tames. UpdateAI prefixes
 * clear monster targets before each AI tick, and the Damage prefixes skip hits that tamed
 * attackers land on building pieces. Teleport, death and spawn patches call
 * CompanionManager.StartRecall, with the PlayerDied flag carried from the death prefix to the
 * spawn postfix. BarColors turns every player's published palette choice into a per-player colour,
 * and the EnemyHud postfix uses it to tint companion health bars and adds a name label.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace TameCompanions
{
    // ============================================================
    //  Harmony-Patches
    // ============================================================

    // Zahme Begleiter verteidigen Spieler und zahme Tiere; kampfunfaehige Begleiter gelten nicht als Feind.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    static class P_IsEnemy
    {
        // __result arrives holding the vanilla answer. It is changed in three stages, in this
        // order: downed tames are removed, passive companions are narrowed, and defense is widened
        // only if the answer is still false.
        static void Postfix(Character a, Character b, ref bool __result)
        {
            // Null pairs and a character compared with itself keep the vanilla answer.
            if (a == null || b == null || a == b) return;
            // Kampfunfaehige zahme Begleiter sind fuer niemanden ein Feind.
            if (Cfg.Enabled.Value && Cfg.DownedIgnoredByEnemies.Value &&
                (CompanionController.IsDownedTame(a) || CompanionController.IsDownedTame(b)))
            {
                // This check comes first, so it overrides both a vanilla true and the defense rule
                // further down.
                __result = false;
                return;
            }
            // Option "Passiv bis provoziert": eine wilde Kreatur gilt fuer den Begleiter nur dann
            // als Feind, wenn sie alarmiert ist oder provoziert wurde.
            if (__result && Cfg.Enabled.Value && Cfg.PassiveUntilProvoked.Value &&
                a.IsTamed() && !b.IsTamed() && !b.IsPlayer() &&
                CompanionController.ByCharacter.ContainsKey(a))
            {
                // This only narrows a true result, and only when a is a registered companion and b
                // is a wild non-player. If b is alerted or provoked, the result stays true.
                BaseAI ba = b.GetBaseAI();
                if (!(ba != null && ba.IsAlerted()) && !Provoke.IsProvoked(b))
                {
                    __result = false;
                    return;
                }
            }
            // Everything below only widens pairs that vanilla treats as non-enemies.
            if (__result) return;

            if (!Cfg.DefenseEnabled.Value || !Cfg.Enabled.Value) return;
            bool aT = a.IsTamed(), bT = b.IsTamed();
            // Pairs where both sides are tame, or both are wild, keep false.
            if (aT == bT) return;                    // nur gemischte Paare (zahm <-> wild)

            // zahme Kreatur + wilde Gegenseite
            Character tame = aT ? a : b;
            Character other = aT ? b : a;
            // With a player on either side the pair is left alone, so the hostility between
            // players and wild creatures is unchanged.
            if (other.IsPlayer() || tame.IsPlayer()) return;  // Spieler-Offensive (wilde>zahm) unberührt

            // Only tames registered in CompanionController.ByCharacter can defend. Other tames
            // keep false.
            if (!CompanionController.ByCharacter.TryGetValue(tame, out CompanionController c) || c == null) return;
            // When DefenseNonFollowers is off, a tame must have a Tm with m_commandable set.
            if (!Cfg.DefenseNonFollowers.Value && (c.Tm == null || !c.Tm.m_commandable)) return; // nur Folger

            // die wilde Seite hat einen Spieler oder ein zahmes Tier im Visier?
            MonsterAI m = other.GetBaseAI() as MonsterAI;
            // A wild side without a MonsterAI has no target to inspect, so the result stays false.
            if (m == null) return;
            Character tgt = m.GetTargetCreature();
            if (tgt == null) return;
            // Because tame and other are picked from either argument order, IsEnemy(wolf, troll)
            // and IsEnemy(troll, wolf) both become true while the wild troll targets any player or
            // any tame, not only this companion's owner.
            if (tgt.IsPlayer() || tgt.IsTamed()) __result = true;   // nur Defensivtiere des Spielers
        }
    }

    // Monster lassen ein kampfunfaehiges zahmes Ziel vor jedem UpdateAI fallen.
    [HarmonyPatch]
    static class P_MonsterAI_DropDownedTarget
    {
        /// <summary>
        /// The private target field is written through reflection; GetTargetCreature is only used
        /// to read it.
        /// </summary>
        static readonly FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        static MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");

        /// <summary>
        /// If Prepare returns false, Harmony skips this patch, so a missing field or method
        /// disables it instead of failing.
        /// </summary>
        static bool Prepare() => FTarget != null && TargetMethod() != null;

        static void Prefix(MonsterAI __instance)
        {
            try
            {
                // Exceptions are swallowed so the monster's AI tick always runs.
                if (!Cfg.Enabled.Value || !Cfg.DownedIgnoredByEnemies.Value) return;
                Character t = __instance.GetTargetCreature();
                if (t == null) return;
                // Clearing the field before UpdateAI means this tick runs without the downed tame
                // as its target.
                if (CompanionController.IsDownedTame(t)) FTarget.SetValue(__instance, null);
            }
            catch { }
        }
    }

    // Zahme Kreaturen verlieren ein Bauwerksziel vor jedem UpdateAI.
    [HarmonyPatch]
    static class P_MonsterAI_NoStructureTarget
    {
        /// <summary>
        /// These private fields are read through reflection: the static (structure) target and the
        /// character that owns the AI.
        /// </summary>
        static readonly FieldInfo FStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        static readonly FieldInfo FChar = AccessTools.Field(typeof(BaseAI), "m_character");

        static MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");

        static bool Prepare() => FStatic != null && FChar != null && TargetMethod() != null;

        static void Prefix(MonsterAI __instance)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.TamesIgnoreStructures.Value) return;
                if (FStatic.GetValue(__instance) == null) return;
                // The target is cleared only when the AI's own character is tamed; wild monsters
                // keep their structure targets.
                if (FChar.GetValue(__instance) is Character ch && ch.IsTamed())
                    FStatic.SetValue(__instance, null);
            }
            catch { }
        }
    }

    // Tames nie fuer Gebaeude: Treffer eines zahmen Lebewesens auf ein Bauteil blocken.
    internal static class StructureGuard
    {
        /// <summary>
        /// Returns true only for a hit whose attacker is a tamed non-player and whose target
        /// carries a Piece component. Null input, disabled options and exceptions all return false,
        /// so the damage goes through.
        /// </summary>
        internal static bool Blocks(Component target, HitData hit)
        {
            try
            {
                if (hit == null || !Cfg.Enabled.Value || !Cfg.TamesIgnoreStructures.Value) return false;
                Character atk = hit.GetAttacker();
                if (atk == null || atk.IsPlayer() || !atk.IsTamed()) return false;
                return target != null && target.GetComponent<Piece>() != null;  // Bauteil, nicht Spieler/Tier
            }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    static class P_WearNTear_Damage
    {
        /// <summary>
        /// A bool prefix that returns false makes Harmony skip the original Damage, so a blocked
        /// hit deals nothing.
        /// </summary>
        static bool Prefix(WearNTear __instance, HitData hit) => !StructureGuard.Blocks(__instance, hit);
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    static class P_Destructible_Damage
    {
        /// <summary>
        /// The same guard applies to Destructible. Destructibles without a Piece component still
        /// take damage from tames.
        /// </summary>
        static bool Prefix(Destructible __instance, HitData hit) => !StructureGuard.Blocks(__instance, hit);
    }

    // RPCs fuer das Nachholen der Begleiter registrieren.
    [HarmonyPatch(typeof(Game), "Start")]
    static class P_Game_Start
    {
        /// <summary>
        /// Both handlers are registered once the game starts, with a long and a Vector3 payload.
        /// Any sender has to use these exact names and argument types.
        /// </summary>
        static void Postfix()
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.Register<long, Vector3>("TC_Recall", CompanionManager.RPC_Recall);
                    ZRoutedRpc.instance.Register<long, Vector3>("TC_RecallRetry", CompanionManager.RPC_RecallRetry);
                }
            }
            catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("RPC-Registrierung: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    static class P_Player_TeleportTo
    {
        // Nach einem erfolgreichen Teleport des lokalen Spielers die Begleiter nachholen.
        static void Postfix(Player __instance, bool __result)
        {
            try
            {
                // The recall runs only when the teleport was accepted and only for the local
                // player's own instance.
                if (!__result || __instance != Player.m_localPlayer) return;
                if (!Cfg.Enabled.Value || !Cfg.FollowPortals.Value) return;
                // The teleport path passes false, while the respawn path below passes true.
                CompanionManager.StartRecall(__instance, false);
            }
            catch { }
        }
    }

    // Tod des lokalen Spielers merken; nach dem Respawn werden die Begleiter optional nachgeholt.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class P_Player_OnDeath
    {
        static void Prefix(Player __instance)
        {
            // As a prefix, the flag is set before the vanilla death handling runs, and only for
            // the local player.
            if (__instance == Player.m_localPlayer) CompanionManager.PlayerDied = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class P_Player_OnSpawned
    {
        static void Postfix(Player __instance)
        {
            try
            {
                // The flag is cleared even when RecallOnDeath is off, so a later spawn that
                // follows no death does not trigger a recall.
                if (__instance != Player.m_localPlayer || !CompanionManager.PlayerDied) return;
                CompanionManager.PlayerDied = false;
                if (Cfg.Enabled.Value && Cfg.RecallOnDeath.Value)
                    CompanionManager.StartRecall(__instance, true);
            }
            catch { }
        }
    }

    // Balkenfarbe je Spieler. Jeder Spieler veroeffentlicht seine Palettenwahl im ZDO.
    // Waehlen mehrere dieselbe Farbe, behaelt einer sie (deterministisch per Hash),
    // die uebrigen und Spieler ohne Wahl bekommen freie Palettenfarben.
    internal static class BarColors
    {
        /// <summary>
        /// If a player has published nothing, the -1 default in GetInt counts as no choice.
        /// </summary>
        internal const string Key = "TC_BarColor";          // ZDO-Schluessel der Palettenwahl

        /// <summary>
        /// Maps player id to palette index from the last Recompute; the whole dictionary is
        /// replaced each time.
        /// </summary>
        static Dictionary<long, int> _assigned = new Dictionary<long, int>();

        /// <summary>
        /// _next limits Recompute to once per second, and _nextPublish limits PublishOwn to once
        /// every two seconds.
        /// </summary>
        static float _next, _nextPublish;

        /// <summary>
        /// A 64-bit multiply-xorshift mix in the style of the SplitMix64 finalizer. It is
        /// deterministic, so every client ranks the same ids the same way. The salt is the
        /// contested palette index when breaking ties, 1 for ordering the leftovers, and 7919 for
        /// picking a free slot.
        /// </summary>
        static ulong Mix(long id, int salt)
        {
            ulong x = unchecked((ulong)id * 0x9E3779B97F4A7C15ul) + (ulong)salt * 0xBF58476D1CE4E5B9ul;
            x ^= x >> 30; x *= 0xBF58476D1CE4E5B9ul;
            x ^= x >> 27; x *= 0x94D049BB133111EBul;
            x ^= x >> 31;
            return x;
        }

        /// <summary>
        /// Only the owner of the local player's ZDO writes, and only when the stored value differs
        /// from the configured index.
        /// </summary>
        internal static void PublishOwn()
        {
            if (Time.time < _nextPublish) return;
            _nextPublish = Time.time + 2f;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            int v = Cfg.GetBarColorIndex();
            if (nv.GetZDO().GetInt(Key, -1) != v) nv.GetZDO().Set(Key, v);
        }

        /// <summary>
        /// Collects every player's choice, gives each contested index to a single winner, then
        /// hands the remaining players free indices.
        /// </summary>
        static void Recompute()
        {
            _next = Time.time + 1f;
            int n = Cfg.ColorCount;
            var ids = new List<long>();
            var pal = new Dictionary<long, int>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                long id = p.GetPlayerID();
                // Players with id 0, and ids already seen, are skipped.
                if (id == 0 || pal.ContainsKey(id)) continue;
                int c2 = -1;
                // The local player's choice is read straight from config, so a change applies
                // before it has been published.
                if (p == Player.m_localPlayer) c2 = Cfg.GetBarColorIndex();
                else
                {
                    var nv = p.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) c2 = nv.GetZDO().GetInt(Key, -1);
                }
                // An index outside 0..n-1 is treated like no choice.
                if (c2 < 0 || c2 >= n) c2 = -1;
                ids.Add(id);
                pal[id] = c2;
            }
            // Sorting makes the grouping independent of the order in which players are enumerated.
            ids.Sort();

            var assign = new Dictionary<long, int>();
            var later = new List<long>();           // ohne eigene Palettenfarbe oder unterlegen
            var groups = new SortedDictionary<int, List<long>>();
            foreach (long id in ids)
            {
                int pidx = pal[id];
                if (pidx < 0) { later.Add(id); continue; }
                if (!groups.TryGetValue(pidx, out List<long> g)) { g = new List<long>(); groups[pidx] = g; }
                g.Add(id);
            }
            foreach (KeyValuePair<int, List<long>> kv in groups)
            {
                List<long> g = kv.Value;
                // The player with the smallest Mix(id, index) keeps the index. For example, if two
                // players both pick 3, the one with the lower Mix(id, 3) keeps 3 and the other
                // goes to later. Salting with the index means that losing one colour says nothing
                // about another.
                long best = g[0];
                ulong bk = Mix(best, kv.Key);
                for (int j = 1; j < g.Count; j++)
                {
                    ulong k = Mix(g[j], kv.Key);
                    if (k < bk) { bk = k; best = g[j]; }
                }
                foreach (long id in g)
                {
                    if (id == best) assign[id] = kv.Key; else later.Add(id);
                }
            }
            // freie Farben an die uebrigen Spieler verteilen
            var free = new List<int>();
            // With n = 4 and only index 3 won, free is [0, 1, 2].
            for (int i = 0; i < n; i++) if (!assign.ContainsValue(i)) free.Add(i);
            // Sorting by Mix(id, 1) gives every client the same order in which leftovers pick.
            later.Sort((x, y) => Mix(x, 1).CompareTo(Mix(y, 1)));
            foreach (long id in later)
            {
                if (free.Count > 0)
                {
                    // The slot is Mix(id, 7919) mod free.Count. For example, with free [0, 1, 2]
                    // and a mix of 8, 8 mod 3 = 2 gives index 2, which is then removed so no one
                    // else can receive it.
                    int at = (int)(Mix(id, 7919) % (ulong)free.Count);
                    assign[id] = free[at];
                    free.RemoveAt(at);
                }
                else
                {
                    // Once the palette is used up, a player keeps their own choice, even if it is
                    // a duplicate, or gets 0 if they made none.
                    int old = pal[id];
                    assign[id] = old >= 0 ? old : 0;
                }
            }
            _assigned = assign;
        }

        /// <summary>
        /// Recomputes lazily once the one-second throttle has passed. An unknown id returns white
        /// and false.
        /// </summary>
        internal static bool TryGet(long playerId, out Color color)
        {
            if (Time.time >= _next) Recompute();
            if (_assigned.TryGetValue(playerId, out int i))
            {
                color = Cfg.ColorAt(i);
                return true;
            }
            color = Color.white;
            return false;
        }
    }

    // Lebensbalken zahmer Begleiter in der Farbe ihres Anfuehrers (BarColors) einfaerben
    // und ein Namensschild unter dem Balken anzeigen. Laeuft als Postfix nach UpdateHuds.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class P_EnemyHud_UpdateHuds
    {
        /// <summary>
        /// m_huds maps each Character to its HUD object and is read as a non-generic IDictionary.
        /// </summary>
        static readonly FieldInfo FHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Keeps each tinted bar's images with their original colours, so a bar can be restored
        /// when tinting no longer applies.
        /// </summary>
        static readonly Dictionary<Character, List<Tint>> Cache = new Dictionary<Character, List<Tint>>();
        /// <summary>
        /// Resolved from the first Image found and reused for every Tint.
        /// </summary>
        static PropertyInfo _colorProp;

        class Tint { public Component Img; public Color Orig; }

        // Namensschild je Kreatur: Kopie des HUD-Namens (m_name), im selben Eltern eingehaengt.
        // Hud-Felder werden per Reflection gelesen, Eigenschaften per Suche in den Oberklassen gesetzt.
        static readonly Dictionary<Character, Component> Labels = new Dictionary<Character, Component>();
        /// <summary>
        /// Time of the last sweep that removes destroyed characters from Cache and Labels.
        /// </summary>
        static float _cleanup;
        static FieldInfo _fName;
        /// <summary>
        /// _nameResolved makes the m_name lookup happen only once; _warned limits label exceptions
        /// to a single log line.
        /// </summary>
        static bool _nameResolved, _warned;

        static FieldInfo Fld(Type t, string name) => t.GetField(name, BindingFlags.Instance
            | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Walks from the type up through its base types, looking only at properties each level
        /// declares, and returns the first writable one with a matching name.
        /// </summary>
        static PropertyInfo FindProp(Type t, string name)
        {
            for (Type cur = t; cur != null; cur = cur.BaseType)
                foreach (var pi in cur.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance))
                    if (pi.Name == name && pi.CanWrite) return pi;
            return null;
        }

        // Balkenbilder, unter denen das Namensschild mittig platziert wird.
        static FieldInfo[] _barFields;
        static readonly string[] BarFieldNames =
        { "m_healthFastFriendly", "m_healthFast", "m_healthSlow", "m_healthSlowFriendly" };

        // Enum per Name aufloesen, sonst Werttyp-Konvertierung.
        static void SetProp(Component c, string name, object value)
        {
            // A missing property is silently ignored. Enum properties are parsed from the value's
            // name, such as "Overflow", and other mismatched types go through Convert.ChangeType.
            // Either step can throw, which is why the callers wrap it.
            PropertyInfo pi = FindProp(c.GetType(), name);
            if (pi == null) return;
            object v = value;
            if (pi.PropertyType.IsEnum) v = Enum.Parse(pi.PropertyType, value.ToString());
            else if (value != null && pi.PropertyType != value.GetType())
                v = Convert.ChangeType(value, pi.PropertyType);
            pi.SetValue(c, v, null);
        }

        static void SetLabel(object hud, Character ch)
        {
            if (!_nameResolved)
            {
                _nameResolved = true;
                _fName = Fld(hud.GetType(), "m_name");
                if (_fName == null)
                    TameCompanionsPlugin.Log.LogWarning("HUD-Label: Feld m_name nicht gefunden - Zeile wird nicht angezeigt.");
            }
            if (_fName == null) return;
            Component nameC = _fName.GetValue(hud) as Component;
            if (nameC == null) return;

            // An empty label means no label should show, so an existing copy is deactivated rather
            // than destroyed.
            string label = "";
            if (Cfg.Enabled.Value && Cfg.ShowHudLabel.Value && ch.IsTamed()
                && CompanionController.ByCharacter.TryGetValue(ch, out CompanionController ctl))
                label = ctl.HudLabel();

            bool has = Labels.TryGetValue(ch, out Component lab) && lab != null;
            if (label.Length == 0)
            {
                if (has && lab.gameObject.activeSelf) lab.gameObject.SetActive(false);
                return;
            }
            if (!has)
            {
                // Cloning the name element under the same parent gives the label the same
                // component type and styling. Each character gets one clone, which is reused
                // afterwards.
                GameObject go = UnityEngine.Object.Instantiate(nameC.gameObject, nameC.transform.parent);
                if (go == null) return;
                go.name = "TC_Label";
                lab = go.GetComponent(nameC.GetType());
                // If the clone lacks the name's component type, it is destroyed and no label is
                // shown this update.
                if (lab == null) { UnityEngine.Object.Destroy(go); return; }
                Labels[ch] = lab;
                // Kopie eigenstaendig formatieren: Ueberlauf statt Umbruch, keine automatische
                // Schriftgroesse, weisse Schrift.
                try { SetProp(lab, "horizontalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "verticalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "overflowMode", "Overflow"); } catch { }
                try { SetProp(lab, "resizeTextForBestFit", false); } catch { }
                try { SetProp(lab, "enableAutoSizing", false); } catch { }
                try { SetProp(lab, "color", Color.white); } catch { }
            }
            if (!lab.gameObject.activeSelf) lab.gameObject.SetActive(true);
            SetProp(lab, "text", label);
            try { SetProp(lab, "resizeTextForBestFit", false); SetProp(lab, "enableAutoSizing", false); } catch { }
            // The configured size is rounded to an integer font size.
            SetProp(lab, "fontSize", Mathf.RoundToInt(Cfg.HudLabelSize.Value));
            PositionBelowBar(hud, lab, nameC);
        }

        static void PositionBelowBar(object hud, Component lab, Component nameC)
        {
            // Bar fields are looked up once, on the first HUD's type, and cached for every later
            // HUD.
            if (_barFields == null)
            {
                List<FieldInfo> bf = new List<FieldInfo>();
                foreach (string n in BarFieldNames)
                {
                    FieldInfo fi = Fld(hud.GetType(), n);
                    if (fi != null) bf.Add(fi);
                }
                _barFields = bf.ToArray();
            }
            bool have = false;
            // These values accumulate the bounding box of all active bars in world space.
            float minY = float.MaxValue, minX = float.MaxValue, maxX = float.MinValue;
            float depth = 0f;
            Vector3[] corners = new Vector3[4];
            foreach (FieldInfo fi in _barFields)
            {
                Component bg = fi.GetValue(hud) as Component;                   // Vanilla-Balken als RectTransform
                if (bg == null || !bg.gameObject.activeInHierarchy) continue;
                RectTransform rt = bg.transform as RectTransform;
                if (rt == null) continue;                                       // geometrisch statt nach Typname (assembly-unabhaengig)
                rt.GetWorldCorners(corners);
                // Bars with zero width have not been laid out yet and are skipped.
                if ((corners[3] - corners[0]).sqrMagnitude < 1e-8f) continue;   // noch nicht im Layout
                have = true;
                // Depth is taken from the last bar processed.
                depth = corners[0].z;
                for (int k = 0; k < 4; k++)
                {
                    if (corners[k].y < minY) minY = corners[k].y;
                    if (corners[k].x < minX) minX = corners[k].x;
                    if (corners[k].x > maxX) maxX = corners[k].x;
                }
            }
            // The label's inherited scale turns config units into world units; a scale near zero
            // falls back to 1.
            float f = Mathf.Abs(lab.transform.lossyScale.y);                    // geerbte Skalierung des Balken-Elternteils
            if (f < 0.0001f) f = 1f;
            // With bars found, the label centre is placed below the lowest bar edge. For example,
            // size 20, offset 4 and scale 0.5 give 5 + 2, so it sits 7 below minY. Without bars,
            // it is placed in local space below the name, at size + offset + 10 units down.
            if (have)
            {
                float placeholderH = Cfg.HudLabelSize.Value * 0.5f * f;                 // halbe Schrifthoehe
                float gap = Cfg.HudLabelOffset.Value * f;
                lab.transform.position = new Vector3((minX + maxX) * 0.5f, minY - placeholderH - gap, depth);
            }
            else lab.transform.localPosition = nameC.transform.localPosition
                + Vector3.down * (Cfg.HudLabelSize.Value + Cfg.HudLabelOffset.Value + 10f);
        }

        // Image-Komponenten des Balkens samt Originalfarbe sammeln (color per Reflection)
        static List<Tint> Collect(object hud)
        {
            var list = new List<Tint>();
            // The friendly bar is preferred and the normal bar is the fallback; inactive children
            // are included.
            FieldInfo f = Fld(hud.GetType(), "m_healthFastFriendly") ?? Fld(hud.GetType(), "m_healthFast");
            var bar = f != null ? f.GetValue(hud) as Component : null;
            if (bar == null) return list;
            foreach (var c in bar.GetComponentsInChildren<Component>(true))
            {
                // Image components are matched by type name, and their color property is read
                // through reflection.
                if (c == null || c.GetType().Name != "Image") continue;
                if (_colorProp == null) _colorProp = c.GetType().GetProperty("color");
                if (_colorProp == null) continue;
                // Orig is recorded once, when the entry is first collected, and is used later to
                // restore the bar.
                list.Add(new Tint { Img = c, Orig = (Color)_colorProp.GetValue(c, null) });
            }
            return list;
        }

        static void Postfix(EnemyHud __instance)
        {
            try
            {
                var huds = FHuds != null ? FHuds.GetValue(__instance) as System.Collections.IDictionary : null;
                Player local = Player.m_localPlayer;
                if (huds == null || local == null) return;
                long localId = local.GetPlayerID();

                foreach (System.Collections.DictionaryEntry en in huds)
                {
                    Character ch = en.Key as Character;
                    if (ch == null || en.Value == null) continue;

                    try { SetLabel(en.Value, ch); }
                    catch (Exception e) { if (!_warned) { _warned = true; TameCompanionsPlugin.Log.LogWarning("HUD-Label: " + e); } }

                    // Balkenfarbe: nur bei passender Gruppenfarbe, sonst Originalfarbe
                    bool useColor = false; Color col = Color.white;
                    if (Cfg.Enabled.Value && Cfg.FollowerBarEnabled.Value && ch.IsTamed()
                        && CompanionController.ByCharacter.TryGetValue(ch, out CompanionController c)
                        && c.Nv != null && c.Nv.IsValid())
                    {
                        long lid = c.LeaderId;
                        // A tame without a leader id that follows the local player takes the local
                        // player's colour.
                        if (lid == 0 && c.FollowsPlayer(local)) lid = localId;
                        if (lid != 0) useColor = BarColors.TryGet(lid, out col);
                    }

                    List<Tint> tints;
                    bool have = Cache.TryGetValue(ch, out tints);
                    // If every cached image has been destroyed, the HUD was rebuilt, so the entry
                    // is dropped and collected again.
                    if (have && tints.TrueForAll(t => t.Img == null)) { Cache.Remove(ch); have = false; }
                    if (!have)
                    {
                        // Untinted bars get no cache entry. Once an entry exists, useColor being
                        // false restores Orig.
                        if (!useColor) continue;        // Originalfarbe unveraendert lassen
                        tints = Collect(en.Value);
                        Cache[ch] = tints;
                    }
                    foreach (Tint t in tints)
                    {
                        if (t.Img == null) continue;
                        // _colorProp is set here, because a Tint is only created after the
                        // property has been resolved.
                        _colorProp.SetValue(t.Img, useColor ? col : t.Orig, null);
                    }
                }

                // Aufräumen abhanden gekommener Objekte
                if (Time.time - _cleanup > 30f)
                {
                    // This sweep runs at most once every 30 seconds.
                    _cleanup = Time.time;
                    var dead = new List<Character>();
                    // Destroyed Unity objects compare equal to null through Unity's overloaded ==,
                    // even though their dictionary keys remain.
                    foreach (var k in Cache.Keys) if (k == null) dead.Add(k);
                    foreach (var k in dead) Cache.Remove(k);
                    var deadLab = new List<Character>();
                    foreach (var kv in Labels)
                        if (kv.Key == null || kv.Value == null) deadLab.Add(kv.Key);
                    foreach (var k in deadLab) Labels.Remove(k);
                }
            }
            catch { }
        }
    }
}
