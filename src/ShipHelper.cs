/*
 * Finds which ship a player or position is on and picks standing spots on that ship's deck for
 * companions. ShipOf tries the game's own standing-on checks first and then falls back to a
 * downward ray through ShipBelow, caching one player's answer for a quarter second. IsAboard,
 * IsMoving and Excluded give quick yes/no checks, and TryFindDeck scans rings around the leader
 * for a level, uncovered plank no other companion is standing on. All ray queries share one
 * 32-entry hit buffer.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    // Plank detection and walkable deck spots.
    internal static class ShipHelper
    {
        // Ship.GetLocalShip, looked up by name.
        private static readonly MethodInfo GetLocalShip =
            AccessTools.Method(typeof(Ship), "GetLocalShip");

        /// <summary>
        /// Non-allocating ray buffer shared by ShipBelow and TryFindDeck; hits beyond 32 are
        /// dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        // Short-lived cache: every companion and pass-through tick asks repeatedly.
        private static long _cId;
        /// <summary>
        /// Single-entry cache for ShipOf keyed by player ID, so asking about a different player
        /// overwrites it; -1 makes the first call miss.
        /// </summary>
        private static float _cTime = -1f;
        private static Ship _cShip;

        // Ship whose plank is under pos, or null.
        private static Ship ShipBelow(Vector3 pos, float maxDown)
        {
            // Starting 0.6 m above and extending the length by the same amount means surfaces from
            // just above pos down to maxDown below it are tested.
            int n = Physics.RaycastNonAlloc(pos + Vector3.up * 0.6f, Vector3.down,
                Hits, maxDown + 0.6f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].collider == null) continue;
                // Non-alloc hits come back in no set order, so the first hit whose collider
                // belongs to a Ship is returned, not necessarily the nearest.
                Ship s = Hits[i].collider.GetComponentInParent<Ship>();
                if (s != null) return s;
            }
            return null;
        }

        internal static Ship ShipOf(Player p)
        {
            if (p == null) return null;
            long id = p.GetPlayerID();
            // Within 0.25 s the cached ship, which may be null, is reused for the same player.
            if (id == _cId && Time.time - _cTime < 0.25f) return _cShip;
            Ship s = null;
            try
            {
                s = p.GetStandingOnShip();
                // The reflected lookup is only used for the local player and only when the method
                // was found by name.
                if (s == null && p == Player.m_localPlayer && GetLocalShip != null)
                    s = GetLocalShip.Invoke(null, null) as Ship;
                // Last fallback: a plank within 2 m below the player.
                if (s == null) s = ShipBelow(p.transform.position, 2f);
            }
            catch { s = null; }
            // The result is cached even when it is null or the lookups threw.
            _cId = id;
            _cTime = Time.time;
            _cShip = s;
            return s;
        }

        // Is pos on this ship's deck (a plank a meter or two below it)?
        internal static bool IsAboard(Vector3 pos, Ship ship)
        {
            try
            {
                // True only when the first ship hit within 1.3 m below pos is this same ship.
                return ship != null && ShipBelow(pos, 1.3f) == ship;
            }
            catch { return false; }
        }

        internal static bool IsMoving(Ship ship)
        {
            try
            {
                Rigidbody rb = ship.GetComponent<Rigidbody>();
                // Moving means faster than 1 m/s, tested on squared speed.
                return rb != null && rb.velocity.sqrMagnitude > 1f;
            }
            catch { return false; }
        }

        internal static bool Excluded(GameObject go)
        {
            // Spawned copies carry a "(Clone)" suffix; removing it lets config names match
            // prefabs. Comparison against each comma-separated ShipExcluded entry ignores case and
            // surrounding spaces.
            string nm = (go.name ?? "").Replace("(Clone)", "").Trim();
            if (nm.Length == 0) return false;
            foreach (string e in Cfg.ShipExcluded.Value.Split(','))
                if (string.Equals(e.Trim(), nm, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // A free deck spot: ring around the leader, ray-down plank hit that is
        // roughly level and part of the ship, clear air above.
        internal static bool TryFindDeck(Ship ship, Player leader, CompanionController self, out Vector3 pos)
        {
            pos = Vector3.zero;
            Vector3 c = leader.transform.position;
            // Per-companion start angle so companions around the same leader try different spots
            // first; e.g. an instance ID of -17 gives 8, so the first angle tried is 320 degrees,
            // then 0, 40 and so on.
            int phase = Mathf.Abs(self.GetInstanceID()) % 9;
            float[] radii = { 1.6f, 2.4f, 3.2f, 4f };
            foreach (float r in radii)
            {
                for (int i = 0; i < 9; i++)
                {
                    // Nine directions 40 degrees apart on each of four radii, 36 candidates in
                    // all, with inner rings tried first.
                    float ang = ((phase + i) % 9) * 40f;
                    Vector3 off = Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * r;
                    Vector3 origin = c + off + Vector3.up * 2.5f;
                    int n = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, 5f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    bool hitAny = false;
                    RaycastHit best = new RaycastHit();
                    for (int h = 0; h < n; h++)
                    {
                        RaycastHit rh = Hits[h];
                        // A normal y below 0.6 means a slope steeper than roughly 53 degrees,
                        // which is rejected.
                        if (rh.collider == null || rh.normal.y < 0.6f) continue;
                        if (rh.collider.GetComponentInParent<Ship>() != ship) continue;
                        // The plank must be within 1.2 m of the leader's height, which excludes
                        // masts, rails and the sea floor.
                        if (rh.point.y < c.y - 1.2f || rh.point.y > c.y + 1.2f) continue;
                        // Among valid hits the shortest ray distance, i.e. the highest surface, is
                        // kept.
                        if (!hitAny || rh.distance < best.distance) { best = rh; hitAny = true; }
                    }
                    if (!hitAny) continue;
                    Vector3 p = best.point + Vector3.up * 0.25f;
                    // The 1.3 m column above the plank must be clear of colliders so the companion
                    // fits standing.
                    if (Physics.Linecast(best.point + Vector3.up * 0.3f, best.point + Vector3.up * 1.6f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    bool taken = false;
                    // A spot within 1 m of another companion is treated as taken.
                    foreach (CompanionController k in CompanionController.All)
                        if (k != null && k != self && (k.transform.position - p).sqrMagnitude < 1f) { taken = true; break; }
                    if (taken) continue;
                    pos = p;
                    return true;
                }
            }
            return false;
        }
    }
}
