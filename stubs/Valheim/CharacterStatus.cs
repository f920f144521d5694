// Stand-in for Valheim's SEMan, StatusEffect, SE_Stats and Skills (game classes), written for HeimToolz's tests; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;
    // Seconds since the effect started on its character.
    public float m_time;
    public Character m_character;

    private int m_nameHash;
    private string m_nameHashSource;

    // Hash of the object's name (the same rule as ZNetScene/ObjectDB names), cached until the name changes.
    public int NameHash()
    {
        string n = name ?? "";
        if (m_nameHashSource != n)
        {
            m_nameHash = n.GetStableHashCode();
            m_nameHashSource = n;
        }
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public void ResetTime()
    {
        m_time = 0f;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
}

public class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Dictionary<int, StatusEffect> m_nameHashToStatusEffect = new Dictionary<int, StatusEffect>();
    // What ModifyAdrenaline / ModifyStagger were handed, summed (the character's gauges).
    public float m_adrenaline;
    public float m_stagger;

    public SEMan(Character character)
    {
        m_character = character;
    }

    // Starts a copy of the template (or returns the running one with that name).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        int hash = statusEffect.NameHash();
        if (m_nameHashToStatusEffect.TryGetValue(hash, out StatusEffect running) && running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect effect = UnityEngine.Object.Instantiate(statusEffect);
        effect.name = statusEffect.name;
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        m_nameHashToStatusEffect[hash] = effect;
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_nameHashToStatusEffect.TryGetValue(nameHash, out StatusEffect effect) ? effect : null;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        if (!m_nameHashToStatusEffect.TryGetValue(nameHash, out StatusEffect effect)) return false;
        m_nameHashToStatusEffect.Remove(nameHash);
        m_statusEffects.Remove(effect);
        return true;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    // Advances every effect and drops the ones whose time ran out.
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            if (effect == null) { m_statusEffects.RemoveAt(i); continue; }
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect.NameHash(), false);
        }
    }

    /// <summary>
    /// baseValue is ignored and use is never changed: the value is only added to m_adrenaline (and
    /// likewise to m_stagger below), where the game's SEMan passes use through its running status
    /// effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAdrenaline(float baseValue, ref float use)
    {
        m_adrenaline += use;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStagger(float baseValue, ref float use)
    {
        m_stagger += use;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Pickaxes,
        Crossbows,
        Farming
    }

    public Dictionary<SkillType, float> m_skillLevels = new Dictionary<SkillType, float>();

    public void SetSkillLevel(SkillType skillType, float level)
    {
        m_skillLevels[skillType] = Mathf.Clamp(level, 0f, 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType)
    {
        return m_skillLevels.TryGetValue(skillType, out float level) ? level : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(SkillType skillType)
    {
        return (m_skillLevels.TryGetValue(skillType, out float level) ? level : 0f) / 100f;
    }
}
