/*
 * Runs a short skill state that does all its work on entry. It plays a sound and, if the voice
 * gate allows, a random voice line, then holds the Blessing pose for the state's length and shows
 * a 16-scale abyss explosion. The authority fires a 16-radius blast, and the server calls
 * ActivateZoaholic with the current position and 30. FixedUpdate only waits out the duration
 * before returning to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BondrewdMod.States
{
    public class BlessingOfTheAbyss : BaseSkillState
    {
        private const float BaseDuration = 0.5f;
        private float _duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Higher attack speed shortens the state: at an attack speed of 2, the 0.5 s base
            // becomes 0.25 s.
            _duration = BaseDuration / attackSpeedStat;
            RoR2.Util.PlaySound("Play_voidman_R_activate", gameObject);

            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayRandomVoice(gameObject, 0.9f, 3f, true,
                    "voice_body_of_yours.mp3",
                    "you-may-be-much-more-like-us.mp3",
                    "voice_aubade.mp3");
            }

            BondrewdBoneSync sync = GetModelTransform()?.GetComponentInChildren<BondrewdBoneSync>();
            // The pose is held for the same scaled duration, and nothing happens if no
            // BondrewdBoneSync is found under the model.
            sync?.SetPose(BondrewdPose.Blessing, _duration);

            if (BondrewdVfx.AbyssExplosion != null)
            {
                EffectManager.SpawnEffect(BondrewdVfx.AbyssExplosion, new EffectData
                {
                    origin = transform.position,
                    scale = 16f
                }, false);
            }

            // Only the authority copy of the state fires the blast, so other copies of this state
            // do not fire it again.
            if (isAuthority)
            {
                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = transform.position,
                    radius = 16f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = 5f * damageStat,
                    baseForce = 1200f,
                    crit = RollCrit(),
                    procCoefficient = 1f
                }.Fire();
            }

            if (NetworkServer.active)
            {
                gameObject.GetComponent<BondrewdController>()?.ActivateZoaholic(transform.position, 30f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, which keeps the exit on one side.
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
