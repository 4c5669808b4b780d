using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace SorceryRedux
{
    /// <summary>
    /// A cast that puts a <see cref="StatusEffect"/> on the caster. One of these exists per
    /// spell, so each can act on its own effect; its maker and its icon are the parts that differ.
    /// </summary>
    internal abstract class StatusSpell
    {
        /// <summary>Every one of these, so its effect can be put into the game's own list.</summary>
        internal static readonly List<StatusSpell> Registry = new List<StatusSpell>();

        /// <summary>The registered effect's name, whose hash is how it's looked up.</summary>
        internal string EffectName;
        /// <summary>What its icon strip is titled with.</summary>
        internal string Title;
        /// <summary>Its icon strip's tooltip.</summary>
        internal string Tooltip;
        /// <summary>Its icon's embedded PNG.</summary>
        internal string IconResource;
        /// <summary>Its cast, whose duration the effect lasts.</summary>
        internal Spell Spell;

        private int _hash;
        /// <summary>
        /// Computed lazily and cached; a hash of zero is not cached and is recomputed on every
        /// access.
        /// </summary>
        internal int EffectHash => _hash != 0 ? _hash : _hash = EffectName.GetStableHashCode();

        private Sprite _icon;

        /// <summary>Puts the effect on the caster; an existing one is only refreshed.</summary>
        internal virtual void Cast(Player player, Spell spell)
        {
            // Skill is only raised when the effect was not already active before this cast.
            bool active = IsActiveForSkillGain(player);
            // Passing true for reset refreshes an existing effect's duration instead of adding a
            // second one.
            StatusEffect effect = player.GetSEMan().AddStatusEffect(EffectHash, true, 0, 0f, -1);
            // A null return means the effect could not be added, and then no skill is given.
            if (!active && effect != null)
                player.RaiseSkill(spell.Skill, spell.SkillGain.Value);
        }

        /// <summary>Whether the effect was on the caster before this cast, which decides whether
        /// the cast is worth skill.</summary>
        protected virtual bool IsActiveForSkillGain(Player player) => player.GetSEMan().HaveStatusEffect(EffectHash);

        /// <summary>The effect this spell registers.</summary>
        protected virtual StatusEffect CreateEffect(ObjectDB db) => ScriptableObject.CreateInstance<StatusEffect>();

        /// <summary>
        /// Returns null if the item, its ItemDrop or its consume effect is missing.
        /// </summary>
        protected static StatusEffect ConsumeEffectOf(ObjectDB db, string itemName)
        {
            GameObject prefab = db.GetItemPrefab(itemName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
        }

        /// <summary>
        /// Adds each spell's effect to the object database's status effects, unless one with the
        /// same hash is already there.
        /// </summary>
        internal static void RegisterEffects(ObjectDB db)
        {
            if (db.m_StatusEffects == null)
                return;
            foreach (StatusSpell spell in Registry)
            {
                // Effects already in the database are skipped, so calling this again on the same
                // database adds no duplicates.
                if (db.GetStatusEffect(spell.EffectHash) != null)
                    continue;
                StatusEffect effect = spell.CreateEffect(db);
                effect.name = spell.EffectName;
                effect.m_name = spell.Title;
                effect.m_tooltip = spell.Tooltip;
                effect.m_icon = spell.GetIcon();
                // The duration is read once, at registration, so later changes to the setting do
                // not reach an effect that is already registered.
                effect.m_ttl = spell.Spell.DurationSeconds.Value;
                db.m_StatusEffects.Add(effect);
            }
        }

        private Sprite GetIcon()
        {
            if (_icon != null)
                return _icon;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource))
            using (MemoryStream memory = new MemoryStream())
            {
                // The stream is copied in full because LoadImage takes a whole byte array. A
                // resource name that is not found gives a null stream, and this line then throws.
                stream.CopyTo(memory);
                // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
                // image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Called by reflection because this assembly doesn't compile against that
                // module's wrapper type.
                Type wrapper = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                wrapper.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) })
                    .Invoke(null, new object[] { texture, memory.ToArray() });
                // The pivot at the centre and a rectangle spanning the whole image use the full
                // texture as the icon.
                _icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            return _icon;
        }
    }
}
