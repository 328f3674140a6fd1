/*
 * Attached to each tamed creature, this controller runs its companion behaviour. Every client
 * redraws the knocked-out pose each frame and ticks a helper twice a second. Only the owner of the
 * network instance runs the control tick: knockout countdown, then post-recovery cleanup, health
 * snapshot, regeneration, and finally following, stuck handling and teleporting behind the leader.
 * Knockout time, timestamps, leader, XP and level live in the shared ZDO, so every client reads
 * the same state, and RPCs route help, XP and butcher notices through it. The static registries
 * map a Character or BaseAI back to its controller; stuck handling escalates from soft reset to
 * hard reset, which restores a reflected snapshot of healthy state, and then to teleport.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Haengt am jeweiligen zahmen Tier: Folgen, Teleport hinter den Anfuehrer, Festhaenger-Erkennung,
    /// Bewusstlosigkeit statt Tod, Regeneration und Sterne durch Erfahrung.
    /// </summary>
    internal class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the leader's player ID; 0 means no leader is stored.
        /// </summary>
        internal const string K_Leader = "TC_Leader";
        /// <summary>
        /// Filled in TryInit and emptied in OnDestroy, so other code can find the controller of a
        /// Character or BaseAI with a dictionary lookup.
        /// </summary>
        internal static readonly List<CompanionController> All = new List<CompanionController>();
        internal static readonly Dictionary<Character, CompanionController> ByCharacter =
            new Dictionary<Character, CompanionController>();
        internal static readonly Dictionary<BaseAI, CompanionController> ByAi =
            new Dictionary<BaseAI, CompanionController>();

        /// <summary>
        /// Hashed forms of two key texts, for the hash-based ZDO reads in this class.
        /// </summary>
        internal static readonly int H_Leader = K_Leader.GetStableHashCode();
        private static readonly int H_DownLeft = K_DownLeft.GetStableHashCode();
        internal const string K_DownLeft = "TC_DownLeft";
        /// <summary>
        /// Rewritten on every countdown step, so each stretch of network time is subtracted from
        /// the remaining time exactly once.
        /// </summary>
        internal const string K_DownStamp = "TC_DownStamp";   // Wandzeit-Ankerpunkt (Spielzeit, ms)
        /// <summary>
        /// Accumulated experience; RPC_AddXp compares it with the star thresholds.
        /// </summary>
        internal const string K_Xp = "TC_Xp";
        /// <summary>
        /// Level (stars + 1) written on star-up; SyncLevelVisual re-applies it on every client.
        /// </summary>
        internal const string K_Level = "TC_Level";
        /// <summary>
        /// When set, the next FollowAndTeleport teleports the creature behind its leader once the
        /// area is ready.
        /// </summary>
        internal const string K_Snap = "TC_Snap";
        /// <summary>
        /// Found in Awake; if any of these four components is missing, the controller disables
        /// itself.
        /// </summary>
        internal Character Ch;
        internal MonsterAI Ai;
        internal Tameable Tm;
        internal ZNetView Nv;
        internal bool Aboard;              // auf dem eigenen Schiff?
        /// <summary>
        /// True while HoldFollow keeps the creature standing; it only becomes false again past the
        /// larger resume distance.
        /// </summary>
        private bool _holding;                    // Folgen-Abstand: Hysterese-Zustand
        /// <summary>
        /// Earliest Time.time for another boarding teleport; set 3 s ahead after each attempt.
        /// </summary>
        private float _nextBoard;                 // Sperre gegen Rueckholen-Flattern

        private Rigidbody _rb;
        private Animator _anim;
        private ZSyncAnimation _zanim;
        /// <summary>
        /// Adds up deltaTime until 0.5 s. Awake starts it at a random 0 to 0.5 s so that many
        /// creatures do not all tick on the same frame.
        /// </summary>
        private float _acc;
        /// <summary>
        /// Health at the end of the previous owner tick; a drop below it counts as damage taken.
        /// </summary>
        private float _lastHp;
        /// <summary>
        /// True only while SetAiActive(false) is in effect, so TickDowned wakes the creature only
        /// if this class turned the AI off.
        /// </summary>
        private bool _aiOffByUs;
        private bool _errLogged;
        private bool _inited;
        private PassThrough _pass;
        private bool _ptErr;
        /// <summary>
        /// Number of ticks spent waiting for the leader's area to load, for the snap teleport and
        /// the land teleport respectively.
        /// </summary>
        private int _snapWait;
        private int _areaWait;
        /// <summary>
        /// Seconds spent stuck, and how many reset stages (0 to 2) UpdateStuck has already tried.
        /// </summary>
        private float _stuckTime;
        private int _softResets;
        /// <summary>
        /// ButcherActive stays true until this Time.time.
        /// </summary>
        private float _butcherUntil;
        /// <summary>
        /// Position at the last owner tick and the time it last changed by more than 0.5 m; used to
        /// snapshot only while the creature is moving.
        /// </summary>
        private Vector3 _tickPos;
        private float _lastMovedTime;
        /// <summary>
        /// Next time a healthy snapshot may be taken; Awake staggers it by up to 10 s.
        /// </summary>
        private float _nextSnap;
        private Snap _snap;
        /// <summary>
        /// End of the 20 s window after Recover in which OwnerTick clears leftover lying state.
        /// </summary>
        private float _recoverCheckUntil;
        /// <summary>
        /// End of the 4 s window after Recover in which LateUpdate keeps the creature awake; 0
        /// means inactive.
        /// </summary>
        private float _standUntil;
        /// <summary>
        /// Limits the fast downed-end check in Update to once per 0.05 s.
        /// </summary>
        private Throttle _downedTick;
        private Vector3 _recoverPos;
        private bool _rebindDone;
        /// <summary>
        /// Whether ApplyDownVisual last applied the down pose; it acts only when this differs from
        /// the requested state.
        /// </summary>
        private bool _visualDown;
        /// <summary>
        /// Lost checks pause for 3 s after a rescue teleport.
        /// </summary>
        private float _nextRescue;
        /// <summary>
        /// Continuous seconds in which the body capsule overlapped building pieces or rock.
        /// </summary>
        private float _embeddedTime;
        /// <summary>
        /// Cached body radius; a negative value means it has not been computed yet.
        /// </summary>
        private float _radius = -1f;
        /// <summary>
        /// Starts far in the past so a new creature is not treated as in combat.
        /// </summary>
        private float _lastDamageTime = -999f;
        /// <summary>
        /// Per parameter name, whether the animator has it, including negative results.
        /// </summary>
        private readonly Dictionary<string, bool> _paramCache = new Dictionary<string, bool>();

        /// <summary>
        /// Non-public game members looked up once; each use checks for null or catches failures.
        /// </summary>
        private static readonly System.Reflection.MethodInfo IsHungryMethod =
            AccessTools.Method(typeof(Tameable), "IsHungry");
        private static readonly System.Reflection.FieldInfo FMoveDir =
            AccessTools.Field(typeof(Character), "m_moveDir");
        private static readonly System.Reflection.FieldInfo SleepingField =
            AccessTools.Field(typeof(MonsterAI), "m_sleeping");
        private static readonly System.Reflection.MethodInfo WakeupMethod =
            AccessTools.Method(typeof(MonsterAI), "Wakeup");
        /// <summary>
        /// Simple fields of each type, declared on that type only, cached for snapshots.
        /// </summary>
        private static readonly Dictionary<System.Type, System.Reflection.FieldInfo[]> SimpleFieldCache =
            new Dictionary<System.Type, System.Reflection.FieldInfo[]>();
        /// <summary>
        /// Layer mask for the embed check, built on first use; -1 means not built yet.
        /// </summary>
        private static int _embedMask = -1;
        /// <summary>
        /// Local action lock until this Time.time; set by Recover and Help and read by
        /// ActionLocked.
        /// </summary>
        private float _lockUntil;
        internal const string K_RecStamp = "TC_RecStamp";   // letzter Erholungszeitpunkt (Spielzeit, ms)

        /// <summary>
        /// Called in place of death. If the creature is already down it only holds health at 1
        /// without restarting the timer. Otherwise it stores the lying time and network timestamp
        /// in the ZDO, sets health to 1, clears alert and follow target, turns the AI off, shows
        /// the down pose and clears the stuck counters.
        /// </summary>
        internal void EnterDowned()
        {
            ZDO zdo = Nv.GetZDO();
            if (zdo.GetFloat(K_DownLeft, 0f) > 0f) { Ch.SetHealth(1f); return; } // schon am Boden
            // Time since the last recovery, used only for the log line.
            long rec = zdo.GetLong(K_RecStamp, 0L);
            TameCompanionsPlugin.Log.LogInfo("Bewusstlos: " + name + " | "
                + (rec == 0 ? "erstmals" : ((NowMs() - rec) / 1000f).ToString("0.0") + " s nach letzter Erholung")
                + " | " + DumpState());
            // Liegezeit sinkt je Stern, hoechstens auf 30 %.
            int stars = Mathf.Max(0, Ch.GetLevel() - 1);
            // Example: DownedSeconds 60, reduction 0.2 per star, level 3 gives 2 stars, factor 0.6
            // and 36 s. With 5 stars, 1 - 1.0 = 0 is raised to 0.3, giving 18 s.
            float factor = Mathf.Max(0.3f, 1f - Cfg.DownedStarReduction.Value * stars);
            float downSeconds = Cfg.DownedSeconds.Value * factor;
            zdo.Set(K_DownLeft, downSeconds);
            zdo.Set(K_DownStamp, NowMs());
            Ch.SetHealth(1f);
            CompanionManager.SetAlerted(Ai, false);
            try { Ai.SetFollowTarget(null); } catch { }
            SetAiActive(false);
            // Cleared first because ApplyDownVisual returns early when the flag already equals the
            // request; this forces the down pose to be applied again.
            _visualDown = false;
            ApplyDownVisual(true);
            _stuckTime = 0f;
            _softResets = 0;
            CompanionManager.Say(gameObject, Loc.T("down_say"));
        }

        /// <summary>Endet die Bewusstlosigkeit beim naechsten Countdown-Tick?</summary>
        private bool DownedWillEnd()
        {
            ZDO zdo = Nv.GetZDO();
            // Without a ZDO or network, the countdown is never reported as ending.
            if (zdo == null || ZNet.instance == null) return false;
            float left = zdo.GetFloat(K_DownLeft, 0f);
            if (left <= 0f) return false;
            long now = NowMs();
            // A missing stamp defaults to now, so zero seconds have elapsed.
            float wall = Mathf.Max(0f, (now - zdo.GetLong(K_DownStamp, now)) / 1000f);
            float capped = Mathf.Min(wall, 1.5f);
            float leader = Player.GetClosestPlayer(transform.position, 15f) != null
                ? Cfg.LeaderNearSpeed.Value : 1f;
            return left - ((wall - capped) + capped * leader) <= 0f;
        }

        /// <summary>
        /// Awake may run before the network view is valid; TryInit then does nothing and Update
        /// retries it.
        /// </summary>
        void Awake()
        {
            Nv = GetComponent<ZNetView>();
            Ch = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();
            Tm = GetComponent<Tameable>();
            _rb = GetComponent<Rigidbody>();
            _zanim = GetComponent<ZSyncAnimation>();
            _anim = GetComponentInChildren<Animator>();
            _acc = UnityEngine.Random.Range(0f, 0.5f);
            _nextSnap = Time.time + UnityEngine.Random.Range(0f, 10f);
            if (Nv == null || Ch == null || Ai == null || Tm == null) { enabled = false; return; }
            TryInit();
        }

        /// <summary>
        /// Runs its body at most once. Registers the RPCs, adds the controller to the registries
        /// and seeds health and position tracking.
        /// </summary>
        void TryInit()
        {
            if (_inited || Nv == null || !Nv.IsValid()) return;
            // Set before registering so a failure in the calls below cannot lead to double
            // registration on the next try.
            _inited = true;
            Nv.Register<float>("TC_AddXp", RPC_AddXp);
            Nv.Register<float>("TC_Help", RPC_Help);   // Hilfe durch Spieler verkuerzt die Liegezeit
            Nv.Register("TC_Butcher", RPC_Butcher);    // Metzger-Hinweis
            All.Add(this);
            ByCharacter[Ch] = this;
            ByAi[Ai] = this;
            _lastHp = Ch.GetHealth();
            _lastPos = transform.position;
        }

        /// <summary>
        /// ReferenceEquals bypasses Unity's overloaded null check, which reports destroyed
        /// components as null even though they are still dictionary keys, so the entries are still
        /// removed.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            if (!ReferenceEquals(Ch, null)) ByCharacter.Remove(Ch);
            if (!ReferenceEquals(Ai, null)) ByAi.Remove(Ai);
        }

        /// <summary>
        /// Runs on every client: it retries initialisation, updates the down pose every frame and
        /// checks the downed end quickly. Every 0.5 s it syncs the level, ticks the helper and, on
        /// the owner only, runs OwnerTick.
        /// </summary>
        void Update()
        {
            if (!_inited)
            {
                TryInit();
                if (!_inited) return;
            }
            if (Nv == null || !Nv.IsValid()) return;

            // Uses the ZDO value, so non-owners also show the knocked-out pose; ApplyDownVisual is
            // cheap when nothing changed.
            ApplyDownVisual(IsDowned);

            // Bewusstseins-Countdown zeitnah beenden, nicht erst im naechsten Halbsekunden-Tick.
            if (_downedTick.Check(Time.deltaTime) && Cfg.Enabled.Value && Nv.IsOwner()
                && IsDowned && Ch.IsTamed() && DownedWillEnd() && ZNet.instance != null)
            {
                // A dt of 0 is enough because TickDowned measures elapsed network time itself.
                // Calling it here lets recovery happen within 0.05 s instead of waiting for the
                // half-second tick.
                try { TickDowned(0f); } catch { }
            }
            _acc += Time.deltaTime;
            if (_acc < 0.5f) return;          // Tier-Logik nur 2x pro Sekunde
            float dt = _acc;
            _acc = 0f;
            // Runs on every client so the stored level also shows on creatures owned by others.
            SyncLevelVisual();

            try
            {
                // The helper is created once the creature is tamed and enabled; after that it
                // keeps ticking even if either condition later becomes false.
                if (_pass != null || (Cfg.Enabled.Value && Ch.IsTamed()))
                {
                    if (_pass == null) _pass = new PassThrough(this);
                    _pass.Tick(dt);
                }
            }
            catch (System.Exception ex)
            {
                // Logs only the first failure of the helper per controller.
                if (!_ptErr) { _ptErr = true; TameCompanionsPlugin.Log.LogWarning("PassThrough: " + ex); }
            }

            // Steuerung nur beim Besitzer der Instanz.
            if (!(Cfg.Enabled.Value && Ch.IsTamed() && Nv.IsOwner())) return;
            try { OwnerTick(dt); } catch (System.Exception ex)
            {
                // Logs only the first owner-tick failure; later ones are swallowed.
                if (!_errLogged) { _errLogged = true; TameCompanionsPlugin.Log.LogWarning("Controller-Fehler: " + ex); }
            }
        }

        /// <summary>
        /// Order matters: while knocked out, TickDowned returns true and nothing else runs. After
        /// that the AI is forced back on, leftover lying state is cleared, a snapshot may be taken,
        /// damage is detected, health regenerates and the follow logic runs.
        /// </summary>
        private void OwnerTick(float dt)
        {
            if (ZNet.instance == null) return;
            if (TickDowned(dt)) return;
            // Any disabling of the AI from outside SetAiActive is undone on the next awake tick.
            if (!Ai.enabled) Ai.enabled = true;
            _aiOffByUs = false;

            // Nach der Erholung: liegengebliebene Schlaf-Reste bereinigen.
            if (Time.time < _recoverCheckUntil)
            {
                try
                {
                    if (IsStillLying())
                    {
                        TameCompanionsPlugin.Log.LogInfo("Rest-Knockdown nach Erholung bereinigt: " + name + " | " + DumpState());
                        _visualDown = false;
                        ForceAwake();
                        SetSleepAnim(false);
                        // The animator is rebound only once per recovery; later passes only clear
                        // the sleep flags.
                        if (!_rebindDone)
                        {
                            _rebindDone = true;
                            ResetAnimator(false);
                        }
                    }
                }
                catch { }
            }

            Vector3 pos = transform.position;
            // Moving more than 0.5 m between ticks (squared 0.25) counts as movement.
            if ((pos - _tickPos).sqrMagnitude > 0.25f) _lastMovedTime = Time.time;
            _tickPos = pos;

            // Alle 10 s einen gesunden Zustand merken (in Bewegung, kein Kampf, nicht frisch erholt).
            if (Time.time >= _nextSnap)
            {
                _nextSnap = Time.time + 10f;
                // A snapshot is taken only when the creature moved in the last 3 s, no damage came
                // in the last 15 s, no target is set and the AI is on. It also waits 30 s past the
                // 20 s recovery window, so at least 50 s after a recovery.
                if (Time.time - _lastMovedTime < 3f && Time.time > _recoverCheckUntil + 30f
                    && Time.time - _lastDamageTime > 15f && Ai.GetTargetCreature() == null && Ai.enabled)
                {
                    try { _snap = Capture(); } catch { }
                }
            }

            float hp = Ch.GetHealth();
            // Any drop of more than 0.01 since the last tick counts as damage and starts the
            // combat cooldown.
            if (hp < _lastHp - 0.01f) _lastDamageTime = Time.time;
            bool inCombat = Time.time - _lastDamageTime < Cfg.CombatCooldown.Value || Ai.GetTargetCreature() != null;
            if (Cfg.RegenEnabled.Value) Regen(dt, inCombat);
            // Read again after regeneration so the next comparison starts from the healed value.
            _lastHp = Ch.GetHealth();
            FollowAndTeleport(dt);
        }

        // ---------------- Spiegel der Spielerbefehle ----------------

        internal long LeaderId
        {
            // Returns 0 when there is no view or ZDO, or when no leader is stored.
            get { return Nv != null && Nv.GetZDO() != null ? Nv.GetZDO().GetLong(K_Leader, 0L) : 0L; }
        }

        /// <summary>
        /// The stored leader ID decides. Without one, the AI follow target is used, and only on the
        /// owner, whose AI state is the current one.
        /// </summary>
        internal bool FollowsPlayer(Player p)
        {
            long id = LeaderId;
            if (id != 0) return id == p.GetPlayerID();
            return Nv.IsOwner() && Ai.GetFollowTarget() == p.gameObject;
        }

        /// <summary>
        /// Read from the ZDO, so any client can show the remaining lying time.
        /// </summary>
        internal float DownLeft
        {
            get
            {
                ZDO zdo = Nv != null ? Nv.GetZDO() : null;
                return zdo != null ? zdo.GetFloat(H_DownLeft, 0f) : 0f;
            }
        }

        private float _holdStamp = -999f;

        /// <summary>
        /// True for 0.75 s after the last HoldFollow stop. FollowAndTeleport and UpdateStuck then
        /// count neither distance time nor stuck time.
        /// </summary>
        private bool WaitingByChoice
        {
            // HoldFollow haelt das Tier gerade absichtlich beim Anfuehrer an.
            get { return Time.time - _holdStamp < 0.75f; }
        }

        /// <summary>
        /// Claims ownership first, so the AI and ZDO changes are made by the owner. Unfollowing
        /// stores 0 as leader and gives the AI a patrol point.
        /// </summary>
        internal void SetFollow(Player p, bool follow)
        {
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

        // ---------------- Folgen / Teleport ----------------

        private float _farTime;
        private Vector3 _lastPos;
        internal float LastToggle = -999f;

        /// <summary>
        /// Linear search over all players; an ID of 0 or an unknown player gives null.
        /// </summary>
        internal static Player FindPlayer(long id)
        {
            if (id == 0) return null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        /// <summary>
        /// Time.time of the last Recover until the first movement after it is logged; -1 means
        /// nothing is pending.
        /// </summary>
        private float _recoverAt = -1f;

        /// <summary>
        /// Network time in milliseconds. It needs ZNet.instance; callers check it or are reached
        /// only after such a check.
        /// </summary>
        private static long NowMs()
        {
            return (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        }

        internal bool IsDowned
        {
            get { return DownLeft > 0f; }
        }

        /// <summary>
        /// True while the local lock runs, or while less than RecoverLockSeconds of network time
        /// has passed since the stored recovery. Example: lock 5 s, recovered 3 s ago, 3000 &lt;
        /// 5000, so locked. A setting of 0 or less turns off both parts.
        /// </summary>
        internal bool ActionLocked
        {
            get
            {
                float lockSeconds = Cfg.RecoverLockSeconds.Value;
                if (lockSeconds <= 0f) return false;
                if (Time.time < _lockUntil) return true;
                ZDO zdo = Nv != null ? Nv.GetZDO() : null;
                if (zdo == null || ZNet.instance == null) return false;
                long rec = zdo.GetLong(K_RecStamp, 0L);
                if (rec == 0) return false;
                return NowMs() - rec < (long)(lockSeconds * 1000f);
            }
        }

        /// <summary>
        /// Like the network part of ActionLocked, with its own duration. Returns false when no
        /// recovery has been stored.
        /// </summary>
        internal bool RecoverProtected
        {
            get
            {
                float protectSeconds = Cfg.RecoverProtectSeconds.Value;
                if (protectSeconds <= 0f) return false;
                ZDO zdo = Nv != null ? Nv.GetZDO() : null;
                if (zdo == null || ZNet.instance == null) return false;
                long rec = zdo.GetLong(K_RecStamp, 0L);
                return rec != 0 && NowMs() - rec < (long)(protectSeconds * 1000f);
            }
        }

        /// <summary>
        /// Returns false for untamed characters and for characters without a registered controller.
        /// </summary>
        internal static bool IsDownedTame(Character c)
        {
            if (c == null || !c.IsTamed()) return false;
            CompanionController cc;
            return ByCharacter.TryGetValue(c, out cc) && cc != null && cc.IsDowned;
        }

        /// <summary>
        /// Returns false if the game method was not found or fails.
        /// </summary>
        private bool SafeHungry()
        {
            try
            {
                return IsHungryMethod != null && (bool)IsHungryMethod.Invoke(Tm, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in this order, and each branch that returns skips the rest: adopt the leader;
        /// stop if the leader is missing or dead; dungeon exclusion; a pending snap teleport;
        /// portal hold; lost or embedded rescue; ship boarding; stuck escalation; the combat guard;
        /// and finally the teleport for distance or for time spent far away.
        /// </summary>
        private void FollowAndTeleport(float dt)
        {
            ZDO zdo = Nv.GetZDO();
            if (zdo == null) return;
            long leaderId = zdo.GetLong(K_Leader, 0L);
            GameObject follow = Ai.GetFollowTarget();

            // No stored leader: if the AI follows a player through a normal command, that player
            // becomes the stored leader; otherwise all counters are cleared.
            if (leaderId == 0)
            {
                // Folgt per normalem Befehl: Anfuehrer uebernehmen.
                Player target = follow != null ? follow.GetComponent<Player>() : null;
                if (target == null)
                {
                    _farTime = 0f;
                    _stuckTime = 0f;
                    _softResets = 0;
                    _lastPos = transform.position;
                    return;
                }
                leaderId = target.GetPlayerID();
                zdo.Set(K_Leader, leaderId);
            }

            Player leader = FindPlayer(leaderId);
            // Leader not present or dead: only the stuck timer and position are reset, and
            // _farTime is kept.
            if (leader == null || leader.IsDead())
            {
                _stuckTime = 0f;
                _lastPos = transform.position;
                return;
            }

            // Gives the AI its leader back as follow target when it has none while a leader is
            // stored.
            if (follow == null)
            {
                Ai.ResetPatrolPoint();
                Ai.SetFollowTarget(leader.gameObject);
            }

            Vector3 leaderPos = leader.transform.position;
            Vector3 pos = transform.position;
            // A leader higher than 3000 is treated as being inside a dungeon; HoldFollow uses the
            // same threshold.
            bool dungeon = leaderPos.y > 3000f;
            if (dungeon && (!Cfg.FollowDungeons.Value || CompanionManager.IsDungeonExcluded(gameObject)))
            {
                _stuckTime = 0f;
                _lastPos = pos;
                return;
            }

            float dist = Vector3.Distance(leaderPos, pos);
            if (zdo.GetBool(K_Snap, false))
            {
                // Waits for the area while it loads, but at most 20 ticks (about 10 s). After that
                // it teleports anyway and clears the flag.
                if (!CompanionManager.AreaReady(leaderPos) && ++_snapWait <= 20) return;
                _snapWait = 0;
                zdo.Set(K_Snap, false);
                // The wait above stands for TeleportBehind's own wait for the area, so it moves now.
                _areaWait = 6;
                TeleportBehind(leader);
                _areaWait = 0;
                return;
            }

            if (CompanionManager.PortalHold(leader))
            {
                _farTime = 0f;
                _stuckTime = 0f;
                _softResets = 0;
                _lastPos = transform.position;
                return;
            }

            // Lost checks run at most once per 3 s after a rescue, which also pauses the embed
            // timer.
            if (Time.time >= _nextRescue)
            {
                string why;
                if (IsLost(dt, dungeon, out why))
                {
                    _nextRescue = Time.time + 3f;
                    TameCompanionsPlugin.Log.LogInfo("Verloren/Eingeklemmt (" + why + "): " + name
                        + " -> hinter den Spieler gesetzt | " + DumpState());
                    TeleportBehind(leader);
                    return;
                }
            }

            bool fighting = Ai.GetTargetCreature() != null;
            Ship ship = Cfg.ShipEnabled.Value ? ShipHelper.ShipOf(leader) : null;
            if (ship != null)
            {
                Aboard = ShipHelper.IsAboard(pos, ship);
                if (Aboard)
                {
                    _farTime = 0f;
                    _stuckTime = 0f;
                    _softResets = 0;
                    _lastPos = pos;
                    return;
                }

                // Boarding needs teleporting enabled, the 3 s cooldown passed and no exclusion. In
                // combat it also needs the leader at least CombatTeleportDistance away. Then
                // either the leader must be beyond ShipBoardDistance or the ship must be moving.
                bool board = Cfg.TeleportEnabled.Value && Time.time >= _nextBoard
                    && !ShipHelper.Excluded(gameObject)
                    && (!fighting || dist >= Cfg.CombatTeleportDistance.Value)
                    && (dist > Cfg.ShipBoardDistance.Value || ShipHelper.IsMoving(ship));
                if (board)
                {
                    // The cooldown is set even if TeleportBehind finds no deck, so a failed
                    // attempt is retried 3 s later.
                    _nextBoard = Time.time + 3f;
                    TeleportBehind(leader);
                    return;
                }
            }
            else
            {
                Aboard = false;
            }

            // Returns true only when the last stage teleported the creature.
            if (UpdateStuck(dt, dist, fighting, leader)) return;
            if (!Cfg.TeleportEnabled.Value) return;
            // A fighting creature closer than CombatTeleportDistance is never pulled away, and its
            // far time restarts.
            if (fighting && dist < Cfg.CombatTeleportDistance.Value)
            {
                _farTime = 0f;
                return;
            }

            // Example with limit 50: at 60 m it teleports at once. At 20 m, _farTime grows by
            // about 0.5 per tick, so with StuckSeconds 10 it teleports after about 20 ticks. At 15
            // m or less, or while holding, the count restarts.
            float limit = dungeon ? Cfg.DungeonTeleportDistance.Value : Cfg.TeleportDistance.Value;
            bool teleport = dist > limit;
            if (!teleport)
            {
                if (dist > 15f && !WaitingByChoice) _farTime += dt;
                else _farTime = 0f;
                if (_farTime >= Cfg.StuckSeconds.Value) teleport = true;
            }
            if (teleport)
            {
                _farTime = 0f;
                TeleportBehind(leader);
            }
        }

        /// <summary>
        /// Stuck means not fighting, not held by HoldFollow, moved less than 0.2 m since the last
        /// call, and either more than 6 m from the leader or more than 3.5 m while the character
        /// still has a move direction. Stages: at 2 s a soft reset, at 4 s a hard reset, at 6.5 s a
        /// teleport if allowed and farther than NoTeleportNear, otherwise another hard reset and
        /// the timer starts over.
        /// </summary>
        private bool UpdateStuck(float dt, float dist, bool fighting, Player leader)
        {
            Vector3 pos = transform.position;
            float moved = (pos - _lastPos).magnitude;
            // Updated on every call, so "moved" is the distance since the previous owner tick.
            _lastPos = pos;

            bool wantsMove = false;
            try
            {
                // m_moveDir is non-public; if reading it fails, the creature is treated as not
                // trying to move.
                wantsMove = FMoveDir != null && ((Vector3)FMoveDir.GetValue(Ch)).sqrMagnitude > 0.01f;
            }
            catch { }

            bool stuck = !fighting && !WaitingByChoice && moved < 0.2f
                && (dist > 6f || (dist > 3.5f && wantsMove));
            if (!stuck)
            {
                _stuckTime = 0f;
                _softResets = 0;
                return false;
            }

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
                {
                    TeleportBehind(leader);
                    return true;
                }
                HardReset(leader);
            }
            return false;
        }

        /// <summary>
        /// Stops movement, clears sleep state, rebinds the animator and makes the rigidbody dynamic
        /// and motionless. It then switches the AI component off and on again and gives it the
        /// leader as follow target.
        /// </summary>
        private void SoftReset(Player leader)
        {
            try { Ai.StopMoving(); } catch { }
            ForceAwake();
            ResetAnimator(false);
            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.WakeUp();
            }
            // Turning the component off and on runs Unity's disable and enable callbacks of the
            // AI.
            Ai.enabled = false;
            Ai.enabled = true;
            _aiOffByUs = false;
            Ai.ResetPatrolPoint();
            Ai.SetFollowTarget(leader.gameObject);
        }

        /// <summary>
        /// Adds to the soft reset: removes status effects, restores bool and enum fields from the
        /// healthy snapshot, and turns physics, animator, transform sync and character back on.
        /// </summary>
        private void HardReset(Player leader)
        {
            SoftReset(leader);
            ClearStatusEffects();
            try
            {
                DiffAndRestore(true);
            }
            catch (System.Exception ex)
            {
                TameCompanionsPlugin.Log.LogWarning("Zustandsvergleich: " + ex.Message);
            }
            try
            {
                if (_rb != null)
                {
                    // Clears only the position freeze bits; rotation constraints are kept.
                    _rb.constraints &= ~RigidbodyConstraints.FreezePosition;
                    _rb.detectCollisions = true;
                }
                if (_anim != null)
                {
                    _anim.enabled = true;
                    _anim.speed = 1f;
                }
                ZSyncTransform sync = GetComponent<ZSyncTransform>();
                if (sync != null) sync.enabled = true;
                if (Ch != null) Ch.enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Finds the status effect manager by reflection and calls the first method named
        /// RemoveAllStatusEffects. If that method takes parameters, a single true is passed. Any
        /// failure is ignored.
        /// </summary>
        private void ClearStatusEffects()
        {
            try
            {
                object seman = Traverse.Create(Ch).Field("m_seman").GetValue();
                if (seman == null) return;
                foreach (System.Reflection.MethodInfo m in seman.GetType().GetMethods(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic))
                {
                    if (m.Name != "RemoveAllStatusEffects") continue;
                    System.Reflection.ParameterInfo[] pars = m.GetParameters();
                    m.Invoke(seman, pars.Length == 0 ? null : new object[] { true });
                    break;
                }
            }
            catch { }
        }

        // ---------------- Zustands-Schnappschuss ----------------

        private static bool Simple(System.Type t)
        {
            return t == typeof(bool) || t == typeof(int) || t == typeof(float) || t.IsEnum;
        }

        /// <summary>
        /// Uses DeclaredOnly, so each type contributes only its own fields; Capture walks the
        /// base-class chain itself. The result is cached per type.
        /// </summary>
        private static System.Reflection.FieldInfo[] SimpleFields(System.Type t)
        {
            System.Reflection.FieldInfo[] fields;
            if (SimpleFieldCache.TryGetValue(t, out fields)) return fields;
            List<System.Reflection.FieldInfo> list = new List<System.Reflection.FieldInfo>();
            foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.DeclaredOnly
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic))
            {
                if (Simple(f.FieldType)) list.Add(f);
            }
            fields = list.ToArray();
            SimpleFieldCache[t] = fields;
            return fields;
        }

        /// <summary>
        /// For Character, MonsterAI and Tameable, records every simple field on each class from the
        /// concrete type up to, but not including, MonoBehaviour. It also records the enabled flag
        /// of every Behaviour in the hierarchy, inactive ones included, plus the rigidbody and
        /// animator settings.
        /// </summary>
        private Snap Capture()
        {
            Snap snap = new Snap();
            object[] comps = new object[] { Ch, Ai, Tm };
            foreach (object comp in comps)
            {
                if (comp == null) continue;
                System.Type root = comp.GetType();
                for (System.Type t = root; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (System.Reflection.FieldInfo f in SimpleFields(t))
                    {
                        try
                        {
                            // Root is stored so Key can name the component the field was read
                            // from.
                            snap.Fields.Add(new FieldRef { Obj = comp, F = f, Root = root, Val = f.GetValue(comp) });
                        }
                        catch { }
                    }
                }
            }
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true))
                if (b != null) snap.Enabled[b] = b.enabled;
            if (_rb != null)
            {
                snap.HasRb = true;
                snap.RbKin = _rb.isKinematic;
                snap.RbGrav = _rb.useGravity;
                snap.RbDetect = _rb.detectCollisions;
                snap.RbConstraints = _rb.constraints;
            }
            if (_anim != null)
            {
                snap.HasAnim = true;
                snap.AnimOn = _anim.enabled;
                snap.AnimRoot = _anim.applyRootMotion;
                snap.AnimSpeed = _anim.speed;
            }
            return snap;
        }

        /// <summary>
        /// Compares the current state with the snapshot and logs the differences. With restore set:
        /// bool and enum fields are written back, except those whose key contains "sleep"; ints are
        /// only logged; floats are neither logged nor restored. Behaviours are re-enabled only if
        /// they were enabled in the snapshot. Rigidbody and animator settings are restored as a
        /// whole.
        /// </summary>
        private void DiffAndRestore(bool restore)
        {
            if (_snap == null)
            {
                TameCompanionsPlugin.Log.LogInfo("Zustandsvergleich: noch kein gesunder Schnappschuss vorhanden: " + name);
                return;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int diffs = 0;
            foreach (FieldRef fr in _snap.Fields)
            {
                object now;
                try { now = fr.F.GetValue(fr.Obj); } catch { continue; }
                if (object.Equals(now, fr.Val)) continue;
                System.Type type = fr.F.FieldType;
                if (type == typeof(float)) continue;
                // At most 80 field differences are appended to the log line, but counting and
                // restoring continue past that.
                if (diffs++ < 80) sb.Append(fr.Key).Append(": ").Append(fr.Val).Append("->").Append(now).Append(" | ");
                bool sleepField = fr.Key.IndexOf("sleep", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (restore && !sleepField && (type == typeof(bool) || type.IsEnum))
                {
                    try { fr.F.SetValue(fr.Obj, fr.Val); } catch { }
                }
            }

            foreach (KeyValuePair<Behaviour, bool> kv in _snap.Enabled)
            {
                if (kv.Key != null && kv.Value && !kv.Key.enabled)
                {
                    sb.Append("DISABLED:").Append(kv.Key.GetType().Name).Append(" | ");
                    if (restore) kv.Key.enabled = true;
                }
            }

            if (_rb != null && _snap.HasRb)
            {
                if (_rb.isKinematic != _snap.RbKin || _rb.useGravity != _snap.RbGrav
                    || _rb.detectCollisions != _snap.RbDetect || _rb.constraints != _snap.RbConstraints)
                {
                    sb.Append("RB:").Append(_snap.RbKin).Append('/').Append(_snap.RbGrav).Append('/').Append(_snap.RbConstraints)
                        .Append("->").Append(_rb.isKinematic).Append('/').Append(_rb.useGravity).Append('/').Append(_rb.constraints)
                        .Append(" | ");
                    if (restore)
                    {
                        _rb.isKinematic = _snap.RbKin;
                        _rb.useGravity = _snap.RbGrav;
                        _rb.detectCollisions = _snap.RbDetect;
                        _rb.constraints = _snap.RbConstraints;
                    }
                }
            }

            if (_anim != null && _snap.HasAnim)
            {
                if (_anim.enabled != _snap.AnimOn || _anim.applyRootMotion != _snap.AnimRoot
                    || Mathf.Abs(_anim.speed - _snap.AnimSpeed) > 0.01f)
                {
                    sb.Append("ANIM:").Append(_snap.AnimOn).Append('/').Append(_snap.AnimRoot).Append('/').Append(_snap.AnimSpeed)
                        .Append("->").Append(_anim.enabled).Append('/').Append(_anim.applyRootMotion).Append('/').Append(_anim.speed)
                        .Append(" | ");
                    if (restore)
                    {
                        _anim.enabled = _snap.AnimOn;
                        _anim.applyRootMotion = _snap.AnimRoot;
                        _anim.speed = _snap.AnimSpeed;
                    }
                }
            }

            TameCompanionsPlugin.Log.LogInfo("Zustandsvergleich (" + name + "): "
                + (sb.Length == 0 ? "keine Unterschiede" : sb.ToString()));
        }

        /// <summary>
        /// Builds one key=value line for the log. Each value is read inside its own try, so a
        /// missing component or reflection failure shows "?" instead of aborting the whole dump.
        /// </summary>
        private string DumpState()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Action<string, System.Func<object>> add = (key, get) =>
            {
                try { sb.Append(key).Append('=').Append(get()).Append(' '); }
                catch { sb.Append(key).Append("=? "); }
            };
            add("owner", () => Nv.IsOwner());
            add("downLeft", () => DownLeft);
            add("isDowned", () => IsDowned);
            add("visualDown", () => _visualDown);
            add("anim.sleeping", () => _anim.GetBool("sleeping"));
            add("hp", () => Ch.GetHealth());
            add("ai.on", () => Ai.enabled);
            add("sleeping", () => Traverse.Create(Ai).Field("m_sleeping").GetValue());
            add("alerted", () => Ai.IsAlerted());
            add("follow", () => Ai.GetFollowTarget() != null);
            add("target", () => Ai.GetTargetCreature() != null);
            add("moveDir", () => Traverse.Create(Ch).Field("m_moveDir").GetValue());
            add("ground", () => Traverse.Create(Ch).Method("IsOnGround").GetValue());
            add("rb.kin", () => _rb.isKinematic);
            add("rb.constr", () => _rb.constraints);
            add("rb.vel", () => _rb.velocity);
            add("rb.sleep", () => _rb.IsSleeping());
            add("rb.grav", () => _rb.useGravity);
            add("anim.on", () => _anim.enabled);
            add("anim.speed", () => _anim.speed);
            add("anim.state", () => _anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
            add("zsync", () => GetComponent<ZSyncTransform>().enabled);
            add("se", () =>
            {
                object seman = Traverse.Create(Ch).Field("m_seman").GetValue();
                List<string> names = new List<string>();
                System.Collections.IEnumerable effects =
                    Traverse.Create(seman).Field("m_statusEffects").GetValue() as System.Collections.IEnumerable;
                if (effects != null)
                {
                    foreach (UnityEngine.Object effect in effects) names.Add(effect.name);
                }
                return string.Join(",", names.ToArray());
            });
            return sb.ToString();
        }

        /// <summary>
        /// Outside dungeons, being more than 2.5 m below the terrain height counts as lost at once.
        /// Overlapping building pieces or static rock counts only after 3 s in a row.
        /// </summary>
        private bool IsLost(float dt, bool dungeon, out string why)
        {
            why = null;
            Vector3 pos = transform.position;
            try
            {
                if (!dungeon && ZoneSystem.instance != null && pos.y < ZoneSystem.instance.GetGroundHeight(pos) - 2.5f)
                {
                    why = "unter dem Boden";
                    return true;
                }
            }
            catch { }

            bool embedded = false;
            try
            {
                if (_embedMask < 0) _embedMask = LayerMask.GetMask("piece", "static_solid");
                // Example with BodyRadius 0.5: r = 0.3, height 1, lower sphere centre 0.55 m and
                // upper centre 0.7 m above the feet. The capsule starts 0.25 m above the feet so
                // touching the ground does not count.
                float r = Mathf.Max(0.25f, BodyRadius * 0.6f);
                float height = Mathf.Clamp(BodyRadius * 2f, 1f, 1.5f);
                Vector3 bottom = pos + Vector3.up * (r + 0.25f);
                Vector3 top = pos + Vector3.up * Mathf.Max(r + 0.25f, height - r);
                embedded = Physics.CheckCapsule(bottom, top, r, _embedMask, QueryTriggerInteraction.Ignore);
            }
            catch { }

            if (embedded)
            {
                // Time grows only on calls where the overlap is found; any clear check sets it
                // back to 0.
                _embeddedTime += dt;
                if (_embeddedTime >= 3f)
                {
                    _embeddedTime = 0f;
                    why = "in Bauteil/Fels eingeklemmt";
                    return true;
                }
            }
            else
            {
                _embeddedTime = 0f;
            }
            return false;
        }

        /// <summary>
        /// With the leader on a ship, it places the creature on a deck spot facing the leader's
        /// horizontal forward. On land, it waits up to 6 calls for the area to load and then uses
        /// the spot FindBehind picks. It moves transform, rigidbody and ZDO, wakes the AI and
        /// resets stuck tracking. Returns false, without moving, when the creature is excluded, no
        /// deck is found, or it is still waiting.
        /// </summary>
        private bool TeleportBehind(Player leader)
        {
            Vector3 pos;
            Quaternion rot;
            Ship ship = Cfg.ShipEnabled.Value ? ShipHelper.ShipOf(leader) : null;
            if (ship != null)
            {
                if (ShipHelper.Excluded(gameObject) || !ShipHelper.TryFindDeck(ship, leader, this, out pos)) return false;
                Vector3 fwd = leader.transform.forward;
                fwd.y = 0f;
                // If the leader looks almost straight up or down, the horizontal forward is near
                // zero and the current rotation is kept.
                rot = fwd.sqrMagnitude > 0.001f ? Quaternion.LookRotation(fwd) : transform.rotation;
            }
            else
            {
                if (CompanionManager.AreaReady(leader.transform.position))
                {
                    _areaWait = 0;
                }
                else
                {
                    if (++_areaWait <= 6) return false;
                    _areaWait = 0;
                }
                pos = CompanionManager.FindBehind(leader, Cfg.BehindDistance.Value, out rot, BodyRadius, this);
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
            // Writes the position to the ZDO so other clients see the jump.
            Nv.GetZDO().SetPosition(pos);
            try { Ai.StopMoving(); } catch { }
            // Sets the tracked highest air altitude to the new height, so the change of height is
            // not measured from the old spot.
            try { Traverse.Create(Ch).Field("m_maxAirAltitude").SetValue(pos.y); } catch { }
            if (!Ai.enabled) Ai.enabled = true;
            _aiOffByUs = false;
            ForceAwake();
            Ai.ResetPatrolPoint();
            Ai.SetFollowTarget(leader.gameObject);
            _lastPos = pos;
            _stuckTime = 0f;
            _softResets = 0;
            _embeddedTime = 0f;
            return true;
        }

        /// <summary>
        /// Computed once: 80% of the larger horizontal collider extent, clamped to 0.3 to 2.5.
        /// Example: extents x 0.6 and z 1.0 give 0.8. Without a collider, or on failure, 0.4 is
        /// cached.
        /// </summary>
        private float BodyRadius
        {
            get
            {
                if (_radius < 0f)
                {
                    _radius = 0.4f;
                    try
                    {
                        Collider col = GetComponent<Collider>() ?? GetComponentInChildren<Collider>();
                        if (col != null)
                        {
                            Vector3 ext = col.bounds.extents;
                            _radius = Mathf.Clamp(Mathf.Max(ext.x, ext.z) * 0.8f, 0.3f, 2.5f);
                        }
                    }
                    catch { }
                }
                return _radius;
            }
        }

        /// <summary>
        /// Returns true when the creature should stand still near the target. On the own ship it
        /// always holds. Otherwise it holds below the stop distance and only walks again beyond the
        /// resume distance, which is at least 1.5 m more. Example: stop 2, resume 3, radius 0.5
        /// give 2.5 and 4.0; in a dungeon (scale 0.6) they give 1.5 and 3.0.
        /// </summary>
        internal bool HoldFollow(GameObject target)
        {
            if (target == null || Ch == null || !Ch.IsTamed()) return false;
            if (Aboard)
            {
                _holdStamp = Time.time;
                try { Ai.StopMoving(); } catch { }
                return true;
            }

            // Only horizontal distance counts, so height differences on stairs or slopes do not
            // break the hold.
            Vector3 delta = target.transform.position - transform.position;
            delta.y = 0f;
            float dist = delta.magnitude;
            float scale = target.transform.position.y > 3000f ? 0.6f : 1f;
            float radius = BodyRadius;
            float stop = (Cfg.FollowStopDistance.Value + radius) * scale;
            float resume = Mathf.Max((Cfg.FollowResumeDistance.Value + radius) * scale, stop + 1.5f);
            if (_holding)
            {
                if (dist > resume) _holding = false;
            }
            else if (dist < stop)
            {
                _holding = true;
            }
            if (!_holding) return false;
            _holdStamp = Time.time;
            try { Ai.StopMoving(); } catch { }
            return true;
        }

        /// <summary>
        /// Heals a percentage of max health per second. Example: max 200, 2% and multiplier 1 give
        /// 4 HP/s, so 2 HP for a 0.5 s tick. Never exceeds max.
        /// </summary>
        private void Regen(float dt, bool inCombat)
        {
            float max = Ch.GetMaxHealth();
            float hp = Ch.GetHealth();
            if (hp >= max) return;
            float pct = inCombat ? Cfg.RegenCombatPct.Value : Cfg.RegenRestPct.Value;
            float mult = SafeHungry() ? Cfg.HungryMult.Value : Cfg.FedMult.Value;
            float heal = max * (pct / 100f) * mult * dt;
            if (heal > 0f) Ch.SetHealth(Mathf.Min(max, hp + heal));
        }

        // ---------------- Bewusstlosigkeit ----------------

        private bool TickDowned(float dt)
        {
            ZDO zdo = Nv.GetZDO();
            float left = zdo.GetFloat(K_DownLeft, 0f);
            if (left <= 0f)
            {
                if (_aiOffByUs) WakeUp();
                return false;
            }
            if (!Cfg.TamesProtected())
            {
                Recover();
                return true;
            }

            long now = NowMs();
            long stamp = zdo.GetLong(K_DownStamp, now);
            float wall = Mathf.Max(0f, (now - stamp) / 1000f);
            float capped = Mathf.Min(wall, 1.5f);
            float speed = Player.GetClosestPlayer(transform.position, 15f) != null
                ? Cfg.LeaderNearSpeed.Value : 1f;
            // Example: 60 s passed since the stamp with a player near and speed 2 gives 58.5 + 1.5
            // * 2 = 61.5 s subtracted. In normal half-second ticks, all of the elapsed time falls
            // within the sped-up 1.5 s.
            left -= (wall - capped) + capped * speed;
            zdo.Set(K_DownStamp, now);
            if (left <= 0f)
            {
                Recover();
                return true;
            }
            zdo.Set(K_DownLeft, left);
            // Repeated each tick: the AI stays off, health stays at least 1, and horizontal
            // velocity is zeroed while vertical velocity is kept so the body can still fall.
            SetAiActive(false);
            if (Ch.GetHealth() < 1f) Ch.SetHealth(1f);
            if (_rb != null) _rb.velocity = new Vector3(0f, _rb.velocity.y, 0f);
            return true;
        }

        /// <summary>
        /// Clears the countdown and stores the recovery time, which starts the ActionLocked and
        /// RecoverProtected windows. It removes status effects, sets health to RecoverHealthPct of
        /// max, wakes the creature and re-attaches the leader. It then opens the 20 s cleanup
        /// window and the 4 s window used by LateUpdate.
        /// </summary>
        private void Recover()
        {
            ZDO zdo = Nv.GetZDO();
            zdo.Set(K_DownLeft, 0f);
            zdo.Set(K_RecStamp, NowMs());
            ClearStatusEffects();
            Ch.SetHealth(Ch.GetMaxHealth() * Cfg.RecoverHealthPct.Value / 100f);
            // Seeded with the new health, so the jump from 1 HP is not compared as a change on the
            // next tick.
            _lastHp = Ch.GetHealth();
            WakeUp();

            Player leader = FindPlayer(zdo.GetLong(K_Leader, 0L));
            if (leader != null && !leader.IsDead())
            {
                try
                {
                    Ai.ResetPatrolPoint();
                    Ai.SetFollowTarget(leader.gameObject);
                }
                catch { }
            }

            _lastPos = transform.position;
            _stuckTime = 0f;
            _softResets = 0;
            _recoverCheckUntil = Time.time + 20f;
            _standUntil = Time.time + 4f;
            _recoverAt = Time.time;
            _recoverPos = transform.position;
            _rebindDone = false;
            // Max keeps a longer lock already set, for example by Help.
            _lockUntil = Mathf.Max(_lockUntil, Time.time + Mathf.Max(0f, Cfg.RecoverLockSeconds.Value));

            if (Cfg.DebugLog.Value)
            {
                string sleeping = "?";
                try { sleeping = System.Convert.ToString(Traverse.Create(Ai).Field("m_sleeping").GetValue()); } catch { }
                TameCompanionsPlugin.Log.LogInfo(string.Format(
                    "Recover {0}: ai.enabled={1} m_sleeping={2} follow={3} leader={4}",
                    name, Ai.enabled, sleeping, Ai.GetFollowTarget() != null,
                    leader != null ? leader.GetPlayerName() : "none"));
            }
            CompanionManager.Say(gameObject, Loc.T("up_say"));
        }

        /// <summary>
        /// Turns the AI on and clears the sleep state. ResetAnimator(true) advances the animator 2
        /// s so the creature is standing right away. Then it resets the rigidbody.
        /// </summary>
        private void WakeUp()
        {
            SetAiActive(true);
            // Cleared directly; the next ApplyDownVisual(false) then returns early because the
            // flag already matches.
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

        /// <summary>
        /// Keeps _aiOffByUs in step with the AI state; it is set only when this method turns the AI
        /// off.
        /// </summary>
        private void SetAiActive(bool on)
        {
            if (!on)
            {
                try { Ai.StopMoving(); } catch { }
            }
            Ai.enabled = on;
            _aiOffByUs = !on;
        }

        /// <summary>
        /// Three separate attempts, each in its own try, so one failing does not stop the others:
        /// call the AI's wakeup, clear its sleeping field and clear the shared "sleeping" ZDO
        /// value.
        /// </summary>
        private void ForceAwake()
        {
            try { if (WakeupMethod != null) WakeupMethod.Invoke(Ai, null); } catch { }
            try { Traverse.Create(Ai).Field("m_sleeping").SetValue(false); } catch { }
            try { Nv.GetZDO().Set("sleeping", false); } catch { }
        }

        /// <summary>
        /// True if the down pose flag, the animator's sleeping bool or the AI's sleeping field
        /// still says the creature is lying.
        /// </summary>
        private bool IsStillLying()
        {
            if (_visualDown) return true;
            if (HasSleepParam() && _anim != null && _anim.GetBool("sleeping")) return true;
            try
            {
                if (SleepingField != null && (bool)SleepingField.GetValue(Ai)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The owner also sets the value through ZSyncAnimation so other clients receive it; the
        /// local animator is always set.
        /// </summary>
        private void SetSleepAnim(bool on)
        {
            if (_anim == null || !HasSleepParam()) return;
            try
            {
                if (Nv != null && Nv.IsOwner() && _zanim != null) _zanim.SetBool("sleeping", on);
                _anim.SetBool("sleeping", on);
            }
            catch { }
        }

        /// <summary>
        /// Runs on the owner during the 4 s after Recover while not down, after every Update of the
        /// frame, so its settings win for that frame. Each frame it forces the AI on, clears the
        /// sleep field and the sleep animation, and resets the dead trigger. When the window ends
        /// it logs whether the creature moved and whether it still lies.
        /// </summary>
        void LateUpdate()
        {
            if (!_inited || _standUntil <= 0f) return;
            if (Nv == null || !Nv.IsValid() || !Nv.IsOwner() || IsDowned) return;

            if (Time.time >= _standUntil)
            {
                _standUntil = 0f;
                if (_recoverAt >= 0f)
                {
                    TameCompanionsPlugin.Log.LogInfo("Keine Bewegung in 4 s nach Erholung: " + name + " | " + DumpState());
                    _recoverAt = -1f;
                }
                try
                {
                    if (IsStillLying())
                        TameCompanionsPlugin.Log.LogWarning("Tame liegt nach Erholung noch: " + name + " | " + DumpState());
                }
                catch { }
                return;
            }

            // Kurz nach der Erholung das Tier aktiv wach halten.
            try
            {
                // Logs once how long it took until the creature first moved more than 0.5 m from
                // where it recovered.
                if (_recoverAt >= 0f && (transform.position - _recoverPos).sqrMagnitude > 0.25f)
                {
                    TameCompanionsPlugin.Log.LogInfo("Erste Bewegung " + (Time.time - _recoverAt).ToString("0.00")
                        + " s nach Erholung: " + name);
                    _recoverAt = -1f;
                }
                if (!Ai.enabled) Ai.enabled = true;
                _aiOffByUs = false;
                if (SleepingField != null && (bool)SleepingField.GetValue(Ai)) SleepingField.SetValue(Ai, false);
                if (HasSleepParam() && _anim != null && _anim.GetBool("sleeping")) SetSleepAnim(false);
                // ParamExists is false without an animator, so _anim is not null here.
                if (ParamExists("dead")) _anim.ResetTrigger("dead");
            }
            catch { }
        }

        /// <summary>
        /// Scans the animator parameters once per name and caches the answer, including false.
        /// </summary>
        private bool ParamExists(string name)
        {
            bool exists;
            if (_paramCache.TryGetValue(name, out exists)) return exists;
            exists = false;
            if (_anim != null)
            {
                try
                {
                    foreach (AnimatorControllerParameter p in _anim.parameters)
                    {
                        if (p.name == name)
                        {
                            exists = true;
                            break;
                        }
                    }
                }
                catch { }
            }
            _paramCache[name] = exists;
            return exists;
        }

        private bool HasSleepParam()
        {
            return ParamExists("sleeping");
        }

        /// <summary>
        /// Called every frame, but acts only when the requested state differs from the last one.
        /// The flag is updated before the try, so a failure is not retried. Down prefers the
        /// "sleeping" bool, set only on the owner and spread through ZSyncAnimation; without that
        /// parameter it fires the local "dead" trigger. Up rebinds the animator.
        /// </summary>
        private void ApplyDownVisual(bool down)
        {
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
                    ResetAnimator(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// On the owner, it clears the synced sleeping bool. Rebind returns the animator to its
        /// default state and Update(0) applies it. With skipGetUp, it also advances 2 s.
        /// </summary>
        private void ResetAnimator(bool skipGetUp = false)
        {
            try
            {
                if (Nv != null && Nv.IsOwner() && _zanim != null && HasSleepParam()) _zanim.SetBool("sleeping", false);
                if (_anim != null)
                {
                    _anim.Rebind();
                    _anim.Update(0f);
                    if (skipGetUp) _anim.Update(2f);
                }
            }
            catch { }
        }

        // ---------------- RPCs ----------------

        private void RPC_Butcher(long sender)
        {
            _butcherUntil = Time.time + 2f;
        }

        internal bool ButcherActive
        {
            get { return Time.time < _butcherUntil; }
        }

        internal void NotifyButcher()
        {
            if (_inited && Nv != null && Nv.IsValid()) Nv.InvokeRPC("TC_Butcher");
        }

        /// <summary>
        /// Only the owner changes the timer. If 0.5 s or less would remain, the creature recovers
        /// at once. Example: 10 s left with 8 s help leaves 2 s stored; 1 s left with 0.8 s help
        /// leaves 0.2 s, so it recovers.
        /// </summary>
        private void RPC_Help(long sender, float seconds)
        {
            if (!Nv.IsOwner()) return;
            ZDO zdo = Nv.GetZDO();
            float left = zdo.GetFloat(K_DownLeft, 0f);
            if (left <= 0f) return;
            left -= seconds;
            if (left <= 0.5f) Recover();
            else zdo.Set(K_DownLeft, left);
        }

        /// <summary>
        /// Sets the action lock on the helping client while the creature is down, then sends
        /// HelpSeconds to be applied by the owner.
        /// </summary>
        internal void Help()
        {
            if (IsDowned) _lockUntil = Time.time + Mathf.Max(0f, Cfg.RecoverLockSeconds.Value);
            Nv.InvokeRPC("TC_Help", Cfg.HelpSeconds.Value);
        }

        internal void GiveXp(float xp)
        {
            if (xp > 0f && _inited && Nv != null && Nv.IsValid()) Nv.InvokeRPC("TC_AddXp", xp);
        }

        /// <summary>
        /// Applied only by the owner, only for tamed creatures with stars enabled. XP is added to
        /// the ZDO total. The second threshold is raised to at least the first, and the star is
        /// capped at MaxStars. The level only rises, never falls, and a star-up also restores full
        /// health. Example: thresholds 100 and 300 with MaxStars 1: a total of 350 gives star 2,
        /// capped to 1, so the level becomes 2.
        /// </summary>
        private void RPC_AddXp(long sender, float xp)
        {
            if (!Nv.IsOwner() || !Ch.IsTamed() || !Cfg.StarsEnabled.Value || xp <= 0f) return;
            ZDO zdo = Nv.GetZDO();
            float total = zdo.GetFloat(K_Xp, 0f) + xp;
            zdo.Set(K_Xp, total);
            float xp1 = Cfg.XpStar1.Value;
            float xp2 = Mathf.Max(xp1, Cfg.XpStar2.Value);
            int star = total >= xp2 ? 2 : (total >= xp1 ? 1 : 0);
            star = Mathf.Min(star, Cfg.MaxStars.Value);
            int current = Ch.GetLevel() - 1;
            if (star > current)
            {
                Ch.SetLevel(star + 1);
                zdo.Set(K_Level, star + 1);
                Ch.SetHealth(Ch.GetMaxHealth());
                try
                {
                    if (Tm.m_tamedEffect != null)
                        Tm.m_tamedEffect.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
                }
                catch { }
                CompanionManager.Say(gameObject, Loc.T("star_up", star, Cfg.MaxStars.Value));
            }
        }

        /// <summary>
        /// A stored level of 0 means none was ever set, so the creature keeps its own level.
        /// </summary>
        private void SyncLevelVisual()
        {
            ZDO zdo = Nv.GetZDO();
            if (zdo == null) return;
            int level = zdo.GetInt(K_Level, 0);
            if (level > 0 && level != Ch.GetLevel()) Ch.SetLevel(level);
        }

        // ---------------- Anzeige ----------------

        internal static string Fmt(float sec)
        {
            // Rounds up to whole seconds and formats as m:ss. Example: 61.2 becomes 62, shown as
            // "1:02"; negative values show "0:00".
            int total = Mathf.Max(0, Mathf.CeilToInt(sec));
            return (total / 60).ToString() + ":" + (total % 60).ToString("00");
        }

        /// <summary>
        /// Returns an empty string for untamed creatures and when the leader is not present on this
        /// client. A knocked-out creature shows its countdown; otherwise it shows the leader's
        /// name.
        /// </summary>
        internal string HudLabel()
        {
            if (Nv == null || !Nv.IsValid() || Ch == null || !Ch.IsTamed()) return "";
            if (IsDowned) return "<color=#ff5a5a>" + Loc.T("knocked") + " " + Fmt(DownLeft) + "</color>";
            long id = LeaderId;
            if (id == 0) return "";
            Player leader = FindPlayer(id);
            if (leader == null) return "";
            return "<color=#ffffff>" + Loc.T("follows", leader.GetPlayerName()) + "</color>";
        }

        /// <summary>
        /// For untamed creatures, shows taming progress from the game's "TameTimeLeft" value, but
        /// only after more than 0.5 s of progress. Example: 600 s total and 450 s left give 25%.
        /// For tamed creatures it shows the first-aid hint while down, otherwise the group command
        /// hint if the creature can be commanded.
        /// </summary>
        internal string ExtraHover()
        {
            if (Nv == null) return "";
            ZDO zdo = Nv.GetZDO();
            if (zdo == null) return "";

            if (!Ch.IsTamed())
            {
                if (!Cfg.ShowTimer.Value) return "";
                float total = Tm.m_tamingTime;
                if (total <= 0f) return "";
                float left = zdo.GetFloat("TameTimeLeft", total);
                bool started = left < total - 0.5f;
                if (!started) return "";
                float pct = Mathf.Clamp01(1f - left / total) * 100f;
                string text = "\n" + Loc.T("taming") + ": <color=yellow>" + Fmt(left) + "</color> / " + Fmt(total)
                    + "  (" + pct.ToString("0") + "%)";
                if (SafeHungry()) text = text + "\n<color=orange>" + Loc.T("paused") + "</color>";
                return text;
            }

            string hover = "";
            if (IsDowned)
            {
                hover = hover + "\n<color=red>" + Loc.T("knocked") + ": " + Fmt(DownLeft) + "</color>  "
                    + CompanionManager.WrapHint(CompanionManager.UseKeyHint()) + Loc.T("first_aid");
            }
            else if (Tm.m_commandable && Cfg.ShowGroupKeyHint.Value)
            {
                hover = hover + "\n" + CompanionManager.WrapHint(CompanionManager.GroupKeyHint()) + Loc.T("all_cmd");
            }
            return hover;
        }

        // ---------------- Hilfstypen ----------------

        private struct Throttle
        {
            private float _t;

            /// <summary>
            /// Returns true at most once per 0.05 s of accumulated time and then drops any
            /// remainder. It changes the struct in place, which works because it is called on a
            /// field.
            /// </summary>
            public bool Check(float dt)
            {
                _t += dt;
                if (_t < 0.05f) return false;
                _t = 0f;
                return true;
            }
        }

        /// <summary>
        /// One recorded field value. Key joins the component type, the declaring type and the field
        /// name; it is used in the log and for the "sleep" exclusion.
        /// </summary>
        private sealed class FieldRef
        {
            public object Obj;
            public System.Reflection.FieldInfo F;
            public System.Type Root;
            public object Val;

            public string Key
            {
                get { return Root.Name + "." + F.DeclaringType.Name + "." + F.Name; }
            }
        }

        /// <summary>
        /// Healthy state taken by Capture and compared or restored by DiffAndRestore. HasRb and
        /// HasAnim tell whether the matching values were recorded.
        /// </summary>
        private sealed class Snap
        {
            public bool HasRb;
            public bool RbKin;
            public bool RbGrav;
            public bool RbDetect;
            public RigidbodyConstraints RbConstraints;
            public bool HasAnim;
            public bool AnimOn;
            public bool AnimRoot;
            public float AnimSpeed;
            public readonly List<FieldRef> Fields = new List<FieldRef>();
            public readonly Dictionary<Behaviour, bool> Enabled = new Dictionary<Behaviour, bool>();
        }
    }
}
