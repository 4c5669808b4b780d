using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SorceryRedux
{
    /// <summary>
    /// Light and Great Light: while the effect lasts, a torch's light shines around the caster.
    /// One light shines at a time, so casting one removes the others.
    /// </summary>
    internal sealed class LightSpell : StatusSpell
    {
        /// <summary>Every light spell, Light first.</summary>
        internal static readonly List<LightSpell> All = new List<LightSpell>();
        /// <summary>How far above the ground, under the caster, the light shines.</summary>
        internal static ConfigEntry<float> LightHeight;

        /// <summary>The pieces or items whose light is copied; the first that the game holds wins.</summary>
        internal string[] Prefabs;
        /// <summary>The colour when none of Prefabs is found: a torch's warm light.</summary>
        internal Color FallbackColor = new Color(1f, 0.62f, 0.32f);
        /// <summary>Range relative to the Light spell's; unset, the light keeps its own.</summary>
        internal ConfigEntry<float> RangeMultiplier;

        /// <summary>The range when none of Prefabs is found.</summary>
        private const float FallbackRange = 10f;

        internal override void Cast(Player player, Spell spell)
        {
            foreach (LightSpell other in All)
            {
                if (other != this)
                    player.GetSEMan().RemoveStatusEffect(other.EffectHash, true);
            }
            base.Cast(player, spell);
        }

        protected override StatusEffect CreateEffect(ObjectDB db)
        {
            LightEffect effect = ScriptableObject.CreateInstance<LightEffect>();
            effect.Owner = this;
            return effect;
        }

        /// <summary>Looked up at each cast, since pieces are in the game only once the world is.</summary>
        private Light FindLight()
        {
            foreach (string name in Prefabs)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null && ObjectDB.instance != null)
                    prefab = ObjectDB.instance.GetItemPrefab(name);
                Light light = prefab != null ? prefab.GetComponentInChildren<Light>(true) : null;
                if (light != null)
                    return light;
            }
            return null;
        }

        /// <summary>The range of this spell's light, whose own found light is <paramref name="source"/>.</summary>
        private float Range(Light source)
        {
            if (RangeMultiplier != null)
                return All[0].Range(All[0].FindLight()) * RangeMultiplier.Value;
            return source != null ? source.range : FallbackRange;
        }

        /// <summary>Holds the light, which follows the caster until the effect ends or is removed.</summary>
        private sealed class LightEffect : StatusEffect
        {
            internal LightSpell Owner;
            private GameObject _holder;

            public override void Setup(Character character)
            {
                base.Setup(character);
                _holder = new GameObject("SorceryRedux_Light");
                Light light = _holder.AddComponent<Light>();
                Light source = Owner.FindLight();
                light.color = source != null ? source.color : Owner.FallbackColor;
                light.range = Owner.Range(source);
                Follow();
            }

            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                Follow();
            }

            public override void Stop()
            {
                base.Stop();
                Object.Destroy(_holder);
            }

            private void Follow()
            {
                _holder.transform.position = m_character.transform.position + Vector3.up * LightHeight.Value;
            }
        }
    }
}
