// Stand-in for the game's own asset files and content: the base assets the plug-in loads by key, built by code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal static class BaseAssets
    {
        /// <summary>Keys (under "RoR2/") of the assets that are plain objects named after their file.</summary>
        private const string PlainKeys =
            "Base/Captain/CaptainCrosshair.prefab Base/Huntress/HuntressSnipeCrosshair.prefab Base/Common/VFX/OmniImpactVFX.prefab " +
            "Base/Huntress/MuzzleflashHuntress.prefab Base/Huntress/OmniImpactVFXHuntress.prefab Base/Huntress/TracerHuntressSnipe.prefab " +
            "Base/Merc/MercSwordSlash.prefab Base/Merc/OmniImpactVFXSlashMerc.prefab Base/Nullifier/NullifierExplosion.prefab " +
            "Base/Toolbot/TracerToolbotRebar.prefab Base/Vagrant/VagrantNovaExplosion.prefab DLC1/Railgunner/ImpactRailgunLight.prefab " +
            "DLC1/Railgunner/TracerRailgunLight.prefab DLC1/VoidBarnacle/OmniExplosionVFXVoidBarnacle.prefab " +
            "DLC1/VoidJailer/VoidJailerCaptureTracer.prefab DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab " +
            "DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab " +
            "Base/Shaders/HGStandard.shader Base/Shaders/ParticleSimpleAlpha_switch.shader Base/Shaders/StandardSimple_Unlit_switch.shader";

        /// <summary>The base rig: bone, parent, rest offset and the child-locator name. ".l" bones are mirrored to ".r".</summary>
        private static readonly (string bone, string parent, float x, float y, float z, string child)[] Rig =
        {
            ("ROOT", null, 0f, 0f, 0f, "Base"),
            ("pelvis", "ROOT", 0f, 1f, 0f, "Pelvis"),
            ("stomach", "pelvis", 0f, 0.2f, 0f, "Stomach"),
            ("chest", "stomach", 0f, 0.25f, 0f, "Chest"),
            ("neck", "chest", 0f, 0.3f, 0f, "Neck"),
            ("head", "neck", 0f, 0.12f, 0f, "Head"),
            ("clavicle.l", "chest", -0.08f, 0.22f, 0f, "ClavicleL"),
            ("upper_arm.l", "clavicle.l", -0.15f, 0f, 0f, "UpperArmL"),
            ("lower_arm.l", "upper_arm.l", -0.28f, 0f, 0f, "LowerArmL"),
            ("hand.l", "lower_arm.l", -0.25f, 0f, 0f, "HandL"),
            ("thigh.l", "pelvis", -0.1f, -0.05f, 0f, "ThighL"),
            ("calf.l", "thigh.l", 0f, -0.45f, 0f, "CalfL"),
            ("foot.l", "calf.l", 0f, -0.45f, 0f, "FootL"),
            ("toe.l", "foot.l", 0f, -0.05f, 0.15f, null),
        };

        private static Dictionary<string, Object> assets;
        private static GameObject holder;

        internal static Object Find(string key)
        {
            if (assets == null)
                Build();
            return key != null && assets.TryGetValue(key, out Object asset) ? asset : null;
        }

        private static void Build()
        {
            assets = new Dictionary<string, Object>();
            holder = new GameObject("BaseAssets");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            foreach (string key in PlainKeys.Split(' '))
            {
                string file = key.Substring(key.LastIndexOf('/') + 1);
                string stem = file.Substring(0, file.LastIndexOf('.'));
                // Each plain key becomes an empty GameObject under the inactive holder, named
                // after its file, or a shader looked up by its file stem. The game's prefabs under
                // these keys carry their own components, such as crosshair and effect parts.
                assets["RoR2/" + key] = key.EndsWith(".shader") ? Shader.Find(stem) : Prefab(stem);
            }
            GameObject turretBody = Body("EngiWalkerTurretBody");
            assets["RoR2/Base/Captain/CaptainBody.prefab"] = Body("CaptainBody");
            assets["RoR2/Base/Engi/EngiWalkerTurretBody.prefab"] = turretBody;
            GameObject display = Prefab("CaptainDisplay");
            Model(display.transform, false);
            assets["RoR2/Base/Captain/CaptainDisplay.prefab"] = display;
            assets["RoR2/Base/Engi/EngiWalkerTurretMaster.prefab"] = TurretMaster(turretBody);
        }

        private static GameObject Prefab(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ?? holder.transform, false);
            return go;
        }

        /// <summary>Sets a member the game keeps private (a field, or a property with a setter).</summary>
        private static void SetField(object target, string member, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = target.GetType().GetProperty(member, flags);
            if (property?.CanWrite == true)
                property.SetValue(target, value);
            else
                target.GetType().GetField(member, flags)?.SetValue(target, value);
        }

        private static GameObject Body(string name)
        {
            GameObject body = Prefab(name);
            body.AddComponent<NetworkIdentity>();
            CharacterBody characterBody = body.AddComponent<CharacterBody>();
            characterBody.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            characterBody.baseMaxHealth = 110f;
            characterBody.levelMaxHealth = 33f;
            characterBody.baseRegen = 1f;
            characterBody.levelRegen = 0.2f;
            characterBody.baseDamage = 12f;
            characterBody.levelDamage = 2.4f;
            characterBody.baseMoveSpeed = 7f;
            characterBody.baseCrit = 1f;
            characterBody.defaultCrosshairPrefab = (GameObject)assets["RoR2/Base/Captain/CaptainCrosshair.prefab"];
            body.AddComponent<HealthComponent>();
            body.AddComponent<TeamComponent>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterDirection>();
            foreach (string machineName in new[] { "Body", "Weapon" })
            {
                EntityStateMachine machine = body.AddComponent<EntityStateMachine>();
                machine.customName = machineName;
                machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }
            SetField(body.AddComponent<NetworkStateMachine>(), "stateMachines", body.GetComponents<EntityStateMachine>());
            SkillLocator locator = body.AddComponent<SkillLocator>();
            // Each of the four slots gets only a name here and no skill family, whereas the game's
            // survivor bodies come with a family and a default skill in each slot.
            var skills = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(slot =>
            {
                GenericSkill skill = body.AddComponent<GenericSkill>();
                skill.skillName = slot;
                return skill;
            }).ToArray();
            locator.primary = skills[0];
            locator.secondary = skills[1];
            locator.utility = skills[2];
            locator.special = skills[3];
            SetField(locator, "allSkills", skills);
            // The Engi turret body gets this same humanoid Captain rig, with hands and fingers,
            // which is not the game's turret model.
            body.AddComponent<ModelLocator>().modelTransform = Model(Prefab("ModelBase", body.transform).transform, true).transform;
            return body;
        }

        /// <summary>The model: animator, character model, skins and a skinned rig (mirrored, with three-joint fingers); a body model also gets child locator, hurt box and item display rules.</summary>
        private static GameObject Model(Transform parent, bool isBody)
        {
            GameObject model = Prefab("mdlCaptain", parent);
            model.AddComponent<Animator>();
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            model.AddComponent<ModelSkinController>();
            var bones = new Dictionary<string, Transform>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            void AddBone(string bone, string boneParent, Vector3 offset, string child)
            {
                Transform t = Prefab(bone, boneParent == null ? model.transform : bones[boneParent]).transform;
                t.localPosition = offset;
                bones[bone] = t;
                if (child != null)
                    pairs.Add(new ChildLocator.NameTransformPair { name = child, transform = t });
            }
            foreach (var b in Rig)
            {
                AddBone(b.bone, b.parent, new Vector3(b.x, b.y, b.z), b.child);
                if (b.bone.EndsWith(".l"))
                    AddBone(b.bone.Replace(".l", ".r"), b.parent.Replace(".l", ".r"), new Vector3(-b.x, b.y, b.z), b.child == null ? null : b.child[..^1] + "R");
            }
            foreach (string side in new[] { "l", "r" })
            {
                for (int finger = 1; finger <= 5; finger++)
                {
                    for (int joint = 1; joint <= 3; joint++)
                    {
                        string parentBone = joint == 1 ? "hand." + side : $"finger{finger}.{joint - 1}.{side}";
                        var offset = new Vector3((side == "l" ? -1f : 1f) * (joint == 1 ? 0.06f : 0.03f), 0f, joint == 1 ? 0.06f - finger * 0.02f : 0f);
                        AddBone($"finger{finger}.{joint}.{side}", parentBone, offset, side == "r" && joint == 2 ? $"Finger{finger}2R" : null);
                    }
                }
            }

            SkinnedMeshRenderer renderer = Prefab("CaptainMesh", model.transform).AddComponent<SkinnedMeshRenderer>();
            renderer.bones = bones.Values.ToArray();
            renderer.rootBone = bones["ROOT"];
            // The mesh has bind poses but no vertices or triangles, so nothing is drawn, unlike
            // the game's Captain mesh.
            renderer.sharedMesh = new Mesh
            {
                name = "meshCaptain",
                bindposes = renderer.bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray()
            };
            renderer.sharedMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matCaptain" };
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On }
            };
            if (!isBody)
                return model;

            model.AddComponent<ChildLocator>().SetPairs(pairs.ToArray());
            model.AddComponent<HurtBoxGroup>();
            GameObject hurtBox = Prefab("HurtBox", bones["chest"]);
            hurtBox.layer = LayerIndex.entityPrecise.intVal;
            hurtBox.AddComponent<SphereCollider>().radius = 0.9f;
            hurtBox.AddComponent<HurtBox>();
            ItemDisplayRuleSet ruleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            ruleSet.name = "idrsCaptain";
            // Only three items get display rules here, all at the same offset, whereas the game's
            // Captain rule set covers many more items, each with its own placement.
            ruleSet.namedItemRuleGroups = new[] { ("AlienHead", "Head"), ("ArmorPlate", "Chest"), ("BleedOnHit", "UpperArmR") }
                .Select(r => new ItemDisplayRuleSet.NamedRuleGroup { name = r.Item1, displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = Prefab("Display" + r.Item1),
                    childName = r.Item2,
                    localPos = new Vector3(0.05f, 0.2f, 0.3f),
                    localScale = Vector3.one
                } } } }).ToArray();
            characterModel.itemDisplayRuleSet = ruleSet;
            return model;
        }

        private static GameObject TurretMaster(GameObject bodyPrefab)
        {
            GameObject master = Prefab("EngiWalkerTurretMaster");
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            master.AddComponent<Inventory>();
            master.AddComponent<MinionOwnership>();
            master.AddComponent<BaseAI>();
            const AISkillDriver.TargetType enemy = AISkillDriver.TargetType.CurrentEnemy;
            foreach (var (driverName, slot, target) in new[]
            {
                ("FireAtEnemy", SkillSlot.Primary, enemy), ("ChaseEnemy", SkillSlot.None, enemy), ("ReturnToLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader)
            })
            {
                AISkillDriver driver = master.AddComponent<AISkillDriver>();
                driver.customName = driverName;
                driver.skillSlot = slot;
                driver.maxDistance = float.PositiveInfinity;
                driver.moveTargetType = target;
                driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
                driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            }
            return master;
        }
    }

    /// <summary>The base game's content pack: its items, buffs, bodies and masters.</summary>
    internal sealed class BaseContent : IContentPackProvider
    {
        private const string Tiers = "Tier2:DeathMark,EnergizedOnEquipmentUse,EquipmentMagazine,Feather,Squid,WardOnLevel,IncreasePrimaryDamage,ShieldBooster,DronesDropDynamite " +
            "Tier3:AlienHead,BounceNearby,Clover,GhostOnKill,HeadHunter,IncreaseHealing,LaserTurbine,Talisman,UtilitySkillMagazine,BoostAllStats " +
            "Boss:BeetleGland,RoboBallBuddy,DroneWeapons,MinorConstructOnKill Lunar:FocusConvergence,ShieldOnly VoidTier1:BleedOnHitVoid " +
            "VoidTier2:ChainLightningVoid,EquipmentMagazineVoid VoidTier3:CloverVoid VoidBoss:VoidMegaCrabItem";

        private readonly ContentPack pack = new ContentPack();

        public string identifier => "RoR2.BaseContent";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            var tiers = Tiers.Split(' ').Select(t => t.Split(':')).SelectMany(t => t[1].Split(',').Select(n => (n, t[0]))).ToDictionary(p => p.n, p => p.Item2);
            foreach (Type type in new[] { typeof(RoR2Content.Items), typeof(DLC1Content.Items), typeof(DLC2Content.Items), typeof(DLC3Content.Items), typeof(RoR2Content.Buffs) })
            {
                foreach (FieldInfo field in type.GetFields())
                {
                    if (field.GetValue(null) == null)
                    {
                        var def = ScriptableObject.CreateInstance(field.FieldType);
                        def.name = field.Name;
                        if (def is ItemDef item)
                            item.tier = tiers.TryGetValue(field.Name, out string tier) ? Enum.Parse<ItemTier>(tier) : ItemTier.Tier1;
                        if (def is BuffDef buff)
                            buff.isHidden = field.Name.StartsWith("Hidden");
                        field.SetValue(null, def);
                    }
                    if (field.GetValue(null) is ItemDef itemDef)
                        pack.itemDefs.Add(itemDef);
                    else
                        pack.buffDefs.Add((BuffDef)field.GetValue(null));
                }
            }
            // Only two body prefabs and one master enter the pack, far fewer than the game's own
            // content holds.
            pack.bodyPrefabs.Add((GameObject)BaseAssets.Find("RoR2/Base/Captain/CaptainBody.prefab"), (GameObject)BaseAssets.Find("RoR2/Base/Engi/EngiWalkerTurretBody.prefab"));
            pack.masterPrefabs.Add((GameObject)BaseAssets.Find("RoR2/Base/Engi/EngiWalkerTurretMaster.prefab"));
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
