// The host's part: a small world of the stand-in game, the plug-in loaded into it as the loader
// loads it, and the commands that play it frame by frame and print what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Builds a fresh scene in its constructor, and Run turns each text command into frames of
/// PlayerLoop, changes to the player or creatures, or a printout from Status.
/// </summary>
public class World
{
    /// <summary>
    /// Length of one frame in seconds; the wait and key commands advance time in steps of this
    /// size.
    /// </summary>
    public const float Frame = 1f / 32f;

    // The loader loads the plug-in once a run, before any world.
    public static readonly BaseUnityPlugin Plugin;

    public readonly Player Player;
    public readonly ObjectDB ObjectDB;
    public readonly List<Character> Creatures = new List<Character>();
    private readonly Transform _prefabs;

    /// <summary>
    /// Runs once, before the first World is built, so the plug-in is created and woken only once
    /// however many worlds follow.
    /// </summary>
    static World()
    {
        // Numbers printed by Status then use the invariant format, with a dot for decimals,
        // whatever the machine's culture.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // The plug-in class is the first type in the SorceryRedux assembly marked with
        // BepInPlugin; with none, First throws and no World can be built.
        Type type = Assembly.Load("SorceryRedux").GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)));
        // Adding the component to an active root object runs the plug-in's Awake at once, and the
        // constructor spares this object when it clears the scene.
        Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
    }

    public World()
    {
        // Clears the previous world: each active root object but the plug-in's is destroyed with
        // its children.
        foreach (Transform root in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t != Plugin.transform))
            Object.Destroy(root.gameObject);
        // Prefabs sit under an inactive root, as assets that are not in the scene.
        GameObject prefabs = new GameObject("_Prefabs");
        // Deactivated before anything is added, so prefab components stay out of
        // FindObjectsOfType, get no Update and are not listed by Status.
        prefabs.SetActive(false);
        _prefabs = prefabs.transform;

        Light torch = Prefab("piece_groundtorch_wood").AddComponent<Light>();
        torch.color = new Color(1f, 0.55f, 0.25f);
        torch.range = 12f;
        // Yagluth's meteor, whose explosion is a networked object.
        Projectile meteor = Prefab("projectile_meteor").AddComponent<Projectile>();
        meteor.gameObject.AddComponent<MeteorSmash>();
        // The explosion carries a ZNetView, which Status uses to mark its clones as networked when
        // ZNetScene holds that view.
        meteor.m_spawnOnHit = Prefab("explosion_meteor");
        meteor.m_spawnOnHit.AddComponent<ZNetView>();
        ZNetScene.instance = new ZNetScene { m_prefabs = { torch.gameObject, meteor.gameObject } };
        ZoneSystem.instance = new ZoneSystem();
        Chat.instance = new Chat();

        // Kept inactive until Burning is registered, so an Awake of ObjectDB, run when the object
        // is activated, already finds that effect.
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        ObjectDB = main.AddComponent<ObjectDB>();
        SE_Burning burning = ScriptableObject.CreateInstance<SE_Burning>();
        burning.name = "Burning";
        burning.m_ttl = 5f;
        ObjectDB.m_StatusEffects.Add(burning);
        main.SetActive(true);

        GameObject body = new GameObject("Player");
        // The collider, in layer 0, lets Physics.OverlapSphereNonAlloc find the player.
        body.AddComponent<Collider>();
        body.AddComponent<Talker>();
        Player = body.AddComponent<Player>();
        Player.m_eitr = Player.m_maxEitr = 200f;
        Player.m_skillLevelupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_skill_levelup") } };
        Player.m_localPlayer = Player;
        Player.OnSpawned(false);
    }

    public GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(_prefabs, false);
        return prefab;
    }

    /// <summary>
    /// Names count from 1 in creation order: with two creatures made, the next is creature 3,
    /// placed at (x, 0, z) with 1000 of 1000 health.
    /// </summary>
    public Character Creature(float x, float z, bool tamed = false)
    {
        GameObject body = new GameObject("creature " + (Creatures.Count + 1));
        body.transform.position = new Vector3(x, 0f, z);
        body.AddComponent<Collider>();
        Character creature = body.AddComponent<Character>();
        creature.m_health = creature.m_maxHealth = 1000f;
        creature.m_tamed = tamed;
        Creatures.Add(creature);
        return creature;
    }

    /// <summary>
    /// Runs whole frames until the time is reached: wait 1 runs 32 frames, wait 0.01 still runs
    /// one, and 0 or a negative number runs none.
    /// </summary>
    public void Wait(float seconds)
    {
        for (float t = 0f; t < seconds; t += Frame)
            PlayerLoop.Run(Frame);
    }

    public void Run(string line)
    {
        // Splits at the first space only: "creature 3 4 tamed" gives the command creature and the
        // argument "3 4 tamed".
        string[] words = line.TrimStart().Split(' ', 2);
        string arg = words.Length > 1 ? words[1] : "";
        // The number is the first word of the argument, or 0 when that word is missing or not a
        // number: "wait 2.5 s" waits 2.5 seconds, "eitr" alone sets Eitr to 0.
        float number = float.TryParse(arg.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : 0f;
        switch (words[0])
        {
            case "key":
                // One frame with the named key down; the name is matched ignoring case, and an
                // unknown name throws.
                PlayerLoop.Run(Frame, Enum.Parse<KeyCode>(arg.Trim(), true));
                break;
            case "chat":
                Chat.instance.SendText(Talker.Type.Normal, arg);
                break;
            case "wait":
                Wait(number);
                break;
            case "skill":
                Player.m_skills.LevelUp(Skills.SkillType.ElementalMagic, number);
                break;
            case "eitr":
                Player.m_eitr = number;
                break;
            case "hit":
                HitData hit = new HitData();
                hit.m_damage.m_damage = number;
                Player.Damage(hit);
                break;
            case "creature":
                string[] at = arg.Split(' ');
                // Both coordinates are required and throw if missing or not numbers; the word
                // tamed may follow them.
                Creature(float.Parse(at[0], CultureInfo.InvariantCulture), float.Parse(at[1], CultureInfo.InvariantCulture), at.Contains("tamed"));
                break;
            case "journal":
                TextsDialog dialog = new TextsDialog();
                dialog.UpdateTextsList();
                foreach (TextsDialog.TextInfo text in dialog.m_texts)
                    Console.WriteLine("== " + text.m_topic + " ==\n" + text.m_text);
                break;
            case "status":
                Status();
                break;
            case "":
                break;
            default:
                Console.WriteLine("Commands: key K, chat TEXT, wait S, skill L, eitr N, hit N, creature X Z [tamed], journal, status");
                break;
        }
    }

    private void Status()
    {
        float speed = Player.m_runSpeed;
        // Run speed as changed by the player's status effects, with a zero direction.
        Player.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, default);
        Skills.Skill skill = Player.m_skills.GetSkill(Skills.SkillType.ElementalMagic);
        Console.WriteLine($"health {Player.GetHealth():0.##}/{Player.GetMaxHealth():0.##}, eitr {Player.GetEitr():0.##}/{Player.GetMaxEitr():0.##}, "
            + $"ElementalMagic {skill.m_level:0.##} (training {skill.m_accumulator:0.##}), speed {speed:0.##}");
        foreach (StatusEffect effect in Player.GetSEMan().m_statusEffects)
            Console.WriteLine($"effect {effect.m_name}: {effect.m_ttl - effect.m_time:0.#} s left");
        foreach (Light light in Object.FindObjectsOfType<Light>())
            Console.WriteLine($"light {light.color}, range {light.range:0.###}, {light.transform.position.y - Player.transform.position.y:0.##} m above the player");
        // Clones are found by the (Clone) suffix that Instantiate gives their names; networked
        // means ZNetScene has registered the clone's ZNetView.
        foreach (Transform effect in Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.name.EndsWith("(Clone)")))
            Console.WriteLine("visual effect " + effect.gameObject.name + (ZNetScene.instance.m_instances.Contains(effect.GetComponent<ZNetView>()) ? ", networked" : ""));
        foreach (Character creature in Creatures)
        {
            // Null unless the creature is burning, in which case the damage still to deal is
            // shown.
            SE_Burning burn = creature.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
            Console.WriteLine($"{creature.gameObject.name} at {creature.transform.position}{(creature.IsTamed() ? ", tamed" : "")}: "
                + $"health {creature.GetHealth():0.##}/{creature.GetMaxHealth():0.##}{(burn != null ? $", burning with {burn.m_damageLeft:0.##} to deal" : "")}");
        }
    }
}
