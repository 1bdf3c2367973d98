// Stand-in for Valheim (the game): BaseAI and MonsterAI, a creature's brain (plainly: a monster walks toward the nearest player it hunts or sees).
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public bool m_avoidLand;

    protected ZNetView m_nview;
    protected Character m_character;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    protected virtual void Update() { }

    // A raid creature hunts players: it comes for them from any distance.
    public void SetHuntPlayer(bool hunt)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_huntPlayer, hunt);
    }

    public bool HuntPlayer() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_huntPlayer);

    // The nearest living player in the same world part (surface or interior); any distance when hunting.
    protected Player FindTarget()
    {
        Player best = null;
        float bestDistance = HuntPlayer() ? float.MaxValue : m_viewRange;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead() || player.InInterior() != Character.InInterior(transform.position)) continue;
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance > bestDistance) continue;
            best = player;
            bestDistance = distance;
        }
        return best;
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;

    // The owner moves the creature toward its target at run speed, on the ground (or the water surface).
    protected override void Update()
    {
        base.Update();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return;
        if (m_character.IsDead() || m_character.IsTeleporting()) return;
        Player target = FindTarget();
        if (target == null) return;
        Vector3 to = target.transform.position - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (distance <= m_attackRange) return;
        Vector3 position = transform.position + to / distance * Mathf.Min(m_character.m_runSpeed * Time.deltaTime, distance - m_attackRange);
        if (!m_character.InInterior() && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out float ground))
        {
            // A sea creature stops at the shore.
            if (m_avoidLand && ground > ZoneSystem.instance.m_waterLevel) return;
            position.y = m_character.m_canSwim ? Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) : ground;
        }
        transform.position = position;
        transform.rotation = Quaternion.LookRotation(to);
    }
}
