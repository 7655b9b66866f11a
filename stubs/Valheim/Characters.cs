// Stand-in for the game (Valheim): characters, the player, creature AI, taming, skills, hits and the player's controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using UnityEngine;
using Object = UnityEngine.Object;

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Burning,
        Frost,
        Poisoned,
        Self,
    }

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
        public float m_poison;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_poison;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public string m_defeatSetGlobalKey = "";
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected float m_hp;
    protected float m_maxHp;
    protected bool m_dead;
    private int m_level = 1;
    private bool m_tamed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_level = 1;
        m_tamed = false;
        m_dead = false;
        m_maxHp = m_hp = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The live characters.
    public static List<Character> GetAllCharacters() => s_characters;
    internal static void ResetAll() => s_characters.Clear();

    // Objects without a network record count as this machine's.
    public bool IsOwner() => m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_maxHp;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;
    public virtual bool InGodMode() => false;
    public virtual bool InGhostMode() => false;

    // The level scales the base health.
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        m_maxHp = m_hp = m_health * m_level;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHp = Mathf.Max(0f, health);
        m_hp = Mathf.Min(m_hp, m_maxHp);
    }

    public void SetHealth(float health)
    {
        m_hp = Mathf.Clamp(health, 0f, m_maxHp);
        if (m_hp <= 0f && !m_dead)
        {
            OnDeath();
        }
    }

    /// <summary>
    /// The showText argument is ignored here, so no number appears, unlike the game, which can show
    /// the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (!m_dead && hp > 0f)
        {
            m_hp = Mathf.Min(m_maxHp, m_hp + hp);
        }
    }

    [MethodImpl(NoInlining)]
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    [MethodImpl(NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        GetSkills()?.RaiseSkill(skill, value);
    }

    // God mode ignores hits; a player's hit makes the creature angry; no health left means death.
    public void Damage(HitData hit)
    {
        if (m_dead || hit == null || InGodMode())
        {
            return;
        }
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        if (hit.m_hitType == HitData.HitType.PlayerHit && m_baseAI != null)
        {
            m_baseAI.SetAggravated(true, BaseAI.AggravatedReason.Damage);
        }
        m_hp -= damage;
        if (m_hp <= 0f)
        {
            m_hp = 0f;
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    protected virtual void Update()
    {
        if (!m_dead && IsOwner())
        {
            m_seman.Update(Time.deltaTime);
        }
    }
}

public class Player : Character
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseStamina = 50f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_flySpeed = 10f;
    public int m_deaths;
    public int m_distantTeleports;
    private string m_playerName = "";
    private Inventory m_inventory;
    private Skills m_skills;
    private List<Food> m_foods;
    private float m_stamina;
    private float m_eitr;
    private float m_staminaDelay;
    private float m_regenTimer;
    private float m_envTimer;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_debugFly;
    private bool m_noPlacementCost;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_skills = new Skills(this);
        m_foods = new List<Food>();
        m_godMode = m_ghostMode = m_debugFly = m_noPlacementCost = false;
        m_deaths = m_distantTeleports = 0;
        s_players.Add(this);
        UpdateStats();
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;
    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerName(string name) => m_playerName = name ?? "";
    public Inventory GetInventory() => m_inventory;
    public override Skills GetSkills() => m_skills;
    public List<Food> GetFoods() => m_foods;
    public override bool InGodMode() => m_godMode;
    public void SetGodMode(bool god) => m_godMode = god;
    public override bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghost) => m_ghostMode = ghost;
    public bool IsDebugFlying() => m_debugFly;
    public bool PlacementCostDisabled => m_noPlacementCost;
    public void SetNoPlacementCost(bool noCost) => m_noPlacementCost = noCost;
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public float GetMaxStamina() => m_baseStamina + m_foods.Sum(f => f.m_stamina);
    public float GetMaxEitr() => m_foods.Sum(f => f.m_eitr);
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());

    internal static void ResetPlayers()
    {
        s_players.Clear();
        m_localPlayer = null;
    }

    [MethodImpl(NoInlining)]
    public override string GetHoverName() => m_playerName;

    // Shown on the local player's HUD only.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
        Message(MessageHud.MessageType.TopLeft, "Debug fly: " + m_debugFly);
    }

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaDelay = 1f;
    }

    // Up to three different foods at once; each raises health, stamina and eitr while it lasts.
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : s.m_name;
        if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f || m_foods.Count >= 3 || m_foods.Exists(f => f.m_name == name))
        {
            return false;
        }
        m_foods.Add(new Food { m_name = name, m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        UpdateStats();
        return true;
    }

    public void ClearFood()
    {
        m_foods.Clear();
        UpdateStats();
    }

    private void UpdateStats()
    {
        SetMaxHealth(m_health + m_foods.Sum(f => f.m_health));
        m_stamina = Mathf.Min(m_stamina, GetMaxStamina());
        m_eitr = Mathf.Min(m_eitr, GetMaxEitr());
    }

    // Blocked while the large map is open.
    [MethodImpl(NoInlining)]
    public bool TakeInput() => Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large;

    /// <summary>
    /// The player moves at once and the call always returns true in this stub, unlike the game,
    /// where a teleport takes time and is refused while one is already under way.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (distantTeleport)
        {
            m_distantTeleports++;
            Message(MessageHud.MessageType.Center, "$msg_loading");
        }
        return true;
    }

    // Items on slots outside the grid fall to the ground in front of the player.
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetInvalidItems())
        {
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        }
    }

    // Moves the player by the controls of one frame (relative to its facing); flight ignores the ground.
    public void ApplyControls(Vector3 move, bool run, bool up, bool down, float dt)
    {
        float speed = run && m_stamina > 0f ? m_runSpeed : m_walkSpeed;
        speed *= Mathf.Max(0.1f, m_seman.GetMultiplier(se => 1f + se.m_speedModifier));
        if (m_debugFly)
        {
            speed = m_flySpeed;
        }
        Vector3 pos = transform.position;
        if (move.sqrMagnitude > 0f)
        {
            pos += transform.rotation * move.normalized * speed * dt;
            if (run && !m_debugFly)
            {
                UseStamina(10f * dt);
                RaiseSkill(Skills.SkillType.Run, dt * 0.2f);
            }
        }
        if (m_debugFly)
        {
            pos.y += ((up ? 1f : 0f) - (down ? 1f : 0f)) * speed * dt;
        }
        transform.position = pos;
    }

    /// <summary>
    /// Dying keeps every skill level in this stub, unlike the game, which lowers the player's
    /// skills on death.
    /// </summary>
    protected override void OnDeath()
    {
        m_deaths++;
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (m_inventory.NrOfItems() > 0)
        {
            TombStone.Create(transform.position, m_playerName, m_inventory.GetAllItems().ToArray());
            m_inventory.RemoveAll();
        }
        m_seman.RemoveAllStatusEffects(true);
        m_foods.Clear();
        UpdateStats();
        transform.position = Game.instance != null ? Game.instance.GetSpawnPoint() : transform.position;
        m_hp = m_maxHp;
        m_stamina = GetMaxStamina();
        m_seman.AddStatusEffect("SoftDeath".GetStableHashCode());
    }

    protected override void Update()
    {
        base.Update();
        if (!IsOwner())
        {
            return;
        }
        float dt = Time.deltaTime;
        foreach (Food f in m_foods.ToArray())
        {
            f.m_time -= dt;
            if (f.m_time <= 0f)
            {
                m_foods.Remove(f);
            }
        }
        UpdateStats();
        m_staminaDelay -= dt;
        if (m_staminaDelay <= 0f)
        {
            AddStamina(6f * dt * m_seman.GetMultiplier(se => se.m_staminaRegenMultiplier));
        }
        AddEitr(1f * dt);
        m_regenTimer += dt;
        if (m_regenTimer >= 10f)
        {
            m_regenTimer = 0f;
            if (m_foods.Count > 0)
            {
                Heal(2f * m_foods.Count * m_seman.GetMultiplier(se => se.m_healthRegenMultiplier));
            }
        }
        if (!m_debugFly && WorldGenerator.instance != null)
        {
            transform.position = GameWorld.Ground(transform.position);
        }
        m_envTimer += dt;
        if (this == m_localPlayer && m_envTimer >= 1f)
        {
            m_envTimer = 0f;
            UpdateEnvironmentEffects();
        }
    }

    // Rain makes the player wet, cold weather (or a cold night) cold.
    private void UpdateEnvironmentEffects()
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        if (env == null)
        {
            return;
        }
        if (env.m_isWet)
        {
            m_seman.AddStatusEffect("Wet".GetStableHashCode(), true);
        }
        if (env.m_isCold || env.m_isFreezing || (env.m_isColdAtNight && EnvMan.instance.IsNight()))
        {
            m_seman.AddStatusEffect("Cold".GetStableHashCode(), true);
        }
    }
}

// Hunts players it counts as enemies within view range, attacks in reach; tamed ones are peaceful.
public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage,
        Building,
        Theif,
    }

    public float m_viewRange = 20f;
    public float m_attackRange = 2f;
    public float m_attackDamage = 5f;
    public float m_attackInterval = 2f;
    public float m_moveSpeed = 3f;
    public bool m_aggravatable = true;
    private Character m_character;
    private bool m_aggravated;
    private float m_attackTimer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_aggravated = false;
    }

    public bool IsAggravated() => m_aggravated;

    public void SetAggravated(bool aggravated, AggravatedReason reason)
    {
        if (m_aggravatable)
        {
            m_aggravated = aggravated;
        }
    }

    public static void AggravateAllInArea(Vector3 point, float radius, AggravatedReason reason)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai != null && Vector3.Distance(c.transform.position, point) <= radius)
            {
                ai.SetAggravated(true, reason);
            }
        }
    }

    // Players, unless tamed, "passivemobs" is set, or a peaceful creature that nobody angered.
    public bool IsEnemy(Character other)
    {
        if (other == null || other == m_character || other.IsDead() || !other.IsPlayer() || m_character.IsTamed())
        {
            return false;
        }
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("passivemobs"))
        {
            return false;
        }
        Character.Faction f = m_character.m_faction;
        return m_aggravated || (f != Character.Faction.AnimalsVeg && f != Character.Faction.Dverger
            && f != Character.Faction.PlayerSpawned && f != Character.Faction.Players);
    }

    public Character FindTarget()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestDist && !c.InGhostMode() && IsEnemy(c))
            {
                best = c;
                bestDist = d;
            }
        }
        return best;
    }

    private void Update()
    {
        if (m_character == null || m_character.IsDead() || !m_character.IsOwner())
        {
            return;
        }
        m_attackTimer -= Time.deltaTime;
        Character target = FindTarget();
        if (target == null)
        {
            return;
        }
        Vector3 to = target.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > m_attackRange)
        {
            transform.position = GameWorld.Ground(transform.position + to.normalized * Mathf.Min(m_moveSpeed * Time.deltaTime, to.magnitude));
        }
        else if (m_attackTimer <= 0f)
        {
            m_attackTimer = m_attackInterval;
            target.Damage(new HitData(m_attackDamage) { m_hitType = HitData.HitType.EnemyHit, m_attacker = m_character.GetZDOID() });
        }
    }
}

public class Tameable : MonoBehaviour
{
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public void Tame()
    {
        Character c = m_character != null ? m_character : GetComponent<Character>();
        if (c != null && !c.IsTamed())
        {
            c.SetTamed(true);
            GetComponent<BaseAI>()?.SetAggravated(false, BaseAI.AggravatedReason.Damage);
        }
    }

    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            Tameable t = c.GetComponent<Tameable>();
            if (t != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, point) <= radius)
            {
                t.Tame();
            }
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999,
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increaseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        public float GetNextLevelRequirement() => (float)Math.Pow(Math.Floor(m_level) + 1.0, 1.5) * 0.5f + 0.5f;

        // True when the level went up.
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += m_info.m_increaseStep * factor;
            if (m_accumulator < GetNextLevelRequirement())
            {
                return false;
            }
            m_level = Mathf.Min(100f, (float)Math.Floor(m_level) + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    public static List<SkillDef> s_skillDefs = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private readonly Player m_player;

    public Skills(Player player)
    {
        m_player = player;
    }

    private static SkillDef GetSkillDef(SkillType type) => s_skillDefs.Find(d => d.m_skill == type);

    // The skill's entry, made on first use.
    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill))
        {
            return skill;
        }
        SkillDef def = GetSkillDef(type);
        if (def == null)
        {
            return null;
        }
        return m_skillData[type] = new Skill(def);
    }

    public float GetSkillLevel(SkillType type) => GetSkill(type)?.m_level ?? 0f;

    // The skills used so far.
    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        Skill skill = GetSkill(type);
        if (skill != null && skill.Raise(factor))
        {
            m_player?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + type.ToString().ToLowerInvariant() + ": " + (int)skill.m_level);
        }
    }

    public void ResetSkill(SkillType type) => m_skillData.Remove(type);

    // A skill name (any case), or "all".
    public void CheatResetSkill(string name)
    {
        foreach (SkillDef def in s_skillDefs)
        {
            if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase) || string.Equals(def.m_skill.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                ResetSkill(def.m_skill);
                m_player?.Message(MessageHud.MessageType.TopLeft, "Skill reset: " + def.m_skill);
            }
        }
    }
}

// Reads the movement buttons and drives the local player.
public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private float m_yaw;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    [MethodImpl(NoInlining)]
    public bool TakeInput() => !GameCamera.InFreeFly();

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer || !TakeInput() || !m_character.TakeInput())
        {
            return;
        }
        m_yaw += ZInput.GetMouseDelta().x * 0.2f;
        m_character.transform.rotation = Quaternion.Euler(0f, m_yaw, 0f);
        var move = new Vector3(ZInput.GetJoyLeftStickX(), 0f, ZInput.GetJoyLeftStickY());
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        m_character.ApplyControls(move, ZInput.GetButton("Run"), ZInput.GetButton("Jump"), ZInput.GetButton("Crouch"), Time.deltaTime);
    }
}
