/*
 * Fires a burst of chained beams that hops from enemy to enemy near the aimed point, or bounces
 * off walls when no enemies are near it. OnEnter resolves the aim point, decides the mode and beam
 * count, and fires the first beam. FixedUpdate then spaces the rest across the first 65% of the
 * skill's duration. Each beam step reads and updates shared state: the current origin
 * (_currentPos), the last health component hit, and the fired count. A step can end the burst
 * early by setting _beamsFired to _totalBeams. Only the authority instance fires beams; other
 * instances play the sound, pose and visor flash.
 */
using EntityStates;
using UnityEngine;
using RoR2;
using RoR2.Navigation;
using System.Collections.Generic;

namespace BondrewdMod.States
{
    public class Gangway : BaseSkillState
    {
        private const float BaseDuration = 0.5f;
        private float _duration;
        private float _fireInterval;
        private float _fireStopwatch;
        private int _totalBeams;
        private int _beamsFired;
        private bool _hasInitialEnemies;
        private Vector3 _currentPos;
        private Vector3 _initialAimPoint;
        private Vector3 _emptyDir;
        private HealthComponent _lastHitHc;
        private float _perBeamDamage;

        public override void OnEnter()
        {
            base.OnEnter();
            var bc = gameObject.GetComponent<BondrewdController>();
            bool blessed = BondrewdVoiceGate.IsBlessed(characterBody, bc);
            // Both the skill length and, through it, the beam spacing shrink with attack speed.
            _duration = BaseDuration / attackSpeedStat;
            _perBeamDamage = (blessed ? 1.05f : 0.9f) * damageStat;
            // Overwrites the field's 90 default for this use.
            _searchRadius = BondrewdSynergies.GetGangwaySearchRadius(characterBody);

            var aimRay = GetAimRay();
            Util.PlaySound("Play_voidman_m2_shoot_fullCharge", gameObject);
            if (BondrewdVoiceGate.CanSpeak(isAuthority, gameObject))
            {
                BondrewdAudio.PlayRandomVoice(gameObject, 0.86f, 3.5f, false, new[] { "voice_gangway.mp3" });
            }

            var bs = GetModelTransform()?.GetComponentInChildren<BondrewdBoneSync>();
            // The pose lasts at least 0.65 s even when attack speed makes the skill shorter.
            bs?.SetPose(BondrewdPose.Gangway, Mathf.Max(0.65f, _duration));
            BondrewdVfx.SpawnVisorFlash(bs?.HeadTransform, new Color(0.86f, 0.28f, 1f), 6.5f, 0.45f);

            // Non-authority instances stop here with _totalBeams left at 0, so FixedUpdate never
            // fires beams for them.
            if (!isAuthority) return;

            // Beams start from the head bone when it exists, otherwise from the aim origin.
            Vector3 head = bs?.HeadTransform != null ? bs.HeadTransform.position : aimRay.origin;
            PrimaryAimResult primaryAim = FindPrimaryAimPoint(aimRay);
            Vector3 actualAimDir = (primaryAim.Point - head).normalized;

            if (bc != null && primaryAim.LockedBodyObject != null)
            {
                bc.FocusUmbrasOnTarget(primaryAim.LockedBodyObject);
            }

            var initialTargets = FindEnemiesNear(primaryAim.Point, _searchRadius);
            // With no enemy near the aim point, the skill switches to 4 wall-bouncing beams
            // starting at the head along the aim direction.
            if (initialTargets.Count == 0)
            {
                _hasInitialEnemies = false;
                _totalBeams = 4;
                _currentPos = head;
                _emptyDir = actualAimDir;
            }
            else
            {
                _hasInitialEnemies = true;
                _totalBeams = (blessed ? 14 : 10) + BondrewdSynergies.GetGangwayExtraBeams(characterBody);
                _initialAimPoint = primaryAim.Point;
                _currentPos = head;

                // When no body was locked, an opening segment is drawn from the head to the aimed
                // point, and the chain starts there instead of at the head. A world hit is nudged
                // 0.25 off the surface along its normal.
                if (!primaryAim.HasLockedEnemy)
                {
                    Vector3 impactPoint = primaryAim.HitWorld ? primaryAim.Point + primaryAim.Normal * 0.25f : primaryAim.Point;
                    SpawnGangwaySegment(head, impactPoint, 0.22f, 0.28f);
                    if (BondrewdVfx.VoidImpact != null)
                    {
                        EffectManager.SpawnEffect(BondrewdVfx.VoidImpact, new EffectData { origin = impactPoint, scale = 1.1f }, true);
                    }
                    _currentPos = impactPoint;
                }
            }

            // Example: attack speed 1 with 10 beams gives a duration of 0.5 s, a 0.325 s window
            // and a 0.0325 s interval. The first beam fires at once below, so the rest finish
            // within the window.
            float burstWindow = _duration * 0.65f;
            _fireInterval = burstWindow / Mathf.Max(1, _totalBeams);
            _beamsFired = 0;
            _fireStopwatch = 0f;

            FireNextBeamStep();
        }

        private struct PrimaryAimResult
        {
            public Vector3 Point;
            public Vector3 Normal;
            public bool HasLockedEnemy;
            public bool HitWorld;
            public GameObject LockedBodyObject;
        }

        /// <summary>
        /// Tries, in order, an auto-aim enemy near the ray, then a raycast against world and
        /// hurtboxes, then a point 60 units along the ray. Only a world hit reports a real surface
        /// normal; the other cases use the reversed aim direction.
        /// </summary>
        private PrimaryAimResult FindPrimaryAimPoint(Ray aimRay, float maxDistance = 120f)
        {
            var enemyHit = BondrewdVfx.GetAutoAimTarget(aimRay, GetTeam(), maxDistance, 25f);
            if (enemyHit != null)
            {
                return new PrimaryAimResult
                {
                    Point = enemyHit.transform.position,
                    Normal = -aimRay.direction,
                    HasLockedEnemy = true,
                    HitWorld = false,
                    LockedBodyObject = enemyHit.healthComponent != null ? enemyHit.healthComponent.gameObject : null
                };
            }

            if (Physics.Raycast(aimRay.origin, aimRay.direction, out var hit, maxDistance, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                var bodyHurtBox = hit.collider.GetComponent<HurtBox>();
                // Any hurtbox struck by the ray counts as a lock, whatever its team.
                return new PrimaryAimResult
                {
                    Point = hit.point,
                    Normal = hit.normal,
                    HasLockedEnemy = bodyHurtBox != null,
                    HitWorld = bodyHurtBox == null,
                    LockedBodyObject = (bodyHurtBox != null && bodyHurtBox.healthComponent != null) ? bodyHurtBox.healthComponent.gameObject : null
                };
            }

            return new PrimaryAimResult
            {
                Point = aimRay.origin + aimRay.direction * 60f,
                Normal = -aimRay.direction,
                HasLockedEnemy = false,
                HitWorld = false,
                LockedBodyObject = null
            };
        }

        private void FireNextBeamStep()
        {
            // Guards against calls after the burst has ended.
            if (_beamsFired >= _totalBeams) return;

            if (!_hasInitialEnemies)
            {
                FireEmptyBounceStep();
                return;
            }

            int currentStep = _beamsFired;
            // The first beam looks around the aim point, so a locked enemy is hit first.
            var remaining = FindEnemiesNear(currentStep == 0 ? _initialAimPoint : _currentPos, _searchRadius);
            // If nothing is in sight of the current spot, the search falls back to the original
            // aim area before giving up.
            if (remaining.Count == 0 && currentStep > 0)
            {
                remaining = FindEnemiesNear(_initialAimPoint, _searchRadius);
            }

            // With no enemies left anywhere, the burst ends early by marking every beam as fired.
            if (remaining.Count == 0)
            {
                _beamsFired = _totalBeams;
                return;
            }

            HurtBox target = null;
            // The list is sorted by distance, so this picks the nearest enemy that was not hit by
            // the previous beam.
            for (int j = 0; j < remaining.Count; j++)
            {
                if (remaining[j].healthComponent != _lastHitHc)
                {
                    target = remaining[j];
                    break;
                }
            }
            // When the only enemy left is the last one hit, it is struck again. After the first
            // step the beam first detours to a nearby surface, so the repeat starts from a new
            // position.
            bool isSameTargetRepeat = (target == null);
            if (target == null) target = remaining[0];
            Vector3 targetPos = target.transform.position;

            Vector3 shootFrom = _currentPos;

            if (currentStep > 0 && isSameTargetRepeat)
            {
                Vector3 bounceAnchor = FindVariedBounceAnchor(_currentPos, targetPos, currentStep);
                SpawnGangwaySegment(_currentPos, bounceAnchor, 0.19f, 0.24f);
                if (BondrewdVfx.VoidImpact != null)
                {
                    EffectManager.SpawnEffect(BondrewdVfx.VoidImpact, new EffectData { origin = bounceAnchor, scale = 0.9f }, true);
                }
                shootFrom = bounceAnchor;
            }

            Vector3 dirVec = targetPos - shootFrom;
            // Max(1, …) avoids dividing by zero when the target sits at the shot origin. The extra
            // 4 units on maxDistance let the bullet reach past the hurtbox's centre.
            float finalLength = Mathf.Max(1f, dirVec.magnitude);
            Vector3 shootDir = dirVec / finalLength;

            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = shootFrom,
                aimVector = shootDir,
                minSpread = 0f,
                maxSpread = 0f,
                damage = _perBeamDamage,
                damageType = DamageType.Generic | DamageTypeCombo.GenericSecondary,
                force = 140f,
                isCrit = RollCrit(),
                procCoefficient = 0.35f,
                maxDistance = finalLength + 4f,
                radius = 1f,
                falloffModel = BulletAttack.FalloffModel.None,
                stopperMask = LayerIndex.world.mask,
                tracerEffectPrefab = BondrewdVfx.GangwayTracer,
                hitEffectPrefab = BondrewdVfx.VoidImpact
            }.Fire();
            
            SpawnGangwaySegment(shootFrom, targetPos, 0.24f, 0.24f);

            _lastHitHc = target.healthComponent;
            // The next beam's search and origin start from this target, which makes the beams hop
            // from enemy to enemy.
            _currentPos = targetPos;
            _beamsFired++;
        }

        /// <summary>
        /// One step of the no-enemy mode: shoot along the current direction, then move to the wall
        /// hit and reflect off it.
        /// </summary>
        private void FireEmptyBounceStep()
        {
            int currentStep = _beamsFired;

            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = _currentPos,
                aimVector = _emptyDir,
                minSpread = 0f,
                maxSpread = 0f,
                damage = currentStep == 0 ? _perBeamDamage : 0f,
                damageType = DamageType.Generic | DamageTypeCombo.GenericSecondary,
                force = 140f,
                isCrit = RollCrit(),
                procCoefficient = 0.35f,
                maxDistance = 90f,
                radius = 1f,
                falloffModel = BulletAttack.FalloffModel.None,
                stopperMask = LayerIndex.world.mask,
                tracerEffectPrefab = BondrewdVfx.GangwayTracer,
                hitEffectPrefab = BondrewdVfx.VoidImpact
            }.Fire();

            if (Physics.Raycast(_currentPos, _emptyDir, out var wallHit, 90f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                SpawnGangwaySegment(_currentPos, wallHit.point, 0.22f, 0.22f);
                // The new origin sits 0.2 off the wall so the next raycast does not start inside
                // it, and the direction is mirrored about the surface normal.
                _currentPos = wallHit.point + wallHit.normal * 0.2f;
                _emptyDir = Vector3.Reflect(_emptyDir, wallHit.normal).normalized;
                _beamsFired++;
            }
            else
            {
                // With no wall within 90 units, a final 60-unit segment is drawn and the burst
                // ends.
                SpawnGangwaySegment(_currentPos, _currentPos + _emptyDir * 60f, 0.2f, 0.2f);
                _beamsFired = _totalBeams;
            }
        }

        /// <summary>
        /// Every segment is drawn locally and also broadcast through BondrewdNetwork, with the same
        /// colours and sizes for both.
        /// </summary>
        private void SpawnGangwaySegment(Vector3 start, Vector3 end, float width, float duration)
        {
            var gangwayCore = new Color(0.95f, 0.6f, 1f, 0.95f);
            var gangwayHalo = new Color(0.65f, 0.15f, 1f, 0.85f);
            BondrewdVfx.SpawnTendrilStrand(start, end, gangwayCore, gangwayHalo, width, duration, 0f, 0f);
            BondrewdNetwork.BroadcastVisualSeg(gameObject, start, end, gangwayCore, gangwayHalo, width, duration, 0f, 0f);
        }

        private float _searchRadius = 90f;

        /// <summary>
        /// Returns living enemies in line of sight within radius, nearest first, with one hurtbox
        /// per health component. Because the list is already sorted, the kept hurtbox is the
        /// nearest one for each entity. A 180° angle filter accepts every direction, so
        /// searchDirection does not matter. The origin is raised 0.25 so the sight checks do not
        /// start at floor level.
        /// </summary>
        private List<HurtBox> FindEnemiesNear(Vector3 origin, float radius)
        {
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = true,
                searchOrigin = origin + Vector3.up * 0.25f,
                searchDirection = Vector3.forward,
                maxDistanceFilter = radius,
                maxAngleFilter = 180f,
                sortMode = BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();
            
            var hits = new List<HurtBox>();
            var seenHc = new HashSet<HealthComponent>();

            foreach (var hb in search.GetResults())
            {
                if (hb != null && hb.healthComponent != null && hb.healthComponent.alive && seenHc.Add(hb.healthComponent))
                {
                    hits.Add(hb);
                }
            }
            return hits;
        }

        /// <summary>
        /// Tries up to 6 directions out of the target. Yaw steps by 137.5° per seed plus 60° per
        /// attempt, and pitch cycles through −15, −35 and −55, which are upward-tilted in Unity's
        /// Euler convention. Example: seed 2, attempt 0 gives yaw 275 and pitch −55. The first
        /// world hit within 45 units, offset 0.25 off the surface, becomes the anchor.
        /// </summary>
        private static Vector3 FindVariedBounceAnchor(Vector3 fromPos, Vector3 targetPos, int seed)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float yaw = ((seed * 137.5f + attempt * 60f) % 360f);
                float pitch = -15f - ((seed + attempt) % 3 * 20f); 
                Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
                Vector3 localDir = rot * Vector3.forward;

                // Starting 0.4 out from the target's position keeps the ray from beginning at its
                // centre point.
                Vector3 castOrigin = targetPos + localDir * 0.4f;
                if (Physics.Raycast(castOrigin, localDir, out var hit, 45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    return hit.point + hit.normal * 0.25f;
                }
            }

            // If no surface is found, the anchor falls back to a point 9 units out along a −25°
            // pitch at the seed's base yaw.
            float fallbackYaw = (seed * 137.5f % 360f);
            Quaternion fallbackRot = Quaternion.Euler(-25f, fallbackYaw, 0f);
            Vector3 fallbackDir = (fallbackRot * Vector3.forward).normalized;
            return targetPos + fallbackDir * 9f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            if (_beamsFired < _totalBeams)
            {
                _fireStopwatch += GetDeltaTime();
                // A while loop, not an if, so several beams can fire in one tick when the interval
                // is shorter than the fixed timestep. Subtracting the interval keeps the leftover
                // time for the next beam.
                while (_beamsFired < _totalBeams && _fireStopwatch >= _fireInterval)
                {
                    _fireStopwatch -= _fireInterval;
                    FireNextBeamStep();
                }
            }
            // The state ends only once the full duration has passed and the burst is finished,
            // whether every beam fired or the burst was cut short.
            if (fixedAge >= _duration && _beamsFired >= _totalBeams)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
