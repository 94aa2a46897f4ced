/*
 * Performs a single melee slash in OnEnter: it picks a radius and a centre ahead of the user,
 * plays effects, and on the authority fires a stunning blast. In blessed mode the slash is larger
 * and faster, and it first drags nearby enemies toward the centre. FixedUpdate only waits out the
 * attack-speed-scaled duration before returning to the main state.
 */
using EntityStates;
using UnityEngine;
using RoR2;
using RoR2.Orbs;
using System.Collections.Generic;

namespace BondrewdMod.States
{
    public class ThirdWorks : BaseSkillState
    {
        private const float BaseDuration = 0.35f;
        private float _duration;

        public override void OnEnter()
        {
            base.OnEnter();
            var bc = gameObject.GetComponent<BondrewdController>();
            bool blessed = BondrewdVoiceGate.IsBlessed(characterBody, bc);
            // Blessed mode shortens the base time from 0.35 to 0.29 s before attack speed divides
            // it; at attack speed 2, for example, the non-blessed time is 0.175 s.
            _duration = (blessed ? 0.29f : BaseDuration) / attackSpeedStat;
            Ray aimRay = GetAimRay();

            Util.PlaySound("Play_acrid_m1_bigSlash", gameObject);
            Util.PlaySound("Play_merc_sword_impact", gameObject);
            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayCombatQuip(gameObject, 0.78f, new[] { "voice_regret_arm.mp3", "voice_keen_insight.mp3", "very-interesting-child.mp3" });
            }

            var sync = GetModelTransform()?.GetComponentInChildren<BondrewdBoneSync>();
            sync?.SetPose(BondrewdPose.ThirdWorks, Mathf.Max(0.42f, _duration));

            float bonusRadius = BondrewdSynergies.GetThirdWorksBonusRadius(characterBody);
            float slashRadius = (blessed ? 9.5f : 7f) + bonusRadius;
            // The centre follows the full aim direction, including its vertical part, so aiming up
            // or down raises or lowers the blast. Example: not blessed, no bonus, gives a 7-unit
            // radius centred 3.2 units ahead.
            Vector3 hitCenter = transform.position + aimRay.direction * (blessed ? 3.8f : 3.2f);

            // The arc effect uses only the aim's horizontal direction, so it stays level while the
            // blast centre may tilt.
            BondrewdVfx.SpawnSlashArcVfx(transform.position + Vector3.up * 1.1f, new Vector3(aimRay.direction.x, 0f, aimRay.direction.z).normalized, Vector3.up, (blessed ? 7.2f : 5.2f) + bonusRadius * 0.7f, blessed ? new Color(0.9f, 0.35f, 1f, 0.95f) : new Color(0.95f, 0.25f, 0.55f, 0.95f));

            if (BondrewdVfx.SlashImpact != null)
            {
                EffectManager.SpawnEffect(BondrewdVfx.SlashImpact, new EffectData { origin = hitCenter, scale = (blessed ? 5.5f : 4f) + bonusRadius * 0.5f }, false);
            }

            if (isAuthority)
            {
                // The pull runs before the blast so that enemies are drawn in before the damage is
                // applied at the centre.
                if (blessed)
                {
                    PullEnemiesTowardPoint(hitCenter, slashRadius);
                }

                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = hitCenter,
                    radius = slashRadius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = (blessed ? 4.6f : 3.8f) * damageStat,
                    baseForce = blessed ? 350f : 1400f,
                    damageType = DamageType.Stun1s | DamageTypeCombo.GenericSecondary,
                    crit = RollCrit(),
                    procCoefficient = 1f
                }.Fire();
            }
        }

        /// <summary>
        /// Sends a pull toward center to each living, non-boss enemy with a character motor inside
        /// the radius. Its strength is dist × 4 × the synergy multiplier, capped at 32: with
        /// multiplier 1, 5 units gives 20 and 10 units gives 40, which is capped to 32.
        /// </summary>
        private void PullEnemiesTowardPoint(Vector3 center, float radius)
        {
            var search = new SphereSearch
            {
                origin = center,
                radius = radius,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore
            };

            search.RefreshCandidates();
            search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(GetTeam()));
            search.FilterCandidatesByDistinctHurtBoxEntities();

            float pullMult = BondrewdSynergies.GetThirdWorksPullMultiplier(characterBody);
            var pulled = new HashSet<HealthComponent>();
            foreach (var hurtBox in search.GetHurtBoxes())
            {
                var targetHc = hurtBox != null ? hurtBox.healthComponent : null;
                // The HashSet stops an entity with several hurtboxes from being pulled twice.
                if (targetHc == null || !targetHc.alive || !pulled.Add(targetHc)) continue;
                var body = targetHc.body;
                if (body == null || body.isBoss || body.characterMotor == null) continue;

                Vector3 delta = center - body.corePosition;
                float dist = delta.magnitude;
                // Enemies already within 1.2 units are left alone, which also keeps the division
                // below away from near-zero distances.
                if (dist <= 1.2f) continue;

                Vector3 force = (delta / dist) * Mathf.Min(32f, dist * 4f * pullMult);
                BondrewdNetwork.SendPullForce(gameObject, body, force, false);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the state, after the attack-speed-scaled duration set in
            // OnEnter.
            if (fixedAge >= _duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
