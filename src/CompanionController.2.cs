/*
 * Attaches to a tamed creature and keeps it alive, following and unstuck, with most of the work
 * done only on the peer that owns its network object. Lasting state lives in ZDO keys so every
 * peer and a later session see the same values: leader id, knockout time left, last recovery
 * stamp, XP and level. Short-lived timers such as stuck time, the action lock and the stand-up
 * window stay local. Update runs the lying visual every frame, a 0.05 s check so a knocked-out
 * tame stands up on time, and a 0.5 s owner tick that does recovery, regeneration and following
 * with teleport and ship boarding. Other peers reach the owner through the three RPCs registered
 * in TryInit, and the static registries let other code look up a controller from its Character or
 * BaseAI.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    internal class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// Registry of initialized controllers: TryInit adds to it and OnDestroy removes from it,
        /// so it never holds a controller whose net view was never valid.
        /// </summary>
        internal static readonly List<CompanionController> All = new List<CompanionController>();
        /// <summary>
        /// Lookup by the Character component; IsDownedTame uses it to answer for any creature
        /// without a component search.
        /// </summary>
        internal static readonly Dictionary<Character, CompanionController> ByCharacter = new Dictionary<Character, CompanionController>();
        internal static readonly Dictionary<BaseAI, CompanionController> ByAi = new Dictionary<BaseAI, CompanionController>();
        /// <summary>
        /// ZDO key that holds the leader's player id; 0 means no leader, and every reader falls
        /// back to 0 when the key is missing.
        /// </summary>
        internal const string K_Leader = "TC_Leader";
        /// <summary>
        /// Stable hash of the leader key, computed once when the class loads.
        /// </summary>
        internal static readonly int H_Leader = StringExtensionMethods.GetStableHashCode(K_Leader);
        /// <summary>
        /// Knockout countdown keys: DownLeft is the remaining seconds (positive means downed), and
        /// DownStamp is the network time in ms when the countdown was last charged.
        /// </summary>
        internal const string K_DownLeft = "TC_DownLeft";
        internal const string K_DownStamp = "TC_DownStamp";
        /// <summary>
        /// Accumulated XP and the stored level (stars plus one) that SyncLevelVisual applies on
        /// every peer.
        /// </summary>
        internal const string K_Xp = "TC_Xp";
        internal const string K_Level = "TC_Level";
        /// <summary>
        /// Request flag for an immediate pull to the leader; FollowAndTeleport clears it on the
        /// first tick that sees it.
        /// </summary>
        internal const string K_Snap = "TC_Snap";
        /// <summary>
        /// Network time in ms of the last recovery; both ActionLocked and RecoverProtected measure
        /// their windows from it.
        /// </summary>
        internal const string K_RecStamp = "TC_RecStamp";

        internal Character Ch;
        internal MonsterAI Ai;
        internal Tameable Tm;
        internal ZNetView Nv;
        /// <summary>
        /// Set each follow tick from the leader's ship; while true, HoldFollow keeps the tame
        /// standing still.
        /// </summary>
        internal bool Aboard;
        private bool _holding;           // Folge-Jitter-Dämpfer
        private float _nextBoard;        // kein Schiff-Blinken
        /// <summary>
        /// Local Time.time deadline; Help and Recover only ever push it later.
        /// </summary>
        private float _lockUntil;        // wie lange selbstbestimmte Aktionen gesperrt sind

        private Rigidbody _rb;
        private Animator _anim;
        private ZSyncAnimation _zanim;
        /// <summary>
        /// Collects frame time until 0.5 s has passed, then the total is handed to OwnerTick as dt.
        /// </summary>
        private float _acc;
        private float _lastHp;
        /// <summary>
        /// Starts far in the past so a freshly loaded tame is not treated as in combat.
        /// </summary>
        private float _lastDamageTime = -999f;
        /// <summary>
        /// Seconds spent more than 15 m from the leader without crossing the teleport distance.
        /// </summary>
        private float _farTime;
        /// <summary>
        /// True only while SetAiActive(false) has turned the AI off, so TickDowned knows to wake
        /// the tame once the countdown is gone.
        /// </summary>
        private bool _aiOffByUs;
        /// <summary>
        /// Limits OwnerTick exception logging to the first failure of each controller.
        /// </summary>
        private bool _errLogged;
        private bool _inited;

        private Vector3 _lastPos;
        /// <summary>
        /// Stuck escalation state: seconds without progress and how many reset stages (0 to 2) have
        /// fired.
        /// </summary>
        private float _stuckTime;
        private int _softResets;
        /// <summary>
        /// Per parameter name, whether the animator has it; misses are cached too, so each name is
        /// looked up at most once.
        /// </summary>
        private readonly Dictionary<string, bool> _paramCache = new Dictionary<string, bool>();
        /// <summary>
        /// Negative means not yet measured; BodyRadius fills it on first use.
        /// </summary>
        private float _radius = -1f;
        /// <summary>
        /// Reflection handles resolved once for the whole class; each can be null, and every caller
        /// checks before using it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo IsHungryMethod =
            AccessTools.Method(typeof(Tameable), "IsHungry");
        private static readonly System.Reflection.FieldInfo SleepingField =
            AccessTools.Field(typeof(MonsterAI), "m_sleeping");
        private static readonly System.Reflection.MethodInfo WakeupMethod =
            AccessTools.Method(typeof(MonsterAI), "Wakeup");
        private int _sleepParam;
        /// <summary>
        /// Time.time until which the butcher window stays open.
        /// </summary>
        private float _butcherUntil;

        // Zustandsvergleich
        private Vector3 _tickPos;
        /// <summary>
        /// Last time the tame moved more than 0.5 m between two owner ticks; used to capture
        /// snapshots only while it is walking normally.
        /// </summary>
        private float _lastMovedTime;
        /// <summary>
        /// Next time a healthy snapshot may be taken; _snap stays null until the first one
        /// succeeds.
        /// </summary>
        private float _nextSnap;
        private Snap _snap;

        /// <summary>
        /// Seconds after Recover during which OwnerTick keeps checking for a leftover lying state.
        /// </summary>
        private const float RecoverCheckSeconds = 20f;
        private float _recoverCheckUntil;
        /// <summary>
        /// End of the LateUpdate stand-up window; 0 switches it off.
        /// </summary>
        private float _standUntil;
        /// <summary>
        /// Time of the last recovery while the first-move log is pending; -1 means nothing pending.
        /// </summary>
        private float _recoverAt = -1f;
        /// <summary>
        /// Frame throttle: it adds up dt and returns true once at least 0.05 s has built up, then
        /// starts again from zero. With 0.02 s frames it returns false, false, then true at 0.06 s.
        /// </summary>
        private struct Throttle
        {
            private float _t;
            public bool Check(float dt) { _t += dt; if (_t < 0.05f) return false; _t = 0f; return true; }
        }
        private Throttle _downedTick;

        /// <summary>
        /// One captured field: the owning component, the field, a log key of the form
        /// root.declaring.field, and its value at capture.
        /// </summary>
        private sealed class FieldRef
        {
            public object Obj;
            public System.Reflection.FieldInfo F;
            public string Key;
            public object Val;
        }

        /// <summary>
        /// Healthy-state snapshot: simple fields of the character, AI and tameable, the enabled
        /// flag of every child Behaviour, and the key Rigidbody and Animator flags.
        /// </summary>
        private sealed class Snap
        {
            public readonly List<FieldRef> Fields = new List<FieldRef>();
            public readonly Dictionary<Behaviour, bool> Enabled = new Dictionary<Behaviour, bool>();
            public bool HasRb;
            public bool RbKin, RbGrav, RbDetect;
            public RigidbodyConstraints RbConstraints;
            public bool HasAnim;
            public bool AnimOn, AnimRoot;
            public float AnimSpeed;
        }

        /// <summary>
        /// Caches the components. If any of the four required ones is missing, the controller
        /// disables itself, and because Update and LateUpdate then never run it never joins the
        /// registries.
        /// </summary>
        private void Awake()
        {
            Nv = GetComponent<ZNetView>();
            Ch = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();
            Tm = GetComponent<Tameable>();
            _rb = GetComponent<Rigidbody>();
            _zanim = GetComponent<ZSyncAnimation>();
            _anim = GetComponentInChildren<Animator>();
            if (Nv == null || Ch == null || Ai == null || Tm == null)
            {
                enabled = false;
                return;
            }
            // The net view may not be valid yet; when this call does nothing, Update keeps
            // retrying.
            TryInit();
        }

        /// <summary>
        /// Position at recovery; LateUpdate compares against it to log the first real movement.
        /// </summary>
        private Vector3 _recoverPos;
        /// <summary>
        /// Makes sure the leftover lying cleanup rebinds the animator at most once per recovery.
        /// </summary>
        private bool _rebindDone;

        // Lokaler Zustand der Liegen-Anzeige
        private bool _visualDown;

        /// <summary>
        /// Idempotent through _inited. RPCs are registered and the registries filled only once the
        /// net view is valid, so a retry from Update cannot register twice.
        /// </summary>
        private void TryInit()
        {
            if (_inited || Nv == null || !Nv.IsValid())
                return;
            _inited = true;
            Nv.Register<float>("TC_AddXp", RPC_AddXp);
            Nv.Register<float>("TC_Help", RPC_Help);
            Nv.Register("TC_Butcher", RPC_Butcher);
            All.Add(this);
            ByCharacter[Ch] = this;
            ByAi[Ai] = this;
            // Baseline health and position, so the first owner tick sees neither a hit nor
            // movement.
            _lastHp = Ch.GetHealth();
            _lastPos = transform.position;
        }

        /// <summary>
        /// Removing from the registries is harmless even if TryInit never added this controller.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (Ch != null) ByCharacter.Remove(Ch);
            if (Ai != null) ByAi.Remove(Ai);
        }

        private void Update()
        {
            if (!_inited)
            {
                TryInit();
                if (!_inited) return;
            }
            // Every line below touches the net view or ZDO, so an invalidated view stops the whole
            // frame.
            if (Nv == null || !Nv.IsValid()) return;

            // Liegen-Anzeige läuft nicht im Intervall, damit nichts doppelt schaltet und am Boden liegen bleibt
            ApplyDownVisual(IsDowned);

            // Zu-Ende-Prüfung läuft kürzer als das Intervall, damit der Tame pünktlich aufsteht
            if (_downedTick.Check(Time.deltaTime) && Cfg.Enabled.Value && Nv.IsOwner() && IsDowned && Ch.IsTamed())
            {
                // Goes through TickDowned rather than waiting for the 0.5 s tick. TickDowned takes
                // elapsed time from the ZDO stamp, not from dt, so passing 0 still charges the
                // real time and recovers the tame when the countdown runs out.
                if (DownedWillEnd())
                {
                    try { if (ZNet.instance != null) TickDowned(0f); } catch { }
                }
            }

            // Runs after the per-frame work, so the visual and the downed check are not throttled.
            // Example: frames of 0.2, 0.2 and 0.15 s give one tick with dt 0.55.
            _acc += Time.deltaTime;
            if (_acc < 0.5f) return;
            float dt = _acc;
            _acc = 0f;

            // Runs on every peer before the owner checks, so non-owners also show the stored star
            // level.
            SyncLevelVisual();

            if (!Cfg.Enabled.Value) return;
            if (!Ch.IsTamed()) return;
            if (!Nv.IsOwner()) return;
            // Only the owner simulates the tame; any exception is logged once and later ones are
            // swallowed.
            try { OwnerTick(dt); }
            catch (Exception e)
            {
                if (!_errLogged)
                {
                    _errLogged = true;
                    TameCompanionsPlugin.Log.LogWarning("Controller-Fehler: " + e);
                }
            }
        }

        /// <summary>
        /// Order matters. Knockout recovery cuts the tick short, then the AI is turned back on,
        /// leftover lying is cleaned up, the snapshot is refreshed, damage is detected before
        /// regeneration, and following runs last.
        /// </summary>
        private void OwnerTick(float dt)
        {
            if (ZNet.instance == null) return;

            // Liegt der Tame, gilt nur seine Erholung
            if (TickDowned(dt)) return;

            // TickDowned returned false, so the tame is not downed; anything that left the AI off
            // is undone here.
            if (!Ai.enabled) Ai.enabled = true;
            _aiOffByUs = false;

            // Noch am Boden nach der Erholung: Liegen-Zustand wirklich entfernen, einmalig neu anlegen
            if (Time.time < _recoverCheckUntil)
            {
                // For 20 s after Recover, a tame still flagged as sleeping or lying is woken
                // again, and its animator is rebound the first time this happens.
                try
                {
                    if (IsStillLying())
                    {
                        TameCompanionsPlugin.Log.LogInfo("Rest-Knockdown nach Erholung bereinigt: " + name + " | " + DumpState());
                        _visualDown = false;
                        ForceAwake();
                        SetSleepAnim(false);
                        if (!_rebindDone)
                        {
                            _rebindDone = true;
                            ResetAnimator(false);
                        }
                    }
                }
                catch { }
            }

            // Schnappschuss des gesunden Zustands regelmäßig erneuern
            Vector3 cur = transform.position;
            // 0.25 squared means a move of more than 0.5 m since the previous tick.
            if ((cur - _tickPos).sqrMagnitude > 0.25f) _lastMovedTime = Time.time;
            _tickPos = cur;
            // Tried every 10 s, but a snapshot is captured only when the tame looks healthy: it
            // moved within the last 3 s, at least 50 s have passed since recovery (20 s check plus
            // 30 s), there was no damage for 15 s, it has no target and its AI is on.
            if (Time.time >= _nextSnap)
            {
                _nextSnap = Time.time + 10f;
                if (Time.time - _lastMovedTime < 3f && Time.time > _recoverCheckUntil + 30f && Time.time - _lastDamageTime > 15f
                    && Ai.GetTargetCreature() == null && Ai.enabled)
                    try { _snap = Capture(); } catch { }
            }

            float hp = Ch.GetHealth();
            // A drop of more than 0.01 HP since the last tick counts as damage and restarts the
            // combat cooldown.
            if (hp < _lastHp - 0.01f) _lastDamageTime = Time.time;
            bool inCombat = Time.time - _lastDamageTime < Cfg.CombatCooldown.Value
                            || Ai.GetTargetCreature() != null;

            if (Cfg.RegenEnabled.Value) Regen(dt, inCombat);
            // Read again after Regen, so the next tick measures hits against the healed value;
            // otherwise a hit smaller than one tick of healing would go unnoticed.
            _lastHp = Ch.GetHealth();

            FollowAndTeleport(dt);
        }

        // Folgen

        internal long LeaderId => Nv != null && Nv.GetZDO() != null ? Nv.GetZDO().GetLong(K_Leader, 0L) : 0L;

        /// <summary>
        /// The ZDO leader id decides when it is set; otherwise only the owner can answer from its
        /// local AI follow target, and other peers get false.
        /// </summary>
        internal bool FollowsPlayer(Player p)
        {
            long id = LeaderId;
            if (id != 0L) return id == p.GetPlayerID();
            return Nv.IsOwner() && Ai.GetFollowTarget() == p.gameObject;
        }

        // KO-Zustand

        internal float DownLeft => Nv != null && Nv.GetZDO() != null ? Nv.GetZDO().GetFloat(K_DownLeft, 0f) : 0f;
        /// <summary>
        /// Readable on any peer because it comes only from the ZDO countdown.
        /// </summary>
        internal bool IsDowned => DownLeft > 0f;

        // Trägt aus dem ZDO weil der Schutz gilt auch nach einem Neustart weiter 
        internal bool ActionLocked
        {
            // True while the local lock from Help or Recover is running, or while the network time
            // since the last recovery is under the configured seconds. Example: 5 s configured,
            // stamp 100000 ms, now 103000 ms gives 3000 < 5000, so locked. A setting of 0 or less
            // turns the lock off, even the local one.
            get
            {
                float secs = Cfg.RecoverLockSeconds.Value;
                if (secs <= 0f) return false;
                if (Time.time < _lockUntil) return true;
                ZDO z = Nv != null ? Nv.GetZDO() : null;
                if (z == null || ZNet.instance == null) return false;
                long stamp = z.GetLong(K_RecStamp, 0L);
                if (stamp == 0L) return false;
                return NowMs() - stamp < (long)(secs * 1000f);
            }
        }

        internal bool RecoverProtected
        {
            // Same stamp test as ActionLocked but with its own setting and no local lock, so it
            // exists only through the ZDO stamp.
            get
            {
                float secs = Cfg.RecoverProtectSeconds.Value;
                if (secs <= 0f) return false;
                ZDO z = Nv != null ? Nv.GetZDO() : null;
                if (z == null || ZNet.instance == null) return false;
                long stamp = z.GetLong(K_RecStamp, 0L);
                return stamp != 0L && NowMs() - stamp < (long)(secs * 1000f);
            }
        }

        private static long NowMs()
        {
            // Network time in ms, which makes stamps comparable across peers and sessions.
            // ZNet.instance must exist; every caller either checks it or runs from a tick that
            // already did.
            return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        // Prüft, ob ein zahmes Tier bewusstlos ist
        internal static bool IsDownedTame(Character c)
        {
            // Untamed creatures and creatures with no registered controller count as not downed.
            if (c == null || !c.IsTamed()) return false;
            CompanionController cc;
            return ByCharacter.TryGetValue(c, out cc) && cc != null && cc.IsDowned;
        }

        internal static Player FindPlayer(long id)
        {
            // An id of 0 is the "no leader" value and never matches; otherwise all players are
            // searched in turn.
            if (id == 0L) return null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        private bool SafeHungry()
        {
            // Returns false when the reflected method was not found or the call throws, so
            // regeneration and the hover then use the fed rate.
            try { return IsHungryMethod != null && (bool)IsHungryMethod.Invoke(Tm, null); }
            catch { return false; }
        }

        internal void SetFollow(Player p, bool follow)
        {
            // Ownership is claimed first so the AI changes and ZDO writes happen on this peer.
            // Follow clears the patrol point; unfollow sets a patrol point where the tame stands
            // and stores 0 as the leader.
            Nv.ClaimOwnership();
            if (follow)
            {
                Ai.ResetPatrolPoint();
                Ai.SetFollowTarget(p.gameObject);
                Nv.GetZDO().Set(K_Leader, p.GetPlayerID());
            }
            else
            {
                Ai.SetFollowTarget(null);
                Ai.SetPatrolPoint();
                Nv.GetZDO().Set(K_Leader, 0L);
            }
        }

        /// <summary>
        /// Order per tick: resolve the leader, skip dungeons, serve a snap request, handle ship
        /// boarding, run stuck escalation, then teleport by distance or by time spent far away.
        /// Each early return resets the counters it would otherwise leave stale.
        /// </summary>
        private void FollowAndTeleport(float dt)
        {
            ZDO z = Nv.GetZDO();
            if (z == null) return;
            long leaderId = z.GetLong(K_Leader, 0L);
            GameObject curFollow = Ai.GetFollowTarget();

            // noch kein Anführer im ZDO aber unsere Kopie vor dem Sync
            if (leaderId == 0L)
            {
                // The local AI may already follow a player before the ZDO has a leader; that
                // player is adopted and written back.
                Player any = curFollow != null ? curFollow.GetComponent<Player>() : null;
                if (any != null)
                {
                    leaderId = any.GetPlayerID();
                    z.Set(K_Leader, leaderId);
                }
                else
                {
                    // With no leader at all, the far, stuck and reset counters are cleared so they
                    // cannot fire when following starts again.
                    _farTime = 0f;
                    _stuckTime = 0f;
                    _softResets = 0;
                    _lastPos = transform.position;
                    return;
                }
            }

            Player leader = FindPlayer(leaderId);
            // Leader offline or dead: the stuck state is reset and nothing else happens.
            if (leader == null || leader.IsDead())
            {
                _stuckTime = 0f;
                _lastPos = transform.position;
                return;
            }

            // Folgeziel in unserer Kopie setzen
            if (curFollow == null)
            {
                // Restores the local follow target, for example after recovery or a change of
                // owner left it empty.
                Ai.ResetPatrolPoint();
                Ai.SetFollowTarget(leader.gameObject);
            }

            Vector3 lp = leader.transform.position;
            Vector3 mp = transform.position;
            // A leader above a height of 3000 counts as in a dungeon here, and following there can
            // be turned off globally or per creature.
            bool leaderInDungeon = lp.y > 3000f;
            if (leaderInDungeon && (!Cfg.FollowDungeons.Value || CompanionManager.IsDungeonExcluded(gameObject)))
            {
                _stuckTime = 0f;
                _lastPos = mp;
                return;
            }
            float dist = Vector3.Distance(lp, mp);

            // Sofortiges Heranholen auf Anforderung
            if (z.GetBool(K_Snap, false))
            {
                // The flag is cleared before the distance test, so a request is used up even when
                // the tame is already within 5 m.
                z.Set(K_Snap, false);
                if (dist > 5f) { TeleportBehind(leader); return; }
            }

            bool fighting = Ai.GetTargetCreature() != null;
            Ship ship = Cfg.ShipEnabled.Value ? ShipHelper.ShipOf(leader) : null;
            // When the leader is on a ship, the tame already aboard stands still with all counters
            // cleared.
            if (ship != null)
            {
                Aboard = ShipHelper.IsAboard(mp, ship);
                if (Aboard)
                {
                    // Schon an Bord: als begleitendes Ziel stehen bleiben, immer
                    _farTime = 0f;
                    _stuckTime = 0f;
                    _softResets = 0;
                    _lastPos = mp;
                    return;
                }
                // An Bord holen
                bool boardFar = Cfg.TeleportEnabled.Value
                    && Time.time >= _nextBoard
                    && !ShipHelper.Excluded(gameObject)
                    && !(fighting && dist < Cfg.CombatTeleportDistance.Value)
                    && (dist > Cfg.ShipBoardDistance.Value || ShipHelper.IsMoving(ship));
                // Boarding teleport needs teleporting enabled, the 3 s cooldown passed, no
                // per-creature exclusion, no nearby fight, and either a distance beyond
                // ShipBoardDistance or a ship that is moving, so a tame standing on the shore is
                // pulled aboard as soon as the ship sails.
                if (boardFar)
                {
                    _nextBoard = Time.time + 3f;
                    TeleportBehind(leader);
                    return;
                }
            }
            else
            {
                Aboard = false;
            }

            // Steckt der Tame fest
            if (UpdateStuck(dt, dist, fighting, leader)) return;

            // Stuck escalation runs even with teleporting off; only the distance teleports below
            // need it.
            if (!Cfg.TeleportEnabled.Value) return;
            // A fight close to the leader stops the far timer so the tame is not pulled out of
            // combat.
            if (fighting && dist < Cfg.CombatTeleportDistance.Value)
            {
                _farTime = 0f;
                return;
            }

            // The threshold depends on whether the leader is in a dungeon.
            float dist2 = leaderInDungeon ? Cfg.DungeonTeleportDistance.Value : Cfg.TeleportDistance.Value;
            bool trigger = dist > dist2;
            if (!trigger)
            {
                // Between 15 m and the threshold, time builds up. Example: at 20 m with
                // StuckSeconds 10, about 20 ticks of 0.5 s trigger the teleport; any tick within
                // 15 m restarts the count.
                if (dist > 15f) _farTime += dt; else _farTime = 0f;
                if (_farTime >= Cfg.StuckSeconds.Value) trigger = true;
            }
            if (trigger)
            {
                _farTime = 0f;
                TeleportBehind(leader);
            }
        }

        // werden beide Versuche vom Kern abgewiesen, wird teleportiert.
        private bool UpdateStuck(float dt, float dist, bool fighting, Player leader)
        {
            // Measures progress per tick and escalates over time. A fighting tame is never
            // suspicious; otherwise it is when it moved less than 0.2 m while farther than 6 m, or
            // farther than 3.5 m while its move direction is non-zero. Returns true only when it
            // teleported.
            Vector3 pos = transform.position;
            float moved = (pos - _lastPos).magnitude;
            _lastPos = pos;

            bool wantsToMove = false;
            // Reads the private move direction through Traverse; if that fails the tame counts as
            // not wanting to move.
            try { wantsToMove = Traverse.Create(Ch).Field("m_moveDir").GetValue<Vector3>().sqrMagnitude > 0.01f; }
            catch { }

            bool suspicious = !fighting && moved < 0.2f && (dist > 6f || (dist > 3.5f && wantsToMove));
            if (!suspicious)
            {
                _stuckTime = 0f;
                _softResets = 0;
                return false;
            }

            // Timeline: soft reset at 2 s, hard reset at 4 s, and at 6.5 s a teleport (when
            // allowed and farther than NoTeleportNear) or another hard reset. The counters are
            // then cleared, so the cycle can start again.
            _stuckTime += dt;
            if (_stuckTime >= 2f && _softResets == 0)
            {
                _softResets = 1;
                TameCompanionsPlugin.Log.LogInfo("Festhänger-Reset (Stufe 1): " + name + " | " + DumpState());
                SoftReset(leader);
                return false;
            }
            if (_stuckTime >= 4f && _softResets == 1)
            {
                _softResets = 2;
                TameCompanionsPlugin.Log.LogInfo("Festhänger-Reset (Stufe 2): " + name + " | " + DumpState());
                HardReset(leader);
                return false;
            }
            if (_stuckTime >= 6.5f)
            {
                _stuckTime = 0f;
                _softResets = 0;
                TameCompanionsPlugin.Log.LogInfo("Festhänger (Stufe 3): " + name + " | " + DumpState());
                if (Cfg.TeleportEnabled.Value && dist > Cfg.NoTeleportNear.Value)
                { TeleportBehind(leader); return true; }
                HardReset(leader);
            }
            return false;
        }

        /// <summary>
        /// Stops movement, clears sleep, rebinds the animator, lets physics act on the body with
        /// zero velocity, and turns the AI off and on so Unity runs its disable and enable handlers
        /// before the follow target is set again.
        /// </summary>
        private void SoftReset(Player leader)
        {
            try { Ai.StopMoving(); } catch { }
            ForceAwake();
            ResetAnimator();
            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.WakeUp();
            }
            Ai.enabled = false;
            Ai.enabled = true;
            _aiOffByUs = false;
            Ai.ResetPatrolPoint();
            Ai.SetFollowTarget(leader.gameObject);
        }

        // Setzt zuerst SoftReset und dann geräteweites Eingreifen
        // bezieht danach einmal den aktuellen Zustand den ein normales Update lässt,
        // und stellt die Eigenschaften wieder her, die einen Tame festsetzen können.
        private void HardReset(Player leader)
        {
            // After the soft reset, status effects are cleared and the snapshot is compared and
            // restored; the fixed fixes that follow run even when that comparison throws.
            SoftReset(leader);
            ClearStatusEffects();
            try { DiffAndRestore(true); } catch (Exception e) { TameCompanionsPlugin.Log.LogWarning("Zustandsvergleich: " + e.Message); }
            try
            {
                if (_rb != null)
                {
                    // Clears only the position freeze bits and leaves any rotation freeze in
                    // place.
                    _rb.constraints &= ~(RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY |
                                         RigidbodyConstraints.FreezePositionZ);
                    _rb.detectCollisions = true;
                }
                if (_anim != null) { _anim.enabled = true; _anim.speed = 1f; }
                var zs = GetComponent<ZSyncTransform>();
                if (zs != null) zs.enabled = true;
                if (Ch != null) Ch.enabled = true;
            }
            catch { }
        }

        // Entfernt alle Statuseffekte
        private void ClearStatusEffects()
        {
            // Calls the first method named RemoveAllStatusEffects on the private status effect
            // manager, with no arguments if it takes none and otherwise a single true. Any failure
            // is silently skipped.
            try
            {
                System.Object seman = Traverse.Create(Ch).Field("m_seman").GetValue();
                if (seman == null) return;
                foreach (System.Reflection.MethodInfo m in seman.GetType().GetMethods(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (m.Name != "RemoveAllStatusEffects") continue;
                    System.Reflection.ParameterInfo[] ps = m.GetParameters();
                    m.Invoke(seman, ps.Length == 0 ? null : new object[] { true });
                    break;
                }
            }
            catch { }
        }

        // Zustandsvergleich
        private static bool Simple(Type t)
        {
            // Only these types are captured; reference types and structs such as vectors are left
            // out.
            return t == typeof(bool) || t == typeof(int) || t == typeof(float) || t.IsEnum;
        }

        /// <summary>
        /// Walks each component's type chain up to MonoBehaviour with DeclaredOnly, so each level's
        /// own fields are read once, including private ones. Then it records the enabled flags of
        /// all child Behaviours (inactive ones too) and the Rigidbody and Animator settings.
        /// </summary>
        private Snap Capture()
        {
            var s = new Snap();
            object[] objs = { Ch, Ai, Tm };
            foreach (object o in objs)
            {
                if (o == null) continue;
                Type root = o.GetType();
                for (Type t = root; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                                  System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (!Simple(f.FieldType)) continue;
                        try { s.Fields.Add(new FieldRef { Obj = o, F = f, Key = root.Name + "." + t.Name + "." + f.Name, Val = f.GetValue(o) }); }
                        catch { }
                    }
            }
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true))
                if (b != null) s.Enabled[b] = b.enabled;
            if (_rb != null) { s.HasRb = true; s.RbKin = _rb.isKinematic; s.RbGrav = _rb.useGravity; s.RbDetect = _rb.detectCollisions; s.RbConstraints = _rb.constraints; }
            if (_anim != null) { s.HasAnim = true; s.AnimOn = _anim.enabled; s.AnimRoot = _anim.applyRootMotion; s.AnimSpeed = _anim.speed; }
            return s;
        }

        private void DiffAndRestore(bool restore)
        {
            // Without a healthy snapshot there is nothing to compare, so only a note is logged.
            if (_snap == null) { TameCompanionsPlugin.Log.LogInfo("Zustandsvergleich: noch kein gesunder Schnappschuss vorhanden: " + name); return; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (var fr in _snap.Fields)
            {
                object cur;
                try { cur = fr.F.GetValue(fr.Obj); } catch { continue; }
                // Equals compares the boxed values, so equal bools, ints and enums are skipped.
                if (Equals(cur, fr.Val)) continue;
                Type t = fr.F.FieldType;
                // Float fields are skipped completely, neither logged nor restored.
                if (t == typeof(float)) continue;             // Messwerte schwanken
                // Only the first 80 differences go into the log, but every difference is still
                // checked for restoring.
                if (n++ < 80) sb.Append(fr.Key).Append(": ").Append(fr.Val).Append("->").Append(cur).Append(" | ");
                // "sleeping" nur melden, nie zurücksetzen das schaltet die Schlaf-Auflösung aus
                bool isSleepFlag = fr.Key.IndexOf("sleep", StringComparison.OrdinalIgnoreCase) >= 0;
                if (restore && !isSleepFlag && (t == typeof(bool) || t.IsEnum))
                    try { fr.F.SetValue(fr.Obj, fr.Val); } catch { }
            }
            int off = 0;
            // Behaviours are only switched back on when they were on in the snapshot; nothing is
            // ever switched off.
            foreach (var kv in _snap.Enabled)
                if (kv.Key != null && kv.Value && !kv.Key.enabled)
                {
                    sb.Append("DISABLED:").Append(kv.Key.GetType().Name).Append(" | ");
                    if (restore) { kv.Key.enabled = true; off++; }
                }
            // The four Rigidbody values are restored together as soon as any one of them differs.
            if (_rb != null && _snap.HasRb &&
                (_rb.isKinematic != _snap.RbKin || _rb.useGravity != _snap.RbGrav || _rb.detectCollisions != _snap.RbDetect || _rb.constraints != _snap.RbConstraints))
            {
                sb.Append("RB:").Append(_snap.RbKin).Append('/').Append(_snap.RbGrav).Append('/').Append(_snap.RbConstraints)
                  .Append("->").Append(_rb.isKinematic).Append('/').Append(_rb.useGravity).Append('/').Append(_rb.constraints).Append(" | ");
                if (restore) { _rb.isKinematic = _snap.RbKin; _rb.useGravity = _snap.RbGrav; _rb.detectCollisions = _snap.RbDetect; _rb.constraints = _snap.RbConstraints; }
            }
            // Animator speed counts as changed only beyond 0.01.
            if (_anim != null && _snap.HasAnim && (_anim.enabled != _snap.AnimOn || _anim.applyRootMotion != _snap.AnimRoot || Mathf.Abs(_anim.speed - _snap.AnimSpeed) > 0.01f))
            {
                sb.Append("ANIM:").Append(_snap.AnimOn).Append('/').Append(_snap.AnimRoot).Append('/').Append(_snap.AnimSpeed)
                  .Append("->").Append(_anim.enabled).Append('/').Append(_anim.applyRootMotion).Append('/').Append(_anim.speed).Append(" | ");
                if (restore) { _anim.enabled = _snap.AnimOn; _anim.applyRootMotion = _snap.AnimRoot; _anim.speed = _snap.AnimSpeed; }
            }
            TameCompanionsPlugin.Log.LogInfo("Zustandsvergleich (" + name + "): " + (sb.Length == 0 ? "keine Unterschiede" : sb.ToString()));
        }

        // Zustand für HOLD / Liegen
        private string DumpState()
        {
            // Each entry is read in its own try, so a missing rigidbody, animator or sync
            // component shows "?" instead of ending the dump.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Action<string, Func<object>> add = (k, f) => { try { sb.Append(k).Append('=').Append(f()).Append(' '); } catch { sb.Append(k).Append("=? "); } };
            add.Invoke("owner", () => Nv.IsOwner());
            add.Invoke("downLeft", () => DownLeft);
            add.Invoke("isDowned", () => IsDowned);
            add.Invoke("visualDown", () => _visualDown);
            add.Invoke("anim.sleeping", () => _anim.GetBool("sleeping"));
            add.Invoke("hp", () => Ch.GetHealth());
            add.Invoke("ai.on", () => Ai.enabled);
            add.Invoke("sleeping", () => Traverse.Create(Ai).Field("m_sleeping").GetValue());
            add.Invoke("alerted", () => Ai.IsAlerted());
            add.Invoke("follow", () => Ai.GetFollowTarget() != null);
            add.Invoke("target", () => Ai.GetTargetCreature() != null);
            add.Invoke("moveDir", () => Traverse.Create(Ch).Field("m_moveDir").GetValue());
            add.Invoke("ground", () => Traverse.Create(Ch).Method("IsOnGround").GetValue());
            add.Invoke("rb.kin", () => _rb.isKinematic);
            add.Invoke("rb.constr", () => _rb.constraints);
            add.Invoke("rb.vel", () => _rb.velocity);
            add.Invoke("rb.sleep", () => _rb.IsSleeping());
            add.Invoke("rb.grav", () => _rb.useGravity);
            add.Invoke("anim.on", () => _anim.enabled);
            add.Invoke("anim.speed", () => _anim.speed);
            add.Invoke("anim.state", () => _anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
            add.Invoke("zsync", () => GetComponent<ZSyncTransform>().enabled);
            // Lists the names of the active status effects read through reflection.
            add.Invoke("se", () =>
            {
                object se = Traverse.Create(Ch).Field("m_seman").GetValue();
                var names = new List<string>();
                var v = Traverse.Create(se).Field("m_statusEffects").GetValue() as System.Collections.IEnumerable;
                if (v != null) foreach (var e in v) names.Add(((UnityEngine.Object)e).name);
                return string.Join(",", names.ToArray());
            });
            return sb.ToString();
        }

        /// <summary>
        /// Picks a target position: on the leader's ship, a deck spot facing along the leader's
        /// horizontal forward (it gives up if the creature is excluded or no deck is found);
        /// otherwise a spot found behind the leader. It then moves the transform, the Rigidbody and
        /// the ZDO position, and resets the AI and stuck state.
        /// </summary>
        private void TeleportBehind(Player leader)
        {
            Quaternion rot;
            Vector3 pos;
            Ship ship = Cfg.ShipEnabled.Value ? ShipHelper.ShipOf(leader) : null;
            if (ship != null)
            {
                if (ShipHelper.Excluded(gameObject)) return;
                if (!ShipHelper.TryFindDeck(ship, leader, this, out pos)) return;
                // Drops the vertical part; if the leader looks almost straight up or down, the
                // current rotation is kept.
                Vector3 lf = leader.transform.forward; lf.y = 0f;
                rot = lf.sqrMagnitude > 0.001f ? Quaternion.LookRotation(lf) : transform.rotation;
            }
            else
            {
                pos = CompanionManager.FindBehind(leader, Cfg.BehindDistance.Value, out rot);
            }

            transform.position = pos;
            transform.rotation = rot;
            if (_rb != null)
            {
                _rb.position = pos;
                _rb.rotation = rot;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.WakeUp();
            }
            // Writing the ZDO position carries the jump to other peers.
            Nv.GetZDO().SetPosition(pos);
            try { Ai.StopMoving(); } catch { }
            // The recorded air altitude starts from the arrival height instead of the point the
            // tame left.
            try { Traverse.Create(Ch).Field("m_maxAirAltitude").SetValue(pos.y); } catch { }
            if (!Ai.enabled) Ai.enabled = true;
            _aiOffByUs = false;
            ForceAwake();
            Ai.ResetPatrolPoint();
            Ai.SetFollowTarget(leader.gameObject);
            _lastPos = pos;
            _stuckTime = 0f;
            _softResets = 0;
        }

        // Körperradius für den Folgeabstand
        private float BodyRadius
        {
            get
            {
                // Measured once: 0.8 times the larger horizontal extent of the first collider,
                // clamped to 0.3–2.5, or 0.4 when there is none. Example: extents x 1.0 and z 0.6
                // give 0.8.
                if (_radius < 0f)
                {
                    _radius = 0.4f;
                    try
                    {
                        var col = GetComponent<Collider>() ?? GetComponentInChildren<Collider>();
                        if (col != null)
                        {
                            Vector3 e = col.bounds.extents;
                            _radius = Mathf.Clamp(Mathf.Max(e.x, e.z) * 0.8f, 0.3f, 2.5f);
                        }
                    }
                    catch { }
                }
                return _radius;
            }
        }

        /// <summary>
        /// Returns true when the caller should hold the tame in place. Hysteresis: it stops inside
        /// the stop distance and only moves again beyond resume, which is at least 1.5 m more.
        /// Example: stop 2 and resume 4 with radius 0.5 give 2.5 and 4.5; in a dungeon (scale 0.6)
        /// they give 1.5 and max(2.7, 3.0) = 3.0.
        /// </summary>
        internal bool HoldFollow(GameObject target)
        {
            if (target == null || Ch == null || !Ch.IsTamed()) return false;
            if (Aboard)
            {
                try { Ai.StopMoving(); } catch { }
                return true;
            }
            Vector3 d = target.transform.position - transform.position;
            d.y = 0f;
            float dist = d.magnitude;
            float scale = target.transform.position.y > 3000f ? 0.6f : 1f;
            float r = BodyRadius;
            float stop = (Cfg.FollowStopDistance.Value + r) * scale;
            float resume = Mathf.Max((Cfg.FollowResumeDistance.Value + r) * scale, stop + 1.5f);
            if (_holding) { if (dist > resume) _holding = false; }
            else if (dist < stop) _holding = true;
            if (!_holding) return false;
            try { Ai.StopMoving(); } catch { }
            return true;
        }

        // Heilung

        private void Regen(float dt, bool inCombat)
        {
            // Heals a percent of max health per second, scaled by the hunger multiplier, and never
            // past max. Example: max 200, 2 %, multiplier 1 and dt 0.5 heal 2 HP.
            float max = Ch.GetMaxHealth();
            float hp = Ch.GetHealth();
            if (hp >= max) return;
            float pct = inCombat ? Cfg.RegenCombatPct.Value : Cfg.RegenRestPct.Value;
            float mult = SafeHungry() ? Cfg.HungryMult.Value : Cfg.FedMult.Value;
            float amount = max * (pct / 100f) * mult * dt;
            if (amount <= 0f) return;
            Ch.SetHealth(Mathf.Min(max, hp + amount));
        }

        // KO/Erholung

        internal void EnterDowned()
        {
            ZDO z = Nv.GetZDO();
            // Läuft bereits eine KO-Uhr, nicht noch einmal anlegen und durch den sterbe-Meldepfad gekommene Aufrufe verwerfen
            if (z.GetFloat(K_DownLeft, 0f) > 0f)
            { Ch.SetHealth(1f); return; }
            // The last recovery stamp is read only for the log line.
            long last = z.GetLong(K_RecStamp, 0L);
            TameCompanionsPlugin.Log.LogInfo("Bewusstlos: " + name + " | "
                + (last == 0L ? "erstmals" : ((NowMs() - last) / 1000f).ToString("0.0") + " s nach letzter Erholung") + " | " + DumpState());
            // Each star shortens the knockout. Example: level 3 means 2 stars, so a reduction of
            // 0.2 gives factor 0.6 and 60 s become 36 s; the factor never goes below 0.3.
            int stars = Mathf.Max(0, Ch.GetLevel() - 1);
            float factor = Mathf.Max(0.3f, 1f - Cfg.DownedStarReduction.Value * stars);
            float secs = Cfg.DownedSeconds.Value * factor;
            z.Set(K_DownLeft, secs);
            z.Set(K_DownStamp, NowMs());
            // Health is held at 1 so the creature stays alive while it lies down.
            Ch.SetHealth(1f);
            CompanionManager.SetAlerted(Ai, false);
            try { Ai.SetFollowTarget(null); } catch { }
            // Turning the AI off through SetAiActive marks it as turned off by this class.
            SetAiActive(false);
            // Cleared first so ApplyDownVisual(true) is not skipped by its own change check.
            _visualDown = false;
            ApplyDownVisual(true);
            _stuckTime = 0f;
            _softResets = 0;
            CompanionManager.Say(gameObject, Loc.T("down_say"));
        }

        // Prüft vorab, ob die KO-Uhr mit den aktuellen Werten abläuft
        private bool DownedWillEnd()
        {
            // Runs the same arithmetic as TickDowned without writing anything. Up to 1.5 s of the
            // elapsed time is scaled by the leader-near speed and the rest counts at 1x. Example:
            // left 2, 3 s elapsed and speed 2 give 1.5 + 3.0 = 4.5, so the countdown ends.
            ZDO z = Nv.GetZDO();
            if (z == null || ZNet.instance == null) return false;
            float left = z.GetFloat(K_DownLeft, 0f);
            if (left <= 0f) return false;
            long now = NowMs();
            float offline = Mathf.Max(0f, (now - z.GetLong(K_DownStamp, now)) / 1000f);
            float offBonus = Mathf.Min(offline, 1.5f);
            bool leaderNear = Player.GetClosestPlayer(transform.position, 15f) != null;
            float near = leaderNear ? Cfg.LeaderNearSpeed.Value : 1f;
            return left - ((offline - offBonus) + offBonus * near) <= 0f;
        }

        /// <summary>
        /// Returns true while the tame is downed, which makes OwnerTick skip everything else. Time
        /// is charged from the stored stamp, and the stamp is moved to now on every call, so time
        /// is never counted twice. Example: 10 s left, 1 s since the stamp and a leader within 15 m
        /// at speed 2 leave 10 - (0 + 1 x 2) = 8.
        /// </summary>
        private bool TickDowned(float dt)
        {
            ZDO z = Nv.GetZDO();
            float left = z.GetFloat(K_DownLeft, 0f);
            if (left <= 0f)
            {
                // The countdown is already over but the AI is still off from a knockout, so the
                // tame is woken once here.
                if (_aiOffByUs) WakeUp();
                return false;
            }
            // Ist der Schutz abgeschaltet, sofort erholen
            if (!Cfg.TamesProtected())
            { Recover(); return true; }
            long now = NowMs();
            // A missing stamp defaults to now, which charges zero elapsed time.
            long stamp = z.GetLong(K_DownStamp, now);
            float delta = Mathf.Max(0f, (now - stamp) / 1000f);
            float offBonus = Mathf.Min(delta, 1.5f);
            float elapsed = (delta - offBonus);
            bool leaderNear = Player.GetClosestPlayer(transform.position, 15f) != null;
            float speed = leaderNear ? Cfg.LeaderNearSpeed.Value : 1f;

            left -= elapsed + offBonus * speed;
            z.Set(K_DownStamp, now);
            if (left <= 0f) { Recover(); return true; }
            z.Set(K_DownLeft, left);
            SetAiActive(false);
            // Keeps the downed tame at no less than 1 HP.
            if (Ch.GetHealth() < 1f) Ch.SetHealth(1f);
            // Stops sideways sliding but keeps vertical velocity so it can still fall.
            if (_rb != null)
                _rb.velocity = new Vector3(0f, _rb.velocity.y, 0f);
            return true;
        }

        /// <summary>
        /// Ends the knockout. It zeroes the countdown, stamps the recovery for the lock and
        /// protection checks, heals to a percent of max, wakes the tame, follows the stored leader
        /// again and opens the follow-up windows.
        /// </summary>
        private void Recover()
        {
            ZDO z = Nv.GetZDO();
            z.Set(K_DownLeft, 0f);
            z.Set(K_RecStamp, NowMs());
            ClearStatusEffects();
            // Example: 40 % of 300 max health sets 120.
            Ch.SetHealth(Ch.GetMaxHealth() * Cfg.RecoverHealthPct.Value / 100f);
            // The heal must not look like a change to the next damage check, so the baseline moves
            // with it.
            _lastHp = Ch.GetHealth();
            WakeUp();
            long leaderId = z.GetLong(K_Leader, 0L);
            Player p = FindPlayer(leaderId);
            if (p != null && !p.IsDead())
            {
                try { Ai.ResetPatrolPoint(); Ai.SetFollowTarget(p.gameObject); } catch { }
            }
            _lastPos = transform.position;
            _stuckTime = 0f;
            _softResets = 0;
            // Opens three windows: 20 s of leftover lying checks in OwnerTick, 4 s of stand-up
            // enforcement in LateUpdate, and the first-move log.
            _recoverCheckUntil = Time.time + RecoverCheckSeconds;
            _standUntil = Time.time + 4f;
            _recoverAt = Time.time;
            _recoverPos = transform.position;
            _rebindDone = false;
            // Max keeps a longer lock that Help has already set.
            _lockUntil = Mathf.Max(_lockUntil, Time.time + Mathf.Max(0f, Cfg.RecoverLockSeconds.Value));
            if (Cfg.DebugLog.Value)
            {
                string sl = "?";
                try { sl = Convert.ToString(Traverse.Create(Ai).Field("m_sleeping").GetValue()); } catch { }
                TameCompanionsPlugin.Log.LogInfo(string.Format(
                    "Recover {0}: ai.enabled={1} m_sleeping={2} follow={3} leader={4}",
                    name, Ai.enabled, sl, Ai.GetFollowTarget() != null, p != null ? p.GetPlayerName() : "none"));
            }
            CompanionManager.Say(gameObject, Loc.T("up_say"));
        }

        private void WakeUp()
        {
            // Turns the AI back on and clears _aiOffByUs, then clears sleep and the lying flag and
            // rebinds the animator, skipping the get-up animation.
            SetAiActive(true);
            _visualDown = false;
            ForceAwake();
            ResetAnimator(true);
            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.WakeUp();
            }
        }

        private void SetAiActive(bool on)
        {
            // Movement is stopped before the AI is turned off so it does not keep walking.
            if (!on)
            {
                try { Ai.StopMoving(); } catch { }
            }
            Ai.enabled = on;
            _aiOffByUs = !on;
        }

        // KO-Aufwachen
        private void ForceAwake()
        {
            // Sleep is cleared in three places, each in its own try: the AI's wake method, its
            // private sleeping field, and the "sleeping" ZDO key.
            try { WakeupMethod?.Invoke(Ai, null); } catch { }
            try { Traverse.Create(Ai).Field("m_sleeping").SetValue(false); } catch { }
            try { Nv.GetZDO().Set("sleeping", false); } catch { }
        }

        // Liegen-Anzeige
        private bool IsStillLying()
        {
            // Any one of the local lying flag, the animator's sleeping parameter or the AI
            // sleeping field counts as still lying.
            if (_visualDown) return true;
            if (HasSleepParam() && _anim != null && _anim.GetBool("sleeping")) return true;
            try { if (SleepingField != null && (bool)SleepingField.GetValue(Ai)) return true; }
            catch { }
            return false;
        }

        private void SetSleepAnim(bool on)
        {
            // Only the owner writes the synced animation value; the local animator is always set.
            if (_anim == null || !HasSleepParam()) return;
            try
            {
                if (Nv != null && Nv.IsOwner() && _zanim != null) _zanim.SetBool("sleeping", on);
                _anim.SetBool("sleeping", on);
            }
            catch { }
        }

        // Hält den Tame nach der Erholung einige Sekunden wach und protokolliert die erste Bewegung
        private void LateUpdate()
        {
            // Runs only during the 4 s stand-up window on the owner while not downed. Each frame
            // it turns the AI on, clears sleeping and the dead trigger, and logs the first move;
            // at the end it logs whether the tame moved and whether it still lies.
            if (!_inited || _standUntil <= 0f) return;
            if (Nv == null || !Nv.IsValid() || !Nv.IsOwner() || IsDowned) return;
            if (Time.time >= _standUntil)
            {
                _standUntil = 0f;
                if (_recoverAt >= 0f)
                { TameCompanionsPlugin.Log.LogInfo("Keine Bewegung in 4 s nach Erholung: " + name + " | " + DumpState()); _recoverAt = -1f; }
                try { if (IsStillLying()) TameCompanionsPlugin.Log.LogWarning("Tame liegt nach Erholung noch: " + name + " | " + DumpState()); }
                catch { }
                return;
            }
            try
            {
                if (_recoverAt >= 0f && (transform.position - _recoverPos).sqrMagnitude > 0.25f)
                {
                    TameCompanionsPlugin.Log.LogInfo("Erste Bewegung " + (Time.time - _recoverAt).ToString("0.00") + " s nach Erholung: " + name);
                    _recoverAt = -1f;
                }
                if (!Ai.enabled) Ai.enabled = true;
                _aiOffByUs = false;
                if (SleepingField != null && (bool)SleepingField.GetValue(Ai))
                    SleepingField.SetValue(Ai, false);
                if (HasSleepParam() && _anim != null && _anim.GetBool("sleeping"))
                    SetSleepAnim(false);
                // The dead trigger from the lying visual is cleared so it cannot fire after
                // recovery.
                if (ParamExists("dead")) _anim.ResetTrigger("dead");
            }
            catch { }
        }

        private bool ParamExists(string name)
        {
            bool v;
            // Answered from the cache when the name was seen before, even if the animator changed
            // since.
            if (_paramCache.TryGetValue(name, out v)) return v;
            v = false;
            if (_anim != null)
            {
                try { foreach (var p in _anim.parameters) if (p.name == name) { v = true; break; } }
                catch { }
            }
            _paramCache[name] = v;
            return v;
        }

        private bool HasSleepParam()
        {
            return ParamExists("sleeping");
        }

        // Setzt die Liegen-Anzeige wirklich am Tier lokal genügt also auf dem Besitzer
        private void ApplyDownVisual(bool down)
        {
            // Update calls this every frame, so it acts only when the state changes. Lying uses
            // the sleeping parameter (written only by the owner and synced) or, without one, the
            // local dead trigger; standing up rebinds the animator.
            if (_visualDown == down || _anim == null) return;
            _visualDown = down;
            try
            {
                if (down)
                {
                    if (HasSleepParam())
                    {
                        if (Nv.IsOwner())
                        {
                            if (_zanim != null) _zanim.SetBool("sleeping", true);
                            _anim.SetBool("sleeping", true);
                        }
                    }
                    else if (ParamExists("dead"))
                    {
                        _anim.SetTrigger("dead");
                    }
                }
                else
                {
                    ResetAnimator();
                }
            }
            catch { }
        }

        private void ResetAnimator(bool skipGetUp = false)
        {
            try
            {
                // Rebind returns the animator to its default state and Update(0) applies it at
                // once; with skipGetUp it then moves on 2 s so the long get-up is already over.
                if (Nv != null && Nv.IsOwner() && _zanim != null && HasSleepParam()) _zanim.SetBool("sleeping", false);
                if (_anim != null)
                {
                    _anim.Rebind();
                    _anim.Update(0f);
                    // Beendet nach dem Erholen den langen Steh-Vorgang gleich, der sonst den Schlafzeiger überlagert
                    if (skipGetUp) _anim.Update(2f);
                }
            }
            catch { }
        }

        // Schlachten

        private void RPC_Butcher(long sender)
        {
            // Opens a 2 s window on the peer that runs this RPC; ButcherActive reports it.
            _butcherUntil = Time.time + 2f;
        }
        internal bool ButcherActive { get { return Time.time < _butcherUntil; } }
        internal void NotifyButcher()
        {
            // Needs an initialized, valid net view because the RPC is registered in TryInit.
            if (!_inited || Nv == null || !Nv.IsValid()) return;
            Nv.InvokeRPC("TC_Butcher");
        }

        // Erste Hilfe

        private void RPC_Help(long sender, float seconds)
        {
            // Only the owner changes the countdown. A help that leaves 0.5 s or less recovers at
            // once. Example: 8 s left and 10 s of help recover; 12 s left are stored as 2.
            if (!Nv.IsOwner()) return;
            ZDO z = Nv.GetZDO();
            float left = z.GetFloat(K_DownLeft, 0f);
            if (left <= 0f) return;
            left -= seconds;
            if (left <= 0.5f) Recover();
            else z.Set(K_DownLeft, left);
        }

        internal void Help()
        {
            // Erste Hilfe eines Spielers also gilt der Schutz ab hier
            if (IsDowned) _lockUntil = Time.time + Mathf.Max(0f, Cfg.RecoverLockSeconds.Value);
            Nv.InvokeRPC("TC_Help", Cfg.HelpSeconds.Value);
        }

        // Sterne

        internal void GiveXp(float xp)
        {
            // Non-positive XP is dropped before any network traffic; the owner applies it through
            // the RPC.
            if (xp <= 0f) return;
            if (!_inited || Nv == null || !Nv.IsValid()) return;
            Nv.InvokeRPC("TC_AddXp", xp);
        }

        private void RPC_AddXp(long sender, float xp)
        {
            // Only the owner of a tamed creature with stars enabled adds XP.
            if (!Nv.IsOwner() || !Ch.IsTamed() || !Cfg.StarsEnabled.Value) return;
            if (xp <= 0f) return;
            ZDO z = Nv.GetZDO();
            float newXp = z.GetFloat(K_Xp, 0f) + xp;
            z.Set(K_Xp, newXp);

            // The second star needs at least as much XP as the first. Example: thresholds 100 and
            // 300 with 150 XP give 1 star, so level 2; thresholds 100 and 80 give both stars at
            // 100. The result is capped by MaxStars.
            float step = Cfg.XpStar1.Value;
            float step2 = Mathf.Max(step, Cfg.XpStar2.Value);
            int target = newXp >= step2 ? 2 : (newXp >= step ? 1 : 0);
            target = Mathf.Min(target, Cfg.MaxStars.Value);

            int curLevel = Ch.GetLevel() - 1;
            // Levels only ever go up here; a lower target changes nothing.
            if (target > curLevel)
            {
                Ch.SetLevel(target + 1); // Stufe 1 plus Sternen
                // Stored so SyncLevelVisual applies the level on every peer.
                z.Set(K_Level, target + 1);
                Ch.SetHealth(Ch.GetMaxHealth());
                try { Tm.m_tamedEffect?.Create(transform.position, transform.rotation); } catch { }
                CompanionManager.Say(gameObject, Loc.T("star_up", target, Cfg.MaxStars.Value));
            }
        }

        private void SyncLevelVisual()
        {
            ZDO z = Nv.GetZDO();
            if (z == null) return;
            int zl = z.GetInt(K_Level, 0);
            // 0 means no level was ever stored, so the creature keeps its own level.
            if (zl > 0 && zl != Ch.GetLevel()) Ch.SetLevel(zl);
        }

        // HUD

        internal static string Fmt(float sec)
        {
            // Rounds up to whole seconds and formats as m:ss; negatives show 0:00. Example: 75.2
            // becomes 76, shown as "1:16".
            int s = Mathf.Max(0, Mathf.CeilToInt(sec));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        internal string HudLabel()
        {
            // A knockout takes priority over the leader line; with no leader or an offline leader
            // the label is empty.
            if (Nv == null || !Nv.IsValid() || Ch == null || !Ch.IsTamed()) return "";
            if (IsDowned) return "<color=#ff5a5a>" + Loc.T("knocked") + " " + Fmt(DownLeft) + "</color>";
            long id = LeaderId;
            if (id == 0L) return "";
            Player p = FindPlayer(id);
            if (p == null) return "";
            return "<color=#ffffff>" + Loc.T("follows", p.GetPlayerName()) + "</color>";
        }

        internal float LastToggle = -999f;

        internal string ExtraHover()
        {
            if (Nv == null) return "";
            ZDO z = Nv.GetZDO();
            if (z == null) return "";
            if (!Ch.IsTamed())
            {
                if (!Cfg.ShowTimer.Value) return "";
                // Progress comes from the "TameTimeLeft" ZDO value, which defaults to the full
                // time. It is shown only once more than 0.5 s has passed. Example: total 600 and
                // 450 left give 25 %.
                float total = Tm.m_tamingTime;
                if (total <= 0f) return "";
                float left = z.GetFloat("TameTimeLeft", total);
                bool isTaming = left < total - 0.5f;
                if (!isTaming) return "";
                float pct = Mathf.Clamp01(1f - left / total) * 100f;
                string t = "\n" + Loc.T("taming") + ": <color=yellow>" + Fmt(left) + "</color> / " + Fmt(total)
                           + "  (" + pct.ToString("0") + "%)";
                if (SafeHungry()) t += "\n<color=orange>" + Loc.T("paused") + "</color>";
                return t;
            }
            else
            {
                // A downed tame shows its countdown and the first-aid hint; otherwise a
                // commandable tame can show the group command hint.
                string hint = "";
                if (IsDowned)
                {
                    hint += "\n<color=red>" + Loc.T("knocked") + ": " + Fmt(DownLeft) + "</color>  "
                            + CompanionManager.WrapHint(CompanionManager.UseKeyHint()) + Loc.T("first_aid");
                }
                else if (Tm.m_commandable && Cfg.ShowGroupKeyHint.Value)
                {
                    hint += "\n" + CompanionManager.WrapHint(CompanionManager.GroupKeyHint()) + Loc.T("all_cmd");
                }
                return hint;
            }
        }
    }
}
