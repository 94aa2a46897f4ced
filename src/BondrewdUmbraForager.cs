/*
 * Lets an AI-controlled Umbra fetch item pickups near its owner and hand them to the owner. It
 * runs only on the server. Each fixed update, the component either keeps chasing its claimed
 * pickup or, every 0.25 seconds while idle, picks the nearest eligible pickup near both itself and
 * the owner. Chasing works by pointing the BaseAI's custom target and goal at the pickup. On
 * arrival, the item goes to the owner through GenericPickupController.AttemptGrant, called by
 * reflection, or through fallbacks, and the Umbra inventories are then resynced. A static claim
 * table shared by all foragers keeps two Umbras from chasing the same pickup. A per-instance
 * ignore list keeps a pickup out of the scan for 10 seconds after a chase is abandoned.
 * ForceTargetPickup lets a caller command a specific pickup from a longer range.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using BondrewdMod.States;
using static BondrewdMod.BondrewdConfig;

namespace BondrewdMod
{
    /// <summary>
    /// AI 소환 Umbra가 소유자 근처 아이템 드랍품을 자동으로 습득한다.
    /// 타겟 아이템은 <see cref="InstanceTracker"/>에서 선별하고, BaseAI customTarget·AttemptGrant로 줍는다.
    /// </summary>
    public sealed partial class BondrewdUmbraForager : MonoBehaviour
    {
        private const float ScanInterval = 0.25f;
        private const float PickupGrabRadius = 3.2f;
        private const float PostPickupPause = 0.65f;
        private const float MaxChaseDuration = 6.5f;
        private const float UnreachableAbortDelay = 1.6f;

        /// <summary>
        /// Reflection handles for non-public pickup and AI-target members. Any of them can be null
        /// if the member is not found, so every use checks for null first.
        /// </summary>
        private static readonly FieldInfo ConsumedField =
            typeof(GenericPickupController).GetField("consumed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo WaitStartField =
            typeof(GenericPickupController).GetField("waitStartTime", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly MethodInfo AttemptGrantMethod =
            typeof(GenericPickupController).GetMethod("AttemptGrant", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new[] { typeof(CharacterBody) }, null);
        private static readonly FieldInfo TargetLastPosField =
            typeof(BaseAI.Target).GetField("lastKnownBullseyePosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo TargetLastTimeField =
            typeof(BaseAI.Target).GetField("lastKnownBullseyePositionTime", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Shared by all foragers and maps each pickup to the forager currently chasing it. Entries
        /// are added when a pickup is acquired and removed in ReleaseClaim, but only by the forager
        /// that owns the entry.
        /// </summary>
        private static readonly Dictionary<GenericPickupController, BondrewdUmbraForager> ActiveClaims =
            new Dictionary<GenericPickupController, BondrewdUmbraForager>();

        /// <summary>
        /// Maps each abandoned pickup to the Time.time until which the scan skips it.
        /// </summary>
        private readonly Dictionary<GenericPickupController, float> _ignoredUntil =
            new Dictionary<GenericPickupController, float>();

        private CharacterMaster _master;
        private BaseAI _baseAi;
        private MinionOwnership _ownership;
        private GenericPickupController _targetPickup;
        private float _scanTimer;
        private float _pickupCooldown;
        private float _claimElapsed;
        private float _unreachableTimer;
        /// <summary>
        /// Extra range granted by a forced command beyond UmbraPickupRange. ReleaseClaim resets it
        /// to zero.
        /// </summary>
        private float _forcedRangeBonus;

        /// <summary>
        /// True only when nothing is being chased and the post-pickup pause has run out.
        /// </summary>
        public bool IsIdleForForage => _targetPickup == null && _pickupCooldown <= 0f;

        /// <summary>Beacon으로 찍은 픽업을 Umbra가 줍도록 강제한다.</summary>
        public bool ForceTargetPickup(GenericPickupController gpc, float maxCmdRange = 85f)
        {
            // ignoreWait is true so that a freshly dropped pickup can be commanded before its drop
            // wait has ended.
            if (!NetworkServer.active || _master == null || _baseAi == null || gpc == null || !IsEligibleItemPickup(gpc, ignoreWait: true))
                return false;

            CharacterBody umbraBody = _master.GetBody();
            CharacterBody ownerBody = _ownership != null && _ownership.ownerMaster != null ? _ownership.ownerMaster.GetBody() : null;
            if (umbraBody == null || ownerBody == null)
                return false;

            Vector3 pickupPos = gpc.transform.position;
            // The command range is measured from the Umbra's feet, not from the owner.
            if (Vector3.Distance(umbraBody.footPosition, pickupPos) > maxCmdRange)
                return false;

            // A command overrides any earlier abandonment of this pickup.
            _ignoredUntil.Remove(gpc);

            // A different forager holding the claim releases it first, so its chase stops. This
            // forager then drops its own current target.
            if (ActiveClaims.TryGetValue(gpc, out BondrewdUmbraForager previous) && previous != null && !ReferenceEquals(previous, this))
                previous.ReleaseClaim();
            ReleaseClaim();

            _pickupCooldown = 0f;
            // ReleaseClaim has just reset the bonus, so it must be set afterwards. For example,
            // with an 85 command range and a pickup range of 40, the bonus is 45 and the effective
            // range becomes 85.
            _forcedRangeBonus = Mathf.Max(0f, maxCmdRange - UmbraPickupRange);
            _targetPickup = gpc;
            _claimElapsed = 0f;
            _unreachableTimer = 0f;
            ActiveClaims[gpc] = this;
            SyncCustomTarget(gpc);
            return true;
        }

        private void Awake()
        {
            _master = GetComponent<CharacterMaster>();
            _baseAi = GetComponent<BaseAI>();
            _ownership = GetComponent<MinionOwnership>();
        }

        private void FixedUpdate()
        {
            // The forager does nothing on clients or without its master and AI components.
            if (!NetworkServer.active || _master == null || _baseAi == null)
                return;

            if (_pickupCooldown > 0f)
                _pickupCooldown = Mathf.Max(0f, _pickupCooldown - Time.fixedDeltaTime);

            CharacterBody umbraBody = _master.GetBody();
            CharacterMaster ownerMaster = _ownership ? _ownership.ownerMaster : null;
            CharacterBody ownerBody = ownerMaster != null ? ownerMaster.GetBody() : null;

            // When the feature is off, or the Umbra or owner is dead or missing, any claim is
            // dropped on every tick.
            if (!UmbraAutoPickupItems
                || umbraBody == null
                || umbraBody.healthComponent == null
                || !umbraBody.healthComponent.alive
                || ownerBody == null
                || ownerBody.healthComponent == null
                || !ownerBody.healthComponent.alive
                || ownerMaster.inventory == null)
            {
                ReleaseClaim();
                return;
            }

            // This range also scales the abort distances below and the scan radius.
            float range = UmbraPickupRange + _forcedRangeBonus;

            if (_targetPickup != null)
            {
                // The chase is dropped if the pickup becomes ineligible, or drifts too far from
                // the Umbra or the owner. With a range of 40, it is dropped past 48 units from the
                // Umbra or 62 from the owner. A forced claim keeps skipping the drop wait only
                // while its range bonus is positive.
                if (!IsEligibleItemPickup(_targetPickup, ignoreWait: _forcedRangeBonus > 0f)
                    || Vector3.Distance(umbraBody.footPosition, _targetPickup.transform.position) > range + 8f
                    || Vector3.Distance(ownerBody.footPosition, _targetPickup.transform.position) > range + 22f)
                {
                    ReleaseClaim();
                }
                else
                {
                    // The target is refreshed every tick so the AI keeps steering toward the
                    // pickup even if it moves.
                    SyncCustomTarget(_targetPickup);
                    Vector3 toPickup = _targetPickup.transform.position - umbraBody.corePosition;
                    // Reach is judged by horizontal distance from the body core, plus a separate
                    // vertical tolerance of 3.6.
                    float flatDistance = new Vector2(toPickup.x, toPickup.z).magnitude;
                    bool verticalOk = Mathf.Abs(toPickup.y) <= 3.6f;
                    // Pickups are not collected during the post-pickup pause.
                    if (flatDistance <= PickupGrabRadius && verticalOk && _pickupCooldown <= 0f)
                    {
                        CollectPickup(_targetPickup, umbraBody, ownerBody);
                        return;
                    }

                    _claimElapsed += Time.fixedDeltaTime;
                    // A pickup counts as unreachable only when it is more than 9 flat units away
                    // and the enabled navigation agent reports no path. The timer resets as soon
                    // as a path exists.
                    bool unreachable = flatDistance > 9f
                                       && _baseAi.broadNavigationAgent.enabled
                                       && !_baseAi.broadNavigationAgent.output.targetReachable;
                    _unreachableTimer = unreachable ? _unreachableTimer + Time.fixedDeltaTime : 0f;
                    // Either limit can end the chase: 6.5 seconds in total, or 1.6 seconds without
                    // a path. The pickup is then ignored for 10 seconds.
                    if (_claimElapsed > MaxChaseDuration || _unreachableTimer > UnreachableAbortDelay)
                    {
                        _ignoredUntil[_targetPickup] = Time.time + 10f;
                        ReleaseClaim();
                    }
                }
            }

            // This block also runs on the same tick an abandoned chase is released. The abandoned
            // pickup is already in the ignore list by then.
            if (_targetPickup == null && _pickupCooldown <= 0f)
            {
                _scanTimer -= Time.fixedDeltaTime;
                if (_scanTimer <= 0f)
                {
                    _scanTimer = ScanInterval;
                    PruneIgnoredPickups();
                    AcquireNearestPickup(umbraBody.footPosition, ownerBody.footPosition, range);
                }
            }
        }

        /// <summary>
        /// Writes the last-known position and time through reflection so the AI treats the target
        /// as freshly seen.
        /// </summary>
        private void SyncCustomTarget(GenericPickupController gpc)
        {
            if (_baseAi == null || gpc == null)
                return;

            Vector3 pos = gpc.transform.position;
            BaseAI.Target target = _baseAi.customTarget;
            if (target.gameObject != gpc.gameObject)
                target.gameObject = gpc.gameObject;
            TargetLastPosField?.SetValue(target, pos);
            TargetLastTimeField?.SetValue(target, Run.FixedTimeStamp.now);
            _baseAi.SetGoalPosition(pos);
        }

        /// <summary>
        /// Drops expired entries and entries for destroyed pickups. Keys are collected first
        /// because removing from a dictionary while enumerating it throws.
        /// </summary>
        private void PruneIgnoredPickups()
        {
            if (_ignoredUntil.Count == 0)
                return;

            float now = Time.time;
            List<GenericPickupController> stale = null;
            foreach (KeyValuePair<GenericPickupController, float> kvp in _ignoredUntil)
            {
                if (kvp.Key == null || kvp.Value <= now)
                {
                    stale ??= new List<GenericPickupController>();
                    stale.Add(kvp.Key);
                }
            }

            if (stale == null)
                return;
            for (int i = 0; i < stale.Count; i++)
                _ignoredUntil.Remove(stale[i]);
        }

        /// <summary>
        /// A scan over all tracked pickups that keeps the nearest candidate within maxRange of the
        /// Umbra.
        /// </summary>
        private void AcquireNearestPickup(Vector3 umbraPos, Vector3 ownerPos, float maxRange)
        {
            var instances = InstanceTracker.GetInstancesList<GenericPickupController>();
            if (instances == null || instances.Count == 0)
                return;

            GenericPickupController best = null;
            // Starting at maxRange squared means only candidates inside the range can win. Squared
            // distances avoid square roots.
            float bestDistSq = maxRange * maxRange;
            // The owner limit is 18 units wider than the Umbra's range. With a range of 40, a
            // pickup must be within 58 of the owner.
            float ownerRangeSq = (maxRange + 18f) * (maxRange + 18f);
            for (int i = 0; i < instances.Count; i++)
            {
                GenericPickupController candidate = instances[i];
                if (!IsEligibleItemPickup(candidate))
                    continue;

                if (_ignoredUntil.TryGetValue(candidate, out float ignoredUntil) && Time.time < ignoredUntil)
                    continue;

                // A pickup is skipped only when another enabled forager still targets it. A
                // leftover claim from a disabled or retargeted forager does not block it.
                if (ActiveClaims.TryGetValue(candidate, out BondrewdUmbraForager owner)
                    && owner != null && owner != this && owner.isActiveAndEnabled && owner._targetPickup == candidate)
                {
                    continue;
                }

                Vector3 pos = candidate.transform.position;
                float ownerDistSq = (pos - ownerPos).sqrMagnitude;
                if (ownerDistSq > ownerRangeSq)
                    continue;

                float distSq = (pos - umbraPos).sqrMagnitude;
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    best = candidate;
                }
            }

            if (best != null)
            {
                _targetPickup = best;
                _claimElapsed = 0f;
                _unreachableTimer = 0f;
                // Claims the winner and restarts both chase timers.
                ActiveClaims[best] = this;
                SyncCustomTarget(best);
            }
        }

        private void CollectPickup(GenericPickupController gpc, CharacterBody umbraBody, CharacterBody ownerBody)
        {
            Vector3 pos = gpc.transform.position;
            // The claim is released before granting, so it is freed even if the grant fails. The
            // pause then starts.
            ReleaseClaim();
            _pickupCooldown = PostPickupPause;

            // Eligibility is rechecked here without skipping the drop wait.
            if (!IsEligibleItemPickup(gpc, ignoreWait: false))
                return;

            if (BondrewdVfx.VoidImpact)
                EffectManager.SpawnEffect(BondrewdVfx.VoidImpact, new EffectData { origin = pos, scale = 1.6f }, transmit: true);

            bool granted = false;
            if (AttemptGrantMethod != null)
            {
                try
                {
                    // The item is granted to the owner's body, not to the Umbra. Any exception is
                    // logged, and the fallbacks below are used instead.
                    AttemptGrantMethod.Invoke(gpc, new object[] { ownerBody });
                    granted = true;
                }
                catch (System.Exception e)
                {
                    BondrewdPlugin.Log?.LogWarning($"Umbra AttemptGrant failed, using fallback: {e.Message}");
                }
            }

            if (!granted)
            {
                // The first fallback simulates the owner interacting with the pickup. The second
                // gives one permanent item directly to the owner's inventory and destroys the
                // pickup.
                Interactor interactor = ownerBody.GetComponent<Interactor>();
                if (interactor != null)
                {
                    gpc.OnInteractionBegin(interactor);
                }
                else
                {
                    PickupDef def = PickupCatalog.GetPickupDef(gpc.pickup.pickupIndex);
                    if (def != null && def.itemIndex != ItemIndex.None && ownerBody.master?.inventory != null)
                    {
                        ownerBody.master.inventory.GiveItemPermanent(def.itemIndex, 1);
                        Destroy(gpc.gameObject);
                    }
                }
            }

            // The owner's inventory may have changed, so the Umbra inventories are resynced.
            ownerBody.GetComponent<BondrewdController>()?.SyncAllUmbraInventories();
        }

        /// <summary>
        /// The checks run in order: active component, not consumed, drop wait plus a 0.35-second
        /// margin unless skipped, and not a choice picker. Coin pickups are accepted at that point.
        /// Anything else must be a non-lunar, pure item pickup whose tier passes the allowed and
        /// restricted checks on both the pickup and item definitions, and whose item is not hidden.
        /// </summary>
        internal static bool IsEligibleItemPickup(GenericPickupController gpc, bool ignoreWait = false)
        {
            if (gpc == null || !gpc.enabled || gpc.gameObject == null || !gpc.gameObject.activeInHierarchy)
                return false;
            if (ConsumedField != null && ConsumedField.GetValue(gpc) is bool consumed && consumed)
                return false;
            if (!ignoreWait && WaitStartField != null && WaitStartField.GetValue(gpc) is Run.FixedTimeStamp waitStart
                && waitStart.timeSince < gpc.waitDuration + 0.35f)
                return false;
            if (gpc.gameObject.GetComponent<PickupPickerController>() != null)
                return false;

            PickupDef def = PickupCatalog.GetPickupDef(gpc.pickup.pickupIndex);
            if (def == null)
                return false;
            // Coins are accepted before any of the item checks.
            if (def.coinValue > 0u)
                return true;
            if (def.isLunar)
                return false;
            if (def.itemIndex == ItemIndex.None
                || def.equipmentIndex != EquipmentIndex.None
                || def.artifactIndex != ArtifactIndex.None)
            {
                return false;
            }

            if (!IsAllowedTier(def.itemTier))
                return false;

            ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
            if (item == null || item.hidden || !IsAllowedTier(item.tier) || IsRestrictedPickupItem(item))
                return false;

            return true;
        }

        /// <summary>
        /// Lunar and void items are never foraged.
        /// </summary>
        private static bool IsRestrictedPickupItem(ItemDef item)
        {
            return item.tier == ItemTier.Lunar
                || item.tier == ItemTier.VoidTier1
                || item.tier == ItemTier.VoidTier2
                || item.tier == ItemTier.VoidTier3
                || item.tier == ItemTier.VoidBoss;
        }

        private static bool IsAllowedTier(ItemTier tier)
        {
            // AssignedAtRuntime is accepted alongside the standard white, green, red and boss
            // tiers.
            return tier == ItemTier.Tier1
                || tier == ItemTier.Tier2
                || tier == ItemTier.Tier3
                || tier == ItemTier.Boss
                || tier == ItemTier.AssignedAtRuntime;
        }

        private void ReleaseClaim()
        {
            // ReferenceEquals is used so that a pickup Unity already destroyed still has its claim
            // entry removed and the field cleared.
            if (!ReferenceEquals(_targetPickup, null))
            {
                // Only remove the claim if it is still ours: another Umbra may have taken
                // it over while this one was still walking, and its claim must survive.
                if (ActiveClaims.TryGetValue(_targetPickup, out BondrewdUmbraForager owner) && ReferenceEquals(owner, this))
                    ActiveClaims.Remove(_targetPickup);
                _targetPickup = null;
            }

            _claimElapsed = 0f;
            _unreachableTimer = 0f;
            _forcedRangeBonus = 0f;

            if (_baseAi != null)
            {
                // Clears the AI's custom target so it stops steering toward the released pickup.
                _baseAi.customTarget.gameObject = null;
                TargetLastPosField?.SetValue(_baseAi.customTarget, null);
            }
        }

        private void OnDisable()
        {
            // Releasing on disable and on destroy keeps the shared claim table from holding claims
            // for inactive foragers.
            ReleaseClaim();
        }

        private void OnDestroy()
        {
            ReleaseClaim();
        }
    }
}
