// Stand-in for the game (RoR2): only what the plug-in and the start reach.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public GameObject defaultCrosshairPrefab;
        public float baseMaxHealth;
        public float levelMaxHealth;
        public float baseRegen;
        public float levelRegen;
        public float baseDamage;
        public float levelDamage;
        public float baseArmor;
        public float baseMoveSpeed;
        public float baseAttackSpeed = 1f;
        public float baseCrit;
        public int baseJumpCount = 1;
        public bool isBoss;
        internal float stunnedUntil;

        public bool isStunned => Time.time < stunnedUntil;
        public bool isSprinting;

        private float _level = 1f;
        private bool statsDirty = true;
        private Dictionary<BuffIndex, int> buffCounts;
        private List<(BuffIndex buff, float endTime)> timedBuffs;
        private Inventory subscribedInventory;

        public float maxHealth { get; set; }
        public float maxShield { get; set; }
        public float regen { get; set; }
        public float damage { get; set; }
        public float armor { get; set; }
        public float moveSpeed { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }

        public float level
        {
            get => _level;
            set
            {
                _level = value;
                statsDirty = true;
            }
        }

        public CharacterMaster master { get; set; }
        public Inventory inventory => master != null ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public Vector3 footPosition => transform.position;

        public Vector3 corePosition
        {
            get
            {
                HurtBox box = GetComponentInChildren<HurtBox>();
                return box != null ? box.center : transform.position;
            }
        }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        private void Awake()
        {
            buffCounts = new Dictionary<BuffIndex, int>();
            timedBuffs = new List<(BuffIndex, float)>();
            RecalculateStats();
            if (healthComponent != null)
            {
                healthComponent.health = maxHealth;
                healthComponent.shield = maxShield;
            }
        }

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void Start()
        {
            subscribedInventory = inventory;
            if (subscribedInventory != null)
            {
                subscribedInventory.onInventoryChanged += MarkAllStatsDirty;
            }
        }

        private void OnDestroy()
        {
            if (subscribedInventory != null)
            {
                subscribedInventory.onInventoryChanged -= MarkAllStatsDirty;
            }
        }

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (Time.time >= timedBuffs[i].endTime)
                {
                    BuffIndex buff = timedBuffs[i].buff;
                    timedBuffs.RemoveAt(i);
                    SetBuffCount(buff, GetBuffCount(buff) - 1);
                }
            }
            if (statsDirty)
            {
                RecalculateStats();
            }
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // Only level and the ArmorBoost, CloakSpeed, TeamWarCry and FullCrit buffs feed the
            // stats in this stub. Items in the inventory change nothing here, although the game
            // folds them into every stat. maxShield is never assigned, so it stays zero.
            statsDirty = false;
            float levelsGained = Mathf.Max(0f, level - 1f);
            float oldMaxHealth = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levelsGained;
            regen = baseRegen + levelRegen * levelsGained;
            damage = baseDamage + levelDamage * levelsGained;
            armor = baseArmor + (HasBuff(RoR2Content.Buffs.ArmorBoost) ? 200f : 0f);
            moveSpeed = baseMoveSpeed * (1f + (HasBuff(RoR2Content.Buffs.CloakSpeed) ? 0.4f : 0f) + (HasBuff(RoR2Content.Buffs.TeamWarCry) ? 0.5f : 0f));
            attackSpeed = baseAttackSpeed * (HasBuff(RoR2Content.Buffs.TeamWarCry) ? 2f : 1f);
            crit = baseCrit + (HasBuff(RoR2Content.Buffs.FullCrit) ? 100f : 0f);
            HealthComponent hc = healthComponent;
            if (hc != null && hc.alive && maxHealth > oldMaxHealth)
            {
                hc.health += maxHealth - oldMaxHealth;
            }
        }

        public int GetBuffCount(BuffIndex buffIndex) => buffCounts != null && buffCounts.TryGetValue(buffIndex, out int count) ? count : 0;

        public int GetBuffCount(BuffDef buffDef) => buffDef != null ? GetBuffCount(buffDef.buffIndex) : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffIndex, int count)
        {
            count = Mathf.Max(0, count);
            if (GetBuffCount(buffIndex) == count)
            {
                return;
            }
            buffCounts[buffIndex] = count;
            int timers = timedBuffs.Count(t => t.buff == buffIndex);
            for (int i = timedBuffs.Count - 1; i >= 0 && timers > count; i--)
            {
                if (timedBuffs[i].buff == buffIndex)
                {
                    timedBuffs.RemoveAt(i);
                    timers--;
                }
            }
            statsDirty = true;
        }

        public void AddTimedBuff(BuffDef buffDef, float duration) => AddTimedBuff(buffDef, duration, int.MaxValue);

        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (buffDef == null)
            {
                return;
            }
            BuffIndex buff = buffDef.buffIndex;
            float endTime = Time.time + duration;
            int count = GetBuffCount(buff);
            if (count > 0 && (!buffDef.canStack || count >= maxStacks))
            {
                int soonest = -1;
                for (int i = 0; i < timedBuffs.Count; i++)
                {
                    if (timedBuffs[i].buff == buff && (soonest < 0 || timedBuffs[i].endTime < timedBuffs[soonest].endTime))
                    {
                        soonest = i;
                    }
                }
                if (soonest >= 0 && timedBuffs[soonest].endTime < endTime)
                {
                    timedBuffs[soonest] = (buff, endTime);
                }
                return;
            }
            SetBuffCount(buff, count + 1);
            timedBuffs.Add((buff, endTime));
        }
    }

    public partial class HealthComponent : NetworkBehaviour
    {
        public float health;
        public float shield;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float fullHealth => body != null ? body.maxHealth : 0f;
        public float fullShield => body != null ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        private void FixedUpdate()
        {
            if (alive && body != null && body.regen > 0f)
            {
                Heal(body.regen * Time.fixedDeltaTime, default);
            }
        }

        public float Heal(float amount, ProcChainMask procChainMask)
        {
            float healed = Mathf.Min(amount, fullHealth - health);
            if (!alive || healed <= 0f)
            {
                return 0f;
            }
            health += healed;
            return healed;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        internal const short DamageMsgId = 49;

        // Damage is dealt on the server: a client's hit is sent there, as the game's attacks do.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (NetworkServer.active || ClientScene.readyConnection == null)
                TakeDamageProcess(damageInfo);
            else
                ClientScene.readyConnection.SendToServer(DamageMsgId, () => TakeDamageProcess(damageInfo));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || damageInfo == null || damageInfo.rejected)
            {
                return;
            }
            CharacterBody victimBody = body;
            if (victimBody != null && victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                damageInfo.rejected = true;
            }
            foreach (IOnIncomingDamageServerReceiver receiver in GetComponents<IOnIncomingDamageServerReceiver>())
            {
                receiver.OnIncomingDamageServer(damageInfo);
            }
            if (damageInfo.rejected)
            {
                return;
            }

            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0 && victimBody != null)
            {
                float armor = victimBody.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            float absorbed = Mathf.Min(shield, amount);
            shield -= absorbed;
            float healthBefore = health;
            health = Mathf.Max(0f, health - (amount - absorbed));
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && healthBefore >= 1f)
            {
                health = Mathf.Max(health, 1f);
            }
            if (victimBody != null && victimBody.characterMotor != null)
            {
                victimBody.characterMotor.ApplyForce(damageInfo.force);
            }
            if ((damageInfo.damageType.damageType & DamageType.Stun1s) != 0 && victimBody != null && alive)
            {
                victimBody.stunnedUntil = Time.time + 1f;
                System.Console.WriteLine($"[stun] {victimBody.GetDisplayName()} stunned for 1 s");
            }

            var report = new DamageReport(damageInfo, this);
            foreach (IOnTakeDamageServerReceiver receiver in GetComponents<IOnTakeDamageServerReceiver>())
            {
                receiver.OnTakeDamageServer(report);
            }
            GlobalEventManager.onServerDamageDealt?.Invoke(report);
            if (!alive)
            {
                GlobalEventManager.onCharacterDeathServer?.Invoke(report);
                Destroy(gameObject);
            }
        }
    }

    public partial struct ProcChainMask
    {
    }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public DamageTypeCombo damageType;
        public float procCoefficient = 1f;
        public Vector3 force;
        public bool rejected;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly TeamIndex victimTeamIndex;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim.body;
            victimTeamIndex = TeamComponent.GetObjectTeam(victim.gameObject);
            attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody != null ? attackerBody.master : null;
        }
    }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo { damageSource = DamageSource.Primary };
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo { damageSource = DamageSource.Secondary };
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo { damageSource = DamageSource.Utility };

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b)
        {
            return new DamageTypeCombo { damageType = a.damageType | b.damageType, damageSource = a.damageSource | b.damageSource };
        }

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageSource source)
        {
            return new DamageTypeCombo { damageType = a.damageType, damageSource = a.damageSource | source };
        }
    }

    public static class DamageTypeOperators
    {
        extension(DamageType)
        {
            public static DamageTypeCombo operator |(DamageType damageType, DamageSource source)
            {
                return new DamageTypeCombo { damageType = damageType, damageSource = source };
            }
        }
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1,
        BypassArmor = 2,
        SlowOnHit = 4,
        Stun1s = 8,
        VoidDeath = 16
    }

    [Flags]
    public enum DamageSource
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4
    }

    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Count
    }

    public partial class TeamComponent : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent team = gameObject != null ? gameObject.GetComponent<TeamComponent>() : null;
            return team != null ? team.teamIndex : TeamIndex.None;
        }
    }

    public partial struct TeamMask
    {
        private int bits;

        public bool HasTeam(TeamIndex team) => team >= 0 && (bits & (1 << (int)team)) != 0;

        public void AddTeam(TeamIndex team)
        {
            if (team >= 0)
            {
                bits |= 1 << (int)team;
            }
        }

        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = new TeamMask();
            for (TeamIndex t = TeamIndex.Neutral; t < TeamIndex.Count; t++)
            {
                if (t != team)
                {
                    mask.AddTeam(t);
                }
            }
            return mask;
        }
    }

    public partial class GlobalEventManager : MonoBehaviour
    {
        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathServer;
    }

    public partial class BulletAttack
    {
        public enum FalloffModel
        {
            None
        }

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public float damage;
        public DamageTypeCombo damageType;
        public float force;
        public bool isCrit;
        public float procCoefficient = 1f;
        public float maxDistance = 200f;
        public float radius;
        /// <summary>
        /// This stub never reads falloffModel, so a bullet deals full damage at any distance. The
        /// game scales bullet damage down with range under its falloff models.
        /// </summary>
        public FalloffModel falloffModel;
        public LayerMask stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;

        /// <summary>Hits every enemy hurt box whose sphere the thick ray passes through, nearest first; the ground
        /// ends the ray, and a stopper mask that holds the body layer ends it at the first body.</summary>
        public void Fire()
        {
            Vector3 dir = aimVector.normalized;
            if (maxSpread > 0f)
            {
                Vector3 axis = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(minSpread, maxSpread), axis) * dir;
            }
            float length = maxDistance;
            bool hitsGround = origin.y >= 0f && dir.y < 0f && origin.y / -dir.y <= maxDistance;
            if (hitsGround)
            {
                length = origin.y / -dir.y;
            }
            TeamIndex team = TeamComponent.GetObjectTeam(owner);
            var hits = new List<(float distance, HurtBox box)>();
            foreach (HurtBox box in HurtBox.instances)
            {
                HealthComponent hc = box.healthComponent;
                if (hc == null || !hc.alive || hc.gameObject == owner || (team != TeamIndex.None && box.teamIndex == team))
                {
                    continue;
                }
                Vector3 toCenter = box.center - origin;
                float along = Vector3.Dot(toCenter, dir);
                if (along >= 0f && along <= length && (toCenter - dir * along).magnitude <= box.radius + radius)
                {
                    hits.Add((along, box));
                }
            }

            Vector3 end = origin + dir * length;
            bool stopsAtBody = (stopperMask & LayerIndex.entityPrecise.mask) != 0;
            var struck = new HashSet<HealthComponent>();
            foreach (var hit in hits.OrderBy(h => h.distance))
            {
                HealthComponent hc = hit.box.healthComponent;
                if (!struck.Add(hc))
                {
                    continue;
                }
                Vector3 point = origin + dir * hit.distance;
                hc.TakeDamage(new DamageInfo
                {
                    attacker = owner,
                    inflictor = weapon,
                    damage = damage,
                    crit = isCrit,
                    damageType = damageType,
                    procCoefficient = procCoefficient,
                    force = dir * force
                });
                SpawnHitEffect(point);
                if (stopsAtBody)
                {
                    end = point;
                    hitsGround = false;
                    break;
                }
            }
            if (hitsGround)
            {
                SpawnHitEffect(end);
            }
            if (tracerEffectPrefab != null)
            {
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, true);
            }
        }

        private void SpawnHitEffect(Vector3 point)
        {
            if (hitEffectPrefab != null)
            {
                EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = point }, true);
            }
        }
    }

    public partial class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            SweetSpot
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel;
        public float baseDamage;
        public float baseForce;
        public DamageTypeCombo damageType;
        public bool crit;
        public float procCoefficient = 1f;

        /// <summary>Hits each body outside the blast's team once if its hurt box reaches into the sphere. SweetSpot
        /// deals full damage in the inner quarter of the radius and a quarter of it beyond.</summary>
        public void Fire()
        {
            var struck = new HashSet<HealthComponent>();
            foreach (HurtBox box in HurtBox.instances.OrderBy(b => Vector3.Distance(b.center, position)))
            {
                HealthComponent hc = box.healthComponent;
                float distance = Mathf.Max(0f, Vector3.Distance(box.center, position) - box.radius);
                if (hc == null || !hc.alive || box.teamIndex == teamIndex || distance > radius || !struck.Add(hc))
                {
                    continue;
                }
                float scale = falloffModel == FalloffModel.SweetSpot && distance > radius * 0.25f ? 0.25f : 1f;
                Vector3 away = box.center - position;
                hc.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * scale,
                    crit = crit,
                    damageType = damageType,
                    procCoefficient = procCoefficient,
                    force = (away.sqrMagnitude > 0f ? away.normalized : Vector3.up) * baseForce * scale
                });
            }
        }
    }

    public partial class BullseyeSearch
    {
        public enum SortMode
        {
            None,
            Distance,
            Angle
        }

        public TeamMask teamMaskFilter;
        public bool filterByLoS = true;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;
        private List<HurtBox> results = new List<HurtBox>();

        /// <summary>One hurt box per living body on a filtered team, inside the range and the cone, and in line of
        /// sight (the ground plane is the only thing that blocks it).</summary>
        public void RefreshCandidates()
        {
            var found = new List<(HurtBox box, float distance, float angle)>();
            var seen = new HashSet<HealthComponent>();
            foreach (HurtBox box in HurtBox.instances)
            {
                HealthComponent hc = box.healthComponent;
                Vector3 to = box.center - searchOrigin;
                float angle = Vector3.Angle(searchDirection, to);
                if (hc == null || !hc.alive || !teamMaskFilter.HasTeam(box.teamIndex) || to.magnitude > maxDistanceFilter
                    || angle > maxAngleFilter || (filterByLoS && (searchOrigin.y < 0f || box.center.y < 0f)) || !seen.Add(hc))
                {
                    continue;
                }
                found.Add((box, to.magnitude, angle));
            }
            if (sortMode == SortMode.Distance)
            {
                found = found.OrderBy(f => f.distance).ToList();
            }
            else if (sortMode == SortMode.Angle)
            {
                found = found.OrderBy(f => f.angle).ToList();
            }
            results = found.Select(f => f.box).ToList();
        }

        public IEnumerable<HurtBox> GetResults() => results;
    }

    public partial class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>Hurt boxes on a layer in the mask whose spheres overlap the search sphere, nearest first.</summary>
        public void RefreshCandidates()
        {
            candidates = HurtBox.instances
                .Where(b => (mask & (1 << b.gameObject.layer)) != 0 && Vector3.Distance(b.center, origin) - b.radius <= radius)
                .OrderBy(b => Vector3.Distance(b.center, origin))
                .ToList();
        }

        public void FilterCandidatesByHurtBoxTeam(TeamMask teamMask) => candidates.RemoveAll(b => !teamMask.HasTeam(b.teamIndex));

        public void FilterCandidatesByDistinctHurtBoxEntities()
        {
            var seen = new HashSet<HealthComponent>();
            candidates.RemoveAll(b => !seen.Add(b.healthComponent));
        }

        public HurtBox[] GetHurtBoxes() => candidates.ToArray();
    }

    /// <summary>A body's target sphere: the sphere collider on the same object.</summary>
    public partial class HurtBox : MonoBehaviour
    {
        internal static readonly List<HurtBox> instances = new List<HurtBox>();

        public HealthComponent healthComponent;

        internal TeamIndex teamIndex => healthComponent != null ? TeamComponent.GetObjectTeam(healthComponent.gameObject) : TeamIndex.None;

        internal Vector3 center
        {
            get
            {
                SphereCollider sphere = GetComponent<SphereCollider>();
                return sphere != null ? transform.TransformPoint(sphere.center) : transform.position;
            }
        }

        internal float radius
        {
            get
            {
                SphereCollider sphere = GetComponent<SphereCollider>();
                Vector3 s = transform.lossyScale;
                return sphere != null ? sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) : 0f;
            }
        }

        private void Awake()
        {
            if (healthComponent == null)
            {
                healthComponent = GetComponentInParent<HealthComponent>();
            }
        }

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
    }

    public partial interface IOnIncomingDamageServerReceiver
    {
        void OnIncomingDamageServer(DamageInfo damageInfo);
    }

    public partial interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public static partial class EffectManager
    {
        /// <summary>
        /// This stub creates no effect object: it only logs the prefab's name and plays the sound
        /// named on its EffectComponent. The transmit flag is ignored. The game instantiates the
        /// effect prefab from the EffectData.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab == null)
            {
                return;
            }
            System.Console.WriteLine($"[effect] {effectPrefab.name} at {effectData.origin}");
            EffectComponent component = effectPrefab.GetComponent<EffectComponent>();
            if (component != null && !string.IsNullOrEmpty(component.soundName))
            {
                Util.PlaySound(component.soundName, null);
            }
        }
    }

    public partial class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public string soundName;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
    }

    public partial class EffectManagerHelper : MonoBehaviour
    {
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority
        {
            Low,
            Medium,
            High
        }

        public enum VFXIntensity
        {
            Low,
            Medium,
            High
        }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public static partial class Util
    {
        /// <summary>
        /// The master argument is ignored here, so luck never adds rerolls the way the game's
        /// master-based CheckRoll does. A chance of 0 or less always fails, and a chance of 100 or
        /// more always succeeds.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster)
        {
            return percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
        }

        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return false;
            }
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>();
            return identity == null || identity.hasAuthority;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }
    }

    public static partial class Chat
    {
        public class SimpleChatMessage
        {
            public string baseToken;

            public string ConstructChatString() => Language.GetString(baseToken);
        }

        /// <summary>
        /// This stub only writes the resolved token to the console, whereas the game sends the
        /// message to every client's chat.
        /// </summary>
        public static void SendBroadcastChat(SimpleChatMessage message) => System.Console.WriteLine("[chat] " + message.ConstructChatString());
    }

    public partial class CharacterMotor : NetworkBehaviour
    {
        private const float Gravity = 30f;
        private const float Acceleration = 80f;

        private Vector3 _velocity;
        public Vector3 moveDirection;
        public float mass = 100f;
        public bool isGrounded = true;

        // Only the peer with authority moves the body: the server's copy of a client's states
        // does not, as the client's own movement overrides it in the game. Forces apply from anywhere.
        public Vector3 velocity
        {
            get => _velocity;
            set
            {
                if (Util.HasEffectiveAuthority(gameObject))
                {
                    _velocity = value;
                }
            }
        }

        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        public void ApplyForce(Vector3 force, bool alwaysApply = false) => _velocity += force / mass;

        private void Awake()
        {
            if (Motor == null)
            {
                gameObject.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            }
        }

        /// <summary>On the ground the body steers toward moveDirection at its move speed; in the air it falls. It lands
        /// on the ground plane y = 0 unless the motor is held off the ground.</summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            KinematicCharacterController.KinematicCharacterMotor motor = Motor;
            bool heldOff = motor != null && motor.MustUnground();
            if (heldOff || _velocity.y > 0f)
            {
                isGrounded = false;
            }
            if (isGrounded)
            {
                CharacterBody body = GetComponent<CharacterBody>();
                Vector3 target = body != null && !body.isStunned ? moveDirection * body.moveSpeed : Vector3.zero;
                _velocity = Vector3.MoveTowards(new Vector3(_velocity.x, 0f, _velocity.z), target, Acceleration * dt);
            }
            else
            {
                _velocity.y -= Gravity * dt;
            }
            Vector3 position = transform.position + _velocity * dt;
            if (position.y <= 0f && _velocity.y <= 0f)
            {
                position.y = 0f;
                _velocity.y = 0f;
                isGrounded = !heldOff;
            }
            transform.position = position;
        }
    }

    public static partial class TeleportHelper
    {
        /// <summary>
        /// This stub always returns the foot position dropped onto the ground plane at y = 0, and
        /// it ignores both the body and the rng. The game searches the map's node graph for a free
        /// spot and can return null when none is found.
        /// </summary>
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng)
        {
            return new Vector3(characterFootPosition.x, 0f, characterFootPosition.z);
        }

        /// <summary>
        /// This stub ignores forceOutOfVehicle and only moves the transform. The velocity reset
        /// goes through the velocity setter, so it takes effect only on the peer with authority.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            body.transform.position = targetFootPosition;
            if (body.characterMotor != null)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
        }
    }
}
