/*
 * Runs a brief skill state that does its work on entry. It plays a sound and a possible voice
 * line, then holds the Blessing pose for the scaled duration. It shows an explosion and has the
 * authority fire a blast, with radius and damage coefficient from BondrewdSynergies. On the server
 * it heals a synergy-based fraction of health and extends or starts overdrive through
 * BondrewdController. FixedUpdate only waits out the duration before returning to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BondrewdMod.States
{
    public class PrushkasCartridge : BaseSkillState
    {
        private const float BaseDuration = 0.45f;
        private float _duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // With an attack speed of 1.5, the 0.45 s base gives a 0.3 s state.
            _duration = BaseDuration / attackSpeedStat;
            RoR2.Util.PlaySound("Play_voidman_transform", gameObject);

            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayRandomVoice(gameObject, 0.9f, 3f, true,
                    "voice_prushka_sleeping.mp3",
                    "you-are-truly-worthy-of-receiving-the-blessing.mp3");
            }

            BondrewdBoneSync sync = GetModelTransform()?.GetComponentInChildren<BondrewdBoneSync>();
            sync?.SetPose(BondrewdPose.Blessing, _duration);

            // One radius value sizes both the visual and the blast, so the two always match.
            float radius = BondrewdSynergies.GetPrushkaBlastRadius(characterBody);
            if (BondrewdVfx.AbyssExplosion != null)
            {
                EffectManager.SpawnEffect(BondrewdVfx.AbyssExplosion, new EffectData
                {
                    origin = transform.position,
                    scale = radius
                }, false);
            }

            // The blast comes only from the authority copy, so other copies of this state do not
            // fire it again.
            if (isAuthority)
            {
                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = transform.position,
                    radius = radius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = BondrewdSynergies.GetPrushkaDamageCoefficient(characterBody) * damageStat,
                    baseForce = 1200f,
                    crit = RollCrit(),
                    procCoefficient = 1f
                }.Fire();
            }

            if (NetworkServer.active)
            {
                // Healing and overdrive are server-only, and both calls are skipped if the
                // component is absent.
                healthComponent?.HealFraction(BondrewdSynergies.GetPrushkaHealFraction(characterBody), default);
                gameObject.GetComponent<BondrewdController>()?.ExtendOrStartOverdrive();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= _duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
