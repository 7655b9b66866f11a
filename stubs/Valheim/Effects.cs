// Stand-in for the game (Valheim): status effects (poison, burning, frost, rested, weather ...) and each character's SEMan.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_time;
    protected Character m_character;

    // The stable hash of the internal name; ObjectDB and SEMan find effects by it.
    public int NameHash() => name.GetStableHashCode();

    public Character GetCharacter() => m_character;

    /// <summary>
    /// Valheim's StatusEffect also triggers its start effects here and shows the start message with
    /// its own configurable message type. This stub does neither: it plays no effects and always
    /// uses TopLeft.
    /// </summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (!string.IsNullOrEmpty(m_startMessage))
        {
            character.Message(MessageHud.MessageType.TopLeft, m_startMessage);
        }
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    // A ttl of 0 lasts until removed.
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public void ResetTime() => m_time = 0f;

    public float GetRemainingTime() => m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time) : 0f;

    public virtual void Stop()
    {
        // Valheim's StatusEffect also triggers its stop effects and shows the stop message with
        // its own configurable message type. This stub only shows the message, always at TopLeft.
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null)
        {
            m_character.Message(MessageHud.MessageType.TopLeft, m_stopMessage);
        }
    }
}

// Damage spread over the rest of the effect's time, one hit every m_damageInterval seconds.
public abstract class SE_DamageOverTime : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damageLeft;
    private float m_tickTimer;

    protected void AddDamageLeft(float damage)
    {
        if (damage > 0f)
        {
            m_damageLeft += damage;
        }
    }

    protected abstract HitData MakeHit(float damage);

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_tickTimer += dt;
        if (m_tickTimer < m_damageInterval || m_damageLeft <= 0f || m_character == null)
        {
            return;
        }
        m_tickTimer -= m_damageInterval;
        int ticks = m_ttl > 0f ? Mathf.FloorToInt(GetRemainingTime() / m_damageInterval) + 1 : 5;
        float damage = m_damageLeft / Mathf.Max(1, ticks);
        m_damageLeft -= damage;
        m_character.Damage(MakeHit(damage));
    }
}

public class SE_Poison : SE_DamageOverTime
{
    public void AddDamage(float damage) => AddDamageLeft(damage);

    protected override HitData MakeHit(float damage)
    {
        var hit = new HitData { m_hitType = HitData.HitType.Poisoned };
        hit.m_damage.m_poison = damage;
        return hit;
    }
}

public class SE_Burning : SE_DamageOverTime
{
    public void AddFireDamage(float damage) => AddDamageLeft(damage);

    protected override HitData MakeHit(float damage)
    {
        var hit = new HitData { m_hitType = HitData.HitType.Burning };
        hit.m_damage.m_fire = damage;
        return hit;
    }
}

public class SE_Frost : SE_DamageOverTime
{
    public void AddDamage(float damage) => AddDamageLeft(damage);

    protected override HitData MakeHit(float damage)
    {
        var hit = new HitData { m_hitType = HitData.HitType.Frost };
        hit.m_damage.m_frost = damage;
        return hit;
    }
}

// The status effects on one character: each is its own copy of the ObjectDB template.
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    // An effect already on the character is returned as it is (its timer restarted when asked).
    public StatusEffect AddStatusEffect(StatusEffect template, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(template.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect se = Object.Instantiate(template);
        se.name = template.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null)
        {
            return false;
        }
        Remove(se, quiet);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            Remove(se, quiet);
        }
    }

    private void Remove(StatusEffect se, bool quiet)
    {
        m_statusEffects.Remove(se);
        if (!quiet)
        {
            se.Stop();
        }
        Object.Destroy(se);
    }

    // Ticks every effect; finished ones are removed.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!m_statusEffects.Contains(se))
            {
                continue;
            }
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && m_statusEffects.Contains(se))
            {
                Remove(se, false);
            }
        }
    }

    public float GetMultiplier(System.Func<StatusEffect, float> pick)
    {
        float m = 1f;
        m_statusEffects.ForEach(se => m *= pick(se));
        return m;
    }
}
