// Stand-in for Valheim's HitData, Attack, Projectile and GrapplingPoint (game classes), written for HeimToolz's tests; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // Damage a creature takes (the tool-only chop and pickaxe damage is not counted).
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker()
    {
        return m_attacker;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }
}

public class Attack
{
    public float m_attackStamina = 10f;
    public float m_reloadTime = 2f;
    public float m_blockReloadTime;
    public float m_launchAngle;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public GameObject m_attackProjectile;
}

/// <summary>
/// With no update step here, m_vel, m_gravity, m_drag and m_ttl are only stored, so the object
/// never flies, hits or expires as the game's projectile does.
/// </summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity = 9.81f;
    public float m_drag;
    public float m_ttl = 4f;
    public Vector3 m_vel;
    public Character m_owner;
    public float m_hitNoise;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity.normalized);
    }
}

public class GrapplingPoint : MonoBehaviour
{
    public float m_maxLength = 50f;
}
