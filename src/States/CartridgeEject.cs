/*
 * Runs a quarter-second horizontal dash along the flattened aim direction with a short upward
 * kick. On entry it stores the dash direction, the vertical boost and a synergy speed scale, then
 * plays a sound and a possible quip. On the server it grants armor and speed buffs and abyss
 * charge. If the character is blessed, the authority also fires a stunning blast whose radius
 * comes from BondrewdSynergies. Each FixedUpdate rewrites the motor velocity from those stored
 * values until Duration elapses. Unlike the other skill states, the duration is not scaled by
 * attack speed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;

namespace BondrewdMod.States
{
    public class CartridgeEject : BaseSkillState
    {
        private const float Duration = 0.25f;
        private Vector3 _dashDir;
        private float _verticalBoost;

        public override void OnEnter()
        {
            base.OnEnter();
            Ray aim = GetAimRay();
            // The vertical part of the aim is dropped so the dash stays level.
            _dashDir = new Vector3(aim.direction.x, 0f, aim.direction.z).normalized;
            // Aiming straight up or down leaves a zero vector after normalizing, so the body's
            // facing is used instead.
            if (_dashDir == Vector3.zero)
            {
                _dashDir = transform.forward;
            }

            // Upward speed is at least 4.5 but never lowered: a current y of 10 stays 10, while a
            // y of -3 becomes 4.5.
            _verticalBoost = Mathf.Max(characterMotor != null ? characterMotor.velocity.y : 0f, 4.5f);
            _dashSpeedScale = BondrewdSynergies.GetCartridgeEjectSpeedMultiplier(characterBody);
            // Ungrounding briefly lets the upward boost lift the body rather than keeping it on
            // the ground.
            characterMotor?.Motor?.ForceUnground(0.1f);
            BondrewdController controller = gameObject.GetComponent<BondrewdController>();
            bool blessed = BondrewdVoiceGate.IsBlessed(characterBody, controller);

            RoR2.Util.PlaySound("Play_railgunner_shift_alt_explo", gameObject);
            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayCombatQuip(gameObject, 0.78f,
                    "doesn-t-sound-so-bad-does-it.mp3",
                    "how-about-that.mp3");
            }

            if (BondrewdVfx.VoidImpact != null)
            {
                EffectManager.SpawnEffect(BondrewdVfx.VoidImpact, new EffectData
                {
                    origin = transform.position,
                    scale = 3.5f
                }, false);
            }

            // The blast needs both authority and the blessed state; unblessed dashes only move and
            // buff.
            if (isAuthority && blessed)
            {
                float radius = BondrewdSynergies.GetCartridgeEjectBlastRadius(characterBody);
                if (BondrewdVfx.AbyssExplosion != null)
                {
                    EffectManager.SpawnEffect(BondrewdVfx.AbyssExplosion, new EffectData
                    {
                        origin = transform.position,
                        scale = radius
                    }, true);
                }

                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = transform.position,
                    radius = radius,
                    falloffModel = BlastAttack.FalloffModel.SweetSpot,
                    baseDamage = 2.8f * damageStat,
                    baseForce = 900f,
                    damageType = (DamageTypeCombo)DamageType.Stun1s | DamageSource.Utility,
                    crit = RollCrit(),
                    procCoefficient = 0.8f
                }.Fire();
            }

            // Buffs and charge are granted on the server only.
            if (NetworkServer.active && characterBody != null)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, 2.5f);
                characterBody.AddTimedBuff(RoR2Content.Buffs.CloakSpeed, 2.5f);
                controller?.AddAbyssCharge(BondrewdSynergies.GetCartridgeEjectChargeBurst(characterBody));
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor != null)
            {
                // Progress t runs from 0 to 1 over Duration and is clamped, so the multiplier
                // stays at 2.2 after the end.
                float t = Mathf.Clamp01(fixedAge / Duration);
                // Speed eases from 3.3x to 2.2x move speed; at t = 0.5 the factor is 2.75, then
                // multiplied by the synergy scale.
                float speedMultiplier = Mathf.Lerp(3.3f, 2.2f, t) * _dashSpeedScale;
                // For the first 0.08 s the stored boost is forced; after that the motor's own
                // vertical velocity is kept, so gravity resumes.
                float vertical = fixedAge < 0.08f ? _verticalBoost : characterMotor.velocity.y;
                characterMotor.velocity = new Vector3(_dashDir.x * (moveSpeedStat * speedMultiplier), vertical, _dashDir.z * (moveSpeedStat * speedMultiplier));
            }

            if (fixedAge >= Duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Defaults to 1 and is overwritten in OnEnter before any FixedUpdate uses it.
        /// </summary>
        private float _dashSpeedScale = 1f;

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
