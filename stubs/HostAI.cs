// Stand-in for the host game's creature AI (BaseAI, MonsterAI): only the members the plug-in
// calls, in plain working form. A monster picks the nearest enemy in view, walks to it and hits
// it; without one it goes for a built piece (when it is not tame), follows its follow target or
// walks back to its patrol point. IsEnemy and UpdateAI are real, non-inlined methods for the
// plug-in's patches.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;
    bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    void FixedUpdate()
    {
        if (m_nview == null || m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    protected virtual void UpdateAI(float dt) { }

    /// <summary>Tame creatures side with the players; animals are nobody's enemy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return fa != fb;
    }

    public bool IsAlerted() { return m_alerted; }
    internal void SetAlerted(bool alert) { m_alerted = alert; }
    public void StopMoving() { m_character.m_moveDir = Vector3.zero; }

    /// <summary>Walks to a point and stops within the given range; true once there.</summary>
    protected bool MoveTo(Vector3 point, float range)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= range) { StopMoving(); return true; }
        m_character.m_moveDir = d.normalized;
        transform.rotation = Quaternion.LookRotation(d);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt) { MoveTo(go.transform.position, 3f); }
}

public class MonsterAI : BaseAI
{
    public float m_viewRange = 20f;
    public float m_attackRange = 2f;
    public float m_attackInterval = 1f;
    public float m_damage = 10f;
    Character m_targetCreature;
    Component m_targetStatic;
    GameObject m_follow;
    bool m_patrol;
    Vector3 m_patrolPoint;
    bool m_sleeping;
    float m_attackTimer;

    public Character GetTargetCreature() { return m_targetCreature; }
    public GameObject GetFollowTarget() { return m_follow; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public void SetPatrolPoint() { m_patrol = true; m_patrolPoint = transform.position; }
    public void ResetPatrolPoint() { m_patrol = false; }
    void Wakeup() { m_sleeping = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateAI(float dt)
    {
        if (m_sleeping || m_character.IsDead()) return;
        m_attackTimer -= dt;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => !c.IsDead() && IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
            if (m_targetCreature != null) SetAlerted(true);
        }
        if (m_targetCreature == null && m_targetStatic == null && !m_character.IsTamed())
            m_targetStatic = Piece.FindObjectsNear(transform.position, m_viewRange).FirstOrDefault();

        if (m_targetCreature != null)
        {
            if (MoveTo(m_targetCreature.transform.position, m_attackRange) && m_attackTimer <= 0f)
            {
                m_attackTimer = m_attackInterval;
                m_targetCreature.Damage(new HitData { m_damage = m_damage, m_attacker = m_character });
            }
        }
        else if (m_targetStatic != null)
        {
            if (MoveTo(m_targetStatic.transform.position, m_attackRange) && m_attackTimer <= 0f)
            {
                m_attackTimer = m_attackInterval;
                var hit = new HitData { m_damage = m_damage, m_attacker = m_character };
                WearNTear wear = m_targetStatic.GetComponent<WearNTear>();
                if (wear != null) wear.Damage(hit);
                else m_targetStatic.GetComponent<Destructible>()?.Damage(hit);
            }
        }
        else if (m_follow != null) Follow(m_follow, dt);
        else if (m_patrol) MoveTo(m_patrolPoint, 1f);
        else StopMoving();
    }
}
