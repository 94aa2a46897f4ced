/*
 * Runs the Sparagmos attack. OnEnter picks blessed or normal timing and sets the Sparagmos pose.
 * If that pose is already active it fires at once; otherwise it waits through a short wind-up lit
 * by a flash at the elbow. Fire is guarded by _hasFired, so it runs at most once, whether it is
 * called from OnEnter, FixedUpdate or OnExit. Every instance draws the beam, threads and burst,
 * but only the authority deals damage: a BulletAttack along the camera ray and, when blessed and
 * something was hit, a BlastAttack at the impact point.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace BondrewdMod.States
{
    // ═══════════════════════════════════════════════════════════════════
    //  SPARAGMOS — instant beam from the elbow, piercing enemies and
    //  stopping at world geometry within range.
    //
    //  Blessed form: shorter duration, higher damage; a short blast at
    //  the impact point.
    // ═══════════════════════════════════════════════════════════════════

    public class Sparagmos : BaseSkillState
    {
        public const float DamageCoefficient        = 2.2f;
        public const float BlessedDamageCoefficient = 2.8f;
        public const float BlessedBlastCoefficient  = 1.2f;
        public const float BlessedBlastRadius       = 4.5f;
        public const float MaxRange = 100f;

        const float BaseDuration = 0.36f;
        const float BlessedBaseDuration = 0.28f;
        const float RaiseTime = 0.08f;   // flash wind-up at the elbow
        const float PoseLinger = 0.3f;

        float _duration;
        float _fireTime;
        bool _hasFired;
        bool _blessed;
        BondrewdBoneSync _sync;

        public override void OnEnter()
        {
            base.OnEnter();
            BondrewdController ctrl = gameObject.GetComponent<BondrewdController>();
            _blessed = BondrewdVoiceGate.IsBlessed(characterBody, ctrl);
            _duration = (_blessed ? BlessedBaseDuration : BaseDuration) / attackSpeedStat;
            _sync = GetModelTransform()?.GetComponentInChildren<BondrewdBoneSync>();
            bool posed = _sync != null && _sync.IsPoseActive(BondrewdPose.Sparagmos);
            // The wind-up is RaiseTime divided by attack speed, capped at half the duration;
            // unblessed at attack speed 1 it is min(0.08, 0.18) = 0.08 s. With these constants the
            // cap never applies, because 0.08 is below both 0.14 and 0.18.
            _fireTime = posed ? 0f : Mathf.Min(RaiseTime / attackSpeedStat, _duration * 0.5f);
            // The pose lingers for PoseLinger past the state, so a follow-up cast finds it still
            // active and skips the wind-up.
            _sync?.SetPose(BondrewdPose.Sparagmos, _duration + PoseLinger, _sync.NextVariant());

            if (_fireTime > 0f)
            {
                // The flash lasts 0.05 s longer than the wind-up, so it is still lit when the beam
                // fires.
                BondrewdVfx.SpawnLightFlash(ElbowPosition(),
                    BondrewdVfx.SparagmosHalo, 1.8f, 2.5f, _fireTime + 0.05f);
            }
            else Fire(); // already posed: fire immediately
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // This check runs on every instance, not only the authority, so non-authority copies
            // also show the beam; Fire itself limits damage to the authority.
            if (!_hasFired && fixedAge >= _fireTime) Fire();
            if (isAuthority && fixedAge >= _duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Never leave a raise unfired.
            if (!_hasFired && healthComponent != null && healthComponent.alive) Fire();
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.Skill;

        // ───────────────────────────────────────────────────────────

        Vector3 ElbowPosition()
        {
            Transform elbow = _sync?.RightElbowTransform;
            if (elbow != null) return elbow.position;
            // Without an elbow bone, the beam starts 1.45 up, 0.25 right and 0.3 forward of the
            // root transform.
            return transform.position + Vector3.up * 1.45f + transform.right * 0.25f
                                      + transform.forward * 0.3f;
        }

        void Fire()
        {
            if (_hasFired) return;
            _hasFired = true;

            Ray aim = GetAimRay();
            float range = BondrewdSynergies.GetSparagmosRange(characterBody, MaxRange);
            // Auto-acquire a lockable target near the crosshair; else camera aim.
            Vector3 dir = BondrewdVfx.GetAutoAimDirection(aim, GetTeam(), range, 25f);
            Vector3 origin = ElbowPosition();

            Util.PlaySound("Play_railgunner_m2_alt_fire", gameObject);
            if (_blessed) Util.PlaySound("Play_voidman_m1_shoot", gameObject);
            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayCombatQuip(gameObject, 0.8f,
                    "voice_sparagmos.mp3", "voice_light_essential.mp3");
            }

            // VFX: beam runs to the first world hit up to the range cap.
            bool rayHit = Physics.Raycast(aim.origin, dir, out RaycastHit wallHit, range,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float rayDistance = rayHit ? wallHit.distance : range;
            Vector3 rayEnd = aim.origin + dir * rayDistance;
            // The enemy scan stops at rayDistance, so an enemy behind the first wall is never
            // chosen as the impact.
            CharacterBody enemyBefore = FindFirstEnemy(aim.origin, dir,
                rayDistance, out Vector3 earlyImpact);
            // hasImpact is false only when neither an enemy nor a wall lies within range; in that
            // case the blessed burst and blast do not happen.
            bool hasImpact = enemyBefore != null || rayHit;
            Vector3 beamEnd = enemyBefore != null ? earlyImpact : rayEnd;
            BondrewdVfx.SpawnSparagmosBeam(origin, rayEnd, _blessed);

            if (enemyBefore != null)
            {
                int unravelStacks = BondrewdBuffs.Unraveled != null
                    ? enemyBefore.GetBuffCount(BondrewdBuffs.Unraveled) : 0;
                // Integer division: 7 Unraveled stacks on a blessed hit give 2 + 2 + 1 = 5
                // threads.
                int threads = 2 + unravelStacks / 3 + (_blessed ? 1 : 0);
                BondrewdVfx.SpawnUnravelThreads(earlyImpact, dir, threads);
            }

            if (_blessed && hasImpact) BondrewdVfx.SpawnSparagmosBurst(beamEnd);

            if (!isAuthority) return;

            // The bonus adds to the coefficient itself. Unblessed with a bonus of 0.4, the beam
            // deals 2.6 × damageStat; a blessed blast with the same bonus deals 1.2 + 0.2 = 1.4 ×.
            float bonus = BondrewdSynergies.GetSparagmosBonusCoefficient(characterBody);
            var combo = (DamageTypeCombo)DamageType.BypassArmor | DamageSource.Primary;

            // BulletAttack — hitscan, stopped only by world geometry.
            var beam = new BulletAttack
            {
                owner         = gameObject,
                weapon        = gameObject,
                origin        = aim.origin,
                aimVector     = dir,
                minSpread     = 0f,
                maxSpread     = 0f,
                damage        = ((_blessed ? BlessedDamageCoefficient
                                           : DamageCoefficient) + bonus) * damageStat,
                damageType    = combo,
                force         = 250f,
                isCrit        = RollCrit(),
                procCoefficient = 1f,
                maxDistance   = range,
                radius        = _blessed ? 2.2f : 1.5f,
                falloffModel  = BulletAttack.FalloffModel.None,
                stopperMask   = LayerIndex.world.mask,
                tracerEffectPrefab = null,
                hitEffectPrefab    = BondrewdVfx.SparagmosImpact ?? BondrewdVfx.HitSpark,
            };
            // The trace starts at the camera aim origin rather than the elbow, so hits follow the
            // crosshair while the drawn beam starts at the arm. Its radius is 2.2 when blessed and
            // 1.5 otherwise.
            beam.Fire();

            // Blessed detonation: short blast at the impact point.
            if (_blessed && hasImpact)
            {
                // The blast rolls its own crit, separate from the beam's, and uses half the proc
                // coefficient. SweetSpot falloff gives targets near the centre more damage.
                new BlastAttack
                {
                    attacker       = gameObject,
                    inflictor      = gameObject,
                    teamIndex      = GetTeam(),
                    position       = beamEnd,
                    radius         = BlessedBlastRadius + BondrewdSynergies.GetSparagmosBonusBlastRadius(characterBody),
                    falloffModel   = BlastAttack.FalloffModel.SweetSpot,
                    baseDamage     = (BlessedBlastCoefficient + bonus * 0.5f) * damageStat,
                    damageType     = combo,
                    crit           = RollCrit(),
                    procCoefficient = 0.5f,
                }.Fire();
            }
        }

        // Raycast scan for the first enemy hurtbox along the beam ray
        // (range capped by the caller); nearest surviving hit wins.
        static readonly RaycastHit[] HitBuffer = new RaycastHit[24];

        CharacterBody FindFirstEnemy(Vector3 origin, Vector3 dir,
            float maxDistance, out Vector3 point)
        {
            // When nothing qualifies, point stays at Vector3.zero; the caller reads it only when a
            // body is returned.
            point = default;
            // Trigger colliders are included, so hurtboxes set as triggers count. The shared
            // buffer holds at most 24 hits, and any further hits are dropped.
            int hitCount = Physics.RaycastNonAlloc(origin, dir, HitBuffer, maxDistance,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            TeamIndex team = GetTeam();
            float closest = float.MaxValue;
            CharacterBody target = null;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = HitBuffer[i];
                // RaycastNonAlloc results are not sorted, so the loop keeps the closest hit so
                // far. A zero distance marks a ray that starts inside a collider.
                if (hit.distance <= 0f || hit.distance >= closest) continue;
                HurtBox hb = hit.collider != null ? hit.collider.GetComponent<HurtBox>() : null;
                HealthComponent hc = hb != null ? hb.healthComponent : null;
                if (hc == null || !hc.alive || hc.body == null || hc.gameObject == gameObject) continue;
                if (hc.body.teamComponent != null && hc.body.teamComponent.teamIndex == team) continue;
                closest = hit.distance;
                target = hc.body;
                point = hit.point;
            }
            return target;
        }
    }
}
