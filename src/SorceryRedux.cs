using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SorceryRedux
{
    // The start: binds every spell's settings, puts in the patches, and casts a spell when its
    // hotkey is pressed.
    [BepInPlugin("SorceryRedux", "Sorcery Redux", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Spells.Register(Config);
            new Harmony("SorceryRedux").PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo("Loaded " + Spells.All.Count + " spells.");
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Keys typed into chat are words, not hotkeys.
            if (player == null || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                return;
            }
            foreach (Spell spell in Spells.All)
            {
                if (spell.Hotkey.Value.IsDown())
                {
                    Spells.Cast(player, spell, sayWords: true);
                }
            }
        }
    }

    // The spells' effects join the game's list each time its ObjectDB awakes.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            StatusSpell.RegisterEffects(__instance);
        }
    }

    // Spells already in reach when the local player spawns are announced then.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                SpellBook.CheckNewSpells(__instance, playEffect: true);
            }
        }
    }

    // A chat line of a spell's words casts it. The line itself is said, so the words are not said
    // again.
    [HarmonyPatch(typeof(Chat), "SendText")]
    internal static class ChatWordsPatch
    {
        private static void Postfix(string text)
        {
            Player player = Player.m_localPlayer;
            Spell spell = player != null ? Spells.Find(text) : null;
            if (spell != null)
            {
                Spells.Cast(player, spell, sayWords: false);
            }
        }
    }

    // Spellbook: the local player learns a spell once its skill requirement is met. This is
    // announced with a message listing the new spells and their words. The character menu's
    // texts list gets a Spellbook page and a page for each known spell.
    internal static class SpellBook
    {
        /// <summary>
        /// Custom-data key on the player that holds the names of spells already announced, joined
        /// with '|'. Renaming it makes every known spell be announced again.
        /// </summary>
        private const string LearnedKey = "SorceryRedux_Learned";

        // A spell is available when the player meets its skill requirement.
        internal static bool IsLearned(Player player, Spell spell)
        {
            return player.GetSkillLevel(spell.Skill) >= spell.MinSkillLevel.Value;
        }

        /// <summary>
        /// Announces only spells newly past their requirement. A spell already stored under
        /// LearnedKey is never announced twice, even if the skill later drops below and rises back
        /// above the requirement.
        /// </summary>
        internal static void CheckNewSpells(Player player, bool playEffect = false)
        {
            HashSet<string> learned = new HashSet<string>();
            if (player.m_customData.TryGetValue(LearnedKey, out string data))
            {
                // Names are split on '|', so a spell name containing '|' would be stored and read
                // back as two entries and announced again each time.
                learned.UnionWith(data.Split('|'));
            }

            System.Text.StringBuilder lines = new System.Text.StringBuilder();
            foreach (Spell spell in Spells.All)
            {
                if (!learned.Contains(spell.Name) && IsLearned(player, spell))
                {
                    learned.Add(spell.Name);
                    lines.Append('\n').Append(spell.Name).Append(": ").Append(spell.Words);
                }
            }

            // The stored list is rewritten only when something new was learned, so a check with
            // nothing new leaves custom data untouched.
            if (lines.Length > 0)
            {
                player.m_customData[LearnedKey] = string.Join("|", learned);
                // The lines begin with '\n', so each new spell appears on its own line below the
                // heading, e.g. "\nLight: ljos\nHaste: hradr".
                player.Message(MessageHud.MessageType.Center, "You have learned a new spell!" + lines);

                if (playEffect)
                {
                    // The same effects used when a skill reaches a new level.
                    player.m_skillLevelupEffects.Create(player.transform.position, Quaternion.identity, player.transform);
                }
            }
        }

        // Text shown on the "Spellbook" page of the character menu's journal.
        internal static string Overview(Player player)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (Spell spell in Spells.All)
            {
                if (IsLearned(player, spell))
                {
                    // Known spells show name, words and the main key of their hotkey. Unknown ones
                    // show only the skill and level they need, so their name and words stay
                    // hidden.
                    text.Append("<color=orange>").Append(spell.Name).Append("</color>  ")
                        .Append(spell.Words).Append("  [").Append(spell.Hotkey.Value.MainKey).Append("]\n");
                }
                else
                {
                    // The level is rounded up so a fractional requirement such as 13.2 reads as
                    // 14, the first whole level that meets it.
                    text.Append("???  requires ").Append(SkillName(spell))
                        .Append(' ').Append(Mathf.CeilToInt(spell.MinSkillLevel.Value)).Append('\n');
                }
            }
            return text.ToString();
        }

        // Text shown on a spell's own page, added next to the Spellbook page.
        internal static string Details(Spell spell)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append("<color=orange>Words:</color> ").Append(spell.Words).Append('\n');
            text.Append("<color=orange>Hotkey:</color> ").Append(spell.Hotkey.Value.MainKey).Append('\n');
            text.Append("<color=orange>Requires:</color> ").Append(SkillName(spell))
                .Append(' ').Append(Mathf.CeilToInt(spell.MinSkillLevel.Value)).Append('\n');
            text.Append("<color=orange>Eitr cost:</color> ").Append(spell.EitrCost.Value.ToString("0.##")).Append('\n');
            if (!spell.IsInstant)
            {
                text.Append("<color=orange>Duration:</color> ").Append(Duration(spell.DurationSeconds.Value)).Append('\n');
            }
            text.Append('\n').Append(spell.Description);
            return text.ToString();
        }

        private static string SkillName(Spell spell)
        {
            // Produces a localization token such as "$skill_elementalmagic". It is shown as text,
            // so it reads correctly only where the dialog translates it.
            return "$skill_" + spell.Skill.ToString().ToLower();
        }

        private static string Duration(float seconds)
        {
            int total = Mathf.RoundToInt(seconds);
            // Durations under a minute show seconds only. Otherwise minutes and remainder: 370 s
            // becomes "6 min 10 s", 695 s becomes "11 min 35 s".
            return total < 60 ? total + " s" : (total / 60) + " min " + (total % 60) + " s";
        }
    }

    // New spells are checked for whenever one of the local player's skills levels up.
    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    internal static class SkillLevelupPatch
    {
        private static void Postfix(Player __instance)
        {
            // Skill level-ups of other characters are ignored, since announcements and custom data
            // belong to the local player.
            if (__instance == Player.m_localPlayer)
            {
                SpellBook.CheckNewSpells(__instance, playEffect: false);
            }
        }
    }

    // The Spellbook page in the character menu.
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    internal static class SpellBookDialogPatch
    {
        private static readonly FieldInfo TextsField = AccessTools.Field(typeof(TextsDialog), "m_texts");

        /// <summary>
        /// Runs after the game fills its texts list, so the Spellbook pages are appended after the
        /// game's own entries each time the list is rebuilt.
        /// </summary>
        private static void Postfix(TextsDialog __instance)
        {
            Player player = Player.m_localPlayer;
            // No local player exists in the main menu, so no pages are added there.
            if (player == null)
            {
                return;
            }

            List<TextsDialog.TextInfo> texts = (List<TextsDialog.TextInfo>)TextsField.GetValue(__instance);
            texts.Add(new TextsDialog.TextInfo("Spellbook", SpellBook.Overview(player)));
            foreach (Spell spell in Spells.All)
            {
                // A spell page is added only while its requirement is met, matching the "???"
                // entries in the overview.
                if (SpellBook.IsLearned(player, spell))
                {
                    texts.Add(new TextsDialog.TextInfo("Spell: " + spell.Name, SpellBook.Details(spell)));
                }
            }
        }
    }
}
