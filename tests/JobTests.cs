/*
 * Tests the spell plug-in end to end by feeding text commands (keys, chat lines, waits, hits,
 * skill and eitr settings) to a World and checking what it printed and what it left behind. Each
 * test gets a new instance, whose constructor redirects the console into a fresh buffer and builds
 * a new World. Run clears that buffer, plays the lines in order and returns only their output.
 * Assertions then read the player's eitr, health, status effects and ElementalMagic accumulator,
 * and the lights, sounds and network views found in the scene. The plug-in's config and the
 * console are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in and its patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private readonly StringWriter _output = new StringWriter();
    private readonly World _world;
    private Player Player => _world.Player;
    /// <summary>
    /// The accumulator is what Player.RaiseSkill adds to, so it measures the skill training that
    /// casts gave, not the level.
    /// </summary>
    private float Training => Player.m_skills.GetSkill(Skills.SkillType.ElementalMagic).m_accumulator;

    public JobTests()
    {
        // The console is redirected anew for each test, so output from earlier tests never reaches
        // this buffer.
        Console.SetOut(_output);
        _world = new World();
    }

    // Runs the example's commands and gives what they printed.
    private string Run(params string[] lines)
    {
        _output.GetStringBuilder().Clear();
        foreach (string line in lines)
            _world.Run(line);
        return _output.ToString();
    }

    private StatusEffect Effect(string name) => Player.GetSEMan().m_statusEffects.SingleOrDefault(e => e.m_name == name);
    private Light[] Lights => Object.FindObjectsOfType<Light>();

    [Fact]
    public void Load_BindsSettingsAndRegistersEffectsWithIconsWhenObjectDBAwakes()
    {
        // Binding a key that is already bound returns the stored entry, so the default of 0 here
        // is ignored and the plug-in's value is read.
        Assert.Equal(370f, World.Plugin.Config.Bind("Light", "Duration seconds", 0f, "").Value);
        StatusEffect[] effects = _world.ObjectDB.m_StatusEffects.Where(e => e.name.StartsWith("SorceryRedux_")).ToArray();
        Assert.Equal(new[] { "Light", "Great Light", "Light Healing", "Intense Healing", "Haste", "Arcane Cloak" }, effects.Select(e => e.m_name));
        Assert.All(effects, e => Assert.Equal(64, e.m_icon.texture.width));
    }

    [Fact]
    public void HotkeyCast_SpendsEitrAndSaysWords_UnlessSkillOrEitrFallShortOrChatHasFocus()
    {
        Assert.Contains("[Say] Player: ljos", Run("key V"));
        // The spellbook page below gives Light an eitr cost of 20, so 180 means the cast was paid
        // from 200.
        Assert.Equal(180f, Player.GetEitr());
        Assert.NotNull(Effect("Light"));

        Assert.Contains("You need ElementalMagic level 13 to cast Great Light", Run("key B"));
        // A refused cast spends nothing: eitr is still 180.
        Assert.Equal(180f, Player.GetEitr());

        Chat.instance.m_typing = true;
        // While chat has focus, the hotkey prints nothing at all.
        Assert.Equal("", Run("key H"));
        Chat.instance.m_typing = false;

        Run("eitr 5", "key V");
        // With 5 eitr, Light's cost of 20 cannot be paid, so eitr stays at 5.
        Assert.Equal(5f, Player.GetEitr());
    }

    [Fact]
    public void ChatCast_MatchesWordsInAnyCaseAndSaysThemOnce()
    {
        Run("skill 14");
        // The words are said once, exactly as typed, with spaces and upper case kept.
        Assert.Equal("[Say] Player:  HEIL \n", Run("chat  HEIL "));
        Assert.NotNull(Effect("Light Healing"));

        Run("chat hello");
        // Chat text that matches no spell leaves eitr where the HEIL cast left it.
        Assert.Equal(180f, Player.GetEitr());
    }

    [Fact]
    public void Light_CopiesTheTorchAbovePlayer_AndRecastRefreshesWithoutGain()
    {
        Run("key V");
        Light light = Assert.Single(Lights);
        Assert.Equal(new Color(1f, 0.55f, 0.25f), light.color);
        Assert.Equal(12f, light.range);
        Assert.Equal(2.5f, light.transform.position.y);

        Run("wait 10", "key V");
        // Ten seconds into the effect, the recast puts the full 370 seconds back in place.
        Assert.Equal(370f, Effect("Light").m_ttl - Effect("Light").m_time, 1);
        // 0.33 is the training from the first cast alone; the refresh added none.
        Assert.Equal(0.33f, Training, 3);
    }

    [Fact]
    public void GreatLight_ReplacesLightWithWiderBlueLight_UntilItEnds()
    {
        Run("key V", "skill 13", "key B");
        Assert.Null(Effect("Light"));
        Assert.Equal(695f, Effect("Great Light").m_ttl);
        Light light = Assert.Single(Lights);
        Assert.Equal(new Color(0.4f, 0.6f, 1f), light.color);
        // 12 × 1.3333 gives a range of about 16.
        Assert.Equal(12f * 1.3333f, light.range, 3);

        Run("wait 700");
        // After 700 seconds, past the 695-second ttl, no light is left in the scene.
        Assert.Empty(Lights);
    }

    [Fact]
    public void Healing_RestoresEverySecondUpToMaximum()
    {
        Run("skill 20", "hit 70", "key H", "wait 5");
        // "hit 70" leaves 30 health, and five seconds of Light Healing bring it back to 70.
        Assert.Equal(70f, Player.GetHealth());
        Assert.Equal(180f, Player.GetEitr());

        Run("hit 50", "key J", "wait 5");
        // The hit leaves 20 health; Intense Healing would pass 100, but Heal caps at the maximum.
        Assert.Equal(100f, Player.GetHealth());
    }

    [Fact]
    public void Healing_GivesSkillOnceACast_OnlyWhenHealthIsRestored()
    {
        Run("skill 20", "key J", "wait 5");
        // At full health nothing is restored, so the cast gives no training.
        Assert.Equal(0f, Training);

        Run("hit 50", "key J", "wait 5");
        // A single cast that restored health adds 1.17 once, not once per tick.
        Assert.Equal(1.17f, Training, 3);
    }

    [Fact]
    public void Haste_SpeedsMovementForItsTime_WithTheMeadSoundAtItsVolume()
    {
        // A second ObjectDB that holds the mead, as the game's does.
        GameObject sound = _world.Prefab("sfx_mead");
        sound.AddComponent<AudioSource>();
        StatusEffect mead = ScriptableObject.CreateInstance<StatusEffect>();
        mead.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sound } };
        GameObject item = _world.Prefab("MeadHealthMinor");
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = mead;
        GameObject main = new GameObject("_GameMain");
        // Adding the component while the object is inactive delays ObjectDB.Awake until
        // SetActive(true), so m_items is already filled when this second ObjectDB makes itself the
        // instance.
        main.SetActive(false);
        main.AddComponent<ObjectDB>().m_items.Add(item);
        main.SetActive(true);

        // 7 is Character's default run speed.
        Assert.Contains("speed 7", Run("skill 4", "status"));
        // 9.1 is 7 × 1.3.
        Assert.Contains("speed 9.1", Run("key K", "status"));
        Assert.Equal(0.8f, Assert.Single(Object.FindObjectsOfType<AudioSource>()).volume);
        // Haste is over within 31 seconds, and speed falls back to 7.
        Assert.Contains("speed 7", Run("wait 31", "status"));
    }

    [Fact]
    public void ArcaneCloak_PaysDamageFromEitr()
    {
        Run("skill 14", "key N");
        Assert.Equal(180f, Effect("Arcane Cloak").m_ttl);
        Run("hit 20");
        // The 20 damage never reaches health and is paid from eitr instead.
        Assert.Equal(110f, Player.GetEitr());
        Assert.Equal(100f, Player.GetHealth());
    }

    [Fact]
    public void ArcaneCloak_CostFallsWithSkill_AndRunningOutLetsTheRestThroughAndEndsIt()
    {
        Run("skill 14", "key N", "eitr 10", "hit 25");
        Assert.Equal(0f, Player.GetEitr());
        // The 10 eitr covered 5 of the 25 damage, at 2 eitr a point, and the other 20 reached
        // health.
        Assert.Equal(80f, Player.GetHealth());
        Assert.Null(Effect("Arcane Cloak"));

        Run("skill 65", "eitr 200", "key N", "hit 10");
        // At skill 65, the 10-point hit costs less eitr per point than at skill 14.
        Assert.Equal(140.2f, Player.GetEitr(), 1);
    }

    [Fact]
    public void SpiritfireBarrage_StrikesWildCreaturesInReachOnce_EachImpact()
    {
        // Eight creatures stand on a 4 m ring at 45° steps; index 2, at (0, 4), is created tamed.
        Character[] ring = Enumerable.Range(0, 8).Select(i => _world.Creature(4f * Mathf.Cos(i * 45f * Mathf.Deg2Rad), 4f * Mathf.Sin(i * 45f * Mathf.Deg2Rad), i == 2)).ToArray();
        Character far = _world.Creature(60f, 0f);
        Assert.Contains("[Say] Player: eldr andar", Run("skill 40", "key U"));
        // The barrage costs 140 of the 200 eitr.
        Assert.Equal(60f, Player.GetEitr());
        Run("wait 3");

        Character[] struck = ring.Where(c => c.GetHealth() < 1000f).ToArray();
        Assert.NotEmpty(struck);
        foreach (Character creature in struck)
        {
            // Each struck creature took at least one impact's 190 direct damage.
            Assert.InRange(1000f - creature.GetHealth(), 190f, 1000f);
            // Every impact also added fire: the burn keeps at most 63.5 left to deal.
            Assert.InRange(Assert.Single(creature.GetSEMan().m_statusEffects.OfType<SE_Burning>()).m_damageLeft, 0f, 63.5f);
        }
        // The tamed creature and the one 60 m away are untouched, and so is the caster.
        Assert.Equal(1000f, ring[2].GetHealth());
        Assert.Equal(1000f, far.GetHealth());
        Assert.Equal(100f, Player.GetHealth());
        Assert.Equal(2.33f, Training, 3);
        // The meteor's explosions are shown locally, never registered with the network.
        Assert.Equal(12, Object.FindObjectsOfType<ZNetView>().Length);
        Assert.Empty(ZNetScene.instance.m_instances);
    }

    [Fact]
    public void SpiritfireBarrage_RefreshesTheBurnAndSparesTamedAndPeacefulPlayers()
    {
        // A 1 m scatter makes every impact land next to the creatures; the finally block puts back
        // 14 because the config outlives this test.
        World.Plugin.Config.Bind("Spiritfire Barrage", "Scatter radius", 0f, "").Value = 1f;
        Character wild = _world.Creature(0f, 1f);
        wild.m_health = 10000f;
        Character tamed = _world.Creature(1f, 0f, tamed: true);
        GameObject body = new GameObject("Other player");
        body.AddComponent<Collider>();
        Player other = body.AddComponent<Player>();
        try
        {
            Run("skill 40", "key U", "wait 3");
        }
        finally
        {
            World.Plugin.Config.Bind("Spiritfire Barrage", "Scatter radius", 0f, "").Value = 14f;
        }

        // All 12 impacts land within a metre, so all strike; the burn holds one impact's fire.
        SE_Burning burn = Assert.Single(wild.GetSEMan().m_statusEffects.OfType<SE_Burning>());
        // Worked out: 10000 − 12 × 190 = 7720, less the burn ticks already dealt, which is 63.5
        // minus what is left.
        Assert.Equal(10000f - 12 * 190f - (63.5f - burn.m_damageLeft), wild.GetHealth(), 2);
        Assert.Equal(1000f, tamed.GetHealth());
        // Neither a tamed creature nor another player without PvP takes damage.
        Assert.Equal(100f, other.GetHealth());
    }

    [Fact]
    public void SpellbookNews_AnnouncesEachSpellOnce_WithEffectsOnlyOnSpawn()
    {
        // The first announcement was printed while the World was being built, before any Run, so
        // the whole buffer is read.
        Assert.Contains("You have learned a new spell!\nLight: ljos", _output.ToString());
        // The spawn played the level-up effect once.
        Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.gameObject.name == "vfx_skill_levelup(Clone)");

        Assert.Contains("[Center] You have learned a new spell!\nGreat Light: ljos mikil\nLight Healing: heil\nHaste: hradr\n"
            + "Arcane Cloak: galdra kapa\n", Run("skill 14"));
        // Dropping to 0 and rising to 15 announces no spell twice.
        Assert.DoesNotContain("learned", Run("skill 0", "skill 15"));
        // The skill-driven announcements made no further level-up effect.
        Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.gameObject.name == "vfx_skill_levelup(Clone)");
    }

    [Fact]
    public void SpellbookPages_ListKnownSpellsAndHideTheRest()
    {
        string journal = Run("skill 14", "journal");
        Assert.Contains("== Spellbook ==\n<color=orange>Light</color>  ljos  [V]\n", journal);
        // Spells not yet known show only "???" and the level they need.
        Assert.Contains("???  requires $skill_elementalmagic 20\n", journal);
        Assert.Contains("???  requires $skill_elementalmagic 40\n", journal);
        Assert.Contains("== Spell: Light ==\n<color=orange>Words:</color> ljos\n<color=orange>Hotkey:</color> V\n"
            + "<color=orange>Requires:</color> $skill_elementalmagic 0\n<color=orange>Eitr cost:</color> 20\n"
            + "<color=orange>Duration:</color> 6 min 10 s\n", journal);
        // Intense Healing is beyond skill 14, so it has no page.
        Assert.DoesNotContain("Spell: Intense Healing", journal);
    }
}
