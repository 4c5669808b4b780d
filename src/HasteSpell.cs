using BepInEx.Configuration;
using UnityEngine;

namespace SorceryRedux
{
    /// <summary>Haste: faster movement while the effect lasts, cast with a mead's sound.</summary>
    internal sealed class HasteSpell : StatusSpell
    {
        /// <summary>The mead whose start effects are the cast sound.</summary>
        internal string MeadItem;
        internal ConfigEntry<float> SpeedBonus;
        internal ConfigEntry<float> SoundVolume;

        private EffectList _sound;

        internal override void Cast(Player player, Spell spell)
        {
            base.Cast(player, spell);
            if (_sound == null)
                return;
            // The sound's own volume is scaled, so the game's effects volume still applies on top.
            foreach (GameObject sound in _sound.Create(player.transform.position, Quaternion.identity, player.transform))
            {
                foreach (AudioSource source in sound.GetComponentsInChildren<AudioSource>(true))
                    source.volume *= SoundVolume.Value;
            }
        }

        protected override StatusEffect CreateEffect(ObjectDB db)
        {
            StatusEffect mead = ConsumeEffectOf(db, MeadItem);
            _sound = mead != null ? mead.m_startEffects : null;
            HasteEffect effect = ScriptableObject.CreateInstance<HasteEffect>();
            effect.Owner = this;
            return effect;
        }

        private sealed class HasteEffect : StatusEffect
        {
            internal HasteSpell Owner;

            public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
            {
                speed += baseSpeed * Owner.SpeedBonus.Value;
            }
        }
    }
}
