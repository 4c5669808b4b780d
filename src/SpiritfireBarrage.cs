/*
 * Adds a cast that drops a configurable number of meteor impacts at scattered ground points around
 * the caster, spread over a time window. Register binds the settings and hands Cast to a new spell
 * entry. Each cast first resolves the meteor's visuals once, then runs the Barrage coroutine,
 * which spawns a stripped visual copy and calls Strike at each point in turn. Strike damages what
 * lies in the impact sphere with HitData tagged by HitMarker. The Harmony prefix recognises that
 * tag and clears an existing burn first. _impactEffects, _explosionPrefab and _impactRadius are
 * filled by ResolveMeteor before the first impact reads them.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SorceryRedux
{
    /// <summary>
    /// Scattered Spiritfire Barrage's own queued, timed meteor impacts. The visuals are Yagluth's,
    /// taken from his meteor prefab, but the caster deals the impacts' damage itself, spread over
    /// a couple of seconds and over different distances.
    /// </summary>
    internal sealed class SpiritfireBarrage
    {
        /// <summary>
        /// The skill raise of this spell's hits is exactly this, which is how the harmony patch
        /// below tells this spell's impacts apart from other fire damage.
        /// </summary>
        internal const float HitMarker = 0.0123f;

        /// <summary>
        /// All six entries are read through .Value during a cast, so changed settings apply from
        /// the next cast or, for the damage ones, from the next impact.
        /// </summary>
        private readonly ConfigEntry<int> _impactCount;
        private readonly ConfigEntry<float> _scatterRadius;
        private readonly ConfigEntry<float> _impactWindow;
        private readonly ConfigEntry<float> _impactDamage;
        private readonly ConfigEntry<float> _fireDamagePerTick;
        private readonly ConfigEntry<float> _spiritDamage;

        // Both are resolved one time from Yagluth's meteor: the meteor that visibly falls, and the
        // blast that's visible when an impact lands.
        private GameObject _meteorPrefab;
        /// <summary>
        /// The meteor projectile's m_spawnOnHit; when null, SpawnVisual only plays the effect
        /// lists.
        /// </summary>
        private GameObject _explosionPrefab;
        /// <summary>
        /// Set before the lookup runs, so a failed lookup is not retried and later casts simply
        /// have no visuals.
        /// </summary>
        private bool _resolved;
        /// <summary>
        /// Effect lists from the meteor's Projectile and from the explosion's Aoe and Projectile
        /// components, each played at every impact point.
        /// </summary>
        private readonly List<EffectList> _impactEffects = new List<EffectList>();

        // Area of the hit check, and of the meteor prefab's own AoE where that's bigger.
        private float _impactRadius = 3f;
        /// <summary>
        /// Shared by every impact; one overlap query reports at most 256 colliders, and any beyond
        /// that are not seen.
        /// </summary>
        private static readonly Collider[] HitColliders = new Collider[256];
        private static readonly int HitMask = LayerMask.GetMask("character", "character_net",
            "character_ghost", "Default", "static_solid", "Default_small", "piece", "hitbox",
            "character_noenv", "vehicle");

        /// <summary>
        /// Private, so Register is the only way an instance is made.
        /// </summary>
        private SpiritfireBarrage(ConfigFile config)
        {
            _impactCount = config.Bind("Spiritfire Barrage", "Impact count", 12,
                new ConfigDescription("Number of separate impacts per cast.",
                    new AcceptableValueRange<int>(1, 24)));
            _scatterRadius = config.Bind("Spiritfire Barrage", "Scatter radius", 14f,
                new ConfigDescription("Maximum distance from the caster at which impacts land.",
                    new AcceptableValueRange<float>(1f, 30f)));
            // With a window of 0, the delay is 0 and every impact happens in the same frame.
            _impactWindow = config.Bind("Spiritfire Barrage", "Impact window seconds", 2f,
                new ConfigDescription("Time between the first and the last impact.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _impactDamage = config.Bind("Spiritfire Barrage", "Impact damage", 120f,
                new ConfigDescription("Immediate damage per impact at Elemental Magic 40. Grows by up to 50% at level 100.",
                    new AcceptableValueRange<float>(0f, 2000f)));
            _fireDamagePerTick = config.Bind("Spiritfire Barrage", "Fire damage per tick", 12.7f,
                new ConfigDescription("Fire burn damage per tick at Elemental Magic 40. Each impact refreshes the burn instead of stacking it.",
                    new AcceptableValueRange<float>(0f, 500f)));
            _spiritDamage = config.Bind("Spiritfire Barrage", "Spirit damage", 70f,
                new ConfigDescription("Spirit damage per impact at Elemental Magic 40, applied with the game's normal spirit behaviour.",
                    new AcceptableValueRange<float>(0f, 2000f)));
        }

        /// <summary>
        /// Makes one barrage and one spell entry per call; the entry's own settings are bound under
        /// a section named after the spell.
        /// </summary>
        internal static void Register(ConfigFile config)
        {
            SpiritfireBarrage barrage = new SpiritfireBarrage(config);
            Spell entry = new Spell
            {
                Name = "Spiritfire Barrage",
                Words = "eldr andar",
                Skill = Skills.SkillType.ElementalMagic,
                IsInstant = true,
                Description = "Meteors crash down all around you. Every impact hits for immediate damage, refreshes a fire burn and adds spirit damage. Overlapping impacts all count; you are never hit.",
            };
            entry.Hotkey = config.Bind(entry.Name, "Hotkey", new KeyboardShortcut(KeyCode.U),
                "Key that casts this spell. Typing the words in chat also casts it.");
            entry.EitrCost = config.Bind(entry.Name, "Eitr cost", 140f,
                new ConfigDescription("Eitr spent per cast.", new AcceptableValueRange<float>(0f, 500f)));
            entry.MinSkillLevel = config.Bind(entry.Name, "Required " + entry.Skill + " level", 40f,
                new ConfigDescription("Minimum skill level needed to cast.", new AcceptableValueRange<float>(0f, 100f)));
            entry.SkillGain = config.Bind(entry.Name, "Skill gain", 2.33f,
                new ConfigDescription("Skill training amount, given once per cast if an impact hits something.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // Binds this instance's method, so each cast uses this barrage's settings and resolved
            // prefabs.
            entry.Effect = barrage.Cast;
            Spells.All.Add(entry);
        }

        private void Cast(Player player, Spell spell)
        {
            // Only the first cast does the lookup; later calls return at once.
            ResolveMeteor();
            float level = player.GetSkillLevel(spell.Skill);
            // InverseLerp clamps to 0..1, so level 40 or below gives 1, level 70 gives 1.25, and
            // level 100 or above gives 1.5.
            float scale = 1f + 0.5f * Mathf.InverseLerp(40f, 100f, level);
            // The coroutine runs on the plugin object, so it keeps going after Cast returns and
            // must check the player itself.
            Plugin.Instance.StartCoroutine(Barrage(player, spell, scale));
        }

        private IEnumerator Barrage(Player player, Spell spell, float scale)
        {
            int count = _impactCount.Value;
            // The window is split into count - 1 gaps; for example, 12 impacts over 2 s wait 2/11
            // ≈ 0.18 s between impacts, and a single impact has no wait.
            float delay = count > 1 ? _impactWindow.Value / (count - 1) : 0f;
            // Points are fixed around where the caster stood at cast time, so impacts do not
            // follow later movement.
            Vector3[] positions = PickPositions(player.transform.position, count);
            bool gaveSkill = false;
            for (int i = 0; i < count; i++)
            {
                // Checked before every impact; Unity's null check also catches a destroyed player
                // object.
                if (player == null || player.IsDead())
                    yield break;
                SpawnVisual(positions[i]);
                // Strike runs first on every impact; the flag limits the skill raise to the first
                // impact that hits anything.
                if (Strike(player, spell, positions[i], scale) && !gaveSkill)
                {
                    gaveSkill = true;
                    player.RaiseSkill(spell.Skill, spell.SkillGain.Value);
                }
                // No wait follows the last impact, so the first and last land exactly one window
                // apart.
                if (i < count - 1 && delay > 0f)
                    yield return new WaitForSeconds(delay);
            }
        }

        /// <summary>
        /// Scattered rather than uniform: impacts are given spokes evenly around the caster so
        /// they can't cluster on one side, then each spoke's distance is taken from a small set
        /// of distinct bands, shuffled, so some land nearby and some far, and each point is
        /// moved by up to half a metre, which breaks up obvious rings.
        /// </summary>
        private Vector3[] PickPositions(Vector3 center, int count)
        {
            float scatter = _scatterRadius.Value;
            // Two impacts per spoke; for example, 12 impacts give 6 spokes 60° apart, and an odd
            // count such as 5 gives 3 spokes, with only one impact on the last.
            int spokes = Mathf.CeilToInt(count / 2f);
            float baseAngle = UnityEngine.Random.Range(0f, 360f);
            int[] bands = new int[spokes];
            for (int i = 0; i < spokes; i++)
                bands[i] = i % 3;
            // Fisher–Yates shuffle of the band indices 0,1,2,0,1,2…, so each band is used about
            // equally but in random spoke order.
            for (int i = bands.Length - 1; i > 0; i--)
            {
                int swap = UnityEngine.Random.Range(0, i + 1);
                (bands[i], bands[swap]) = (bands[swap], bands[i]);
            }
            Vector3[] positions = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                int spoke = i / 2;
                // The two impacts of a spoke sit 5° either side of it, the even index at -5° and
                // the odd one at +5°.
                float angle = baseAngle + spoke * (360f / spokes) + (i % 2 == 0 ? -5f : 5f);
                // Bands 0, 1 and 2 give 0.28, 0.60 and 0.92 of the scatter radius; at 14 m that is
                // 3.92, 8.4 or 12.88 m, plus up to ±0.5 m.
                float distance = scatter * (0.28f + bands[spoke] * 0.32f) + UnityEngine.Random.Range(-0.5f, 0.5f);
                float radians = angle * Mathf.Deg2Rad;
                // Sin goes to x and Cos goes to z, so 0° points along +z; the clamp keeps each
                // point between 0.5 m and the scatter radius.
                Vector2 offset = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians)) * Mathf.Clamp(distance, 0.5f, scatter);
                Vector3 p = center + new Vector3(offset.x, 0f, offset.y);
                // Height comes from the terrain at that x and z, so impacts land on the ground
                // rather than at the caster's height.
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                positions[i] = p;
            }
            return positions;
        }

        /// <summary>
        /// Returns true when at least one target was damaged, which is what Barrage uses for the
        /// skill raise.
        /// </summary>
        private bool Strike(Player caster, Spell spell, Vector3 position, float scale)
        {
            // Trigger colliders are ignored; the radius is at least 3 m and may be larger after
            // ResolveMeteor.
            int found = Physics.OverlapSphereNonAlloc(position, _impactRadius, HitColliders, HitMask, QueryTriggerInteraction.Ignore);
            // A new set is made for each impact, so one object with several colliders is hit once
            // per impact, but overlapping impacts each hit it.
            HashSet<GameObject> struck = new HashSet<GameObject>();
            bool hit = false;
            for (int i = 0; i < found; i++)
            {
                Collider collider = HitColliders[i];
                GameObject root = Projectile.FindHitObject(collider);
                // Skips colliders with no hit object, the caster's own object, and objects already
                // struck by this impact.
                if (root == null || root == caster.gameObject || !struck.Add(root))
                    continue;
                IDestructible target = root.GetComponent<IDestructible>();
                if (target == null)
                    continue;
                // Spares the caster, tamed characters, and other players unless both they and the
                // caster have PvP on.
                if (target is Character c &&
                    (c == caster || c.IsTamed() || (c is Player && !(caster.IsPVPEnabled() && c.IsPVPEnabled()))))
                    continue;

                HitData data = new HitData();
                data.m_damage.m_damage = _impactDamage.Value * scale;
                // Objects that are not characters, such as pieces, take only the plain damage,
                // with no fire or spirit.
                if (target is Character)
                {
                    // Fire is given as the whole burn's total from FirePool, not as a single tick.
                    data.m_damage.m_fire = FirePool(_fireDamagePerTick.Value * scale);
                    data.m_damage.m_spirit = _spiritDamage.Value * scale;
                }
                data.m_skill = spell.Skill;
                data.m_skillLevel = caster.GetSkillLevel(spell.Skill);
                // This exact value is the tag that SpiritfireBurnRefreshPatch matches.
                data.m_skillRaiseAmount = HitMarker;
                data.m_ranged = true;
                data.m_blockable = false;
                data.m_dodgeable = false;
                // The direction points from the impact centre to the nearest point on the
                // collider; when the centre lies on or inside the collider, both points coincide
                // and normalized gives a zero vector.
                data.m_point = collider.ClosestPoint(position);
                data.m_dir = (data.m_point - position).normalized;
                data.m_hitType = HitData.HitType.PlayerHit;
                data.SetAttacker(caster);
                target.Damage(data);
                hit = true;
            }
            return hit;
        }

        /// <summary>
        /// The total fire damage of a burn that deals <paramref name="damagePerTick"/> a tick,
        /// over the game's burning effect's duration and tick interval.
        /// </summary>
        private static float FirePool(float damagePerTick)
        {
            // Reads the game's burning effect when the object database exists and falls back to 5
            // s at 1 s ticks otherwise.
            SE_Burning burning = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning
                : null;
            float duration = burning != null ? burning.m_ttl : 5f;
            float tickInterval = burning != null ? Mathf.Max(0.01f, burning.m_damageInterval) : 1f;
            // The interval floor of 0.01 avoids dividing by zero, and truncation drops a partial
            // tick; for example, 5 s at 1 s is 5 ticks, so 12.7 becomes 63.5, while 5 s at 1.5 s
            // is 3 ticks.
            return damagePerTick * Mathf.Max(1, (int)(duration / tickInterval));
        }

        /// <summary>
        /// Tries three ways in turn: the first non-null spawn prefab of the meteor item's
        /// projectile, then the first scene prefab holding a MeteorSmash, and otherwise a warning
        /// with no visuals.
        /// </summary>
        private void ResolveMeteor()
        {
            if (_resolved)
                return;
            _resolved = true;

            // GoblinKing_Meteors is Yagluth's meteor attack item; its projectile's SpawnAbility
            // spawns the meteor.
            GameObject throwItem = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("GoblinKing_Meteors") : null;
            ItemDrop throwDrop = throwItem != null ? throwItem.GetComponent<ItemDrop>() : null;
            GameObject projectile = throwDrop != null ? throwDrop.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            SpawnAbility spawn = projectile != null ? projectile.GetComponentInChildren<SpawnAbility>(true) : null;
            if (spawn != null && spawn.m_spawnPrefab != null)
            {
                foreach (GameObject candidate in spawn.m_spawnPrefab)
                {
                    if (candidate != null)
                    {
                        _meteorPrefab = candidate;
                        break;
                    }
                }
            }
            if (_meteorPrefab == null && ZNetScene.instance != null)
            {
                // Prefabs are scanned in the order the scene lists their names, and the first
                // match is used.
                foreach (string name in ZNetScene.instance.GetPrefabNames())
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab != null && prefab.GetComponentInChildren<MeteorSmash>(true) != null)
                    {
                        _meteorPrefab = prefab;
                        break;
                    }
                }
            }
            if (_meteorPrefab == null)
            {
                Plugin.Log.LogWarning("Spiritfire Barrage: Yagluth's meteor was not found, impacts will have no visual effect.");
                return;
            }

            // Kept as EffectLists, so each impact creates the meteor's effects the same way the
            // meteor's own impacts do.
            Projectile p = _meteorPrefab.GetComponentInChildren<Projectile>(true);
            if (p == null)
            {
                Plugin.Log.LogWarning("Spiritfire Barrage: Yagluth's meteor prefab has no Projectile component.");
                return;
            }
            // The meteor's own hit effects, then the effects of what it spawns on hit.
            AddImpactEffects(p.m_hitEffects);
            AddImpactEffects(p.m_spawnOnHitEffects);
            _explosionPrefab = p.m_spawnOnHit;
            // The radius only grows, ending as the largest of 3 m, the meteor's AoE, and the
            // explosion's Aoe radii and projectile AoEs.
            _impactRadius = Mathf.Max(_impactRadius, p.m_aoe);

            // Only its visual effects are used, never its own damage or Aoe: the cast does the
            // damage itself, so nothing lands twice.
            if (_explosionPrefab != null)
            {
                foreach (Aoe aoe in _explosionPrefab.GetComponentsInChildren<Aoe>(true))
                {
                    AddImpactEffects(aoe.m_initiateEffect);
                    AddImpactEffects(aoe.m_hitEffects);
                    _impactRadius = Mathf.Max(_impactRadius, aoe.m_radius);
                }
                foreach (Projectile ep in _explosionPrefab.GetComponentsInChildren<Projectile>(true))
                {
                    AddImpactEffects(ep.m_hitEffects);
                    AddImpactEffects(ep.m_spawnOnHitEffects);
                    _impactRadius = Mathf.Max(_impactRadius, ep.m_aoe);
                }
            }
            Plugin.Log.LogInfo("Spiritfire Barrage uses meteor " + _meteorPrefab.name
                + ", explosion " + (_explosionPrefab != null ? _explosionPrefab.name : "none")
                + ", impact radius " + _impactRadius);
        }

        private void AddImpactEffects(EffectList effects)
        {
            // Null lists and lists with no effects are skipped, so SpawnVisual never calls Create
            // on them.
            if (effects != null && effects.HasEffects())
                _impactEffects.Add(effects);
        }

        private void SpawnVisual(Vector3 position)
        {
            foreach (EffectList effects in _impactEffects)
                effects.Create(position, Quaternion.identity);
            if (_explosionPrefab == null)
                return;
            // The explosion is cloned under an inactive holder, so none of its components wake up
            // before the ones that would deal damage or spawn more objects are stripped out.
            GameObject holder = new GameObject("SorceryRedux_ExplosionHolder");
            holder.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(_explosionPrefab, position, Quaternion.identity, holder.transform);
            foreach (Aoe aoe in clone.GetComponentsInChildren<Aoe>(true))
                UnityEngine.Object.DestroyImmediate(aoe);
            foreach (Projectile projectile in clone.GetComponentsInChildren<Projectile>(true))
                UnityEngine.Object.DestroyImmediate(projectile);
            foreach (SpawnAbility spawn in clone.GetComponentsInChildren<SpawnAbility>(true))
                UnityEngine.Object.DestroyImmediate(spawn);
            foreach (MeteorSmash s in clone.GetComponentsInChildren<MeteorSmash>(true))
                UnityEngine.Object.DestroyImmediate(s);
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
                body.isKinematic = true;
            // Deactivated again before leaving the inactive holder, so unparenting does not wake
            // it before the flag below is set.
            clone.SetActive(false);
            clone.transform.SetParent(null, true);
            ZNetView.m_forceDisableInit = true;
            // The flag is set only around activation, and finally clears it even if activation
            // throws, so it cannot stay set for other objects.
            try
            {
                clone.SetActive(true);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // The clone was already unparented, so destroying the empty holder leaves the clone in
            // place.
            UnityEngine.Object.Destroy(holder);
            // The local copy carries its own bounded lifetime.
            UnityEngine.Object.Destroy(clone, 12f);
        }
    }

    /// <summary>
    /// Removes an existing burn before one of this spell's fiery hits lands on the target's owner,
    /// so each impact refreshes the burn instead of stacking it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SpiritfireBurnRefreshPatch
    {
        /// <summary>
        /// A Harmony prefix that runs before Character.RPC_Damage on every character that receives
        /// a damage RPC.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            // The tag is compared with Approximately because it is a float carried in HitData;
            // hits with no fire, and characters this client does not own, are left alone.
            if (Mathf.Approximately(hit.m_skillRaiseAmount, SpiritfireBarrage.HitMarker)
                && hit.m_damage.m_fire > 0f && __instance.IsOwner())
            {
                // Removing the burn before the incoming fire damage is handled means each tagged
                // fire hit starts a fresh burn.
                __instance.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            }
        }
    }
}
