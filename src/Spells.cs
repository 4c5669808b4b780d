/*
 * Builds the spell list when the plugin loads and runs a cast on request. Register creates each
 * Spell together with its status-effect object, and Add binds that spell's config entries in a
 * section named after it before appending it to All. AddStatus links the two both ways: the
 * spell's Effect is the status object's Cast, and the status object keeps the Spell it belongs to.
 * Find maps a chat line to a spell by its words, and Cast checks the skill level, spends Eitr,
 * optionally says the words and then runs Effect. All must be filled by Register before hotkeys,
 * chat or the spellbook read it.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SorceryRedux
{
    // One spell: how it is cast, configuration, and its effect.
    // Adding a spell is a matter of adding an entry to Spells.Register.
    internal sealed class Spell
    {
        /// <summary>
        /// Used as the config section name and as the entry saved in the player's learned list, so
        /// renaming a spell resets its settings and announces it again as newly learned.
        /// </summary>
        public string Name;
        /// <summary>
        /// Find compares chat lines against this case-insensitively, and the first match in All
        /// wins, so words should differ between spells.
        /// </summary>
        public string Words;
        public string Description;
        /// <summary>
        /// Both the requirement checked by Cast and part of a config key name, e.g. "Required
        /// ElementalMagic level".
        /// </summary>
        public Skills.SkillType Skill;

        // What the spell does. Invoked after the skill check, the Eitr cost and the spoken words.
        public Action<Player, Spell> Effect;

        // Instant effects show no duration on their spellbook page.
        public bool IsInstant;

        // Config-backed values.
        public ConfigEntry<KeyboardShortcut> Hotkey;
        /// <summary>
        /// Also sets the default skill gain: the cost divided by 60, rounded to two places.
        /// </summary>
        public ConfigEntry<float> EitrCost;
        public ConfigEntry<float> MinSkillLevel;
        public ConfigEntry<float> SkillGain;
        /// <summary>
        /// Bound for instant spells too, with a range of 1 to 7200 seconds.
        /// </summary>
        public ConfigEntry<float> DurationSeconds;
    }

    internal static class Spells
    {
        /// <summary>
        /// Filled only by Add, in registration order, which is the order hotkeys are checked and
        /// the order spells appear in the spellbook.
        /// </summary>
        internal static readonly List<Spell> All = new List<Spell>();

        /// <summary>
        /// Called once from Plugin.Awake. Each call appends to All and the registries, so calling
        /// it again would duplicate every spell.
        /// </summary>
        internal static void Register(ConfigFile config)
        {
            // --- Light ---------------------------------------------------------------------
            Spell light = new Spell
            {
                Name = "Light",
                Words = "ljos",
                Skill = Skills.SkillType.ElementalMagic,
                Description = "Surrounds you with the light of a standing wood torch. Recasting refreshes the timer.",
            };
            LightSpell lightStatus = new LightSpell
            {
                EffectName = "SorceryRedux_Light",
                Title = "Light",
                Tooltip = "A magical light shines around you.",
                IconResource = "light_icon.png",
                Prefabs = new[] { "piece_groundtorch_wood", "Torch" },
            };
            // Skill 0 means Light is known from the start: V, 20 Eitr, 370 seconds.
            AddLight(config, light, lightStatus, KeyCode.V, eitrCost: 20f, minSkill: 0f, duration: 370f);

            // --- Great Light ---------------------------------------------------------------
            Spell greatLight = new Spell
            {
                Name = "Great Light",
                Words = "ljos mikil",
                Skill = Skills.SkillType.ElementalMagic,
                Description = "Surrounds you with a wider blue light, like a standing blue-burning "
                              + "iron torch. Replaces Light while active.",
            };
            LightSpell greatStatus = new LightSpell
            {
                EffectName = "SorceryRedux_GreatLight",
                Title = "Great Light",
                Tooltip = "A great magical light shines around you.",
                IconResource = "greatlight_icon.png",
                Prefabs = new[] { "piece_groundtorch_blue" },
                FallbackColor = new Color(0.4f, 0.6f, 1f),
            };
            // Bound in the "Great Light" section, the same one Add later uses for this spell's own
            // entries.
            greatStatus.RangeMultiplier = config.Bind("Great Light", "Light range multiplier", 1.3333f,
                new ConfigDescription("Light range relative to the Light spell's light range.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            AddLight(config, greatLight, greatStatus, KeyCode.B, eitrCost: 40f, minSkill: 13f, duration: 695f);

            // One static value shared by both light spells, stored in the "Light" section beside
            // the Light spell's entries.
            LightSpell.LightHeight = config.Bind("Light", "Light height", 2.5f,
                new ConfigDescription("Height of the light spells' light above the ground, in metres. Keep it above your head so it doesn't clip into your model (a player is about 1.8 m tall).",
                    new AcceptableValueRange<float>(0f, 10f)));

            // --- Healing over time ---------------------------------------------------------
            AddHeal(config, "Light Healing", "heil", "SorceryRedux_LightHealing",
                "lighthealing_icon.png", "MeadHealthMinor", KeyCode.H,
                eitrCost: 20f, minSkill: 8f, duration: 4f, healPerSecond: 10f);
            // With the defaults, Intense Healing gives 30 × 4 = 120 health for 70 Eitr, against 10
            // × 4 = 40 for 20 Eitr with Light Healing.
            AddHeal(config, "Intense Healing", "heil mikil", "SorceryRedux_IntenseHealing",
                "intensehealing_icon.png", "MeadHealthMedium", KeyCode.J,
                eitrCost: 70f, minSkill: 20f, duration: 4f, healPerSecond: 30f);

            // --- Haste ---------------------------------------------------------------------
            HasteSpell hasteStatus = new HasteSpell
            {
                EffectName = "SorceryRedux_Haste",
                Title = "Haste",
                Tooltip = "You move faster.",
                IconResource = "haste_icon.png",
                MeadItem = "MeadHealthMinor",
            };
            // Bound before the Spell is built because its Description reads this value once. The
            // text is fixed at load, so with 0.3 it says "30%" until the next start.
            hasteStatus.SpeedBonus = config.Bind("Haste", "Speed bonus", 0.3f,
                new ConfigDescription("Extra movement speed as a fraction: 0.3 is 30% faster.",
                    new AcceptableValueRange<float>(0f, 3f)));
            hasteStatus.SoundVolume = config.Bind("Haste", "Sound volume", 0.8f,
                new ConfigDescription("Volume of the cast sound, on top of the game's sound effects volume.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Haste: K, 60 Eitr, skill 4, 30 seconds.
            AddStatus(config, new Spell
            {
                Name = "Haste",
                Words = "hradr",
                Skill = Skills.SkillType.ElementalMagic,
                Description = "Makes you move " + (hasteStatus.SpeedBonus.Value * 100f).ToString("0.##") + "% faster for the duration.",
            }, hasteStatus, KeyCode.K, eitrCost: 60f, minSkill: 4f, duration: 30f);

            // --- Arcane Cloak -------------------------------------------------------------
            ShieldSpell cloakStatus = ShieldSpell.Instance = new ShieldSpell
            {
                EffectName = "SorceryRedux_ArcaneCloak",
                Title = "Arcane Cloak",
                Tooltip = "Damage you take after armor is paid from Eitr first, then health. Ends when your Eitr runs out.",
                IconResource = "magicshield_icon.png",
            };
            // The cloak's own Eitr-per-damage entries are bound after this call. The description
            // does not read them, so the order does not matter here.
            AddStatus(config, new Spell
            {
                Name = "Arcane Cloak",
                Words = "galdra kapa",
                Skill = Skills.SkillType.ElementalMagic,
                Description = "Damage you take, after armor, is paid from Eitr first and only the rest hits "
                              + "your health. The Eitr cost per damage drops as your skill grows. Ends when your "
                              + "Eitr runs out.",
            }, cloakStatus, KeyCode.N, eitrCost: 50f, minSkill: 14f, duration: 180f);
            // Both end points accept 0.01 to 10. Nothing here forces the required-level value to
            // be above the level-100 one.
            cloakStatus.EitrPerDamageAtRequired = config.Bind("Arcane Cloak", "Eitr per damage at required level", 2f,
                new ConfigDescription("Eitr paid for each point of damage the cloak absorbs, at the required skill level.",
                    new AcceptableValueRange<float>(0.01f, 10f)));
            cloakStatus.EitrPerDamageAtMax = config.Bind("Arcane Cloak", "Eitr per damage at level 100", 0.6f,
                new ConfigDescription("Eitr per point of damage at skill level 100. In between, the cost falls "
                                      + "smoothly (exponentially), reaching about 1 at level 65 with the defaults.",
                    new AcceptableValueRange<float>(0.01f, 10f)));

            // --- Spiritfire Barrage --------------------------------------------------------
            SpiritfireBarrage.Register(config);
        }

        /// <summary>
        /// Adds one healing spell with its own config section. The heal rate is bound first so the
        /// description can state it, with at most two decimals.
        /// </summary>
        private static void AddHeal(ConfigFile config, string name, string words, string effectName, string icon,
            string meadItem, KeyCode key, float eitrCost, float minSkill, float duration, float healPerSecond)
        {
            HealSpell heal = new HealSpell
            {
                EffectName = effectName,
                Title = name,
                Tooltip = "Heals you over time.",
                IconResource = icon,
                MeadItem = meadItem,
            };
            // The default passed in becomes this entry's default, accepted from 0 to 1000.
            heal.HealPerSecond = config.Bind(name, "Heal per second", healPerSecond,
                new ConfigDescription("Health restored every second for the spell's duration.",
                    new AcceptableValueRange<float>(0f, 1000f)));

            Spell spell = new Spell
            {
                Name = name,
                Words = words,
                Skill = Skills.SkillType.ElementalMagic,
                Description = "Heals " + heal.HealPerSecond.Value.ToString("0.##") + " health every second for the duration, like a healing mead but with no cooldown.",
            };
            AddStatus(config, spell, heal, key, eitrCost, minSkill, duration);
        }

        /// <summary>
        /// Light spells go into LightSpell.All as well as StatusSpell.Registry.
        /// </summary>
        private static void AddLight(ConfigFile config, Spell spell, LightSpell light, KeyCode key,
            float eitrCost, float minSkill, float duration)
        {
            AddStatus(config, spell, light, key, eitrCost, minSkill, duration);
            LightSpell.All.Add(light);
        }

        /// <summary>
        /// Shared path for every status-based spell. Effect is bound to this status instance's
        /// Cast, so each spell drives its own effect object.
        /// </summary>
        private static void AddStatus(ConfigFile config, Spell spell, StatusSpell status, KeyCode key,
            float eitrCost, float minSkill, float duration)
        {
            spell.Effect = status.Cast;
            // Add returns the same Spell it was given, after binding its config and appending it
            // to All.
            status.Spell = Add(config, spell, key, eitrCost, minSkill, duration);
            StatusSpell.Registry.Add(status);
        }

        // Config for one spell. The names and descriptions are shown by the BepInEx config manager.
        private static Spell Add(ConfigFile config, Spell spell, KeyCode key, float eitrCost, float minSkill, float duration)
        {
            string section = spell.Name;
            // The key is the only part of the shortcut set by default; no modifiers.
            spell.Hotkey = config.Bind(section, "Hotkey",
                new KeyboardShortcut(key),
                "Key that casts this spell. Typing the words in chat also casts it.");
            spell.EitrCost = config.Bind(section, "Eitr cost", eitrCost,
                new ConfigDescription("Eitr spent per cast.", new AcceptableValueRange<float>(0f, 500f)));
            // The key name contains the skill enum's text, so changing Skill moves this setting to
            // a new key.
            spell.MinSkillLevel = config.Bind(section, "Required " + spell.Skill + " level", minSkill,
                new ConfigDescription("Minimum skill level needed to cast.", new AcceptableValueRange<float>(0f, 100f)));
            // The default comes from the default cost, not the configured one: 20 gives 0.33, 50
            // gives 0.83, 60 gives 1.
            spell.SkillGain = config.Bind(section, "Skill gain",
                (float)Math.Round(eitrCost / 60f, 2),
                new ConfigDescription("Skill training amount per qualifying cast, not whole skill levels. Buff refreshes give no gain; healing awards gain once when health is actually restored.",
                    new AcceptableValueRange<float>(0f, 20f)));
            spell.DurationSeconds = config.Bind(section, "Duration seconds", duration,
                new ConfigDescription("How long the effect lasts.", new AcceptableValueRange<float>(1f, 7200f)));
            // The only place spells join All.
            All.Add(spell);
            return spell;
        }

        internal static Spell Find(string text)
        {
            // Leading and trailing spaces are ignored, and whole-line equality is used, so " LJOS
            // MIKIL " finds Great Light and not Light.
            text = text.Trim();
            foreach (Spell spell in All)
            {
                if (string.Equals(text, spell.Words, StringComparison.OrdinalIgnoreCase))
                {
                    return spell;
                }
            }
            // With no match the chat patch does nothing, and the line stays ordinary chat.
            return null;
        }

        internal static bool Cast(Player player, Spell spell, bool sayWords)
        {
            // The same test as SpellBook.IsLearned. The message rounds the requirement up, so a
            // level of 12.5 shows as 13.
            if (player.GetSkillLevel(spell.Skill) < spell.MinSkillLevel.Value)
            {
                player.Message(MessageHud.MessageType.Center,
                    "You need " + spell.Skill + " level " + Mathf.CeilToInt(spell.MinSkillLevel.Value) + " to cast " + spell.Name);
                return false;
            }

            // When this check fails the cast ends here with no message of its own; otherwise the
            // cost is taken below.
            if (!player.TryUseEitr(spell.EitrCost.Value))
            {
                return false;
            }
            player.UseEitr(spell.EitrCost.Value);

            // Chat casts pass false, since the typed line has already been said.
            if (sayWords)
            {
                // If the player has no Talker component, the words are skipped and the cast still
                // goes on.
                player.GetComponent<Talker>()?.Say(Talker.Type.Normal, spell.Words);
            }

            // Runs last, after the Eitr is spent. True means the cast went through, not that the
            // effect changed anything; callers here ignore the result.
            spell.Effect(player, spell);
            return true;
        }
    }
}
