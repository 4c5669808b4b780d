using BepInEx.Configuration;
using UnityEngine;

namespace SorceryRedux
{
    /// <summary>
    /// Light Healing and Intense Healing: health restored every second, like a healing mead but
    /// with no cooldown.
    /// </summary>
    internal sealed class HealSpell : StatusSpell
    {
        /// <summary>The mead whose start effects the spell's effect borrows.</summary>
        internal string MeadItem;
        internal ConfigEntry<float> HealPerSecond;

        /// <summary>
        /// Skill is not given here but once a cast, when the effect first restores health, so a
        /// cast at full health gives none.
        /// </summary>
        internal override void Cast(Player player, Spell spell)
        {
            if (player.GetSEMan().AddStatusEffect(EffectHash, true, 0, 0f, -1) is HealEffect effect)
                effect.GainPending = true;
        }

        protected override StatusEffect CreateEffect(ObjectDB db)
        {
            HealEffect effect = ScriptableObject.CreateInstance<HealEffect>();
            effect.Owner = this;
            // Only the mead's start effects are borrowed, not its healing or its cooldown.
            StatusEffect mead = ConsumeEffectOf(db, MeadItem);
            if (mead != null)
                effect.m_startEffects = mead.m_startEffects;
            return effect;
        }

        private sealed class HealEffect : StatusEffect
        {
            internal HealSpell Owner;
            internal bool GainPending;
            private float _sinceHeal;

            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                for (_sinceHeal += dt; _sinceHeal >= 1f; _sinceHeal -= 1f)
                {
                    float before = m_character.GetHealth();
                    m_character.Heal(Owner.HealPerSecond.Value, true);
                    if (GainPending && m_character.GetHealth() > before)
                    {
                        GainPending = false;
                        m_character.RaiseSkill(Owner.Spell.Skill, Owner.Spell.SkillGain.Value);
                    }
                }
            }
        }
    }
}
