// Stand-in for the game (RoR2): only what the plug-in and the start reach.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string cachedName;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
    }

    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
        private (string path, CharacterModel.RendererInfo info)[] bakedRenderers;

        /// <summary>Resolves the renderer infos of the base skins, then this skin's own, to paths under rootObject.</summary>
        public void Bake()
        {
            var baked = new List<(string path, CharacterModel.RendererInfo info)>();
            foreach (SkinDef skin in baseSkins.Append(this))
            {
                foreach (CharacterModel.RendererInfo info in skin.skinDefParams?.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
                {
                    string path = PathOf(info.renderer ? info.renderer.transform : null);
                    baked.RemoveAll(b => path != null && b.path == path);
                    baked.Add((path, info));
                }
            }
            bakedRenderers = baked.ToArray();
        }

        public void Apply(GameObject model)
        {
            if (bakedRenderers == null)
                Bake();
            var applied = new List<CharacterModel.RendererInfo>();
            foreach (var (path, source) in bakedRenderers)
            {
                CharacterModel.RendererInfo info = source;
                Transform target = path == null ? null : path.Length == 0 ? model.transform : model.transform.Find(path);
                if (target != null)
                    info.renderer = target.GetComponent<Renderer>();
                if (info.renderer == null)
                    continue;
                info.renderer.sharedMaterial = info.defaultMaterial;
                info.renderer.shadowCastingMode = info.defaultShadowCastingMode;
                applied.Add(info);
            }
            // Only this skin's own mesh replacements and object activations are applied here, and
            // a mesh replacement takes effect only on a SkinnedMeshRenderer. The game also merges
            // in those of the base skins, and it also sets the mesh of a MeshFilter.
            foreach (SkinDefParams.MeshReplacement r in skinDefParams?.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
            {
                if (r.renderer is SkinnedMeshRenderer smr)
                    smr.sharedMesh = r.mesh;
            }
            foreach (SkinDefParams.GameObjectActivation a in skinDefParams?.gameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>())
                a.gameObject?.SetActive(a.shouldActivate);
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel != null)
                characterModel.baseRendererInfos = applied.ToArray();
        }

        private string PathOf(Transform t)
        {
            if (t == null || rootObject == null)
                return null;
            var names = new List<string>();
            for (; t != rootObject.transform; t = t.parent)
            {
                if (t == null)
                    return null;
                names.Insert(0, t.name);
            }
            return string.Join("/", names);
        }
    }

    public partial class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct ProjectileGhostReplacement
        {
        }

        public struct MinionSkinReplacement
        {
        }
    }

    public partial class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public Sprite iconSprite;
        public bool isDebuff;
        public bool isHidden;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public partial class EffectDef
    {
        public readonly GameObject prefab;
        public bool shouldPool;

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
        }
    }

    public partial class ItemDef : ScriptableObject
    {
        public ItemTier tier;
        public bool hidden;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public partial class UnlockableDef : ScriptableObject
    {
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss,
        AssignedAtRuntime
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum ArtifactIndex
    {
        None = -1
    }

    public enum BodyIndex
    {
        None = -1
    }

    public enum BuffIndex
    {
        None = -1
    }

    public static partial class ItemCatalog
    {
        public static ItemDef GetItemDef(ItemIndex itemIndex) => At(ContentManager.all.itemDefs, (int)itemIndex);

        public static ItemIndex FindItemIndex(string name) => FindByName(ContentManager.all.itemDefs, name)?.itemIndex ?? ItemIndex.None;

        internal static T At<T>(List<T> list, int index) where T : class => index >= 0 && index < list.Count ? list[index] : null;

        internal static T FindByName<T>(IEnumerable<T> assets, string name) where T : UnityEngine.Object
        {
            return assets.FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static partial class BuffCatalog
    {
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => ItemCatalog.At(ContentManager.all.buffDefs, (int)buffIndex);
    }

    public partial struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }
    }

    /// <summary>One pickup per item, in item order.</summary>
    public partial class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public bool isLunar;
        public uint coinValue;
    }

    public static partial class PickupCatalog
    {
        internal static readonly List<PickupDef> pickupDefs = new List<PickupDef>();

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => ItemCatalog.At(pickupDefs, pickupIndex.value);

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            return pickupDefs.FirstOrDefault(p => p.itemIndex == itemIndex && itemIndex != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        }

        /// <summary>
        /// Only items become pickups here, so each pickup index equals its item's position in the
        /// item list. The game's pickup catalog also holds equipment and other pickups, so its
        /// indices do not follow item order.
        /// </summary>
        internal static void Build()
        {
            pickupDefs.Clear();
            foreach (ItemDef item in ContentManager.all.itemDefs)
            {
                pickupDefs.Add(new PickupDef
                {
                    pickupIndex = new PickupIndex(pickupDefs.Count),
                    itemIndex = item.itemIndex,
                    itemTier = item.tier,
                    isLunar = item.tier == ItemTier.Lunar
                });
            }
        }
    }

    public static partial class BodyCatalog
    {
        /// <summary>The index of a body prefab, or of the prefab a body instance was made from.</summary>
        public static BodyIndex FindBodyIndex(GameObject body) => body != null ? FindBodyIndex(body.name.Replace("(Clone)", "")) : BodyIndex.None;

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            return (BodyIndex)ContentManager.all.bodyPrefabs.FindIndex(b => string.Equals(b.name, bodyName, StringComparison.OrdinalIgnoreCase));
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => ItemCatalog.At(ContentManager.all.bodyPrefabs, (int)bodyIndex);
    }

    public static partial class SurvivorCatalog
    {
        public static IEnumerable<SurvivorDef> allSurvivorDefs => ContentManager.all.survivorDefs;
    }

    /// <summary>Token strings per language; a missing token reads as itself.</summary>
    public partial class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static Language currentLanguage { get; private set; }
        public static event Action onCurrentLanguageChanged;

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => token != null && strings.TryGetValue(token, out string s) ? s : token;

        public static string GetString(string token) => currentLanguage != null ? currentLanguage.GetLocalizedStringByToken(token) : token;

        public static void SetCurrentLanguage(string languageName)
        {
            if (!languages.TryGetValue(languageName, out Language language))
                languages[languageName] = language = new Language();
            currentLanguage = language;
            System.Console.WriteLine($"[language] {languageName}");
            onCurrentLanguageChanged?.Invoke();
        }
    }

    public static partial class RoR2Application
    {
        public static bool loadFinished { get; private set; }
        public static Action onLoad;
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus();

        /// <summary>The game's boot: content packs into the catalogs, the load-finished event, then English.</summary>
        public static void LoadGame()
        {
            loadFinished = false;
            ContentManager.LoadContent();
            loadFinished = true;
            onLoad?.Invoke();
            Language.SetCurrentLanguage("en");
        }
    }

    public partial class Xoroshiro128Plus
    {
    }

    public static partial class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList = Enumerable.Empty<string>();
    }

    public static partial class RoR2Content
    {
        public static class Items
        {
            public static ItemDef AlienHead, ArmorPlate, BeetleGland, BleedOnHit, BounceNearby, Clover, DeathMark,
                EnergizedOnEquipmentUse, EquipmentMagazine, Feather, FocusConvergence, GhostOnKill, HeadHunter,
                IncreaseHealing, LaserTurbine, PersonalShield, RoboBallBuddy, SecondarySkillMagazine, ShieldOnly,
                SprintBonus, Squid, StunChanceOnHit, Talisman, UtilitySkillMagazine, WardOnLevel;
        }

        public static class Buffs
        {
            public static BuffDef ArmorBoost, CloakSpeed, FullCrit, HiddenInvincibility, TeamWarCry;
        }
    }

    public static partial class DLC1Content
    {
        public static class Items
        {
            public static ItemDef BleedOnHitVoid, ChainLightningVoid, CloverVoid, DroneWeapons, EquipmentMagazineVoid,
                MinorConstructOnKill, VoidMegaCrabItem;
        }
    }

    public static partial class DLC2Content
    {
        public static class Items
        {
            public static ItemDef BoostAllStats, IncreasePrimaryDamage;
        }
    }

    public static partial class DLC3Content
    {
        public static class Items
        {
            public static ItemDef DronesDropDynamite, PhysicsProjectile, ShieldBooster;
        }
    }

    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        public static bool runtimeDependenciesReady;
        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
        public NamedRuleGroup[] namedItemRuleGroups = Array.Empty<NamedRuleGroup>();
        public NamedRuleGroup[] namedEquipmentRuleGroups = Array.Empty<NamedRuleGroup>();
        private Dictionary<ItemIndex, DisplayRuleGroup> runtimeItemRuleGroups;

        /// <summary>Indexes the item rule groups by item, from their key assets and their names.</summary>
        public void GenerateRuntimeValues()
        {
            // Only item rule groups are indexed here, and namedEquipmentRuleGroups is never read.
            // The game also builds the equipment lookup in this step.
            runtimeItemRuleGroups = new Dictionary<ItemIndex, DisplayRuleGroup>();
            foreach (KeyAssetRuleGroup group in keyAssetRuleGroups)
            {
                if (group.keyAsset is ItemDef item && item.itemIndex != ItemIndex.None)
                    runtimeItemRuleGroups[item.itemIndex] = group.displayRuleGroup;
            }
            foreach (NamedRuleGroup group in namedItemRuleGroups)
            {
                ItemIndex index = ItemCatalog.FindItemIndex(group.name);
                if (index != ItemIndex.None)
                    runtimeItemRuleGroups[index] = group.displayRuleGroup;
            }
        }

        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }

        public struct NamedRuleGroup
        {
            public string name;
            public DisplayRuleGroup displayRuleGroup;
        }
    }

    public partial struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public AssetReferenceGameObject followerPrefabAddress;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
    }

    public partial struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public enum ItemDisplayRuleType
    {
        ParentedPrefab,
        LimbMask
    }

    public partial class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public ItemDisplayRuleSet itemDisplayRuleSet;

        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex { get; private set; }

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length)
                return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    /// <summary>The model's named attachment points.</summary>
    public partial class ChildLocator : MonoBehaviour
    {
        [SerializeField]
        private NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();


        internal void SetPairs(NameTransformPair[] pairs) => transformPairs = pairs;

        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
    }

    /// <summary>The player's choice of skin and skill variant per body.</summary>
    public partial class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout target) => bodyLoadoutManager.Copy(target.bodyLoadoutManager);

        public partial class BodyLoadoutManager
        {
            private readonly Dictionary<BodyIndex, (uint skin, Dictionary<int, uint> variants)> bodies =
                new Dictionary<BodyIndex, (uint, Dictionary<int, uint>)>();

            public uint GetSkinIndex(BodyIndex bodyIndex) => bodies.TryGetValue(bodyIndex, out var b) ? b.skin : 0u;

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                return bodies.TryGetValue(bodyIndex, out var b) && b.variants.TryGetValue(skillSlot, out uint v) ? v : 0u;
            }

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => bodies[bodyIndex] = (skinIndex, Get(bodyIndex).variants);

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant) => Get(bodyIndex).variants[skillSlot] = variant;

            private (uint skin, Dictionary<int, uint> variants) Get(BodyIndex bodyIndex)
            {
                if (!bodies.TryGetValue(bodyIndex, out var b))
                    bodies[bodyIndex] = b = (0u, new Dictionary<int, uint>());
                return b;
            }

            internal void Copy(BodyLoadoutManager target)
            {
                target.bodies.Clear();
                foreach (var kv in bodies)
                    target.bodies[kv.Key] = (kv.Value.skin, new Dictionary<int, uint>(kv.Value.variants));
            }
        }
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public readonly string name;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
            }
        }
    }

    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
    }

    /// <summary>Physics layers: world is the ground plane, entityPrecise holds hurt boxes.</summary>
    public static partial class LayerIndex
    {
        public static readonly Layer world = new Layer(Physics.WorldLayer);
        public static readonly Layer entityPrecise = new Layer(22);

        public readonly struct Layer
        {
            public readonly int intVal;

            public Layer(int intVal)
            {
                this.intVal = intVal;
            }

            public LayerMask mask => 1 << intVal;
        }
    }
}
