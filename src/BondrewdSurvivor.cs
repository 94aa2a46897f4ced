/*
 * Builds a playable survivor, an AI companion body and master, and their skills by cloning stock
 * Captain, Engineer walker turret and Huntress or Captain crosshair prefabs, then editing the
 * clones and adding everything to a ContentPack. Build is the only public entry point: it clones
 * and configures the player body, attaches the custom model, creates the skill defs and families,
 * registers the survivor, and only then builds the companion. The order matters because the
 * companion body is a clone of the finished player body and inherits its state machines, model and
 * skill slots. Several private engine fields are written by reflection so that cached component
 * arrays match the components the code adds or removes.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace BondrewdMod
{
    /// <summary>
    /// Static holder for the generated prefabs and skill defs. The properties stay null until Build
    /// succeeds and are written only from inside this class.
    /// </summary>
    public static class BondrewdSurvivor
    {
        /// <summary>
        /// Inactive, scene-persistent parent shared by every clone; ClonePrefab creates it lazily
        /// on first use.
        /// </summary>
        private static GameObject _prefabHolder;

        public static GameObject BodyPrefab { get; private set; }
        public static GameObject DisplayPrefab { get; private set; }
        public static GameObject UmbraBodyPrefab { get; private set; }
        public static GameObject UmbraMasterPrefab { get; private set; }
        public static SurvivorDef SurvivorDef { get; private set; }
        public static SkillDef MiscContagionSkillDef { get; private set; }
        public static SkillDef MiscOverflowSkillDef { get; private set; }
        public static SkillDef UmbraSparagmosSkillDef { get; private set; }
        public static SkillDef UmbraShakerSkillDef { get; private set; }
        public static SkillDef UmbraGangwaySkillDef { get; private set; }
        public static SkillDef UmbraThirdWorksSkillDef { get; private set; }
        public static SkillDef UmbraCartridgeSkillDef { get; private set; }
        /// <summary>
        /// Each pair maps a regular player skill def to its blessed counterpart. There are six
        /// pairs, and neither special skill has one. The empty-array default means code that reads
        /// this before Build, or after Build returns early, finds no pairs rather than null.
        /// </summary>
        internal static (SkillDef original, SkillDef blessed)[] BlessedSkillPairs { get; private set; } = Array.Empty<(SkillDef, SkillDef)>();

        /// <summary>
        /// Must be called once with the pack being filled. If either Captain prefab fails to load,
        /// it logs and returns before cloning, so no body, survivor, skill or companion is added.
        /// The buffs and effects registered in the first two lines remain in the pack.
        /// </summary>
        public static void Build(ContentPack contentPack)
        {
            BondrewdBuffs.Build(contentPack);
            States.BondrewdVfx.RegisterEffects(contentPack);
            var captainBody = States.BondrewdVfx.Load("RoR2/Base/Captain/CaptainBody.prefab");
            var captainDisplay = States.BondrewdVfx.Load("RoR2/Base/Captain/CaptainDisplay.prefab");
            if (captainBody == null || captainDisplay == null)
            {
                BondrewdPlugin.Log?.LogError("Failed to load base Captain prefabs via Addressables.");
                return;
            }

            // Only the body gets a network asset id; the display prefab is used for
            // character-select preview and is cloned without one.
            BodyPrefab = ClonePrefab(captainBody, "BondrewdBody", registerNetwork: true);
            DisplayPrefab = ClonePrefab(captainDisplay, "BondrewdDisplay", registerNetwork: false);

            // Order matters: ConfigureCharacterBody adds the "Hook" state machine that the utility
            // skills created in ConfigureSkills activate on, and the model is attached before
            // ConfigureSkills so the finished body is what BuildUmbraHandMinion later clones.
            ConfigureCharacterBody(BodyPrefab);
            TryApplyCustomModel(BodyPrefab, DisplayPrefab);
            ConfigureSkills(BodyPrefab, contentPack);

            SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            SurvivorDef.cachedName = "Bondrewd";
            SurvivorDef.bodyPrefab = BodyPrefab;
            SurvivorDef.displayPrefab = DisplayPrefab;
            SurvivorDef.displayNameToken = "BONDREWD_NAME";
            SurvivorDef.descriptionToken = "BONDREWD_DESCRIPTION";
            SurvivorDef.outroFlavorToken = "BONDREWD_OUTRO_FLAVOR";
            SurvivorDef.mainEndingEscapeFailureFlavorToken = "BONDREWD_OUTRO_FAILURE";
            SurvivorDef.primaryColor = new Color(0.55f, 0.25f, 0.85f);
            // A high sort position places the survivor after the stock survivors in the selection
            // list.
            SurvivorDef.desiredSortPosition = 99f;
            SurvivorDef.hidden = false;

            contentPack.bodyPrefabs.Add(new[] { BodyPrefab });
            contentPack.survivorDefs.Add(new[] { SurvivorDef });
            // Must run after BodyPrefab is fully configured, since the companion body is cloned
            // from it. If it bails out, the player survivor stays registered and the Umbra
            // properties remain null.
            BuildUmbraHandMinion(contentPack);
            // The state types listed here are every activation state used by the skill defs in
            // this class, apart from Idle for the two misc variants.
            contentPack.entityStateTypes.Add(new[]
            {
                typeof(States.Sparagmos),
                typeof(States.Shaker),
                typeof(States.Gangway),
                typeof(States.ThirdWorks),
                typeof(States.FarCaress),
                typeof(States.CartridgeEject),
                typeof(States.BlessingOfTheAbyss),
                typeof(States.PrushkasCartridge),
            });

            BondrewdPlugin.Log?.LogInfo("Registered Bondrewd survivor in ContentPack.");
        }


        /// <summary>
        /// Builds the companion: a recolored clone of the player body with its own three skill
        /// families, driven by a cloned Engineer walker turret master whose AI drivers are
        /// replaced. It registers nothing if the player body or the turret master is missing.
        /// </summary>
        private static void BuildUmbraHandMinion(ContentPack contentPack)
        {
            if (BodyPrefab == null)
                return;

            var turretMaster = States.BondrewdVfx.Load("RoR2/Base/Engi/EngiWalkerTurretMaster.prefab");
            if (turretMaster == null)
            {
                BondrewdPlugin.Log?.LogWarning("Failed to load EngiWalkerTurretMaster; Umbra Hand minion disabled.");
                return;
            }

            // Cloning the configured player body carries over the custom model, the Hook machine,
            // all skill slots and the misc slot. Only primary, secondary and utility are
            // reassigned below; special and misc keep the families the player clone already holds.
            UmbraBodyPrefab = ClonePrefab(BodyPrefab, "BondrewdUmbraBody", registerNetwork: true);
            // DestroyImmediate rather than Destroy, because Destroy is deferred to the end of the
            // frame and the component would still be present on the prefab when it is registered.
            var umbraController = UmbraBodyPrefab.GetComponent<BondrewdController>();
            if (umbraController != null)
                UnityEngine.Object.DestroyImmediate(umbraController);

            var umbraBody = UmbraBodyPrefab.GetComponent<CharacterBody>();
            if (umbraBody != null)
            {
                umbraBody.baseNameToken = "BONDREWD_UMBRA_NAME";
                umbraBody.subtitleNameToken = "BONDREWD_UMBRA_SUBTITLE";
                // With these values the companion has far more durability than the player body:
                // 350 base health against 120, and 3.5 base regen against 1.5.
                umbraBody.baseMaxHealth = 350f;
                umbraBody.levelMaxHealth = 105f;
                umbraBody.baseRegen = 3.5f;
                umbraBody.levelRegen = 0.7f;
                umbraBody.baseMoveSpeed = 8.5f;

                // The portrait is replaced only when the texture loads; otherwise the cloned
                // player portrait stays.
                var umbraPortrait = BondrewdModelLoader.LoadTexture("UmbraPortrait.png");
                if (umbraPortrait != null)
                    umbraBody.portraitIcon = umbraPortrait;
            }


            // Recolor all renderers so the Umbra Hand reads visually distinct from
            // the player Bondrewd body.
            var umbraModel = UmbraBodyPrefab.GetComponentInChildren<CharacterModel>(true);
            if (umbraModel != null)
            {
                // A new array is built instead of editing entries in place, and it is assigned
                // back to baseRendererInfos at the end.
                var baseInfos = umbraModel.baseRendererInfos;
                var recoloredInfos = new CharacterModel.RendererInfo[baseInfos.Length];
                // Inactive children are included, so renderers on disabled parts of the model are
                // matched too.
                var allSkinnedRenderers = UmbraBodyPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);

                for (var i = 0; i < baseInfos.Length; i++)
                {
                    var info = baseInfos[i];

                    // The first SkinnedMeshRenderer in the clone with the same name as the
                    // recorded renderer replaces the reference. With duplicate names the first
                    // match wins. If nothing matches, for example a plain MeshRenderer, the
                    // recorded reference is kept.
                    Renderer resolvedRenderer = info.renderer;
                    if (info.renderer != null)
                    {
                        foreach (var skinnedRenderer in allSkinnedRenderers)
                        {
                            if (skinnedRenderer.name != info.renderer.name)
                                continue;
                            resolvedRenderer = skinnedRenderer;
                            break;
                        }
                    }

                    // A null default material leaves the entry untinted and the renderer
                    // untouched, but the entry is still copied into the new array.
                    var sourceMaterial = info.defaultMaterial;
                    Material tintedMaterial = sourceMaterial;
                    if (sourceMaterial != null)
                    {
                        // The tint is applied to a copy, so the material shared with the player
                        // body keeps its original color.
                        tintedMaterial = new Material(sourceMaterial)
                        {
                            color = new Color(0.58f, 0.44f, 0.88f, 1f)
                        };
                        // Keeps the runtime material alive across scene loads, matching the prefab
                        // it is assigned to.
                        UnityEngine.Object.DontDestroyOnLoad(tintedMaterial);

                        // Setting sharedMaterial directly changes the renderer now; the default
                        // material in the new info covers later resets done by the CharacterModel.
                        if (resolvedRenderer != null)
                            resolvedRenderer.sharedMaterial = tintedMaterial;
                    }

                    recoloredInfos[i] = new CharacterModel.RendererInfo
                    {
                        renderer = resolvedRenderer,
                        defaultMaterial = tintedMaterial,
                        defaultShadowCastingMode = info.defaultShadowCastingMode,
                        ignoreOverlays = info.ignoreOverlays,
                    };
                }

                umbraModel.baseRendererInfos = recoloredInfos;

                // Without a skin controller, the recolor lives only in the renderer infos and the
                // materials set above.
                var skinController = UmbraBodyPrefab.GetComponentInChildren<ModelSkinController>(true);
                if (skinController != null)
                {
                    // Every replacement list is an empty array rather than null, so the skin only
                    // reapplies the tinted renderer infos.
                    var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                    skinParams.name = "skinUmbraHand_Params";
                    skinParams.rendererInfos = recoloredInfos;
                    skinParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
                    skinParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
                    skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
                    skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
                    UnityEngine.Object.DontDestroyOnLoad(skinParams);

                    var skinDef = ScriptableObject.CreateInstance<SkinDef>();
                    skinDef.name = "skinUmbraHand";
                    skinDef.nameToken = "BONDREWD_UMBRA_NAME";
                    skinDef.rootObject = umbraModel.gameObject;
                    skinDef.baseSkins = Array.Empty<SkinDef>();
                    skinDef.skinDefParams = skinParams;
                    // Bake runs once all fields are set, before the skin is handed to the
                    // controller.
                    skinDef.Bake();
                    UnityEngine.Object.DontDestroyOnLoad(skinDef);

                    // Replacing the whole array leaves this tinted skin as the only one the
                    // controller can apply, so a cloned player skin cannot restore the original
                    // materials.
                    skinController.skins = new[] { skinDef };
                }
            }

            // Umbra Hand loadout:
            // S1 Shaker (Devices), S2 Sparagmos (Device),
            // M1 Gangway (Gangway), M2 ThirdWorks (ThirdWorks),
            // U Cartridge.
            UmbraShakerSkillDef = CreateSkillDef(
                "BondrewdUmbraShaker",
                "BONDREWD_PRIMARY_ALT_NAME",
                "BONDREWD_PRIMARY_ALT_DESC",
                typeof(States.Shaker),
                "DevicesIcon.png",
                0.25f,
                1,
                InterruptPriority.Any,
                true);
            // Unlike the player's zero-cooldown primaries, the companion's primaries have short
            // recharge intervals of 0.35 s here and 0.25 s for Shaker.
            UmbraSparagmosSkillDef = CreateSkillDef(
                "BondrewdUmbraSparagmos",
                "BONDREWD_PRIMARY_NAME",
                "BONDREWD_PRIMARY_DESC",
                typeof(States.Sparagmos),
                "DeviceIcon.png",
                0.35f,
                1,
                InterruptPriority.Any,
                true);
            UmbraGangwaySkillDef = CreateSkillDef(
                "BondrewdUmbraGangway",
                "BONDREWD_SECONDARY_NAME",
                "BONDREWD_SECONDARY_DESC",
                typeof(States.Gangway),
                "Gangway_Anime.png",
                7f,
                1,
                InterruptPriority.Skill,
                true);
            UmbraThirdWorksSkillDef = CreateSkillDef(
                "BondrewdUmbraThirdWorks",
                "BONDREWD_SECONDARY_ALT_NAME",
                "BONDREWD_SECONDARY_ALT_DESC",
                typeof(States.ThirdWorks),
                "ThirdWorksIcon.png",
                4.5f,
                1,
                InterruptPriority.Skill,
                true);
            // The companion's Cartridge has a longer cooldown than the player's, 6.5 s against 6
            // s, with the same two charges, and runs on the "Body" machine like the player's.
            UmbraCartridgeSkillDef = CreateSkillDef(
                "BondrewdUmbraCartridge",
                "BONDREWD_UTILITY_ALT_NAME",
                "BONDREWD_UTILITY_ALT_DESC",
                typeof(States.CartridgeEject),
                "CartridgeIcon.png",
                6.5f,
                2,
                InterruptPriority.PrioritySkill,
                false);
            UmbraCartridgeSkillDef.activationStateMachineName = "Body";

            // The first skill given to each family becomes its default variant, so the companion
            // starts with Shaker as primary and Gangway as secondary.
            var umbraPrimaryFamily = CreateSkillFamily("BondrewdUmbraPrimaryFamily", UmbraShakerSkillDef, UmbraSparagmosSkillDef);
            var umbraSecondaryFamily = CreateSkillFamily("BondrewdUmbraSecondaryFamily", UmbraGangwaySkillDef, UmbraThirdWorksSkillDef);
            var umbraUtilityFamily = CreateSkillFamily("BondrewdUmbraUtilityFamily", UmbraCartridgeSkillDef);

            // If the cloned body has no SkillLocator, the Umbra skill defs and families are still
            // registered but not attached to any slot.
            var umbraLocator = UmbraBodyPrefab.GetComponent<SkillLocator>();
            if (umbraLocator != null)
            {
                SetSkillFamily(umbraLocator.primary, umbraPrimaryFamily);
                SetSkillFamily(umbraLocator.secondary, umbraSecondaryFamily);
                SetSkillFamily(umbraLocator.utility, umbraUtilityFamily);
            }
            // The master is cloned from the turret master after the body is complete, and its
            // bodyPrefab is pointed at the new body below.
            UmbraMasterPrefab = ClonePrefab(turretMaster, "BondrewdUmbraMaster", registerNetwork: true);

            var umbraMaster = UmbraMasterPrefab.GetComponent<CharacterMaster>();
            if (umbraMaster != null)
            {
                umbraMaster.bodyPrefab = UmbraBodyPrefab;
            }

            // Added only when absent, so a master that already has it does not get a second one.
            if (UmbraMasterPrefab.GetComponent<MatchOwnerDontDestroyOnLoad>() == null)
                UmbraMasterPrefab.AddComponent<MatchOwnerDontDestroyOnLoad>();

            // The turret's drivers are destroyed immediately so that GetComponents below returns
            // only the drivers added here.
            foreach (var driver in UmbraMasterPrefab.GetComponents<AISkillDriver>())
            {
                UnityEngine.Object.DestroyImmediate(driver);
            }

            // Single AI driver set for the companion:
            // stay near its master, collect pickups, map all attacks to Umbra Hand's own skills,
            // and chase/strike enemies.
            AddUmbraDriver(UmbraMasterPrefab, "FollowLeaderFar", SkillSlot.None, 42f, float.PositiveInfinity,
                AISkillDriver.TargetType.CurrentLeader, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.MoveDirection,
                requireReady: false,
                sprint: true);
            // The two forage drivers use a Custom target. Close range (0–9) ignores the node
            // graph, and far range (8.5+) overlaps it slightly so there is no gap between them.
            AddUmbraDriver(UmbraMasterPrefab, "ForagePickupClose", SkillSlot.None, 0f, 9f,
                AISkillDriver.TargetType.Custom, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.MoveDirection,
                requireReady: false, sprint: true, ignoreNodeGraph: true);
            AddUmbraDriver(UmbraMasterPrefab, "ForagePickupFar", SkillSlot.None, 8.5f, float.PositiveInfinity,
                AISkillDriver.TargetType.Custom, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.MoveDirection,
                requireReady: false, sprint: true);
            // Dash only at mid range, 15–55 from the enemy. It needs the Cartridge ready, line of
            // sight and confirmed aim, and sprints while closing in.
            AddUmbraDriver(UmbraMasterPrefab, "UmbraDashCartridge", SkillSlot.Utility, 15f, 55f,
                AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtCurrentEnemy,
                UmbraCartridgeSkillDef,
                requireReady: true,
                requireLoS: true,
                requireAim: true,
                pressType: AISkillDriver.ButtonPressType.TapContinuous,
                sprint: true);
            // ThirdWorks is tried before Gangway. For an enemy 10 units away with line of sight,
            // the Cartridge driver fails on its 15 minimum, and ThirdWorks (0–12) is picked if it
            // is ready. At 30 units, ThirdWorks fails its range and Gangway (0–60) takes over.
            AddUmbraDriver(UmbraMasterPrefab, "FireUmbraThirdWorks", SkillSlot.Secondary, 0f, 12f,
                AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtCurrentEnemy,
                UmbraThirdWorksSkillDef,
                requireReady: true,
                requireLoS: true,
                requireAim: true,
                pressType: AISkillDriver.ButtonPressType.TapContinuous);
            AddUmbraDriver(UmbraMasterPrefab, "FireUmbraGangway", SkillSlot.Secondary, 0f, 60f,
                AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtCurrentEnemy,
                UmbraGangwaySkillDef,
                requireReady: true,
                requireLoS: true,
                requireAim: true);
            // The primaries do not require a ready skill and strafe instead of chasing. Sparagmos
            // is listed first with the longer 85 range, so it shadows Shaker whenever both would
            // match.
            AddUmbraDriver(UmbraMasterPrefab, "FireUmbraSparagmos", SkillSlot.Primary, 0f, 85f,
                AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.StrafeMovetarget, AISkillDriver.AimType.AtCurrentEnemy,
                UmbraSparagmosSkillDef,
                requireReady: false,
                requireLoS: true,
                requireAim: true);
            AddUmbraDriver(UmbraMasterPrefab, "FireUmbraShaker", SkillSlot.Primary, 0f, 55f,
                AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.StrafeMovetarget, AISkillDriver.AimType.AtCurrentEnemy,
                UmbraShakerSkillDef,
                requireReady: false,
                requireLoS: true,
                requireAim: true);
            // Fallback when no attack driver matches: close on the enemy within 60 units without
            // firing.
            AddUmbraDriver(UmbraMasterPrefab, "ChaseEnemy", SkillSlot.None, 0f, 60f,
                AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtCurrentEnemy,
                requireReady: false);
            // The follow drivers and idle driver split on 4.5 units. The companion walks toward a
            // leader farther than 4.5, and stops and faces the leader within 4.5.
            AddUmbraDriver(UmbraMasterPrefab, "FollowLeaderNear", SkillSlot.None, 4.5f, float.PositiveInfinity,
                AISkillDriver.TargetType.CurrentLeader, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.MoveDirection,
                requireReady: false);
            AddUmbraDriver(UmbraMasterPrefab, "IdleNearLeader", SkillSlot.None, 0f, 4.5f,
                AISkillDriver.TargetType.CurrentLeader, AISkillDriver.MovementType.Stop, AISkillDriver.AimType.AtCurrentLeader,
                requireReady: false);

            // BaseAI walks its skillDrivers array in order and uses the first driver whose
            // conditions hold. Refreshing it from GetComponents makes that order match the order
            // of the AddUmbraDriver calls above. If the property is not found, the `?.` makes this
            // a no-op.
            var baseAi = UmbraMasterPrefab.GetComponent<BaseAI>();
            if (baseAi != null)
            {
                var skillDriversProperty = typeof(BaseAI).GetProperty("skillDrivers",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                skillDriversProperty?.SetValue(baseAi, UmbraMasterPrefab.GetComponents<AISkillDriver>());
            }

            // Added last, after the drivers, and only when absent.
            if (UmbraMasterPrefab.GetComponent<BondrewdUmbraForager>() == null)
                UmbraMasterPrefab.AddComponent<BondrewdUmbraForager>();

            contentPack.skillDefs.Add(new[]
            {
                UmbraShakerSkillDef,
                UmbraSparagmosSkillDef,
                UmbraGangwaySkillDef,
                UmbraThirdWorksSkillDef,
                UmbraCartridgeSkillDef,
            });
            contentPack.skillFamilies.Add(new[] { umbraPrimaryFamily, umbraSecondaryFamily, umbraUtilityFamily });
            contentPack.bodyPrefabs.Add(new[] { UmbraBodyPrefab });
            contentPack.masterPrefabs.Add(new[] { UmbraMasterPrefab });

            BondrewdPlugin.Log?.LogInfo("Registered BondrewdUmbraBody & BondrewdUmbraMaster minion.");
        }

        /// <summary>
        /// Adds one configured AISkillDriver to the master and returns it. Callers rely on each
        /// call appending a component, because the order of calls becomes the evaluation order once
        /// the driver array is refreshed.
        /// </summary>
        private static AISkillDriver AddUmbraDriver(
            GameObject masterObj,
            string name,
            SkillSlot slot,
            float minDist,
            float maxDist,
            AISkillDriver.TargetType moveTarget,
            AISkillDriver.MovementType movement,
            AISkillDriver.AimType aim,
            SkillDef requiredSkill = null,
            bool requireReady = false,
            bool requireLoS = false,
            bool requireAim = false,
            AISkillDriver.ButtonPressType pressType = AISkillDriver.ButtonPressType.Hold,
            bool sprint = false,
            bool ignoreNodeGraph = false)
        {
            var driver = masterObj.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = slot;
            driver.requiredSkill = requiredSkill;
            driver.requireSkillReady = requireReady;
            driver.minDistance = minDist;
            driver.maxDistance = maxDist;
            driver.selectionRequiresTargetLoS = requireLoS;
            driver.activationRequiresAimConfirmation = requireAim;
            driver.moveTargetType = moveTarget;
            driver.movementType = movement;
            driver.aimType = aim;
            driver.buttonPressType = pressType;
            driver.shouldSprint = sprint;
            driver.ignoreNodeGraph = ignoreNodeGraph;
            return driver;
        }

        /// <summary>
        /// Strips the Captain-specific controllers, guarantees a "Hook" state machine, sets stats,
        /// portrait and crosshair, and adds BondrewdController. The machine and network edits
        /// happen before the early return, so they apply even when no CharacterBody is present.
        /// </summary>
        private static void ConfigureCharacterBody(GameObject bodyPrefab)
        {
            var defenseMatrix = bodyPrefab.GetComponent<CaptainDefenseMatrixController>();
            if (defenseMatrix != null)
                UnityEngine.Object.DestroyImmediate(defenseMatrix);

            var captainSupply = bodyPrefab.GetComponent<CaptainSupplyDropController>();
            if (captainSupply != null)
                UnityEngine.Object.DestroyImmediate(captainSupply);

            // Scans for an existing "Hook" machine so that a second one is not added when the
            // source prefab already has it.
            var hasHookMachine = false;
            var stateMachines = bodyPrefab.GetComponents<EntityStateMachine>();
            foreach (var machine in stateMachines)
            {
                if (machine == null || machine.customName != "Hook")
                    continue;

                hasHookMachine = true;
                break;
            }

            if (!hasHookMachine)
            {
                // Both the initial and main state are Idle, so the machine rests in Idle whenever
                // no Hook skill is running.
                var hookMachine = bodyPrefab.AddComponent<EntityStateMachine>();
                hookMachine.customName = "Hook";
                hookMachine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
                hookMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            }

            // The NetworkStateMachine keeps its own array of machines. It is overwritten with
            // every current EntityStateMachine so that the added Hook machine is included; if the
            // private field is not found, nothing changes.
            var networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine != null)
            {
                var field = typeof(NetworkStateMachine)
                    .GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);
                field?.SetValue(networkStateMachine, bodyPrefab.GetComponents<EntityStateMachine>());
            }

            var body = bodyPrefab.GetComponent<CharacterBody>();
            if (body == null)
                return;

            body.baseNameToken = "BONDREWD_NAME";
            body.subtitleNameToken = "BONDREWD_SUBTITLE";
            body.baseMaxHealth = 120f;
            body.levelMaxHealth = 36f;
            body.baseRegen = 1.5f;
            body.levelRegen = 0.3f;
            body.baseArmor = 10f;
            // Seven base move speed with one jump. The companion later overrides health, regen and
            // move speed, but inherits the armor, damage and crit set here.
            body.baseMoveSpeed = 7f;
            body.baseDamage = 13f;
            body.levelDamage = 2.6f;
            body.baseCrit = 1f;
            body.baseAttackSpeed = 1f;
            body.baseJumpCount = 1;

            // The second texture is tried only when the first load returns null, and the portrait
            // is left unchanged if both do.
            var portrait = BondrewdModelLoader.LoadTexture("BondrewdPortrait.png")
                        ?? BondrewdModelLoader.LoadTexture("HeadIcon.png");
            if (portrait != null)
                body.portraitIcon = portrait;

            // A null result keeps the cloned Captain crosshair.
            var customCrosshair = CreatePurpleCrosshair();
            if (customCrosshair != null)
                body.defaultCrosshairPrefab = customCrosshair;

            // Checked first so that re-running this on a prefab that already has the controller
            // does not add a duplicate.
            if (bodyPrefab.GetComponent<BondrewdController>() == null)
                bodyPrefab.AddComponent<BondrewdController>();
        }

        /// <summary>
        /// Clones the Huntress snipe crosshair, or the Captain crosshair if that fails, and tints
        /// every UI Graphic in it, including inactive ones, to a translucent purple. It returns
        /// null only when neither source loads.
        /// </summary>
        private static GameObject CreatePurpleCrosshair()
        {
            var crosshairPrefabSource = States.BondrewdVfx.Load("RoR2/Base/Huntress/HuntressSnipeCrosshair.prefab")
                                        ?? States.BondrewdVfx.Load("RoR2/Base/Captain/CaptainCrosshair.prefab");
            if (crosshairPrefabSource == null)
                return null;

            // Not networked: a crosshair is local UI.
            var prefab = ClonePrefab(crosshairPrefabSource, "BondrewdCrosshair", false);
            var tint = new Color(0.84f, 0.46f, 1f, 0.94f);
            var graphics = prefab.GetComponentsInChildren<Graphic>(true);
            foreach (var graphic in graphics)
                graphic.color = tint;

            return prefab;
        }

        private static void TryApplyCustomModel(GameObject bodyPrefab, GameObject displayPrefab)
        {
            // Both prefabs have their renderers replaced; the body also gets anchor remapping and
            // rule calibration, the display its preview lights.
            BondrewdModelLoader.AttachToPrefab(bodyPrefab, isDisplay: false);
            BondrewdModelLoader.AttachToPrefab(displayPrefab, isDisplay: true);
        }

        /// <summary>
        /// Creates the player's five skill families and the blessed variants, hides extra inherited
        /// skill slots, adds the misc loadout slot, and registers all of them. Nothing happens if
        /// the body has no SkillLocator.
        /// </summary>
        private static void ConfigureSkills(GameObject bodyPrefab, ContentPack contentPack)
        {
            var skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            if (skillLocator == null)
                return;

            // Both primaries have a zero recharge interval and one stock, so they never wait on a
            // cooldown.
            var primarySkillDef = CreateSkillDef(
                "BondrewdPrimary",
                "BONDREWD_PRIMARY_NAME",
                "BONDREWD_PRIMARY_DESC",
                typeof(States.Sparagmos),
                "DeviceIcon.png",
                0f,
                1,
                InterruptPriority.Any,
                true);

            var primaryAltSkillDef = CreateSkillDef(
                "BondrewdPrimaryShaker",
                "BONDREWD_PRIMARY_ALT_NAME",
                "BONDREWD_PRIMARY_ALT_DESC",
                typeof(States.Shaker),
                "DevicesIcon.png",
                0f,
                1,
                InterruptPriority.Any,
                true);

            var secondarySkillDef = CreateSkillDef(
                "BondrewdSecondary",
                "BONDREWD_SECONDARY_NAME",
                "BONDREWD_SECONDARY_DESC",
                typeof(States.Gangway),
                "Gangway_Anime.png",
                4f,
                1,
                InterruptPriority.Skill,
                true);

            var secondaryThirdWorksSkillDef = CreateSkillDef(
                "BondrewdSecondaryThirdWorks",
                "BONDREWD_SECONDARY_ALT_NAME",
                "BONDREWD_SECONDARY_ALT_DESC",
                typeof(States.ThirdWorks),
                "ThirdWorksIcon.png",
                4f,
                1,
                InterruptPriority.Skill,
                true);

            // Far Caress holds four charges. Its cooldown starts only when the skill ends, and it
            // runs on the "Hook" machine, so it can overlap actions on the "Weapon" machine.
            var utilitySkillDef = CreateSkillDef(
                "BondrewdUtility",
                "BONDREWD_UTILITY_NAME",
                "BONDREWD_UTILITY_DESC",
                typeof(States.FarCaress),
                "FarCaressIcon.png",
                5f,
                4,
                InterruptPriority.Skill,
                false);
            utilitySkillDef.activationStateMachineName = "Hook";
            utilitySkillDef.beginSkillCooldownOnSkillEnd = true;

            // Cartridge runs on "Body" with two charges and PrioritySkill, so it can interrupt
            // states that only accept Skill-level interrupts.
            var utilityCartridgeSkillDef = CreateSkillDef(
                "BondrewdUtilityCartridge",
                "BONDREWD_UTILITY_ALT_NAME",
                "BONDREWD_UTILITY_ALT_DESC",
                typeof(States.CartridgeEject),
                "CartridgeIcon.png",
                6f,
                2,
                InterruptPriority.PrioritySkill,
                false);
            utilityCartridgeSkillDef.activationStateMachineName = "Body";
            // Both utilities need a fresh key press per use, so holding the key does not keep
            // firing them.
            utilitySkillDef.mustKeyPress = true;
            utilityCartridgeSkillDef.mustKeyPress = true;


            // The two specials have long cooldowns, 40 s and 25 s, and have no blessed
            // counterparts in BlessedSkillPairs.
            var specialSkillDef = CreateSkillDef(
                "BondrewdSpecial",
                "BONDREWD_SPECIAL_NAME",
                "BONDREWD_SPECIAL_DESC",
                typeof(States.BlessingOfTheAbyss),
                "ZoaholicIcon.png",
                40f,
                1,
                InterruptPriority.PrioritySkill,
                true);

            var specialPrushkaSkillDef = CreateSkillDef(
                "BondrewdSpecialPrushka",
                "BONDREWD_SPECIAL_ALT_NAME",
                "BONDREWD_SPECIAL_ALT_DESC",
                typeof(States.PrushkasCartridge),
                "PrushkaIcon.png",
                25f,
                1,
                InterruptPriority.PrioritySkill,
                true);

            // The passive icon uses the same portrait-then-head fallback as the body portrait.
            skillLocator.passiveSkill.enabled = true;
            skillLocator.passiveSkill.skillNameToken = "BONDREWD_PASSIVE_NAME";
            skillLocator.passiveSkill.skillDescriptionToken = "BONDREWD_PASSIVE_DESC";
            skillLocator.passiveSkill.icon = BondrewdModelLoader.LoadSprite("BondrewdPortrait.png")
                                            ?? BondrewdModelLoader.LoadSprite("HeadIcon.png");

            // Every GenericSkill other than the four locator slots, such as extra slots inherited
            // from the Captain, is hidden from both selection screens. This runs before the misc
            // slot is added, so the new slot is never hidden.
            var genericSkills = bodyPrefab.GetComponents<GenericSkill>();
            foreach (var gs in genericSkills)
            {
                if (gs == skillLocator.primary ||
                    gs == skillLocator.secondary ||
                    gs == skillLocator.utility ||
                    gs == skillLocator.special)
                    continue;

                gs.hideInCharacterSelect = true;
                gs.hideInLoadoutSelect = true;
            }

            // An extra slot outside the SkillLocator's four main slots; its choice is made only
            // through the loadout.
            var miscSkill = bodyPrefab.AddComponent<GenericSkill>();
            miscSkill.skillName = "BondrewdMisc";
            miscSkill.loadoutTitleToken = "LOADOUT_SKILL_MISC";
            miscSkill.hideInCharacterSelect = false;
            miscSkill.hideInLoadoutSelect = false;

            // Both misc variants use Idle with no activation machine and consume no stock, so
            // choosing one changes the loadout only. They are kept in public properties so the
            // selected variant can be compared by reference.
            MiscContagionSkillDef = CreateSkillDef(
                "BondrewdMiscContagion",
                "BONDREWD_MISC_CONTAGION_NAME",
                "BONDREWD_MISC_CONTAGION_DESC",
                typeof(Idle),
                "MiscContagionIcon.png",
                0f,
                1,
                InterruptPriority.Any,
                false);
            MiscContagionSkillDef.activationStateMachineName = string.Empty;
            MiscContagionSkillDef.stockToConsume = 0;

            MiscOverflowSkillDef = CreateSkillDef(
                "BondrewdMiscOverflow",
                "BONDREWD_MISC_OVERFLOW_NAME",
                "BONDREWD_MISC_OVERFLOW_DESC",
                typeof(Idle),
                "MiscOverflowIcon.png",
                0f,
                1,
                InterruptPriority.Any,
                false);
            MiscOverflowSkillDef.activationStateMachineName = string.Empty;
            MiscOverflowSkillDef.stockToConsume = 0;

            // The first def given to each family is its default, so new loadouts start with
            // Sparagmos, Gangway, Far Caress, Blessing of the Abyss and Contagion.
            var primaryFamily = CreateSkillFamily(
                "BondrewdPrimaryFamily",
                primarySkillDef,
                primaryAltSkillDef);

            var secondaryFamily = CreateSkillFamily(
                "BondrewdSecondaryFamily",
                secondarySkillDef,
                secondaryThirdWorksSkillDef);

            var utilityFamily = CreateSkillFamily(
                "BondrewdUtilityFamily",
                utilitySkillDef,
                utilityCartridgeSkillDef);

            var specialFamily = CreateSkillFamily(
                "BondrewdSpecialFamily",
                specialSkillDef,
                specialPrushkaSkillDef);

            var miscFamily = CreateSkillFamily(
                "BondrewdMiscFamily",
                MiscContagionSkillDef,
                MiscOverflowSkillDef);


            // Each blessed def copies the state, cooldown, stock and machine settings of its
            // regular def and differs only in name, tokens and icon.
            var blessedPrimary = CreateSkillDef(
                "BondrewdPrimaryBlessed",
                "BONDREWD_PRIMARY_BLESSED_NAME",
                "BONDREWD_PRIMARY_BLESSED_DESC",
                typeof(States.Sparagmos),
                "BlessedSparagmosIcon.png",
                0f,
                1,
                InterruptPriority.Any,
                true);

            var blessedPrimaryAlt = CreateSkillDef(
                "BondrewdPrimaryShakerBlessed",
                "BONDREWD_PRIMARY_ALT_BLESSED_NAME",
                "BONDREWD_PRIMARY_ALT_BLESSED_DESC",
                typeof(States.Shaker),
                "BlessedShakerIcon.png",
                0f,
                1,
                InterruptPriority.Any,
                true);

            var blessedSecondary = CreateSkillDef(
                "BondrewdSecondaryBlessed",
                "BONDREWD_SECONDARY_BLESSED_NAME",
                "BONDREWD_SECONDARY_BLESSED_DESC",
                typeof(States.Gangway),
                "BlessedGangwayIcon.png",
                4f,
                1,
                InterruptPriority.Skill,
                true);

            var blessedSecondaryThirdWorks = CreateSkillDef(
                "BondrewdSecondaryThirdWorksBlessed",
                "BONDREWD_SECONDARY_ALT_BLESSED_NAME",
                "BONDREWD_SECONDARY_ALT_BLESSED_DESC",
                typeof(States.ThirdWorks),
                "BlessedThirdWorksIcon.png",
                4f,
                1,
                InterruptPriority.Skill,
                true);

            var blessedUtility = CreateSkillDef(
                "BondrewdUtilityBlessed",
                "BONDREWD_UTILITY_BLESSED_NAME",
                "BONDREWD_UTILITY_BLESSED_DESC",
                typeof(States.FarCaress),
                "BlessedFarCaressIcon.png",
                5f,
                4,
                InterruptPriority.Skill,
                false);
            blessedUtility.activationStateMachineName = "Hook";
            blessedUtility.beginSkillCooldownOnSkillEnd = true;
            blessedUtility.mustKeyPress = true;

            var blessedUtilityCartridge = CreateSkillDef(
                "BondrewdUtilityCartridgeBlessed",
                "BONDREWD_UTILITY_ALT_BLESSED_NAME",
                "BONDREWD_UTILITY_ALT_BLESSED_DESC",
                typeof(States.CartridgeEject),
                "BlessedCartridgeIcon.png",
                6f,
                2,
                InterruptPriority.PrioritySkill,
                false);
            blessedUtilityCartridge.activationStateMachineName = "Body";
            blessedUtilityCartridge.mustKeyPress = true;

            // Pairs are listed in slot order, primary then secondary then utility, regular def
            // first in each tuple.
            BlessedSkillPairs = new[]
            {
                (primarySkillDef, blessedPrimary),
                (primaryAltSkillDef, blessedPrimaryAlt),
                (secondarySkillDef, blessedSecondary),
                (secondaryThirdWorksSkillDef, blessedSecondaryThirdWorks),
                (utilitySkillDef, blessedUtility),
                (utilityCartridgeSkillDef, blessedUtilityCartridge),
            };

            // SetSkillFamily skips a null slot, so a body missing a slot keeps going and assigns
            // the rest.
            SetSkillFamily(skillLocator.primary, primaryFamily);
            SetSkillFamily(skillLocator.secondary, secondaryFamily);
            SetSkillFamily(skillLocator.utility, utilityFamily);
            SetSkillFamily(skillLocator.special, specialFamily);
            SetSkillFamily(miscSkill, miscFamily);

            // Keep SkillLocator.allSkills synchronized with the current generic skill set.
            var allSkillsField = typeof(SkillLocator).GetField("allSkills",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // SkillLocator caches its skill list; overwriting it with every GenericSkill on the
            // body adds the new misc slot. If the field is not found, `?.` skips the write.
            allSkillsField?.SetValue(skillLocator, bodyPrefab.GetComponents<GenericSkill>());

            // The blessed defs are registered even though no family contains them, so the game
            // catalogs them and they can be swapped in at runtime.
            contentPack.skillDefs.Add(new[]
            {
                primarySkillDef,
                primaryAltSkillDef,
                secondarySkillDef,
                secondaryThirdWorksSkillDef,
                utilitySkillDef,
                utilityCartridgeSkillDef,
                specialSkillDef,
                specialPrushkaSkillDef,
                MiscContagionSkillDef,
                MiscOverflowSkillDef,
                blessedPrimary,
                blessedPrimaryAlt,
                blessedSecondary,
                blessedSecondaryThirdWorks,
                blessedUtility,
                blessedUtilityCartridge,
            });
            contentPack.skillFamilies.Add(new[] { primaryFamily, secondaryFamily, utilityFamily, specialFamily, miscFamily });
        }

        /// <summary>
        /// Creates a SkillDef with shared defaults: activation on the "Weapon" machine, one stock
        /// recharged, required and consumed per use, and no key-press requirement. isCombatSkill
        /// sets both the combat flag and whether activation cancels sprinting. Callers override the
        /// machine, key-press or stock fields afterwards where needed.
        /// </summary>
        private static SkillDef CreateSkillDef(
            string name,
            string nameToken,
            string descToken,
            Type stateType,
            string iconFile,
            float rechargeInterval,
            int maxStock,
            InterruptPriority interruptPriority,
            bool isCombatSkill)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = name;
            def.name = name;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descToken;
            // If LoadSprite yields null, the def simply has no icon.
            def.icon = BondrewdModelLoader.LoadSprite(iconFile);
            def.activationStateMachineName = "Weapon";
            def.activationState = new SerializableEntityStateType(stateType);
            def.interruptPriority = interruptPriority;
            def.baseRechargeInterval = rechargeInterval;
            def.baseMaxStock = maxStock;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.beginSkillCooldownOnSkillEnd = false;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = isCombatSkill;
            def.isCombatSkill = isCombatSkill;
            def.mustKeyPress = false;
            return def;
        }

        /// <summary>
        /// Wraps the given defs in a SkillFamily with no unlock requirement, in argument order,
        /// with variant 0 as the default. Every def must be non-null, because its name token is
        /// read to build the viewable node. An empty argument list produces a family with no
        /// variants.
        /// </summary>
        private static SkillFamily CreateSkillFamily(string name, params SkillDef[] skills)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            var variants = new SkillFamily.Variant[skills.Length];
            for (var i = 0; i < skills.Length; i++)
            {
                var skillDef = skills[i];
                variants[i] = new SkillFamily.Variant
                {
                    skillDef = skillDef,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false)
                };
            }

            family.variants = variants;
            family.defaultVariantIndex = 0;
            return family;
        }

        private static void SetSkillFamily(GenericSkill skill, SkillFamily family)
        {
            if (skill == null)
                return;

            // Writes the private backing field by name. If that field is not found, the call is a
            // no-op and the slot keeps whatever family it had.
            var field = typeof(GenericSkill).GetField("_skillFamily",
                BindingFlags.NonPublic | BindingFlags.Instance);
            field?.SetValue(skill, family);
        }

        /// <summary>
        /// Instantiates the source under the inactive holder, so the clone and its children stay
        /// inactive in the hierarchy and none of their behaviours run, while DontDestroyOnLoad
        /// keeps them across scene loads. When asked, it also stamps a network asset id derived
        /// only from the new name.
        /// </summary>
        private static GameObject ClonePrefab(GameObject source, string newName, bool registerNetwork)
        {
            if (_prefabHolder == null)
            {
                _prefabHolder = new GameObject("BondrewdPrefabHolder");
                _prefabHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabHolder);
            }

            // The holder is created once here, so it is the shared parent for every clone.
            var clone = UnityEngine.Object.Instantiate(source, _prefabHolder.transform);
            clone.name = newName;

            if (registerNetwork)
            {
                var identity = clone.GetComponent<UnityEngine.Networking.NetworkIdentity>();
                if (identity != null)
                {
                    // The id is deterministic, so every machine running the same code derives the
                    // same id for the same name. For example, "BondrewdMod:BondrewdBody" hashes to
                    // 16 bytes. BitConverter renders these as 16 dash-separated byte pairs, and
                    // removing the dashes leaves 32 lowercase hex digits, exactly the length
                    // NetworkHash128.Parse reads.
                    var md5 = System.Security.Cryptography.MD5.Create();
                    var bytes = System.Text.Encoding.UTF8.GetBytes("BondrewdMod:" + newName);
                    var hash = md5.ComputeHash(bytes);
                    var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                    var assetIdField = typeof(UnityEngine.Networking.NetworkIdentity)
                        .GetField("m_AssetId", BindingFlags.NonPublic | BindingFlags.Instance);
                    // m_AssetId is private, so it is set by reflection; a prefab without a
                    // NetworkIdentity, or a missing field, leaves the clone without a new id.
                    assetIdField?.SetValue(identity, UnityEngine.Networking.NetworkHash128.Parse(hex));
                }
            }

            return clone;
        }
    }
}
