// Stand-in for the game's own assembly, which can't be had here: the classes the plug-in calls,
// in the global namespace as the game has them, doing plainly the work that the plug-in rests on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        foreach (char c in str)
            hash = hash * 33 ^ c;
        return hash;
    }
}

public class Skills
{
    public enum SkillType { None, ElementalMagic }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    private readonly Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skills(Player player) { m_player = player; }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
            m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    // The skill reaches a new level, and the player hears of it.
    public void LevelUp(SkillType skillType, float level)
    {
        GetSkill(skillType).m_level = level;
        m_player.OnSkillLevelup(skillType, level);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center }
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public struct DamageTypes
{
    public float m_damage;
    public float m_fire;
    public float m_spirit;
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount;
    public bool m_ranged;
    public bool m_blockable;
    public bool m_dodgeable;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    // Fire is left out: it is dealt by the burn it becomes.
    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_spirit;

    public void ApplyModifier(float multiplier)
    {
        m_damage.m_damage *= multiplier;
        m_damage.m_fire *= multiplier;
        m_damage.m_spirit *= multiplier;
    }
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public float m_runSpeed = 7f;
    public bool m_tamed;
    public bool m_pvp;
    private SEMan m_seman;

    protected void Awake() => m_seman = new SEMan(this);
    protected void Update() => m_seman.Update(Time.deltaTime);

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    /// <summary>
    /// The showText argument is ignored in this stub, which only makes the capped health change; in
    /// the game, showText decides whether the heal is shown as text.
    /// </summary>
    public void Heal(float hp, bool showText = true) => m_health = Mathf.Min(m_health + hp, m_maxHealth);
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public bool IsPVPEnabled() => m_pvp;
    /// <summary>
    /// Always true in this stub, so every character acts as the owner; the game's Character asks
    /// its network view.
    /// </summary>
    public bool IsOwner() => true;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    /// <summary>
    /// This stub calls RPC_Damage directly with sender 0, where the game sends the hit through its
    /// network view as an RPC.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    // Fire becomes a burn; the rest lands at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_damage.m_fire > 0f)
            (m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) as SE_Burning)?.AddFireDamage(hit.m_damage.m_fire);
        ApplyDamage(hit, true, true);
    }

    // The damage step after armour; there is no armour here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects) => m_health -= hit.GetTotalDamage();
}

public class Player : Character
{
    public static Player m_localPlayer;
    public float m_eitr;
    public float m_maxEitr;
    public readonly Skills m_skills;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_skillLevelupEffects = new EffectList();

    public Player() { m_skills = new Skills(this); }

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkill(skill).m_level;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.GetSkill(skill).m_accumulator += value;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public bool TryUseEitr(float eitr) => m_eitr >= eitr;
    public void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[" + type + "] " + msg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level) => Console.WriteLine("[TopLeft] " + skill + " " + level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) => Console.WriteLine("[Info   :Game] " + gameObject.name + " spawned");
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    // A clone of the ObjectDB's effect is put on; one already on is returned, its time reset if asked.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect != null)
        {
            if (resetTime)
                effect.ResetTime();
            return effect;
        }
        StatusEffect template = ObjectDB.instance?.GetStatusEffect(nameHash);
        if (template == null)
            return null;
        effect = template.Clone();
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(e => e.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect != null && Remove(effect);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList().Where(m_statusEffects.Contains))
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
                Remove(effect);
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects)
            effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }

    private bool Remove(StatusEffect effect)
    {
        m_statusEffects.Remove(effect);
        effect.Stop();
        return true;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name;
    public string m_tooltip;
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.transform.position, Quaternion.identity, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public void ResetTime() => m_time = 0f;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

// Fire damage dealt in even ticks over the effect's time; fire added while it burns adds up.
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damageLeft;
    private int m_ticksLeft;
    private float m_tickTimer;

    public void AddFireDamage(float damage)
    {
        m_damageLeft += damage;
        m_ticksLeft = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        m_tickTimer = 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_tickTimer += dt;
        if (m_tickTimer < m_damageInterval || m_ticksLeft == 0)
            return;
        m_tickTimer -= m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage.m_damage = m_damageLeft / m_ticksLeft--;
        m_damageLeft -= hit.m_damage.m_damage;
        m_character.ApplyDamage(hit, true, false);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(e => e.NameHash() == nameHash);
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
        }
    }
}

public class Attack
{
    public GameObject m_attackProjectile;
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }

    public bool HasEffects() => m_effectPrefabs.Length > 0;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null) =>
        m_effectPrefabs.Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }

    public void Say(Type type, string text) => Console.WriteLine("[Say] " + gameObject.name + ": " + text);
}

public class Chat
{
    public static Chat instance;
    public bool m_typing;

    public bool HasFocus() => m_typing;

    // The local player's line is said aloud.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text) => Player.m_localPlayer?.GetComponent<Talker>()?.Say(type, text);
}

public class TextsDialog
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();

    // The game's own texts would be listed here; this world has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList() => m_texts.Clear();
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    // The world is flat, its ground at height 0.
    public float GetGroundHeight(Vector3 p) => 0f;
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly List<ZNetView> m_instances = new List<ZNetView>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public List<string> GetPrefabNames() => m_prefabs.Select(p => p.name).ToList();
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    // Unless the flag is set, a waking view registers its object with the network.
    private void Awake()
    {
        if (!m_forceDisableInit)
            ZNetScene.instance.m_instances.Add(this);
    }
}

public class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public float m_aoe;

    // What a collider belongs to: the root of its hierarchy.
    public static GameObject FindHitObject(Collider collider)
    {
        Transform root = collider.transform;
        while (root.parent != null)
            root = root.parent;
        return root.gameObject;
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab;
}

public class MeteorSmash : MonoBehaviour
{
}

public class Aoe : MonoBehaviour
{
    public EffectList m_initiateEffect = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    public float m_radius;
}
