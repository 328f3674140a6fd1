/*
 * Lets a tamed companion pass through nearby players by turning off physics collisions between its
 * colliders and theirs, then restores them once they have separated. Each companion owns one
 * PassThrough whose Tick decides every frame whether ghosting is wanted, based on the configured
 * mode, the nearest living player, dungeon height and how narrow the surroundings are. Apply
 * records each affected player's colliders in _pairs so that TryRelease can undo exactly those
 * pairs after a delay, and only when no recorded collider still overlaps the companion. The file
 * also holds Provoke, which stamps a creature's ZDO with a network time in milliseconds and treats
 * it as provoked for thirty seconds afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameCompanions
{
    // Ghost a companion through nearby players (every collider, both directions, via
    // Physics.IgnoreCollision) so nobody gets shoved. "Narrow & Dungeons" wants the ghosting
    // only where people are actually squeezed; a wide room is left alone. Returns when apart.
    internal sealed class PassThrough
    {
        internal const string ModeNarrow = "Narrow & Dungeons";
        internal const string ModeAlways = "Always";
        internal const string ModeOff = "Off";

        /// <summary>
        /// Radius in metres within which a living player makes ghosting wanted at all.
        /// </summary>
        private const float ScanRange = 8f;
        /// <summary>
        /// Larger radius used when applying, so every player within 14 m is ghosted once any player
        /// within 8 m triggers it.
        /// </summary>
        private const float ApplyRange = 14f;
        /// <summary>
        /// Seconds ghosting must be unwanted before a release is attempted.
        /// </summary>
        private const float ReleaseDelay = 1.5f;
        private const float OverlapMargin = 0.3f;
        /// <summary>
        /// Seconds between rescans of the companion's own colliders.
        /// </summary>
        private const float OwnRefresh = 10f;

        private readonly CompanionController _c;
        /// <summary>
        /// The companion's enabled, non-trigger colliders, cached by RefreshOwn.
        /// </summary>
        private readonly List<Collider> _own = new List<Collider>();
        /// <summary>
        /// Per player, every collider that has been paired with ours; TryRelease re-enables
        /// collisions for exactly these and then clears the map.
        /// </summary>
        private readonly Dictionary<Player, List<Collider>> _pairs = new Dictionary<Player, List<Collider>>();
        /// <summary>
        /// Scratch buffer shared by all instances; it is cleared before and after each
        /// GetComponentsInChildren call so no stale colliders carry over.
        /// </summary>
        private static readonly List<Collider> _tmp = new List<Collider>();
        /// <summary>
        /// True while ghosting is on; used for the on/off debug messages and to decide whether
        /// releasing is pending.
        /// </summary>
        private bool _ghost;
        /// <summary>
        /// Seconds since ghosting was last wanted.
        /// </summary>
        private float _idle;
        /// <summary>
        /// Far in the past so the first RefreshOwn call always scans.
        /// </summary>
        private float _ownAt = -999f;

        internal PassThrough(CompanionController c)
        {
            _c = c;
        }

        internal void Tick(float dt)
        {
            // When wanted, Apply runs every tick so players who come within range later, or
            // colliders that appear later, are ghosted too.
            if (Wanted())
            {
                _idle = 0f;
                Apply();
                if (!_ghost)
                {
                    _ghost = true;
                    if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo("PassThrough AN: " + _c.name);
                }

                return;
            }

            // Nothing is ghosted and nothing recorded, so there is nothing to release.
            if (!_ghost && _pairs.Count == 0) return;
            _idle += dt;
            // Example: with ReleaseDelay 1.5 and 60 ticks per second, about 90 unwanted ticks pass
            // before TryRelease is tried.
            if (_idle < ReleaseDelay) return;
            TryRelease();
        }

        private bool Wanted()
        {
            // A missing mode setting is treated like Off.
            if (!Cfg.Enabled.Value || Cfg.PassThroughMode == null) return false;
            string mode = Cfg.PassThroughMode.Value;
            if (mode == ModeOff) return false;
            Character ch = _c.Ch;
            if (ch == null || !ch.IsTamed()) return false;
            Vector3 cp = _c.transform.position;
            Player p = NearestPlayer(cp, ScanRange);
            if (p == null) return false;
            // Always mode needs only a living player within ScanRange; the downed, dungeon and
            // width checks below apply to Narrow & Dungeons.
            if (mode == ModeAlways) return true;
            // Downed: keep ghosted the whole time.
            if (_c.IsDowned) return true;
            Vector3 pp = p.transform.position;
            // Dungeons sit high above the world.
            if (cp.y > 3000f || pp.y > 3000f) return true;
            float need = Cfg.NarrowWidth.Value;
            // Either position being narrow enough triggers ghosting; a narrow spot at the player
            // alone is enough.
            return Width(cp) < need || Width(pp) < need;
        }

        private static Player NearestPlayer(Vector3 pos, float range)
        {
            Player best = null;
            // Comparing squared distances avoids square roots; the bound shrinks to each closer
            // player found, so the nearest one within range wins.
            float bd = range * range;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p.IsDead()) continue;
                float d = (p.transform.position - pos).sqrMagnitude;
                // Players exactly at the range limit are excluded.
                if (d >= bd) continue;
                bd = d;
                best = p;
            }

            return best;
        }

        // Distance to enclosing geometry, the narrowest of the four wall axes. 8 rays so diagonal
        // corners count.
        private const float RayCap = 6f;

        private static int _wallMask = -1;

        private static int WallMask
        {
            get
            {
                // Resolved once and cached; -1 marks "not yet computed" because a real mask from
                // these layers is non-negative.
                if (_wallMask < 0) _wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                return _wallMask;
            }
        }

        /// <summary>
        /// Scratch for Width's eight ray lengths, shared by all callers.
        /// </summary>
        private static readonly float[] Rays = new float[8];

        /// <summary>
        /// Each ray is capped at 6 m, so the result is between 0 and 12. Example: in a corridor
        /// with walls 1 m to each side, the side rays sum to 2, the diagonal pair to about 2.83 and
        /// the length-wise pair to the capped 12, so Width returns 2, which counts as narrow
        /// whenever NarrowWidth exceeds 2.
        /// </summary>
        private static float Width(Vector3 pos)
        {
            // Rays start one metre up so the ground under the feet does not count as a wall.
            Vector3 o = pos + Vector3.up * 1f;
            int mask = WallMask;
            for (int i = 0; i < 8; i++)
            {
                // Index i points at i*45 degrees, so rays i and i+4 point in opposite directions.
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                Rays[i] = Physics.Raycast(o, dir, out RaycastHit h, RayCap, mask, QueryTriggerInteraction.Ignore)
                    ? h.distance
                    : RayCap;
            }

            float m = float.MaxValue;
            // Sums each opposite pair to get the full width across that axis and keeps the
            // smallest of the four.
            for (int i = 0; i < 4; i++) m = Mathf.Min(m, Rays[i] + Rays[i + 4]);
            return m;
        }

        // Own colliders, refreshed only occasionally (and when the set is empty).
        private void RefreshOwn()
        {
            // Rescans when the cache is empty or older than OwnRefresh seconds; otherwise the
            // cached list is reused even if colliders changed meanwhile.
            if (_own.Count > 0 && Time.time - _ownAt < OwnRefresh) return;
            _ownAt = Time.time;
            _own.Clear();
            _tmp.Clear();
            _c.GetComponentsInChildren(false, _tmp);
            for (int i = 0; i < _tmp.Count; i++)
            {
                Collider col = _tmp[i];
                // Disabled colliders and triggers are skipped because only solid contact pushes
                // players.
                if (col != null && col.enabled && !col.isTrigger) _own.Add(col);
            }

            _tmp.Clear();
        }

        private void DropDeadPlayers()
        {
            List<Player> dead = null;
            // Unity's overloaded == makes destroyed players compare equal to null; they are
            // collected first because the dictionary cannot be changed while it is enumerated.
            foreach (KeyValuePair<Player, List<Collider>> kv in _pairs)
                if (kv.Key == null)
                {
                    if (dead == null) dead = new List<Player>();
                    dead.Add(kv.Key);
                }

            if (dead != null)
                foreach (Player p in dead)
                    _pairs.Remove(p);
        }

        // Ghost us against every player nearby; their colliders are remembered for the release.
        private void Apply()
        {
            RefreshOwn();
            // With no own colliders there is nothing to pair, and nothing is recorded.
            if (_own.Count == 0) return;
            DropDeadPlayers();
            Vector3 pos = _c.transform.position;
            const float r2 = ApplyRange * ApplyRange;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null) continue;
                // Uses squared distance against ApplyRange squared, i.e. 196 for 14 m.
                if ((p.transform.position - pos).sqrMagnitude > r2) continue;
                if (!_pairs.TryGetValue(p, out List<Collider> cols))
                {
                    cols = new List<Collider>();
                    _pairs[p] = cols;
                }

                _tmp.Clear();
                p.GetComponentsInChildren(false, _tmp);
                for (int k = 0; k < _tmp.Count; k++)
                {
                    Collider pc = _tmp[k];
                    if (pc == null || !pc.enabled || pc.isTrigger) continue;
                    // Each player collider is recorded once, whatever its current ignore state, so
                    // the release also covers pairs ghosted on earlier ticks.
                    if (!cols.Contains(pc)) cols.Add(pc);
                    for (int o = 0; o < _own.Count; o++)
                    {
                        Collider mine = _own[o];
                        if (mine == null) continue;
                        // Checks first so pairs that are already ignored are not set again.
                        if (!Physics.GetIgnoreCollision(pc, mine)) Physics.IgnoreCollision(pc, mine, true);
                    }
                }

                _tmp.Clear();
            }
        }

        // Anything still overlapping us (with a hair of margin)? Then keep ghosted.
        private bool Overlapping()
        {
            foreach (KeyValuePair<Player, List<Collider>> kv in _pairs)
            {
                if (kv.Key == null) continue;
                foreach (Collider pc in kv.Value)
                {
                    if (pc == null) continue;
                    Bounds pb = pc.bounds;
                    // Expand grows the total size, so twice the margin adds the margin on each side.
                    pb.Expand(OverlapMargin * 2f);
                    for (int o = 0; o < _own.Count; o++)
                    {
                        Collider mine = _own[o];
                        if (mine != null && pb.Intersects(mine.bounds)) return true;
                    }
                }
            }

            return false;
        }

        private void TryRelease()
        {
            if (Overlapping())
            {
                // Setting idle to the delay makes the next unwanted tick retry the release
                // immediately instead of waiting another 1.5 s.
                _idle = ReleaseDelay;
                return;
            }

            // Pairs are only re-enabled where the ignore flag is still set.
            foreach (KeyValuePair<Player, List<Collider>> kv in _pairs)
                foreach (Collider pc in kv.Value)
                {
                    if (pc == null) continue;
                    for (int o = 0; o < _own.Count; o++)
                    {
                        Collider mine = _own[o];
                        if (mine != null && Physics.GetIgnoreCollision(pc, mine)) Physics.IgnoreCollision(pc, mine, false);
                    }
                }

            // Forgetting all recorded players means the next Apply rebuilds the map from scratch.
            _pairs.Clear();
            _ghost = false;
            _idle = 0f;
            if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo("PassThrough AUS: " + _c.name);
        }
    }

    // Marks a creature as provoked for a time window, stored on its ZDO.
    internal static class Provoke
    {
        /// <summary>
        /// ZDO field holding the millisecond network time of the last provoking hit; 0 means never
        /// provoked.
        /// </summary>
        internal const string Key = "TC_Prov";
        /// <summary>
        /// Thirty seconds, in milliseconds.
        /// </summary>
        internal const long WindowMs = 30000L;

        private static long NowMs()
        {
            // Assumes ZNet.instance is present; both callers check it before calling.
            return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        internal static void Mark(Character victim)
        {
            if (ZNet.instance == null || victim == null) return;
            ZNetView nv = victim.GetComponent<ZNetView>();
            // Only the owner of the creature's network object writes the timestamp; on other
            // clients the call does nothing.
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(Key, NowMs());
        }

        internal static bool IsProvoked(Character c)
        {
            if (ZNet.instance == null || c == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            long t = nv.GetZDO().GetLong(Key, 0L);
            // Example: marked at 100000 ms and checked at 125000 ms gives 25000, under 30000, so
            // the creature is still provoked; at 131000 it no longer is.
            return t != 0 && NowMs() - t < WindowMs;
        }
    }
}
