/*
 * Runs on the server to keep two capped retinues of allied masters: hands summoned by
 * ActivateZoaholic and hands made by SpawnConvertedUmbraHand. Each list is stored oldest first,
 * and the oldest entry is evicted when a new one would pass the cap. Every physics tick,
 * FixedUpdate drops destroyed masters and then waits until there is a live stage and a living
 * owner body. It then runs any pending stage-arrival restore, mirrors the owner's skills and warps
 * far-off hands every 0.85 s, and drains each hand's health over its MaxDuration unless persistent
 * hands are configured. After that it pushes counts to the attached BondrewdController through
 * SyncFromSquad. A new stage is detected by Stage instance id when the owner body starts or a
 * controller attaches. The arrival restore then runs 0.25 s later, while TransitionGrace holds off
 * decay and the removal of bodiless hands.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BondrewdMod.States;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace BondrewdMod
{
    /// <summary>
    /// Server-side Umbra Hand retinue manager.
    /// Summoned and converted hands decay over time unless persistent hands are enabled.
    /// </summary>
    public sealed class BondrewdUmbraSquad : MonoBehaviour
    {
        /// <summary>
        /// Per-hand record. It is a class, so PruneList, RefreshDurationList and
        /// RestoreListOnNewStage change the entry inside the list in place.
        /// </summary>
        internal sealed class UmbraEntry
        {
            /// <summary>
            /// Unity's overloaded null check makes this read as null once the master object is
            /// destroyed, and RemoveDestroyedMasters depends on that.
            /// </summary>
            public CharacterMaster Master;
            /// <summary>
            /// Seconds a full-health hand takes to drain to zero. PruneList treats anything below 5
            /// as 5.
            /// </summary>
            public float MaxDuration;
            /// <summary>
            /// Seconds left during which PruneList applies no decay and keeps a master that has no
            /// body. It counts down only on ticks where the stage is active.
            /// </summary>
            public float TransitionGrace;
        }

        /// <summary>
        /// Looked up once by name through reflection. If the field is not found this is null, and
        /// the null-conditional write in TryReviveDeadAlliedBondrewd is skipped.
        /// </summary>
        private static readonly FieldInfo PreventRespawnUntilNextStageField =
            typeof(CharacterMaster).GetField(
                "preventRespawnUntilNextStageServer",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Summoned hands, oldest at index 0. ActivateZoaholic removes from the front when the cap
        /// is reached.
        /// </summary>
        private readonly List<UmbraEntry> _umbras = new List<UmbraEntry>();
        /// <summary>
        /// Converted hands, with the same oldest-first eviction in SpawnConvertedUmbraHand.
        /// </summary>
        private readonly List<UmbraEntry> _convertedUmbras = new List<UmbraEntry>();
        /// <summary>
        /// Maps each master to the Time.time before which CatchUpList will not warp it again.
        /// </summary>
        private readonly Dictionary<CharacterMaster, float> _warpCooldowns = new Dictionary<CharacterMaster, float>();
        private CharacterMaster _ownerMaster;
        private BondrewdController _controller;
        /// <summary>
        /// Starts at 0. Any stage whose instance id differs from the stored one is handled as a new
        /// arrival.
        /// </summary>
        private int _lastSyncedStageInstanceId;
        /// <summary>
        /// Set by CheckStageArrivalSchedule and cleared by FixedUpdate just before
        /// HandleStageArrival runs.
        /// </summary>
        private bool _pendingStageArrivalSync;
        private float _stageArrivalDelay;
        /// <summary>
        /// Starts at 0, so the first active server tick runs a catch-up pass at once, and later
        /// passes come every 0.85 s.
        /// </summary>
        private float _catchUpTimer;

        /// <summary>
        /// ActivateZoaholic adds one to this cap for every special-skill stock above the first.
        /// </summary>
        public const int BaseMaxSummonedUmbras = 5;
        public const int BaseMaxConvertedUmbras = 5;
        public int SummonedCount { get { return _umbras.Count; } }
        public int ConvertedCount { get { return _convertedUmbras.Count; } }
        /// <summary>
        /// Highest clamped combined-health fraction among living summoned hands, or 0 when there
        /// are none. Converted hands never add to it.
        /// </summary>
        public float MaxZoaholicRemaining { get; private set; }

        /// <summary>
        /// Counts entries, not living bodies, so a summoned hand whose body is dead but still
        /// inside its grace still counts.
        /// </summary>
        public bool HasActiveAnchor { get { return _umbras.Count > 0; } }
        public const int MaxConvertedUmbras = 5;

        /// <summary>
        /// The component sits on the owner's CharacterMaster. Subscribing to onBodyStart lets each
        /// new owner body, such as one spawned on a new stage, start the stage check.
        /// </summary>
        private void Awake()
        {
            _ownerMaster = GetComponent<CharacterMaster>();
            if (_ownerMaster != null)
                _ownerMaster.onBodyStart += OnOwnerBodyStart;
        }

        /// <summary>
        /// The handler is removed before DestroyAll so no stage check runs against a squad that is
        /// being torn down. DestroyAll still sends a final forced sync to any attached controller.
        /// </summary>
        private void OnDestroy()
        {
            if (_ownerMaster != null)
                _ownerMaster.onBodyStart -= OnOwnerBodyStart;
            DestroyAll();
        }

        /// <summary>
        /// On the server, checks for a new stage and force-broadcasts the current state, so a newly
        /// attached controller starts with the squad's real counts.
        /// </summary>
        internal void AttachController(BondrewdController ctrl)
        {
            _controller = ctrl;
            if (NetworkServer.active)
            {
                CheckStageArrivalSchedule();
                SyncControllerState();
            }
        }

        /// <summary>
        /// Clears the reference only if the caller is the one attached, so a late detach from an
        /// old controller does not unhook a newer one.
        /// </summary>
        internal void DetachController(BondrewdController ctrl)
        {
            if (_controller == ctrl)
                _controller = null;
        }

        /// <summary>
        /// Client-side body starts and null bodies are ignored. The stage work is server-only.
        /// </summary>
        private void OnOwnerBodyStart(CharacterBody newBody)
        {
            if (!NetworkServer.active || newBody == null)
                return;
            CheckStageArrivalSchedule();
        }

        /// <summary>
        /// Stops early when there is no stage or the stage id was already handled. It also stops
        /// early on scenes that suppress NPC entry, without recording their id, so the next normal
        /// stage still counts as new. An empty squad records the id and schedules nothing.
        /// Otherwise both lists get at least 3 s of grace, and HandleStageArrival is scheduled 0.25
        /// s later.
        /// </summary>
        private void CheckStageArrivalSchedule()
        {
            Stage stage = Stage.instance;
            if (stage == null)
                return;
            int id = stage.GetInstanceID();
            if (id == _lastSyncedStageInstanceId)
                return;

            if (stage.sceneDef != null && stage.sceneDef.suppressNpcEntry)
                return;

            _lastSyncedStageInstanceId = id;

            if (_umbras.Count == 0 && _convertedUmbras.Count == 0)
                return;

            SetTransitionGrace(_umbras, 3f);
            SetTransitionGrace(_convertedUmbras, 3f);
            _pendingStageArrivalSync = true;
            _stageArrivalDelay = 0.25f;
        }

        /// <summary>
        /// Mathf.Max keeps any longer grace already set and never shortens it.
        /// </summary>
        private static void SetTransitionGrace(List<UmbraEntry> list, float grace)
        {
            for (int i = 0; i < list.Count; i++)
                list[i].TransitionGrace = Mathf.Max(list[i].TransitionGrace, grace);
        }

        /// <summary>
        /// Order matters. Destroyed masters are pruned first, so counts stay right even while the
        /// stage is inactive. After that come the arrival countdown, the catch-up pass, decay
        /// pruning and the controller sync.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active ||
                _ownerMaster == null)
                return;

            RemoveDestroyedMasters(_umbras);
            RemoveDestroyedMasters(_convertedUmbras);

            CharacterBody ownerBody;
            // When this returns false, no timers advance. Grace, the arrival delay and the
            // catch-up timer all freeze during scene transitions or while the owner is dead.
            if (!IsStageActiveForSquad(out ownerBody))
                return;

            float dt = Time.fixedDeltaTime;

            // Because the arrival delay is counted in physics ticks, the restore waits 0.25 s of
            // active stage time after scheduling.
            if (_pendingStageArrivalSync)
            {
                _stageArrivalDelay -= dt;
                if (_stageArrivalDelay <= 0f)
                {
                    _pendingStageArrivalSync = false;
                    HandleStageArrival(ownerBody);
                }
            }

            _catchUpTimer -= dt;
            if (_catchUpTimer <= 0f)
            {
                _catchUpTimer = 0.85f;
                SyncAndCatchUpBodies(ownerBody);
            }

            float maxFrac;
            // Only the summoned list announces losses in chat and feeds MaxZoaholicRemaining. The
            // converted list's fraction is thrown away.
            bool changedSummoned = PruneList(_umbras, dt, announceStatus: true, out maxFrac);
            MaxZoaholicRemaining = maxFrac;

            float dummy;
            bool changedConverted = PruneList(_convertedUmbras, dt, false, out dummy);

            // A change to either list forces a broadcast and ends the tick. On ticks with no
            // change the controller still gets a non-forced sync.
            if (changedSummoned || changedConverted)
            {
                SyncControllerState();
                return;
            }

            if (_controller != null)
                _controller.SyncFromSquad(this, false);
        }

        /// <summary>
        /// One ring index is shared by both lists, so hands warped in the same pass land at
        /// different angles around the owner.
        /// </summary>
        private void SyncAndCatchUpBodies(CharacterBody ownerBody)
        {
            float now = Time.time;
            int ringIdx = 0;
            CatchUpList(_umbras, ownerBody, now, ref ringIdx);
            CatchUpList(_convertedUmbras, ownerBody, now, ref ringIdx);
        }

        /// <summary>
        /// Each pass re-mirrors every living hand's skills to the owner's. A hand more than 68 m
        /// from the owner is teleported back, at most once every 6 s per master. The cooldown is
        /// written before the teleport, so the wait applies even if the teleport lands badly. The
        /// ring index moves only for hands that actually warp.
        /// </summary>
        private void CatchUpList(List<UmbraEntry> list, CharacterBody ownerBody, float now, ref int ringIdx)
        {
            for (int i = 0; i < list.Count; i++)
            {
                CharacterMaster master = list[i].Master;
                if (master == null || !master.hasBody)
                    continue;
                CharacterBody body = master.GetBody();
                if (body == null)
                    continue;

                SyncUmbraLoadout(body, ownerBody);

                float dist = Vector3.Distance(body.footPosition, ownerBody.footPosition);
                if (dist > 68f)
                {
                    float nextWarp;
                    if (_warpCooldowns.TryGetValue(master, out nextWarp) && now < nextWarp)
                        continue;
                    _warpCooldowns[master] = now + 6f;

                    // Each step is 1.05 rad, about 60 degrees, and the pattern repeats every six
                    // warps. For example, the third warped hand has ringIdx 2, angle 2.1 rad, and
                    // an offset of about (-1.21, 0, 2.07) from the 2.4 m radius.
                    float angle = (ringIdx++ % 6) * 1.05f;
                    Vector3 off = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.4f;
                    Vector3 target = BondrewdController.FindSafePosition(
                        ownerBody.footPosition + off, body, ownerBody.footPosition);
                    TeleportHelper.TeleportBody(body, target, true);
                    if (BondrewdVfx.VoidImpact != null)
                        EffectManager.SpawnEffect(
                            BondrewdVfx.VoidImpact,
                            new EffectData { origin = target, scale = 1.8f },
                            transmit: true);
                }
            }
        }

        /// <summary>
        /// The out body is assigned before any check, so callers always get the owner body or null.
        /// Returns true only on a live stage that is not mid-transition and does not suppress NPC
        /// entry, with an owner body that has a health component and is alive.
        /// </summary>
        private bool IsStageActiveForSquad(out CharacterBody ownerBody)
        {
            ownerBody = _ownerMaster != null ? _ownerMaster.GetBody() : null;
            Stage stage = Stage.instance;
            if (stage == null)
                return false;

            if (Run.instance != null && Run.instance.NetworkinSceneTransition)
                return false;

            SceneDef sceneDef = stage?.sceneDef;
            if (sceneDef != null && sceneDef.suppressNpcEntry)
                return false;

            return ownerBody != null &&
                   ownerBody.healthComponent != null &&
                   ownerBody.healthComponent.alive;
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries that have not been checked yet.
        /// </summary>
        private static void RemoveDestroyedMasters(List<UmbraEntry> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Master == null)
                    list.RemoveAt(i);
            }
        }

        /// <summary>
        /// Walks backward so entries can be removed while iterating, and returns true if any were
        /// removed. Grace counts down first. An entry is then destroyed if its master is gone, out
        /// of lives, or has no body after grace has run out. Otherwise, when decay applies, the
        /// hand loses fullCombinedHealth / duration * dt each tick, taken from shield first and
        /// then health. For example, 300 combined health over 30 s at dt 0.02 costs 0.2 per tick,
        /// which is 10 per second.
        /// </summary>
        private static bool PruneList(List<UmbraEntry> list, float dt, bool announceStatus, out float maxHealthFrac)
        {
            bool changed = false;
            maxHealthFrac = 0f;
            // Read once per call. With persistent hands enabled, the entries are still pruned and
            // measured, but they never decay.
            bool persistedHands = BondrewdConfig.PersistentUmbraHands;

            for (int i = list.Count - 1; i >= 0; i--)
            {
                UmbraEntry entry = list[i];
                // Counts down even for entries that are skipped further on, so a hand with no body
                // still uses up its grace.
                if (entry.TransitionGrace > 0f)
                    entry.TransitionGrace = Mathf.Max(0f, entry.TransitionGrace - dt);

                CharacterMaster master = entry.Master;

                // A master that has no body is only destroyed once grace has run out. This gives a
                // respawn or a spawning body time to appear.
                if (master == null ||
                    master.IsDeadAndOutOfLivesServer() ||
                    (entry.TransitionGrace <= 0f && !master.hasBody))
                {
                    BondrewdController.DestroyMaster(master);
                    list.RemoveAt(i);
                    changed = true;
                    if (announceStatus)
                        BondrewdController.BroadcastServerChat(
                            "<color=#B366FF>Zoaholic:</color> Umbra Hand vessel destroyed!");
                    continue;
                }

                CharacterBody body = master.GetBody();
                HealthComponent hc = body != null ? body.healthComponent : null;
                // A hand with no body during grace, or with a dead body, is kept but adds nothing
                // to the health fraction.
                if (hc == null || !hc.alive)
                    continue;

                // Decay pauses while grace is left or while the body has HiddenInvincibility.
                if (!persistedHands && entry.TransitionGrace <= 0f &&
                    !body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                {
                    // The 5 s floor stops a zero or tiny MaxDuration from dividing by zero or
                    // draining in one tick. A MaxDuration of 0 therefore drains over 5 s.
                    float duration = Mathf.Max(5f, entry.MaxDuration);
                    float damage = (hc.fullCombinedHealth / duration) * dt;

                    // The shield soaks the decay first. With 4 shield and 6 damage, the shield
                    // goes to 0 and 2 comes off health.
                    if (hc.Networkshield > 0f)
                    {
                        float absorb = Mathf.Min(hc.Networkshield, damage);
                        hc.Networkshield = Mathf.Max(0f, hc.Networkshield - absorb);
                        damage -= absorb;
                    }

                    if (damage > 0f)
                    {
                        float newHp = hc.Networkhealth - damage;
                        // The last 0.5 health counts as death, so a hand does not linger on a
                        // sliver of health. It is killed, its object destroyed 2 s later, and its
                        // entry removed.
                        if (newHp <= 0.5f)
                        {
                            hc.Networkhealth = 0f;
                            master.TrueKill();
                            UnityEngine.Object.Destroy(master.gameObject, 2f);
                            list.RemoveAt(i);
                            changed = true;
                            if (announceStatus)
                                BondrewdController.BroadcastServerChat(
                                    "<color=#B366FF>Zoaholic:</color> Umbra Hand vessel withered.");
                            continue;
                        }

                        hc.Networkhealth = newHp;
                    }
                }

                // Measured after this tick's decay, so the fraction matches what the hand has
                // left.
                float frac = Mathf.Clamp01(hc.combinedHealthFraction);
                if (frac > maxHealthFrac)
                    maxHealthFrac = frac;
            }
            return changed;
        }

        // --- Stage transition retinue sync ---

        private void HandleStageArrival(CharacterBody ownerBody)
        {
            // Runs once per new stage, after the 0.25 s delay. Summoned hands are restored before
            // converted ones, with one ring index shared between them. The health fraction is then
            // recomputed, since restoring refills health.
            if (_ownerMaster == null || ownerBody == null)
                return;

            int restored = 0;
            int ringIdx = 0;

            restored += RestoreListOnNewStage(_umbras, ownerBody, ref ringIdx, isSummoned: true);
            restored += RestoreListOnNewStage(_convertedUmbras, ownerBody, ref ringIdx, isSummoned: false);

            MaxZoaholicRemaining = ComputeMaxHealthFraction(_umbras);
            SyncControllerState();

            // The chat message uses the singular for exactly one restored hand.
            if (restored > 0)
            {
                BondrewdController.BroadcastServerChat(
                    $"<color=#B366FF>Zoaholic:</color> {restored} Umbra Hand{(restored == 1 ? "" : "s")} transitioned with you.");
            }
        }

        /// <summary>
        /// Walks backward and removes masters that are gone or out of lives. For each survivor it
        /// raises MaxDuration to the owner's current base duration, never lowering it. It sets
        /// grace to 2 s, copies the owner's items, and reassigns the AI leader to the owner's new
        /// body. A master with no body is respawned on a ring around the owner. A surviving body is
        /// refilled to full health and shield, and is teleported only if it is more than 22 m away.
        /// Returns the number of hands kept.
        /// </summary>
        private int RestoreListOnNewStage(
            List<UmbraEntry> list,
            CharacterBody ownerBody,
            ref int ringIdx,
            bool isSummoned)
        {
            if (_ownerMaster == null)
                return 0;

            // 30 s and 45 s are the defaults handed to the synergy lookups for summoned and
            // converted hands.
            float baseDur = isSummoned
                ? BondrewdSynergies.GetZoaholicDuration(ownerBody, 30f)
                : BondrewdSynergies.GetContagionDuration(ownerBody, 45f);

            int restored = 0;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                UmbraEntry entry = list[i];
                CharacterMaster master = entry.Master;
                if (master == null || master.IsDeadAndOutOfLivesServer())
                {
                    BondrewdController.DestroyMaster(master);
                    list.RemoveAt(i);
                    continue;
                }

                entry.MaxDuration = Mathf.Max(entry.MaxDuration, baseDur);
                // Overwrites the 3 s grace set at scheduling with exactly 2 s, counted from the
                // restore.
                entry.TransitionGrace = 2f;

                if (_ownerMaster.inventory != null && master.inventory != null)
                    master.inventory.CopyItemsFrom(_ownerMaster.inventory);

                // Uses 1.15 rad steps, unlike the 1.05 rad steps in CatchUpList. For example,
                // ringIdx 1 gives an offset of about (0.98, 0, 2.19) at radius 2.4.
                float angle = ringIdx * 1.15f;
                ringIdx++;
                Vector3 off = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.4f;
                Vector3 spawnPos = BondrewdController.FindSafePosition(
                    ownerBody.footPosition + off, ownerBody, ownerBody.footPosition);

                CharacterBody umbraBody = master.GetBody();
                if (umbraBody == null)
                {
                    master.Respawn(spawnPos, ownerBody.transform.rotation, true);
                    umbraBody = master.GetBody();
                    if (BondrewdVfx.VoidImpact != null)
                        EffectManager.SpawnEffect(
                            BondrewdVfx.VoidImpact,
                            new EffectData { origin = spawnPos, scale = 2f },
                            transmit: true);
                }
                else
                {
                    if (umbraBody.healthComponent != null)
                    {
                        // The refill means decay starts again from full on each new stage.
                        umbraBody.healthComponent.Networkhealth = umbraBody.healthComponent.fullHealth;
                        umbraBody.healthComponent.Networkshield = umbraBody.healthComponent.fullShield;
                    }
                    if (Vector3.Distance(umbraBody.footPosition, ownerBody.footPosition) > 22f)
                        TeleportHelper.TeleportBody(umbraBody, spawnPos, true);
                }

                if (umbraBody != null)
                    SyncUmbraLoadout(umbraBody, ownerBody);

                BaseAI ai = master.GetComponent<BaseAI>();
                if (ai != null)
                    ai.leader.gameObject = ownerBody.gameObject;

                // Overdrive buffs go only to hands restored while overdrive has more than 0.25 s
                // left, and they last for that remaining time.
                if (_controller != null && _controller.IsOverdrive && _controller.OverdriveTimer > 0.25f)
                    BondrewdController.GrantUmbraBlessedBuffs(master, _controller.OverdriveTimer);

                restored++;
            }
            return restored;
        }

        /// <summary>
        /// Each hand's primary follows the owner: Sparagmos becomes the Sparagmos variant, and
        /// anything else, including a missing primary, becomes Shaker. The secondary works the same
        /// way, with ThirdWorks becoming the ThirdWorks variant and anything else becoming Gangway.
        /// Nothing happens if either body lacks a SkillLocator.
        /// </summary>
        private static void SyncUmbraLoadout(CharacterBody umbraBody, CharacterBody ownerBody)
        {
            SkillLocator ownerSkills = ownerBody.skillLocator;
            SkillLocator umbraSkills = umbraBody.skillLocator;
            if (ownerSkills == null || umbraSkills == null)
                return;

            SkillDef primaryDef = ownerSkills.primary != null &&
                                  ownerSkills.primary.activationState.stateType == typeof(Sparagmos)
                ? BondrewdSurvivor.UmbraSparagmosSkillDef
                : BondrewdSurvivor.UmbraShakerSkillDef;
            ApplySkillMirror(
                umbraSkills.primary,
                primaryDef,
                BondrewdSurvivor.UmbraSparagmosSkillDef,
                BondrewdSurvivor.UmbraShakerSkillDef);

            SkillDef secondaryDef = ownerSkills.secondary != null &&
                                    ownerSkills.secondary.activationState.stateType == typeof(ThirdWorks)
                ? BondrewdSurvivor.UmbraThirdWorksSkillDef
                : BondrewdSurvivor.UmbraGangwaySkillDef;
            ApplySkillMirror(
                umbraSkills.secondary,
                secondaryDef,
                BondrewdSurvivor.UmbraThirdWorksSkillDef,
                BondrewdSurvivor.UmbraGangwaySkillDef);
        }

        /// <summary>
        /// Does nothing if the slot already shows the desired skill. Otherwise it removes a
        /// Network-priority override of whichever other option is showing, then sets the desired
        /// one. Switching from Shaker to Sparagmos therefore unsets Shaker before setting
        /// Sparagmos, so the overrides do not stack.
        /// </summary>
        private static void ApplySkillMirror(
            GenericSkill slot,
            SkillDef desired,
            SkillDef optA,
            SkillDef optB)
        {
            if (slot == null || desired == null || slot.skillDef == desired)
                return;
            if (optA != null && optA != desired && slot.skillDef == optA)
                slot.UnsetSkillOverride(slot, optA, GenericSkill.SkillOverridePriority.Network);
            if (optB != null && optB != desired && slot.skillDef == optB)
                slot.UnsetSkillOverride(slot, optB, GenericSkill.SkillOverridePriority.Network);
            if (slot.skillDef != desired)
                slot.SetSkillOverride(slot, desired, GenericSkill.SkillOverridePriority.Network);
        }

        /// <summary>
        /// Only alive bodies count, and an empty or fully dead list gives 0.
        /// </summary>
        private static float ComputeMaxHealthFraction(List<UmbraEntry> list)
        {
            float max = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                CharacterMaster m = list[i].Master;
                CharacterBody b = m != null ? m.GetBody() : null;
                HealthComponent hc = b != null ? b.healthComponent : null;
                if (hc != null && hc.alive)
                    max = Mathf.Max(max, Mathf.Clamp01(hc.combinedHealthFraction));
            }
            return max;
        }

        /// <summary>
        /// Forces a broadcast by default. FixedUpdate calls SyncFromSquad directly with false on
        /// ticks where nothing changed.
        /// </summary>
        private void SyncControllerState(bool forceBroadcast = true)
        {
            if (_controller != null)
                _controller.SyncFromSquad(this, forceBroadcast);
        }

        // ------------------------------------------------------------------
        // Zoaholic (Special): spawn one Umbra Hand
        // ------------------------------------------------------------------

        public void ActivateZoaholic(
            CharacterBody ownerBody,
            Vector3 anchorPosition,
            float duration = 30f)
        {
            // Server-only, and needs an owner body and the hand master prefab.
            if (!NetworkServer.active ||
                ownerBody == null ||
                BondrewdSurvivor.UmbraMasterPrefab == null)
                return;

            // If shared Zoaholic is configured and a dead allied player is revived, that revive
            // uses up this activation and no hand is summoned.
            if (BondrewdConfig.MultiplayerSharedZoaholic && TryReviveDeadAlliedBondrewd(ownerBody, anchorPosition))
                return;
            float baseDur = BondrewdSynergies.GetZoaholicDuration(ownerBody, duration);
            // A special skill with maxStock 3 gives 2 extra stocks, which raises the cap from 5 to
            // 7.
            int extraSpecialStocks = ownerBody.skillLocator?.special != null
                ? Mathf.Max(0, ownerBody.skillLocator.special.maxStock - 1)
                : 0;
            int maxSummoned = BaseMaxSummonedUmbras + extraSpecialStocks;
            // Destroyed masters are removed first so they do not count toward the cap and cause a
            // needless eviction.
            RemoveDestroyedMasters(_umbras);

            // Evicts from the front, so the oldest hands go first until there is room for one
            // more.
            while (_umbras.Count >= maxSummoned)
            {
                BondrewdController.DestroyMaster(_umbras[0].Master);
                _umbras.RemoveAt(0);
            }

            // The slot is the hand's index after eviction. Odd slots go to the owner's right and
            // even slots to the left. Integer division pairs the slots: slot 0 gets 0 m sideways
            // and 1.5 m forward, slots 1 and 2 get 1.1 m sideways and 1.75 m forward, and slots 3
            // and 4 get 2.2 m sideways and 2.0 m forward.
            int slotIndex = _umbras.Count;
            float side = slotIndex % 2 == 1 ? 1f : -1f;
            float sideDistance = (slotIndex + 1) / 2 * 1.10f;
            Vector3 sideOffset = ownerBody.transform.right * (side * sideDistance);
            float fwd = 1.5f + (slotIndex + 1) / 2 * 0.25f;
            Vector3 rawPos = anchorPosition
                + ownerBody.transform.forward * fwd
                + sideOffset;
            Vector3 spawnPos = BondrewdController.FindSafePosition(rawPos, ownerBody, rawPos);

            CharacterMaster newMaster = SummonUmbraMaster(ownerBody, spawnPos);

            if (newMaster != null)
            {
                // The 1.2 s grace stops PruneList from destroying the new master before its body
                // exists, and delays the start of decay.
                _umbras.Add(new UmbraEntry
                {
                    Master = newMaster,
                    MaxDuration = baseDur,
                    TransitionGrace = 1.2f
                });

                MaxZoaholicRemaining = ComputeMaxHealthFraction(_umbras);

                if (_controller != null && _controller.IsOverdrive && _controller.OverdriveTimer > 0.25f)
                    BondrewdController.GrantUmbraBlessedBuffs(newMaster, _controller.OverdriveTimer);

                SyncControllerState();
            }

            // With no hand summoned, nothing is announced.
            if (newMaster == null)
                return;

            // Shows the rounded base duration, even though PruneList floors the real decay time at
            // 5 s.
            string durNote = BondrewdConfig.PersistentUmbraHands
                ? "persistent"
                : $"{Mathf.RoundToInt(baseDur)}s decay";
            BondrewdNetwork.BroadcastVoice(ownerBody.gameObject, 0.88f, 3f, true,
                "voice_body_of_yours.mp3",
                "you-may-be-much-more-like-us.mp3");
            BondrewdController.BroadcastServerChat(
                $"<color=#B366FF>Zoaholic:</color> Umbra Hand deployed " +
                $"({_umbras.Count}/{maxSummoned}, {durNote}).");
        }

        /// <summary>
        /// If Zoaholic is used near a teammate with a dead Bondrewd, restore their survivor body
        /// inside the Umbra Hand (shared run consciousness) instead of a second hand.
        /// </summary>
        private bool TryReviveDeadAlliedBondrewd(CharacterBody ownerBody, Vector3 anchorPosition)
        {
            // Refuses on scenes that suppress NPC entry or when the survivor body prefab is
            // missing. It picks the first player controller in instance order that passes
            // IsAlliedBondrewdPcmc, has no body, and is out of lives. It then respawns that player
            // 1.8 m in front of the anchor at 60% health.
            Stage stage = Stage.instance;
            if (stage != null && stage.sceneDef != null && stage.sceneDef.suppressNpcEntry)
                return false;
            if (BondrewdSurvivor.BodyPrefab == null)
                return false;

            // An owner with no team component is treated as being on the player team.
            TeamIndex team = ownerBody.teamComponent != null
                ? ownerBody.teamComponent.teamIndex
                : TeamIndex.Player;

            PlayerCharacterMasterController deadPcmc = null;
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster m;
                if (!IsAlliedBondrewdPcmc(pcmc, _ownerMaster, team, out m))
                    continue;
                if (m.hasBody || !m.IsDeadAndOutOfLivesServer())
                    continue;
                deadPcmc = pcmc;
                break;
            }

            if (deadPcmc == null || deadPcmc.master == null)
                return false;

            CharacterMaster deadMaster = deadPcmc.master;
            Vector3 desired = anchorPosition + ownerBody.transform.forward * 1.8f;
            Vector3 spawnPos = BondrewdController.FindSafePosition(desired, ownerBody, desired);

            // Sets the field found by reflection to false on the dead master before respawning it.
            // This is skipped if the lookup found nothing.
            PreventRespawnUntilNextStageField?.SetValue(deadMaster, false);

            CharacterMaster.RespawnArgs args = new CharacterMaster.RespawnArgs
            {
                spawnBodyArgs = new CharacterMaster.SpawnBodyArgs
                {
                    spawnPointPosition = spawnPos,
                    spawnPointRotation = ownerBody.transform.rotation,
                    spawnPointIsFootPos = true
                },
                wasRevivedMidStage = true,
                ignoreMetamorphosis = true
            };

            CharacterBody body = deadMaster.Respawn(ref args);
            if (body == null)
                return false;

            // Each state machine's initial state is replaced by its main state.
            foreach (EntityStateMachine sm in body.GetComponents<EntityStateMachine>())
                sm.initialStateType = sm.mainStateType;

            // Sets health to 60% of full health, and never below 1. For example, 200 full health
            // gives 120.
            if (body.healthComponent != null)
                body.healthComponent.Networkhealth = Mathf.Max(1f, body.healthComponent.fullHealth * 0.6f);

            // Gives 3 s of HiddenInvincibility to the body that was just revived.
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 3f);

            if (BondrewdVfx.AbyssExplosion != null)
                EffectManager.SpawnEffect(
                    BondrewdVfx.AbyssExplosion,
                    new EffectData { origin = body.footPosition, scale = 10f },
                    transmit: true);
            BondrewdController.EmitServerSound("Play_voidman_R_pop", body.gameObject);
            BondrewdNetwork.BroadcastVoice(
                body.gameObject,
                0.92f,
                1.5f,
                true,
                "how-about-that.mp3",
                "doesn-t-sound-so-bad-does-it.mp3",
                "voice_commotion.mp3");

            // Either name falls back to "Bondrewd" when no user name is available.
            string revivedName = GetPlayerDisplayName(deadPcmc);
            string ownerName = GetPlayerDisplayName(_ownerMaster?.playerCharacterMasterController);
            BondrewdController.BroadcastServerChat(
                $"<color=#B366FF>Zoaholic:</color> {revivedName}'s consciousness respawned into {ownerName}'s Umbra vessel!");
            return true;
        }

        /// <summary>
        /// Matches only a connected player controller on the given team whose master is not the
        /// excluded one and whose body prefab is the survivor prefab. The master is returned only
        /// on success and is null otherwise.
        /// </summary>
        internal static bool IsAlliedBondrewdPcmc(
            PlayerCharacterMasterController pcmc,
            CharacterMaster excludeMaster,
            TeamIndex team,
            out CharacterMaster master)
        {
            master = null;
            if (pcmc == null || !pcmc.isConnected || BondrewdSurvivor.BodyPrefab == null)
                return false;
            CharacterMaster m = pcmc.master;
            if (m == null || m == excludeMaster)
                return false;
            if (m.teamIndex != team)
                return false;
            if (m.bodyPrefab != BondrewdSurvivor.BodyPrefab)
                return false;
            master = m;
            return true;
        }

        internal static string GetPlayerDisplayName(PlayerCharacterMasterController pcmc)
        {
            if (pcmc == null || pcmc.networkUser == null || string.IsNullOrEmpty(pcmc.networkUser.userName))
                return "Bondrewd";
            return pcmc.networkUser.userName;
        }

        // ------------------------------------------------------------------
        // Contagion: convert a regular enemy into an Umbra Hand
        // ------------------------------------------------------------------

        public void SpawnConvertedUmbraHand(
            CharacterBody ownerBody,
            Vector3 spawnPos,
            string victimName,
            float duration = 45f)
        {
            // Works like ActivateZoaholic, but with a cap from GetMaxContagionUmbras, no side
            // formation, and a 0.30 m lift over the given position.
            if (!NetworkServer.active ||
                ownerBody == null ||
                BondrewdSurvivor.UmbraMasterPrefab == null)
                return;

            float baseDur = BondrewdSynergies.GetContagionDuration(ownerBody, duration);
            int maxConverted = BondrewdSynergies.GetMaxContagionUmbras(ownerBody);
            RemoveDestroyedMasters(_convertedUmbras);

            // If the synergy cap is 0 or below, this loop empties the list and a hand is still
            // added afterward.
            while (_convertedUmbras.Count >= maxConverted)
            {
                BondrewdController.DestroyMaster(_convertedUmbras[0].Master);
                _convertedUmbras.RemoveAt(0);
            }

            Vector3 rawPos = spawnPos + Vector3.up * 0.30f;
            Vector3 spawnPosSafe = BondrewdController.FindSafePosition(rawPos, ownerBody, rawPos);
            CharacterMaster newMaster = SummonUmbraMaster(ownerBody, spawnPosSafe);

            // If the summon fails, the method returns before any entry, effect or chat message.
            if (newMaster == null)
                return;

            _convertedUmbras.Add(new UmbraEntry
            {
                Master = newMaster,
                MaxDuration = baseDur,
                TransitionGrace = 1.2f
            });

            if (_controller != null && _controller.IsOverdrive && _controller.OverdriveTimer > 0.25f)
                BondrewdController.GrantUmbraBlessedBuffs(newMaster, _controller.OverdriveTimer);

            SyncControllerState(forceBroadcast: true);

            if (BondrewdVfx.AbyssExplosion != null)
                EffectManager.SpawnEffect(
                    BondrewdVfx.AbyssExplosion,
                    new EffectData { origin = spawnPosSafe, scale = 5.0f },
                    transmit: true);

            // Plays from the new hand's body if it has one, and otherwise from the owner.
            GameObject voiceSource = newMaster.GetBodyObject() ?? ownerBody.gameObject;
            BondrewdController.EmitServerSound("Play_voidman_R_activate", voiceSource);
            BondrewdNetwork.BroadcastVoice(
                voiceSource,
                0.82f,
                8f,
                false,
                "voice_body_of_yours.mp3",
                "how-about-that.mp3");
            BondrewdController.BroadcastServerChat(
                "<color=#B366FF>Zoaholic Contagion:</color> " + victimName +
                " claimed as an Umbra Hand!");
        }

        /// <summary>
        /// Summons at the owner's rotation and ignores the team member limit. DontDestroyOnLoad
        /// keeps the master across scene loads, which lets RestoreListOnNewStage respawn it on the
        /// next stage. The owner's items are copied over, and the skills are mirrored when a body
        /// already exists.
        /// </summary>
        private CharacterMaster SummonUmbraMaster(CharacterBody ownerBody, Vector3 spawnPos)
        {
            if (ownerBody == null || BondrewdSurvivor.UmbraMasterPrefab == null)
                return null;

            MasterSummon summon = new MasterSummon
            {
                masterPrefab = BondrewdSurvivor.UmbraMasterPrefab,
                position = spawnPos,
                rotation = ownerBody.transform.rotation,
                summonerBodyObject = ownerBody.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = null
            };

            CharacterMaster newMaster = summon.Perform();
            if (newMaster != null)
            {
                UnityEngine.Object.DontDestroyOnLoad(newMaster.gameObject);

                if (_ownerMaster != null &&
                    _ownerMaster.inventory != null && newMaster.inventory != null)
                    newMaster.inventory.CopyItemsFrom(_ownerMaster.inventory);

                CharacterBody body = newMaster.GetBody();
                if (body != null)
                    SyncUmbraLoadout(body, ownerBody);
            }

            return newMaster;
        }

        // ------------------------------------------------------------------
        // Pickup forage: send the best-placed hand to a pickup
        // ------------------------------------------------------------------

        public bool DispatchForPickup(GenericPickupController gpc)
        {
            // Checks both lists and picks the forager with the lowest score, then asks it to
            // target the pickup within an 85 m range. Returns false if no forager qualifies or the
            // forager refuses.
            if (gpc == null || _ownerMaster == null)
                return false;

            Vector3 pickupPos = gpc.transform.position;
            BondrewdUmbraForager best = null;
            float bestScore = float.PositiveInfinity;

            ConsiderForageList(_umbras, pickupPos, ref best, ref bestScore);
            ConsiderForageList(_convertedUmbras, pickupPos, ref best, ref bestScore);

            return best != null && best.ForceTargetPickup(gpc, 85f);
        }

        /// <summary>
        /// Skips hands with no living body, no forager component, or a distance over 85 m. A busy
        /// forager gets 35 m added to its score. For example, an idle hand at 50 m scores 50 and a
        /// busy one at 20 m scores 55, so the idle hand is chosen.
        /// </summary>
        private static void ConsiderForageList(
            List<UmbraEntry> list,
            Vector3 pickupPos,
            ref BondrewdUmbraForager best,
            ref float bestScore)
        {
            for (int i = 0; i < list.Count; i++)
            {
                CharacterMaster master = list[i].Master;
                if (master == null || !master.hasBody)
                    continue;
                CharacterBody umbraBody = master.GetBody();
                if (umbraBody == null || umbraBody.healthComponent == null || !umbraBody.healthComponent.alive)
                    continue;

                BondrewdUmbraForager forager = master.GetComponent<BondrewdUmbraForager>();
                if (forager == null)
                    continue;

                float dist = Vector3.Distance(umbraBody.footPosition, pickupPos);
                if (dist > 85f)
                    continue;

                float score = dist + (forager.IsIdleForForage ? 0f : 35f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = forager;
                }
            }
        }

        // ------------------------------------------------------------------
        // Focus: retarget all hands; blessed buffs for all hands
        // ------------------------------------------------------------------

        public void FocusAllOnTarget(GameObject targetBodyObj)
        {
            // Only hands with a body and a BaseAI that already holds a current enemy target get
            // retargeted.
            FocusList(_umbras, targetBodyObj);
            FocusList(_convertedUmbras, targetBodyObj);
        }

        private static void FocusList(List<UmbraEntry> list, GameObject targetBodyObj)
        {
            for (int i = 0; i < list.Count; i++)
            {
                CharacterMaster master = list[i].Master;
                if (master == null || !master.hasBody)
                    continue;
                BaseAI ai = master.GetComponent<BaseAI>();
                if (ai != null && ai.currentEnemy != null)
                    ai.currentEnemy.gameObject = targetBodyObj;
            }
        }

        /// <summary>
        /// Hands each entry's master to GrantUmbraBlessedBuffs as it is, without filtering out dead
        /// or bodiless hands.
        /// </summary>
        public void GrantBlessedBuffs(float duration)
        {
            GrantListBuffs(_umbras, duration);
            GrantListBuffs(_convertedUmbras, duration);
        }

        private static void GrantListBuffs(List<UmbraEntry> list, float duration)
        {
            for (int i = 0; i < list.Count; i++)
                BondrewdController.GrantUmbraBlessedBuffs(list[i].Master, duration);
        }

        /// <summary>
        /// Server-only. Copies the owner's items into every hand whose master is not out of lives.
        /// It then raises each list's MaxDuration to the owner's current base duration, and syncs
        /// with the controller only if some duration changed.
        /// </summary>
        public void SyncAllInventories()
        {
            if (!NetworkServer.active ||
                _ownerMaster == null || _ownerMaster.inventory == null)
                return;

            SyncListInventories(_umbras, _ownerMaster.inventory);
            SyncListInventories(_convertedUmbras, _ownerMaster.inventory);

            CharacterBody ownerBody = _ownerMaster.GetBody();
            if (ownerBody != null)
            {
                bool dirty = RefreshDurationList(
                    _umbras,
                    BondrewdSynergies.GetZoaholicDuration(ownerBody, 30f));
                dirty |= RefreshDurationList(
                    _convertedUmbras,
                    BondrewdSynergies.GetContagionDuration(ownerBody, 45f));
                if (dirty)
                {
                    MaxZoaholicRemaining = ComputeMaxHealthFraction(_umbras);
                    SyncControllerState();
                }
            }
        }

        /// <summary>
        /// Raises durations only, and only when the new value beats the old by more than 0.05 s.
        /// Going from 30 to 36 marks the list dirty, but 30.03 does not.
        /// </summary>
        private static bool RefreshDurationList(List<UmbraEntry> list, float newMax)
        {
            bool dirty = false;
            for (int i = 0; i < list.Count; i++)
            {
                UmbraEntry e = list[i];
                if (newMax > e.MaxDuration + 0.05f)
                {
                    e.MaxDuration = newMax;
                    dirty = true;
                }
            }
            return dirty;
        }

        private static void SyncListInventories(List<UmbraEntry> list, Inventory ownerInv)
        {
            for (int i = 0; i < list.Count; i++)
            {
                CharacterMaster m = list[i].Master;
                if (m != null && m.inventory != null && !m.IsDeadAndOutOfLivesServer())
                    m.inventory.CopyItemsFrom(ownerInv);
            }
        }

        // ------------------------------------------------------------------
        // Ultimate transfer helper
        // ------------------------------------------------------------------

        public bool TryConsumeNearestForTransfer(Vector3 originPos, out Vector3 transferPos)
        {
            // Looks only at summoned hands with a living body and compares squared distances. The
            // chosen hand's foot position is returned, and that hand is destroyed. Returns false,
            // with transferPos left at Vector3.zero, when no hand qualifies.
            int nearestIdx = -1;
            float nearestDistSq = float.PositiveInfinity;
            transferPos = Vector3.zero;

            for (int i = 0; i < _umbras.Count; i++)
            {
                CharacterBody body = _umbras[i].Master != null ? _umbras[i].Master.GetBody() : null;
                if (body == null || body.healthComponent == null || !body.healthComponent.alive)
                    continue;
                float distSq = (body.footPosition - originPos).sqrMagnitude;
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearestIdx = i;
                    transferPos = body.footPosition;
                }
            }

            if (nearestIdx < 0)
                return false;

            BondrewdController.DestroyMaster(_umbras[nearestIdx].Master);
            _umbras.RemoveAt(nearestIdx);
            MaxZoaholicRemaining = ComputeMaxHealthFraction(_umbras);
            SyncControllerState();
            return true;
        }

        /// <summary>
        /// Destroys every master in both lists, clears the lists and warp cooldowns, resets the
        /// health fraction to 0, and force-syncs the controller.
        /// </summary>
        public void DestroyAll()
        {
            foreach (UmbraEntry e in _umbras)
                BondrewdController.DestroyMaster(e.Master);
            _umbras.Clear();

            foreach (UmbraEntry e in _convertedUmbras)
                BondrewdController.DestroyMaster(e.Master);
            _convertedUmbras.Clear();

            _warpCooldowns.Clear();
            MaxZoaholicRemaining = 0f;
            SyncControllerState();
        }
    }
}
