// Stand-in for Valheim's TreeBase, TreeLog, MineRock, MineRock5 and Destructible (game classes), written for
// HeimToolz's tests; not the game's code. Each Damage(HitData hit) records the hit as it arrived (m_lastHit,
// m_lastHitDamage) and takes the damage that kind of object takes from m_health.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public HitData m_lastHit;
    public HitData.DamageTypes m_lastHitDamage;
    public int m_hitCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_lastHit = hit;
        m_lastHitDamage = hit.m_damage;
        m_hitCount++;
        // Only raw m_chop is taken off, with no damage modifiers or minimum tool tier, unlike the
        // game's TreeBase, which applies both.
        m_health -= hit.m_damage.m_chop;
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public HitData m_lastHit;
    public HitData.DamageTypes m_lastHitDamage;
    public int m_hitCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_lastHit = hit;
        m_lastHitDamage = hit.m_damage;
        m_hitCount++;
        m_health -= hit.m_damage.m_chop;
    }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    public HitData m_lastHit;
    public HitData.DamageTypes m_lastHitDamage;
    public int m_hitCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_lastHit = hit;
        m_lastHitDamage = hit.m_damage;
        m_hitCount++;
        m_health -= hit.m_damage.m_pickaxe;
    }
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;
    public HitData m_lastHit;
    public HitData.DamageTypes m_lastHitDamage;
    public int m_hitCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_lastHit = hit;
        m_lastHitDamage = hit.m_damage;
        m_hitCount++;
        m_health -= hit.m_damage.m_pickaxe;
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public HitData m_lastHit;
    public HitData.DamageTypes m_lastHitDamage;
    public int m_hitCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_lastHit = hit;
        m_lastHitDamage = hit.m_damage;
        m_hitCount++;
        // Total damage is taken off with no resistances or tool tier check, unlike the game's
        // Destructible, which applies both.
        m_health -= hit.GetTotalDamage();
    }
}
