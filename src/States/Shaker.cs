/*
 * Runs a short primary shot. On entry it checks whether the body is blessed, scales the state's
 * length by attack speed, plays the shot sound and maybe a voice line, and sets the Shaker pose on
 * the model. Only the authority fires: it aims with auto-aim and spawns one BulletAttack, or two
 * slightly angled ones when blessed. FixedUpdate hands control back to the main state once the
 * scaled duration has passed.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace BondrewdMod.States
{
    // ═══════════════════════════════════════════════════════════════════
    //  SHAKER — a quick needle shot toward the crosshair.
    //
    //  Blessed: shorter duration and two needles with a small lateral
    //  spread.
    // ═══════════════════════════════════════════════════════════════════

    public class Shaker : BaseSkillState
    {
        /// <summary>
        /// Unblessed length before attack-speed scaling; at attack speed 1.5 it becomes 0.16
        /// seconds.
        /// </summary>
        private const float BaseDuration = 0.24f;
        private float _duration;

        public const float DamageCoefficient        = 1.5f;
        /// <summary>
        /// Each blessed needle hits for 1.1, so a pair that both land totals 2.2, against the
        /// single needle's 1.5.
        /// </summary>
        public const float BlessedDamageCoefficient = 1.1f;
        public const float MaxRange = 90f;

        public override void OnEnter()
        {
            base.OnEnter();
            BondrewdController ctrl = gameObject.GetComponent<BondrewdController>();
            bool blessed = BondrewdVoiceGate.IsBlessed(characterBody, ctrl);
            _duration = (blessed ? 0.2f : BaseDuration) / attackSpeedStat;

            Ray aimRay = GetAimRay();
            Util.PlaySound("Play_huntress_m1_shoot", gameObject);
            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayCombatQuip(gameObject, 0.75f,
                    "voice_high_spirits.mp3", "very-interesting-child.mp3");
            }

            BondrewdBoneSync sync = GetModelTransform()?.GetComponentInChildren<BondrewdBoneSync>();
            // The pose is held for at least BaseDuration, so at high attack speed the animation
            // outlasts the shortened state rather than being cut off.
            sync?.SetPose(BondrewdPose.Shaker, Mathf.Max(BaseDuration, _duration), 0);

            if (isAuthority)
            {
                Vector3 dir = BondrewdVfx.GetAutoAimDirection(aimRay, GetTeam(), MaxRange, 25f);
                // Rotating ±1.4° around world up puts 2.8° between the needles, so at the 90 m
                // range each lands about 2.2 m to the side of the aimed line.
                if (blessed)
                {
                    // Twin-needle hum: small lateral spread so both land near aim.
                    FireNeedle(aimRay.origin, Quaternion.AngleAxis(-1.4f, Vector3.up) * dir, BlessedDamageCoefficient);
                    FireNeedle(aimRay.origin, Quaternion.AngleAxis( 1.4f, Vector3.up) * dir, BlessedDamageCoefficient);
                }
                else FireNeedle(aimRay.origin, dir, DamageCoefficient);
            }
        }

        void FireNeedle(Vector3 origin, Vector3 aimDir, float coefficient)
        {
            // Spread is zero and falloff is none, so the full coefficient times damageStat applies
            // along the exact aim line up to MaxRange, and only world geometry ends the trace.
            var attack = new BulletAttack
            {
                owner         = gameObject,
                weapon        = gameObject,
                origin        = origin,
                aimVector     = aimDir,
                minSpread     = 0f,
                maxSpread     = 0f,
                damage        = coefficient * damageStat,
                damageType    = DamageTypeCombo.GenericPrimary,
                force         = 120f,
                isCrit        = RollCrit(),
                procCoefficient = 1f,
                maxDistance   = MaxRange,
                radius        = 0.45f,
                falloffModel  = BulletAttack.FalloffModel.None,
                stopperMask   = LayerIndex.world.mask,
            };
            attack.tracerEffectPrefab = BondrewdVfx.ShakerTracer;
            attack.hitEffectPrefab    = BondrewdVfx.HitSpark;
            attack.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, once fixedAge reaches the attack-speed-scaled
            // _duration set in OnEnter.
            if (fixedAge >= _duration && isAuthority) outer.SetNextStateToMain();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.Skill;
    }
}
