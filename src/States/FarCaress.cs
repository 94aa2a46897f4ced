/*
 * Runs a grapple skill that fires a tendril along the aim ray and, when the ray hits something,
 * pulls the user toward the hit point. OnEnter does the whole attack in one pass: it raycasts,
 * draws strands, drags and damages a struck non-boss enemy, and chains extra tendrils through
 * ChainTendrils. It also picks a pull velocity and a pull time. FixedUpdate then holds that
 * velocity until the pull time ends and returns to the main state. A miss turns the skill into a
 * short, slightly raised dash along the aim.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using RoR2.Orbs;
using System.Collections.Generic;

namespace BondrewdMod.States
{
    public class FarCaress : BaseSkillState
    {
        private const float MaxDuration = 0.35f;
        private const float GrappleRange = 45f;
        private Vector3 _pullVelocity;
        private float _pullDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            var bc = gameObject.GetComponent<BondrewdController>();
            // Blessed status only changes how many chain targets BondrewdSynergies grants here.
            bool blessed = BondrewdVoiceGate.IsBlessed(characterBody, bc);
            Ray aimRay = GetAimRay();

            Util.PlaySound("Play_loader_m2_launch", gameObject);
            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayRandomVoice(gameObject, 0.85f, 3.5f, false, new[] { "voice_far_caress.mp3", "voice_far_caress_close.mp3" });
            }

            GetModelTransform()?.GetComponentInChildren<BondrewdBoneSync>()?.SetPose(BondrewdPose.FarCaress, 0.47f);

            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            // Strands start from this raised chest point, not from the aim origin, so they leave
            // the body rather than the camera.
            Vector3 chestPoint = transform.position + Vector3.up * 1.28f;

            // Default pull time; only the enemy-pull branch and the miss branch shorten it.
            _pullDuration = MaxDuration;
            float maxTendrilReach = BondrewdSynergies.GetFarCaressRange(characterBody, GrappleRange);
            float pullSpeedMult = BondrewdSynergies.GetFarCaressSpeedMultiplier(characterBody);
            int chainTargets = BondrewdSynergies.GetFarCaressChainTargets(characterBody, blessed);

            // One ray against world geometry and precise hurtboxes, up to the synergy-adjusted
            // reach; trigger colliders are skipped.
            if (Physics.Raycast(aimRay.origin, aimRay.direction, out var hit, maxTendrilReach, mask, QueryTriggerInteraction.Ignore))
            {
                Util.PlaySound("Play_loader_m2_impact", gameObject);

                // Direction from the body, not from the aim origin, to the hit point, so the user
                // is pulled straight at the surface or enemy.
                Vector3 grappleDir = (hit.point - transform.position).normalized;

                var mainTendril = new Color(0.06f, 0.03f, 0.12f, 0.98f);
                var mainHalo = new Color(0.65f, 0.25f, 1f, 0.92f);
                // Two strands share the same endpoints and differ in width and colours; the inner
                // one passes 2.2 as its last argument where the main one passes 0.
                BondrewdVfx.SpawnTendrilStrand(chestPoint, hit.point, mainTendril, mainHalo, 0.26f, MaxDuration, 0.35f, 0f);
                
                var innerTendril = new Color(0.03f, 0.02f, 0.06f, 0.95f);
                var innerHalo = new Color(0.45f, 0.85f, 1f, 0.85f);
                BondrewdVfx.SpawnTendrilStrand(chestPoint, hit.point, innerTendril, innerHalo, 0.14f, MaxDuration, 0.38f, 2.2f);

                if (BondrewdVfx.VoidImpact != null)
                {
                    EffectManager.SpawnEffect(BondrewdVfx.VoidImpact, new EffectData { origin = hit.point, scale = 2.5f }, false);
                }

                var firstHurtBox = hit.collider.GetComponent<HurtBox>();
                var firstHc = firstHurtBox != null ? firstHurtBox.healthComponent : null;
                // The user's own hurtbox and teammates never count as targets.
                bool hitTarget = firstHc != null && firstHc.gameObject != gameObject && TeamComponent.GetObjectTeam(firstHc.gameObject) != GetTeam();
                bool pullTargetEnemy = false;

                // Pulling and damage run only on the authority instance, so pullTargetEnemy stays
                // false elsewhere and other instances take the self-pull branch below.
                if (isAuthority && hitTarget && firstHc != null)
                {
                    var body = firstHc.body;
                    if (body != null && !body.isBoss && body.characterMotor != null)
                    {
                        pullTargetEnemy = true;
                        // The enemy is dragged to a point 2.4 units ahead of the chest along the
                        // aim, not onto the user. Pull speed is dist × 3.2 clamped to 20–38, plus
                        // 5 upward: at 3 units that is 9.6, raised to 20; at 10 it is 32; at 20 it
                        // is 64, capped to 38. The 0.4 cutoff avoids dividing by a near-zero
                        // distance.
                        Vector3 delta = (chestPoint + aimRay.direction * 2.4f) - body.corePosition;
                        float dist = delta.magnitude;
                        if (dist > 0.4f) BondrewdNetwork.SendPullForce(gameObject, body, (delta / dist) * Mathf.Clamp(dist * 3.2f, 20f, 38f) + Vector3.up * 5f, true);
                    }

                    // The damage comes from a separate 1.2-radius bullet along the full aim ray,
                    // not from the raycast hit, so it can strike whatever the bullet meets first
                    // up to the reach.
                    new BulletAttack
                    {
                        owner = gameObject,
                        weapon = gameObject,
                        origin = aimRay.origin,
                        aimVector = aimRay.direction,
                        damage = 2.0f * damageStat,
                        isCrit = RollCrit(),
                        procCoefficient = 1f,
                        maxDistance = maxTendrilReach,
                        radius = 1.2f,
                        damageType = DamageType.SlowOnHit | DamageTypeCombo.GenericUtility,
                        tracerEffectPrefab = null,
                        hitEffectPrefab = BondrewdVfx.VoidImpact
                    }.Fire();
                }

                // Chaining runs after any hit, including a plain wall hit, because it is not gated
                // on hitTarget. firstHc, when present, is excluded so the grappled target is not
                // chained again.
                if (isAuthority && chainTargets > 0)
                {
                    ChainTendrils(hit.point, chestPoint, firstHc, chainTargets);
                }

                // When an enemy is being dragged in, the user moves only briefly and slowly toward
                // it. Otherwise the user is unground and flung for the full 0.35 s, at speed
                // max(28, moveSpeed × 3.4): moveSpeed 7 gives 23.8, so 28 is used.
                if (pullTargetEnemy)
                {
                    _pullDuration = 0.14f;
                    _pullVelocity = grappleDir * Mathf.Max(14f, moveSpeedStat * 1.8f) * pullSpeedMult;
                }
                else
                {
                    // Ungrounding first keeps the motor from snapping back to the floor and
                    // cancelling the pull.
                    characterMotor?.Motor?.ForceUnground(0.1f);
                    _pullVelocity = grappleDir * Mathf.Max(28f, moveSpeedStat * 3.4f) * pullSpeedMult;
                }
            }
            else
            {
                characterMotor?.Motor?.ForceUnground(0.1f);
                // The dash keeps the aim's horizontal direction with a fixed 0.15 rise before
                // normalising, so aiming straight up or down still gives a mostly flat dash.
                Vector3 missDashDir = new Vector3(aimRay.direction.x, 0.15f, aimRay.direction.z).normalized;
                _pullDuration = 0.25f;
                _pullVelocity = missDashDir * Mathf.Max(24f, moveSpeedStat * 3f) * pullSpeedMult;

                var mainTendrilEmpty = new Color(0.06f, 0.03f, 0.12f, 0.95f);
                var mainHaloEmpty = new Color(0.65f, 0.25f, 1f, 0.8f);
                BondrewdVfx.SpawnTendrilStrand(chestPoint, chestPoint + aimRay.direction * 16f, mainTendrilEmpty, mainHaloEmpty, 0.22f, 0.25f, 0.35f, 0f);
            }

            // The armour buff is applied only where the server is active, since buffs are server
            // state.
            if (NetworkServer.active && characterBody != null)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, 1.5f);
            }
        }

        /// <summary>
        /// Spreads tendrils from the grapple point to up to maxChains further enemies within 22
        /// units. Each one is drawn locally and broadcast, dragged toward the anchor if it can move
        /// and is not a boss, and hit by a bullet fired from originPos.
        /// </summary>
        private void ChainTendrils(Vector3 anchorPoint, Vector3 originPos, HealthComponent excludeHc, int maxChains)
        {
            var search = new SphereSearch
            {
                origin = anchorPoint,
                radius = 22f,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore
            };

            search.RefreshCandidates();
            // Keeps only enemy-team hurtboxes and one hurtbox per entity.
            search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(GetTeam()));
            search.FilterCandidatesByDistinctHurtBoxEntities();

            // Seeded with the first target so it cannot be chained. Add returns false for
            // duplicates, which the loop uses to skip repeats.
            var used = new HashSet<HealthComponent>();
            if (excludeHc != null) used.Add(excludeHc);

            int chained = 0;
            var dmgType = DamageType.SlowOnHit | DamageTypeCombo.GenericUtility;

            foreach (var hurtBox in search.GetHurtBoxes())
            {
                if (chained >= maxChains) break;
                var targetHc = hurtBox != null ? hurtBox.healthComponent : null;
                // Dead targets and the user are skipped without using up a chain slot; chained
                // grows only for accepted targets.
                if (targetHc == null || !targetHc.alive || targetHc.gameObject == gameObject || !used.Add(targetHc)) continue;

                chained++;
                Vector3 hitPos = hurtBox.transform.position;

                var tCore = new Color(0.06f, 0.03f, 0.12f, 0.95f);
                var tHalo = new Color(0.75f, 0.3f, 1f, 0.9f);
                // The last argument grows with the chain count (1.4, 2.8, 4.2, …), so each strand
                // gets a different value from the others.
                BondrewdVfx.SpawnTendrilStrand(anchorPoint, hitPos, tCore, tHalo, 0.18f, MaxDuration, 0.32f, chained * 1.4f);
                BondrewdNetwork.BroadcastVisualSeg(gameObject, anchorPoint, hitPos, tCore, tHalo, 0.18f, MaxDuration, 0.32f, chained * 1.4f);

                var body = targetHc.body;
                if (body != null && !body.isBoss && body.characterMotor != null)
                {
                    // Chained enemies are pulled to the anchor itself at dist × 2.5, clamped to
                    // 16–30, with no upward lift; at 8 units that is 20.
                    Vector3 delta = anchorPoint - body.corePosition;
                    float dist = delta.magnitude;
                    if (dist > 0.5f) BondrewdNetwork.SendPullForce(gameObject, body, (delta / dist) * Mathf.Clamp(dist * 2.5f, 16f, 30f), true);
                }

                // The bullet starts at the chest, not at the anchor. maxDistance is the true
                // distance plus 3, so it can reach the target's hurtbox. Max(1, …) keeps the
                // division safe if the target overlaps the origin, and stopperMask lets walls
                // block the shot.
                Vector3 tDir = hitPos - originPos;
                float tDist = Mathf.Max(1f, tDir.magnitude);
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = originPos,
                    aimVector = tDir / tDist,
                    damage = 1.4f * damageStat,
                    isCrit = RollCrit(),
                    procCoefficient = 0.6f,
                    maxDistance = tDist + 3f,
                    radius = 1f,
                    stopperMask = LayerIndex.world.mask,
                    damageType = dmgType,
                    tracerEffectPrefab = null,
                    hitEffectPrefab = BondrewdVfx.VoidImpact
                }.Fire();
            }
        }

        /// <summary>
        /// Sets velocity every tick while the pull lasts, so gravity and input cannot bend the
        /// path. The authority leaves at _pullDuration: 0.14 s for an enemy pull, 0.25 s for a
        /// miss, 0.35 s otherwise.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor != null && fixedAge < _pullDuration)
            {
                characterMotor.velocity = _pullVelocity;
            }
            if (fixedAge >= _pullDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
