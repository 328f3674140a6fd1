/*
 * Finds which ship a player is on and free deck spots around them for companions. ShipOf tries the
 * ship the player stands on, then (for the local player) the reflected static GetLocalShip, then a
 * downward ray, and caches the result for one player ID for 0.25 s. Its rays include trigger
 * colliders and keep only hits whose collider has a Ship parent. Every ray query reuses the one
 * shared hit buffer.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    // Another version of ShipHelper, whose rays also hit trigger colliders; nothing calls it.
    internal static class ShipHelper2
    {
        private static readonly MethodInfo GetLocalShip = AccessTools.Method(typeof(Ship), "GetLocalShip");
        /// <summary>
        /// RaycastNonAlloc fills at most 32 entries, so further hits are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        private static long _cId;
        private static Ship _cShip;
        /// <summary>
        /// Starting at -1 makes the first ShipOf call miss the cache, even for player ID 0.
        /// </summary>
        private static float _cTime = -1f;

        private static Ship ShipBelow(Vector3 pos, float maxDown)
        {
            // The ray starts 0.6 above pos and runs maxDown + 0.6, so it reaches exactly maxDown
            // below pos. Hits are checked in buffer order, which Unity does not sort by distance.
            int n = Physics.RaycastNonAlloc(pos + Vector3.up * 0.6f, Vector3.down, Hits,
                maxDown + 0.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].collider == null) continue;
                Ship s = Hits[i].collider.GetComponentInParent<Ship>();
                if (s != null) return s;
            }
            return null;
        }

        internal static Ship ShipOf(Player p)
        {
            if (p == null) return null;
            long pid = p.GetPlayerID();
            // The cache answers only for the same player within 0.25 s. A null result is cached
            // too, and a lookup for another player replaces the entry.
            if (pid == _cId && Time.time - _cTime < 0.25f) return _cShip;
            Ship s = null;
            try
            {
                s = p.GetStandingOnShip();
                if (s == null && p == Player.m_localPlayer && GetLocalShip != null)
                    s = GetLocalShip.Invoke(null, null) as Ship;
                if (s == null)
                    s = ShipBelow(p.transform.position, 2f);
            }
            catch { s = null; }
            _cId = pid;
            _cTime = Time.time;
            _cShip = s;
            return s;
        }

        internal static bool IsAboard(Vector3 pos, Ship ship)
        {
            // Aboard means the ship found within 1.3 below pos is this ship. A null ship or a
            // failed query gives false.
            try { return ship != null && ShipBelow(pos, 1.3f) == ship; }
            catch { return false; }
        }

        internal static bool IsMoving(Ship ship)
        {
            try
            {
                Rigidbody rb = ship.GetComponent<Rigidbody>();
                // A squared speed above 1 means faster than 1 unit per second.
                return rb != null && rb.velocity.sqrMagnitude > 1f;
            }
            catch { return false; }
        }

        internal static bool Excluded(GameObject go)
        {
            // The same "(Clone)"-stripping, case-insensitive comma-list match as the dungeon
            // exclusion, but against Cfg.ShipExcluded.
            string n = (go.name ?? "").Replace("(Clone)", "").Trim();
            if (n.Length == 0) return false;
            foreach (string part in Cfg.ShipExcluded.Value.Split(','))
                if (string.Equals(part.Trim(), n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Searches rings of radius 1.6 to 4.0 around the leader, each with 9 directions 40° apart.
        /// Instance ID mod 9 sets the starting direction, so different companions try different
        /// spots first. For example, shift 4 starts at 160°, then 200°, wrapping to 0°.
        /// </summary>
        internal static bool TryFindDeck(Ship ship, Player leader, CompanionController self, out Vector3 pos)
        {
            pos = Vector3.zero;
            Vector3 lp = leader.transform.position;
            int shift = Mathf.Abs(self.GetInstanceID()) % 9;
            float[] rings = { 1.6f, 2.4f, 3.2f, 4.0f };
            foreach (float ring in rings)
                for (int k = 0; k < 9; k++)
                {
                    float a = ((shift + k) % 9) * 40f;
                    Vector3 off = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * ring;
                    Vector3 origin = lp + off + Vector3.up * 2.5f;
                    // Each ray starts 2.5 above the ring point and is 5 long, so it covers 2.5
                    // above to 2.5 below the leader's height.
                    int n = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, 5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
                    bool found = false; RaycastHit best = default(RaycastHit);
                    for (int i = 0; i < n; i++)
                    {
                        RaycastHit hit = Hits[i];
                        if (hit.collider == null || hit.normal.y < 0.6f) continue;
                        if (hit.collider.GetComponentInParent<Ship>() != ship) continue;
                        // Only flat hits on this ship within 1.2 of the leader's height count, and
                        // the nearest of them is kept.
                        if (hit.point.y < lp.y - 1.2f || hit.point.y > lp.y + 1.2f) continue;
                        if (!found || hit.distance < best.distance) { best = hit; found = true; }
                    }
                    if (!found) continue;
                    Vector3 spot = best.point + Vector3.up * 0.25f;
                    // Headroom from 0.3 to 1.6 above the deck must be clear of any collider,
                    // triggers included.
                    if (Physics.Linecast(best.point + Vector3.up * 0.3f, best.point + Vector3.up * 1.6f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide)) continue;
                    bool taken = false;
                    foreach (CompanionController o in CompanionController.All)
                        if (o != null && o != self && (o.transform.position - spot).sqrMagnitude < 1f) { taken = true; break; }
                    if (taken) continue;
                    pos = spot;
                    return true;
                }
            return false;
        }
    }
}
