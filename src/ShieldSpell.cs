using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SorceryRedux
{
    /// <summary>
    /// Arcane Cloak: while it is on, damage after armour is paid from Eitr first and only the rest
    /// hits health. The cloak ends when the Eitr runs out.
    /// </summary>
    internal sealed class ShieldSpell : StatusSpell
    {
        /// <summary>The one cloak, found here by the damage patch.</summary>
        internal static ShieldSpell Instance;

        internal ConfigEntry<float> EitrPerDamageAtRequired;
        internal ConfigEntry<float> EitrPerDamageAtMax;

        /// <summary>
        /// Falls exponentially from AtRequired at the required level to AtMax at level 100: with
        /// the defaults 2 at level 14, about 0.98 at 65 and 0.6 at 100.
        /// </summary>
        internal float EitrPerDamage(float level)
        {
            float t = Mathf.InverseLerp(Spell.MinSkillLevel.Value, 100f, level);
            return EitrPerDamageAtRequired.Value * Mathf.Pow(EitrPerDamageAtMax.Value / EitrPerDamageAtRequired.Value, t);
        }

        internal void Absorb(Player player, HitData hit)
        {
            float damage = hit.GetTotalDamage();
            if (damage <= 0f)
                return;
            float rate = EitrPerDamage(player.GetSkillLevel(Spell.Skill));
            if (player.GetEitr() >= damage * rate)
            {
                player.UseEitr(damage * rate);
                hit.ApplyModifier(0f);
                return;
            }
            // What the Eitr left can't pay hits health, and the cloak ends with the Eitr.
            float absorbed = player.GetEitr() / rate;
            player.UseEitr(player.GetEitr());
            hit.ApplyModifier(1f - absorbed / damage);
            player.GetSEMan().RemoveStatusEffect(EffectHash, false);
        }
    }

    // Damage that a cloaked player takes after armour goes through the cloak first.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class ArcaneCloakDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            ShieldSpell cloak = ShieldSpell.Instance;
            if (cloak != null && __instance is Player player && player.GetSEMan().HaveStatusEffect(cloak.EffectHash))
                cloak.Absorb(player, hit);
        }
    }
}
