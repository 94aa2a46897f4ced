/*
 * Tracks Abyss charge and a timed Overdrive state for one character body, and tries to cheat death
 * when a hit would kill it. On the server, FixedUpdate ticks cooldowns, ends Overdrive, creates
 * the Umbra squad on the master when it is missing, subscribes once to the master's inventory
 * changes, and broadcasts state through BondrewdNetwork. Clients get that state through
 * ApplyClientSyncedState and only count timers down between snapshots. Incoming hits are first
 * reduced per summoned Umbra and then projected with crit and armor. If the projected damage is
 * lethal, TryCheatDeath tries an Umbra transfer from the owner's own squad, then an ally's squad,
 * then a charge-costing cartridge save.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;

namespace BondrewdMod
{
    // Central controller for Bondrewd's Blessing of the Abyss & Zoaholic mechanics
    public class BondrewdController : MonoBehaviour, IOnTakeDamageServerReceiver, IOnIncomingDamageServerReceiver
    {
        /// <summary>
        /// Upper bound for AbyssCharge. When AddAbyssCharge reaches this value, Overdrive starts
        /// and the charge resets to 0.
        /// </summary>
        public const float MaxCharge = 100f;
        public const float OverdriveDuration = 8.0f;

        // Cartridge Reserves Configurable constants
        public const float CartridgeSaveThreshold = 75f;
        public const float CartridgeSaveCooldownDuration = 45f;

        // Contagion & Blessing of Overflow Configurable constants
        public const float ContagionProcChance = 0.03f;
        public const int MaxConvertedUmbras = 5;

        /// <summary>
        /// Cached in Awake. Almost every method checks this for null before touching the body.
        /// </summary>
        private CharacterBody _body;
        /// <summary>
        /// Lives on the master and is only created on the server by EnsureSquad. On clients it
        /// stays null, so the count and anchor properties fall back to synced values and buff
        /// stacks.
        /// </summary>
        private BondrewdUmbraSquad _squad;
        /// <summary>
        /// Records whether the blessed overrides are set, so repeated enable or disable calls do
        /// nothing.
        /// </summary>
        private bool _skillOverridesApplied;
        /// <summary>
        /// Countdown to the next state check. It is set to 0.2s after a broadcast and to 0.25s
        /// after a check that found nothing worth sending.
        /// </summary>
        private float _stateSyncTimer;
        /// <summary>
        /// Forces one broadcast about 0.45s after spawn, whether or not anything changed, so
        /// clients get a first snapshot.
        /// </summary>
        private float _initialSyncTimer = 0.45f;
        private bool _lastSyncedOverdrive;
        /// <summary>
        /// The values last sent to clients, used for change detection. The -1 starting values make
        /// the first comparison always count as different.
        /// </summary>
        private float _lastSyncedCharge = -1f;
        private int _lastSyncedConverted = -1;
        private float _lastSyncedSaveCooldown;
        /// <summary>
        /// Converted Umbra count received from the server. Clients read it because they have no
        /// squad.
        /// </summary>
        private int _syncedConvertedCount;
        /// <summary>
        /// Limits the canopy impact effect to at most once every 0.75s.
        /// </summary>
        private float _burdenFxCooldown;
        /// <summary>
        /// The exact inventory instance subscribed to, kept so OnDestroy can unsubscribe from that
        /// same instance.
        /// </summary>
        private Inventory _subscribedInventory;

        public float AbyssCharge { get; private set; }
        public bool IsOverdrive { get; private set; }
        public float OverdriveTimer { get; private set; }

        /// <summary>True when the nurse tether / allied Zoaholic anchor window is active.</summary>
        public bool HasZoaholicAnchor
        {
            get
            {
                // The squad answers on the server. Clients have no squad and rely on the synced
                // window timer being above 0.01.
                return (_squad != null && _squad.HasActiveAnchor) || ZoaholicWindowTimer > 0.01f;
            }
        }

        /// <summary>Umbras from Ritual Umbrae plus Zoaholic consciousness slots (shield, banks, magazine).</summary>
        public int ActiveUmbraCount
        {
            get
            {
                // Prefers the squad's summoned count. Without a squad, as on clients, it reads the
                // ZoaholicActive buff stack that SyncZoaholicBuffCount mirrors on the server.
                if (_squad != null && _squad.SummonedCount > 0)
                    return _squad.SummonedCount;
                if (_body != null && BondrewdBuffs.ZoaholicActive != null)
                    return _body.GetBuffCount(BondrewdBuffs.ZoaholicActive);
                return 0;
            }
        }

        /// <summary>Umbrae actually alive on the squad (excludes Zoaholic consciousness adding back to <see cref="ActiveUmbraCount"/>).</summary>
        public int ActiveConvertedUmbraCount
        {
            get
            {
                if (_squad != null)
                    return _squad.ConvertedCount;
                return _syncedConvertedCount;
            }
        }

        /// <summary>Server: longest remaining Zoaholic window on the squad. Client: synced state payload.</summary>
        public float ZoaholicWindowTimer { get; private set; }

        /// <summary>
        /// Set by a cartridge save. Both server and client count it down in FixedUpdate.
        /// </summary>
        public float CartridgeSaveCooldown { get; private set; }

        public bool HasContagionPassive
        {
            get
            {
                return HasMiscSkill(BondrewdSurvivor.MiscContagionSkillDef);
            }
        }

        public bool HasOverflowPassive
        {
            get
            {
                return HasMiscSkill(BondrewdSurvivor.MiscOverflowSkillDef);
            }
        }

        internal CharacterBody Body
        {
            get
            {
                return _body;
            }
        }

        /// <summary>
        /// A misc passive counts as chosen when any slot on the skill locator holds that def. It
        /// returns false when the def, the body or the locator is missing.
        /// </summary>
        private bool HasMiscSkill(SkillDef def)
        {
            if (def != null && _body?.skillLocator != null)
            {
                return _body.skillLocator.FindSkillByDef(def) != null;
            }
            return false;
        }

        /// <summary>
        /// Only the server creates a squad. Clients just get the current field, which is null
        /// there, and so does a body with no master. An existing squad on the master is reused,
        /// otherwise one is added. AttachController lets the squad call back into SyncFromSquad.
        /// </summary>
        private BondrewdUmbraSquad EnsureSquad()
        {
            if (!NetworkServer.active || _body?.master == null)
                return _squad;
            if (_squad == null)
            {
                _squad = _body.master.GetComponent<BondrewdUmbraSquad>()
                    ?? _body.master.gameObject.AddComponent<BondrewdUmbraSquad>();
                _squad.AttachController(this);
            }
            return _squad;
        }

        private void Awake()
        {
            _body = GetComponent<CharacterBody>();
        }

        private void Update()
        {
            // The HUD is synced only for the body this machine has authority over.
            if (_body != null && _body.hasEffectiveAuthority)
                BondrewdHudPanel.SyncForController(this);
        }

        private void FixedUpdate()
        {
            if (_body == null)
                return;
            // Called on each physics tick while the living body is at or below 30% combined
            // health, shield included.
            if (_body.hasEffectiveAuthority && _body.healthComponent != null &&
                _body.healthComponent.alive && _body.healthComponent.combinedHealthFraction <= 0.30f)
            {
                BondrewdAudio.PlayLowHealthWarning(_body.gameObject);
            }
            // Clients only extrapolate the two timers between snapshots. They never end Overdrive
            // themselves; IsOverdrive changes only through ApplyClientSyncedState.
            if (!NetworkServer.active)
            {
                if (CartridgeSaveCooldown > 0) CartridgeSaveCooldown = Mathf.Max(0f, CartridgeSaveCooldown - Time.fixedDeltaTime);
                if (IsOverdrive && OverdriveTimer > 0) OverdriveTimer = Mathf.Max(0f, OverdriveTimer - Time.fixedDeltaTime);
                return;
            }

            if (CartridgeSaveCooldown > 0)
                CartridgeSaveCooldown = Mathf.Max(0f, CartridgeSaveCooldown - Time.fixedDeltaTime);

            // The timer can dip a little below zero before EndOverdrive resets it to 0.
            if (IsOverdrive)
            {
                OverdriveTimer -= Time.fixedDeltaTime;
                if (OverdriveTimer <= 0) EndOverdrive();
            }

            BondrewdUmbraSquad squad = EnsureSquad();
            // Retried every tick until the master's inventory exists, then subscribed exactly
            // once.
            if (_subscribedInventory == null && _body.master != null && _body.master.inventory != null)
            {
                _subscribedInventory = _body.master.inventory;
                _subscribedInventory.onInventoryChanged += SyncAllUmbraInventories;
            }

            if (squad != null)
                ZoaholicWindowTimer = squad.MaxZoaholicRemaining;

            _stateSyncTimer -= Time.fixedDeltaTime;

            if (_burdenFxCooldown > 0f)
                _burdenFxCooldown = Mathf.Max(0f, _burdenFxCooldown - Time.fixedDeltaTime);

            // forceInitial is true only on the single tick when the initial timer crosses zero. At
            // a 0.02s fixed step, 0.45s takes 23 ticks.
            bool forceInitial = false;
            if (_initialSyncTimer > 0f)
            {
                _initialSyncTimer -= Time.fixedDeltaTime;
                if (_initialSyncTimer <= 0f)
                    forceInitial = true;
            }

            if (forceInitial || _stateSyncTimer <= 0f)
                MaybeBroadcastState(forceInitial);
        }

        // Client: applies controller state broadcast by the server.
        public void ApplyClientSyncedState(float charge, bool overdrive, float overdriveTimer, float zoaTimer, float saveCd, int convertedCount)
        {
            // The host ignores snapshots because its own state is the source.
            if (NetworkServer.active)
                return;

            AbyssCharge = charge;
            OverdriveTimer = overdriveTimer;
            ZoaholicWindowTimer = zoaTimer;
            CartridgeSaveCooldown = saveCd;
            _syncedConvertedCount = Mathf.Max(0, convertedCount);

            // Skill overrides are reapplied only when the Overdrive flag actually flips, not on
            // every snapshot.
            if (overdrive != IsOverdrive)
            {
                IsOverdrive = overdrive;
                ApplyBlessedSkillOverrides(overdrive);
            }
        }

        /// <summary>
        /// Any active state sends a broadcast every 0.2s: Overdrive, an anchor, converted Umbrae or
        /// a running cooldown. This also covers the tick where the cooldown reaches zero. A fully
        /// idle state is sent only if charge has moved at least 0.5 since the last send, and
        /// otherwise it is rechecked after 0.25s. For example, with 40 last sent, a charge of 40.3
        /// is skipped and 40.6 is sent. A forced call skips the check entirely.
        /// </summary>
        private void MaybeBroadcastState(bool force)
        {
            if (!NetworkServer.active || _body == null)
                return;

            int converted = ActiveConvertedUmbraCount;
            if (!force)
            {
                bool changed = IsOverdrive != _lastSyncedOverdrive
                    || Mathf.Abs(AbyssCharge - _lastSyncedCharge) >= 0.5f
                    || converted != _lastSyncedConverted
                    || (CartridgeSaveCooldown <= 0f && _lastSyncedSaveCooldown > 0f)
                    || IsOverdrive
                    || HasZoaholicAnchor
                    || converted > 0
                    || CartridgeSaveCooldown > 0f;
                if (!changed)
                {
                    _stateSyncTimer = 0.25f;
                    return;
                }
            }

            // The sent values are stored so the next call can detect changes against them.
            _stateSyncTimer = 0.2f;
            _lastSyncedCharge = AbyssCharge;
            _lastSyncedOverdrive = IsOverdrive;
            _lastSyncedConverted = converted;
            _lastSyncedSaveCooldown = CartridgeSaveCooldown;

            BondrewdNetwork.BroadcastControllerState(
                gameObject,
                AbyssCharge,
                IsOverdrive,
                OverdriveTimer,
                ZoaholicWindowTimer,
                CartridgeSaveCooldown,
                converted);
        }

        /// <summary>
        /// Called by the squad. It refreshes the window timer, mirrors the Umbra count onto the
        /// buff, and broadcasts when the caller asks for it.
        /// </summary>
        internal void SyncFromSquad(BondrewdUmbraSquad squad, bool forceBroadcast)
        {
            ZoaholicWindowTimer = squad.MaxZoaholicRemaining;
            SyncZoaholicBuffCount();
            if (forceBroadcast)
                MaybeBroadcastState(force: true);
        }

        /// <summary>
        /// Runs on the server only. The message is sent as the chat base token, colour markup
        /// included.
        /// </summary>
        internal static void BroadcastServerChat(string message)
        {
            if (!NetworkServer.active || string.IsNullOrEmpty(message))
                return;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = message });
        }

        internal static void EmitServerSound(string soundEvent, GameObject targetObj)
        {
            if (!NetworkServer.active || targetObj == null || string.IsNullOrEmpty(soundEvent))
                return;
            RoR2.Audio.EntitySoundManager.EmitSoundServer(soundEvent, targetObj);
        }

        /// <summary>
        /// Returns a safe teleport destination near desiredPos. It falls back to fallbackPos when
        /// there is no body or no spot is found.
        /// </summary>
        internal static Vector3 FindSafePosition(Vector3 desiredPos, CharacterBody body, Vector3 fallbackPos)
        {
            if (body != null)
            {
                Vector3? safeSpot = TeleportHelper.FindSafeTeleportDestination(desiredPos, body, RoR2.RoR2Application.rng);
                if (safeSpot.HasValue)
                    return safeSpot.Value;
            }
            return fallbackPos;
        }

        public void FocusUmbrasOnTarget(GameObject targetBodyObj)
        {
            if (!NetworkServer.active || targetBodyObj == null)
                return;
            EnsureSquad()?.FocusAllOnTarget(targetBodyObj);
        }

        /// <summary>
        /// Returns false on clients, for a null pickup, or when there is no squad to send an Umbra.
        /// </summary>
        public bool DispatchUmbraForPickup(GenericPickupController pickup)
        {
            if (!NetworkServer.active || pickup == null)
                return false;
            return EnsureSquad()?.DispatchForPickup(pickup) ?? false;
        }

        // Damage soaking & Inverse Void Burden
        public void OnIncomingDamageServer(DamageInfo damageInfo)
        {
            // Runs before the hit is applied, so changing damageInfo.damage or setting rejected
            // changes or cancels what the body takes.
            if (!NetworkServer.active || damageInfo == null || damageInfo.rejected || _body == null)
                return;

            // Void deaths are never cheated, and non-lethal hits cannot kill, so both are left
            // untouched.
            DamageType type = damageInfo.damageType.damageType;

            // Skip void deaths and non-lethal hits
            if ((type & (DamageType.VoidDeath | DamageType.NonLethal)) != 0)
                return;

            // Determine projected damage post-armor and post-crit
            HealthComponent hc = _body.healthComponent;
            if (hc == null || !hc.alive) return;

            BondrewdUmbraSquad squad = EnsureSquad();

            // Inverse Void Burden (Umbra Canopy aura)
            if ((type & DamageType.BypassArmor) == 0 && damageInfo.attacker != null &&
                damageInfo.attacker != gameObject && squad != null && squad.SummonedCount > 0 &&
                damageInfo.damage > 0.5f)
            {
                // Reduce incoming damage per active Umbra, up to the canopy cap
                float perUmbra = BondrewdSynergies.GetCanopyPerUmbraFraction(_body);
                float reduction = Mathf.Min(BondrewdSynergies.GetCanopyMaxMitigation(_body), perUmbra * squad.SummonedCount);
                damageInfo.damage *= (1.0f - reduction);

                // The effect uses the already reduced damage, so a hit cut to 2 or less shows
                // nothing.
                if (_burdenFxCooldown <= 0f && damageInfo.damage > 2f && BondrewdMod.States.BondrewdVfx.VoidImpact != null)
                {
                    _burdenFxCooldown = 0.75f;
                    EffectManager.SpawnEffect(BondrewdMod.States.BondrewdVfx.VoidImpact, new EffectData
                    {
                        origin = _body.corePosition,
                        scale = 1.6f
                    }, transmit: true);
                }
            }

            // Apply crit and armor to the projected damage
            float projectedDamage = damageInfo.damage * (damageInfo.crit ? 2.0f : 1.0f);
            if ((type & DamageType.BypassArmor) == 0)
            {
                float armor = _body.armor;
                float mitigation = armor >= 0f ? (100f / (100f + armor)) : (2f - (100f / (100f - armor)));
                projectedDamage *= mitigation;
            }

            // Check if damage is lethal
            if (projectedDamage >= hc.combinedHealth)
            {
                if (TryCheatDeath(hc))
                {
                    damageInfo.rejected = true;
                }
            }
        }

        /// <summary>
        /// After damage lands, a victim left at 0 health or below gets another TryCheatDeath
        /// attempt. This catches hits the incoming check did not stop. The result is not used here.
        /// </summary>
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (!NetworkServer.active || damageReport?.victim == null) return;
            // Skip void deaths
            if ((damageReport.damageInfo.damageType.damageType & DamageType.VoidDeath) != 0)
                return;

            // Safety check in case damage wasn't intercepted by OnIncomingDamageServer (e.g. self-damage)
            if (damageReport.victim.health <= 0f)
            {
                TryCheatDeath(damageReport.victim);
            }
        }

        /// <summary>
        /// Creates the squad on the server as soon as the object starts, instead of waiting for the
        /// first FixedUpdate.
        /// </summary>
        private void Start()
        {
            EnsureSquad();
        }

        /// <summary>Server: mirror squad Umbra count onto synced Zoaholic consciousness.</summary>
        private void SyncZoaholicBuffCount()
        {
            if (!NetworkServer.active || _body == null || BondrewdBuffs.ZoaholicActive == null)
                return;

            // The buff stack equals the summoned Umbra count, or 0 when there is no squad.
            int want = _squad != null ? _squad.SummonedCount : 0;
            _body.SetBuffCount(BondrewdBuffs.ZoaholicActive.buffIndex, want);
        }

        /// <summary>Adds charge. Triggers graphical Overdrive State when hitting 100 Canister values.</summary>
        public void AddAbyssCharge(float amount)
        {
            // Charge cannot build during Overdrive. With Overflow, a gain of 20 becomes 27. The
            // total is clamped at MaxCharge; reaching it starts Overdrive, which broadcasts by
            // itself, otherwise a normal change-checked broadcast follows.
            if (!NetworkServer.active || IsOverdrive || _body == null) return;

            // Blessing of Overflow Custom Passive: +35% charge gain
            if (HasOverflowPassive)
                amount *= 1.35f;

            AbyssCharge = Mathf.Min(MaxCharge, AbyssCharge + amount);

            if (AbyssCharge >= MaxCharge)
            {
                StartOverdrive();
            }
            else
            {
                MaybeBroadcastState(force: false);
            }
        }

        // Starts Overdrive, or extends its timer when already active
        public void ExtendOrStartOverdrive()
        {
            // When inactive, adding MaxCharge fills the meter and starts Overdrive. When active,
            // 65% of the full duration is added, capped at that duration. With a full duration of
            // 8s, 1s remaining becomes 6.2s and 5s becomes 8s. The timed buffs are added again
            // with the new length.
            if (!NetworkServer.active || _body == null) return;

            if (!IsOverdrive)
            {
                AddAbyssCharge(MaxCharge);
            }
            else
            {
                float maxDur = BondrewdSynergies.GetBlessedFormDuration(_body);
                float newDur = Mathf.Min(maxDur, OverdriveTimer + maxDur * 0.65f);
                OverdriveTimer = newDur;
                if (BondrewdBuffs.BlessedForm != null) _body.AddTimedBuff(BondrewdBuffs.BlessedForm, newDur);
                _body.AddTimedBuff(RoR2.RoR2Content.Buffs.TeamWarCry, newDur);
                _body.AddTimedBuff(RoR2.RoR2Content.Buffs.CloakSpeed, newDur); // High mobility
                _body.AddTimedBuff(RoR2.RoR2Content.Buffs.FullCrit, newDur);

                EnsureSquad()?.GrantBlessedBuffs(newDur);
                MaybeBroadcastState(force: true);
            }
        }

        private void StartOverdrive()
        {
            if (_body == null) return;

            // Charge resets to 0, and AddAbyssCharge refuses gains while IsOverdrive holds, so
            // charge stays 0 for the whole Overdrive.
            float dur = BondrewdSynergies.GetBlessedFormDuration(_body);
            IsOverdrive = true;
            OverdriveTimer = dur;
            AbyssCharge = 0f;

            // Blessing of Overflow Passive: instantly heal 10% of max health
            if (HasOverflowPassive)
                _body.healthComponent?.HealFraction(0.1f, default);

            if (BondrewdBuffs.BlessedForm != null)
            {
                _body.AddTimedBuff(BondrewdBuffs.BlessedForm, dur);
            }
            _body.AddTimedBuff(RoR2.RoR2Content.Buffs.TeamWarCry, dur);
            _body.AddTimedBuff(RoR2.RoR2Content.Buffs.CloakSpeed, dur);
            _body.AddTimedBuff(RoR2.RoR2Content.Buffs.FullCrit, dur);

            // Marks stats dirty so the newly added buffs affect stats right away.
            _body.MarkAllStatsDirty();
            ApplyBlessedSkillOverrides(enable: true);
            EnsureSquad()?.GrantBlessedBuffs(dur);

            // Play abyss explosion VFX
            if (BondrewdMod.States.BondrewdVfx.AbyssExplosion != null)
            {
                EffectManager.SpawnEffect(BondrewdMod.States.BondrewdVfx.AbyssExplosion, new EffectData
                {
                    origin = transform.position,
                    scale = 6.0f
                }, transmit: true);
            }

            // Blessing voice lines
            BondrewdNetwork.BroadcastVoice(gameObject, 0.88f, 2.0f, interrupt: true,
                "you-are-truly-worthy-of-receiving-the-blessing.mp3",
                "voice_aubade.mp3",
                "simply-spectacular.mp3");

            BroadcastServerChat("<color=#B366FF>Blessing of the Abyss:</color> Overdrive active!");
            MaybeBroadcastState(force: true);
        }

        /// <summary>
        /// The timed buffs are left to expire on their own. Only the flag, the timer, the skill
        /// overrides and the stats are reset here.
        /// </summary>
        private void EndOverdrive()
        {
            IsOverdrive = false;
            OverdriveTimer = 0f;
            ApplyBlessedSkillOverrides(enable: false);
            _body?.MarkAllStatsDirty();
            MaybeBroadcastState(force: true);
        }

        /// <summary>Swaps primary, secondary and utility to their blessed variants (or back), keeping stock and recharge progress.</summary>
        private void ApplyBlessedSkillOverrides(bool enable)
        {
            // Returns early when the requested state is already applied. In each of primary,
            // secondary and utility, the first matching pair is used and the loop breaks. Enabling
            // matches on the original def; disabling matches the override or the original base
            // skill. Stock is kept but clamped to the new maxStock, so 3 stock on a slot whose new
            // def holds 2 becomes 2. Recharge progress carries over.
            if (_body == null || _body.skillLocator == null || enable == _skillOverridesApplied)
                return;
            var sl = _body.skillLocator;
            var slots = new[] { sl.primary, sl.secondary, sl.utility };
            foreach (var slot in slots)
            {
                if (slot == null) continue;
                foreach (var pair in BondrewdSurvivor.BlessedSkillPairs)
                {
                    var origDef = pair.Item1;
                    var overDef = pair.Item2;
                    if (enable)
                    {
                        if (slot.skillDef == origDef || slot.baseSkill == origDef)
                        {
                            int savedStock = slot.stock;
                            float savedRecharge = slot.rechargeStopwatch;
                            slot.SetSkillOverride(this, overDef, GenericSkill.SkillOverridePriority.Contextual);
                            slot.stock = Mathf.Clamp(savedStock, 0, slot.maxStock);
                            slot.rechargeStopwatch = savedRecharge;
                            break;
                        }
                    }
                    else
                    {
                        if (slot.skillDef == overDef || slot.baseSkill == origDef)
                        {
                            int savedStock = slot.stock;
                            float savedRecharge = slot.rechargeStopwatch;
                            slot.UnsetSkillOverride(this, overDef, GenericSkill.SkillOverridePriority.Contextual);
                            slot.stock = Mathf.Clamp(savedStock, 0, slot.maxStock);
                            slot.rechargeStopwatch = savedRecharge;
                            break;
                        }
                    }
                }
            }
            // Set even when no slot matched, so the next call with the same value returns early.
            _skillOverridesApplied = enable;
        }

        /// <summary>Umbras share Blessing of the Abyss buffs on host grants.</summary>
        internal static void GrantUmbraBlessedBuffs(CharacterMaster umbraMaster, float duration)
        {
            // Skips near-zero durations and Umbrae that are missing or dead. Each grant also heals
            // 25% of the Umbra's health.
            if (!NetworkServer.active || umbraMaster == null || duration <= 0.05f)
                return;

            CharacterBody umbraBody = umbraMaster.GetBody();
            if (umbraBody == null || umbraBody.healthComponent == null || !umbraBody.healthComponent.alive)
                return;

            if (BondrewdBuffs.BlessedForm != null)
                umbraBody.AddTimedBuff(BondrewdBuffs.BlessedForm, duration);

            umbraBody.healthComponent.HealFraction(0.25f, default);
            umbraBody.AddTimedBuff(RoR2.RoR2Content.Buffs.TeamWarCry, duration);
            umbraBody.AddTimedBuff(RoR2.RoR2Content.Buffs.FullCrit, duration);
            umbraBody.MarkAllStatsDirty();
        }

        /// <summary>
        /// Opens a Zoaholic window, 30s by default, through the squad. Only the server does this.
        /// </summary>
        public void ActivateZoaholic(Vector3 anchorPosition, float duration = 30.0f)
        {
            if (!NetworkServer.active || _body == null)
                return;
            EnsureSquad()?.ActivateZoaholic(_body, anchorPosition, duration);
        }

        public void SpawnConvertedUmbraHand(Vector3 spawnPos, string victimName, float duration = 45.0f)
        {
            if (!NetworkServer.active || _body == null)
                return;
            EnsureSquad()?.SpawnConvertedUmbraHand(_body, spawnPos, victimName, duration);
        }

        /// <summary>
        /// Attached to the master inventory's change event in FixedUpdate and detached in
        /// OnDestroy.
        /// </summary>
        internal void SyncAllUmbraInventories()
        {
            EnsureSquad()?.SyncAllInventories();
        }

        /// <summary>
        /// Destroys the body object if one exists, then the master object.
        /// </summary>
        internal static void DestroyMaster(CharacterMaster master)
        {
            if (master == null)
                return;
            GameObject body = master.GetBodyObject();
            if (body != null)
                UnityEngine.Object.Destroy(body);
            UnityEngine.Object.Destroy(master.gameObject);
        }

        /// <summary>
        /// Unsubscribes from the inventory, hides the HUD and removes skill overrides. It also
        /// detaches from the squad so the squad no longer calls back into this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribedInventory != null)
            {
                _subscribedInventory.onInventoryChanged -= SyncAllUmbraInventories;
                _subscribedInventory = null;
            }
            BondrewdHudPanel.HideForBody(gameObject);
            ApplyBlessedSkillOverrides(enable: false);
            _squad?.DetachController(this);
        }

        // Cheat Death (Zoaholic dodge & Cartridge Save)
        public bool TryCheatDeath(HealthComponent hc)
        {
            // Tries in order: one of the owner's own Umbrae, then an allied Bondrewd's Umbra when
            // the shared-Zoaholic config is on, then a cartridge save. The first success returns
            // true. False means nothing saved the body.
            if (!NetworkServer.active || _body == null) return false;
            BondrewdUmbraSquad squad = EnsureSquad();

            // 1. Transfer consciousness to an Umbra — summoned Umbrae first
            if (squad != null && squad.TryConsumeNearestForTransfer(transform.position, out Vector3 bestPos))
            {
                CompleteUmbraTransfer(hc, bestPos, null);
                return true;
            }

            // Multiplayer Synced Zoaholic: Scan allied Bondrewds on the same team for active Umbras
            bool useSharedZoaholic = BondrewdConfig.MultiplayerSharedZoaholic;
            if (useSharedZoaholic && TryConsumeAlliedUmbraForTransfer(transform.position, out Vector3 alliedBestPos, out string donorName))
            {
                CompleteUmbraTransfer(hc, alliedBestPos, donorName);
                return true;
            }

            // 2. Cartridge Save (Abyss Cartridge Module: Cartridge Reserves)
            if (CartridgeSaveCooldown <= 0f && AbyssCharge >= BondrewdConfig.CartridgeSaveThreshold)
            {
                AbyssCharge = 0f;
                CartridgeSaveCooldown = BondrewdSynergies.GetCartridgeSaveCooldown(_body);

                // Restore partial health
                hc.Networkhealth = Mathf.Max(1f, hc.fullHealth * 0.25f);
                _body.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 2.0f);

                if (BondrewdMod.States.BondrewdVfx.AbyssExplosion != null)
                {
                    EffectManager.SpawnEffect(BondrewdMod.States.BondrewdVfx.AbyssExplosion, new EffectData
                    {
                        origin = transform.position,
                        scale = 8.0f
                    }, transmit: true);
                }

                // Railgunner explosion sound
                EmitServerSound("Play_railgunner_shift_alt_explo", gameObject);

                BondrewdNetwork.BroadcastVoice(gameObject, 0.92f, 1.5f, interrupt: true,
                    "doesn-t-sound-so-bad-does-it.mp3",
                    "voice_most_regrettable.mp3",
                    "how-about-that.mp3");

                BroadcastServerChat("<color=#FF66CC>Cartridge Expended:</color> Lethal Curse absorbed!");
                MaybeBroadcastState(force: true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Goes through player masters in list order and keeps only allied Bondrewds of the same
        /// team other than self. The first ally whose squad gives up an Umbra supplies the position
        /// and the donor name. A body with no team component counts as team Player.
        /// </summary>
        private bool TryConsumeAlliedUmbraForTransfer(Vector3 originPos, out Vector3 transferPos, out string donorName)
        {
            transferPos = Vector3.zero;
            donorName = string.Empty;
            if (_body == null || BondrewdSurvivor.BodyPrefab == null)
                return false;

            TeamIndex myTeam = _body.teamComponent != null ? _body.teamComponent.teamIndex : TeamIndex.Player;
            CharacterMaster selfMaster = _body.master;

            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                if (!BondrewdUmbraSquad.IsAlliedBondrewdPcmc(pcmc, selfMaster, myTeam, out var ally))
                    continue;

                BondrewdUmbraSquad allySquad = ally.GetComponent<BondrewdUmbraSquad>();
                if (allySquad != null && allySquad.TryConsumeNearestForTransfer(originPos, out transferPos))
                {
                    donorName = BondrewdUmbraSquad.GetPlayerDisplayName(pcmc);
                    return true;
                }
            }
            return false;
        }

        private void CompleteUmbraTransfer(HealthComponent hc, Vector3 bestPos, string alliedDonorName)
        {
            if (_body == null)
                return;

            // A safe spot near the Umbra is preferred. If none is found, the body is teleported to
            // the Umbra's own position.
            Vector3 safePos = FindSafePosition(bestPos, _body, bestPos);

            // Health is set to 60% of fullHealth, at least 1, followed by 3s of invincibility
            // before the teleport.
            hc.Networkhealth = Mathf.Max(1f, hc.fullHealth * 0.6f);
            _body.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 3.0f);
            TeleportHelper.TeleportBody(_body, safePos, true);

            if (BondrewdMod.States.BondrewdVfx.AbyssExplosion != null)
            {
                EffectManager.SpawnEffect(BondrewdMod.States.BondrewdVfx.AbyssExplosion, new EffectData
                {
                    origin = safePos,
                    scale = 10.0f
                }, transmit: true);
            }

            // Void Fiend pop sound
            EmitServerSound("Play_voidman_R_pop", gameObject);

            BondrewdNetwork.BroadcastVoice(gameObject, 0.92f, 1.5f, interrupt: true,
                "how-about-that.mp3",
                "doesn-t-sound-so-bad-does-it.mp3",
                "voice_commotion.mp3",
                "voice_most_regrettable.mp3");

            // The chat message names both players only when an ally's Umbra was used.
            if (!string.IsNullOrEmpty(alliedDonorName))
            {
                string victimName = BondrewdUmbraSquad.GetPlayerDisplayName(_body.master?.playerCharacterMasterController);
                BroadcastServerChat(
                    $"<color=#B366FF>Zoaholic:</color> {victimName}'s consciousness transferred into {alliedDonorName}'s Umbrae!");
            }
            else
            {
                BroadcastServerChat("<color=#B366FF>Zoaholic:</color> Consciousness transferred to an Umbrae!");
            }
            MaybeBroadcastState(force: true);
        }

    }
}
