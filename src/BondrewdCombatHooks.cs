/*
 * Turns server combat events into Bondrewd mechanics: Abyssal Charge gain, Unraveled and Shaker
 * needle stacking, needle detonations, Contagion Umbra spawns and voice lines. A Harmony postfix
 * on pings redirects Umbras. Init must run to subscribe the handlers. Every damage report first
 * grants charge, to a Bondrewd body or a reduced share to an Umbra's owner. It then picks a debuff
 * branch from the attacker's active primary state and damage source. The only shared state is a
 * kill counter that spaces out kill voice lines.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using BondrewdMod.States;

namespace BondrewdMod
{
    /// <summary>
    /// Global hooks for Abyssal Charge gain, Shaker apply/detonate, Unraveled stacking, and
    /// Primordial Contagion kill → Umbra spawns.
    /// </summary>
    public static class BondrewdCombatHooks
    {
        /// <summary>
        /// Counts kills by every attacker that has a BondrewdController, shared across all of them
        /// and never reset here.
        /// </summary>
        private static int _killCounter;

        /// <summary>
        /// Each call adds the handlers again, so calling it twice would make every event fire them
        /// twice.
        /// </summary>
        internal static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathGlobal;
            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnTeleporterBeginCharging;
        }

        private static void OnTeleporterBeginCharging(TeleporterInteraction _)
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Only a body this instance has effective authority over and that has a controller
                // qualifies; the break below limits the quip to one per teleporter event even with
                // several such bodies.
                if (body == null || !body.hasEffectiveAuthority) continue;
                if (body.GetComponent<BondrewdController>() == null) continue;
                BondrewdAudio.PlayCombatQuip(body.gameObject, 0.8f,
                    new string[] { "voice_aubade.mp3", "voice_show_it_to_me.mp3" });
                break;
            }
        }

        private static void OnCharacterDeathGlobal(DamageReport report)
        {
            if (report?.attackerBody == null) return;
            BondrewdController ctrl = report.attackerBody.GetComponent<BondrewdController>();
            if (ctrl == null) return;

            // Contagion rolls only on the server and never for player-team victims.
            if (NetworkServer.active && ctrl.HasContagionPassive && report.victimBody != null
                && report.victimTeamIndex != TeamIndex.Player)
            {
                // The synergy value is treated as a fraction and scaled because Util.CheckRoll
                // takes a percent, so 0.15 becomes a 15% roll.
                float contagionChance = BondrewdSynergies.GetContagionProcChance(report.attackerBody) * 100f;
                if (Util.CheckRoll(contagionChance, report.attackerMaster))
                    ctrl.SpawnConvertedUmbraHand(report.victimBody.footPosition, report.victimBody.GetDisplayName(), 45f);
            }

            // Incremented before the test, so the 12th, 24th and later kills speak; a boss kill
            // speaks regardless of the count.
            _killCounter++;
            if ((report.victimBody != null && report.victimBody.isBoss) || _killCounter % 12 == 0)
            {
                BondrewdNetwork.BroadcastVoice(report.attackerBody.gameObject, 0.78f,
                    8f, false, new string[] { "simply-spectacular.mp3", "voice_high_spirits.mp3", "voice_keen_insight.mp3" });
            }
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            CharacterBody attacker = report?.attackerBody;
            DamageInfo damageInfo = report?.damageInfo;
            if (attacker == null || damageInfo == null) return;

            BondrewdController ctrl = attacker.GetComponent<BondrewdController>();
            // Hits with a zero proc coefficient give no charge. At proc 1 and multiplier 1.5,
            // charge is 3.2 × 1.5 = 4.8; the cap of 9 is reached once the product passes about
            // 2.81.
            if (damageInfo.procCoefficient > 0f)
            {
                if (ctrl != null)
                {
                    float gainMult = BondrewdSynergies.GetChargeGainMultiplier(attacker);
                    float charge = Mathf.Min(9f,
                        3.2f * damageInfo.procCoefficient * gainMult);
                    ctrl.AddAbyssCharge(charge);
                }
                else if (attacker.baseNameToken == "BONDREWD_UMBRA_NAME")
                {
                    // An Umbra is recognised by its name token and credits the body of its owning
                    // master; a null anywhere in that chain skips the gain.
                    CharacterBody parent = attacker.master?.minionOwnership?.ownerMaster?.GetBody();
                    BondrewdController parentCtrl = parent != null ? parent.GetComponent<BondrewdController>() : null;
                    if (parentCtrl != null)
                    {
                        float gainMult = BondrewdSynergies.GetChargeGainMultiplier(parent);
                        // The owner receives 35% of the capped amount, so 4.8 becomes 1.68, and at
                        // most 3.15.
                        parentCtrl.AddAbyssCharge(Mathf.Min(9f,
                            3.2f * damageInfo.procCoefficient * gainMult) * 0.35f);
                    }
                }
            }

            CharacterBody victim = report.victimBody;
            if (victim == null) return;

            DamageTypeCombo damageType = damageInfo.damageType;
            DamageSource damageSource = damageType.damageSource;
            // A Secondary hit from a Bondrewd body on a living victim retargets its Umbras before
            // any debuff handling.
            if (ctrl != null && damageSource == DamageSource.Secondary
                && victim.healthComponent != null && victim.healthComponent.alive)
            {
                ctrl.FocusUmbrasOnTarget(victim.gameObject);
            }

            // Past this point only Bondrewd or Umbra attackers continue, and only once the
            // ShakerNeedle buff is registered.
            if ((ctrl == null && attacker.baseNameToken != "BONDREWD_UMBRA_NAME") || BondrewdBuffs.ShakerNeedle == null) return;

            // The BypassArmor flag and the active primary state separate the two primaries: Shaker
            // hits lack the flag, Sparagmos hits carry it.
            bool shakerPrimary = damageSource == DamageSource.Primary
                && (damageType.damageType & DamageType.BypassArmor) == 0
                && attacker.skillLocator != null && attacker.skillLocator.primary != null
                && attacker.skillLocator.primary.activationState.stateType == typeof(Shaker);
            if (damageSource == DamageSource.Primary && (damageType.damageType & DamageType.BypassArmor) != 0
                && BondrewdBuffs.Unraveled != null && attacker.skillLocator != null && attacker.skillLocator.primary != null
                && attacker.skillLocator.primary.activationState.stateType == typeof(Sparagmos))
            {
                bool blessedForUnravel = BondrewdBuffs.BlessedForm != null && attacker.HasBuff(BondrewdBuffs.BlessedForm);
                // Stacks added are the proc coefficient times 2 with Blessed Form or 1 without,
                // rounded, with a floor of 1. A proc of 1.0 while blessed adds 2, and a proc of
                // 0.4 rounds to 0 and becomes 1.
                int unravelAdd = Mathf.Max(1, Mathf.RoundToInt((blessedForUnravel
                    ? 2f : 1f) * damageInfo.procCoefficient));
                int current = victim.GetBuffCount(BondrewdBuffs.Unraveled);
                int cap = BondrewdSynergies.GetMaxUnravelStacks(attacker);
                // The count is written only when it rises, so a victim at or above the cap is
                // never lowered.
                int next = Mathf.Min(cap, current + unravelAdd);
                if (next > current)
                    victim.SetBuffCount(BondrewdBuffs.Unraveled.buffIndex, next);
            }
            else if (shakerPrimary)
            {
                int needleCap = BondrewdSynergies.GetMaxAscentCurseStacks(attacker);
                // Each Shaker hit adds one 8-second stack, and the stack count cannot pass
                // needleCap.
                victim.AddTimedBuff(BondrewdBuffs.ShakerNeedle, 8f, needleCap);
            }
            else if (damageSource == DamageSource.Secondary)
            {
                // The count is read before the stacks are cleared, so the detonation scales with
                // every needle the victim held.
                int existing = victim.GetBuffCount(BondrewdBuffs.ShakerNeedle);
                if (existing > 0)
                {
                    victim.SetBuffCount(BondrewdBuffs.ShakerNeedle.buffIndex, 0);
                    DetonateShakerNeedles(attacker, victim, existing);
                }
            }
        }

        private static void DetonateShakerNeedles(CharacterBody attacker, CharacterBody victim, int stacks)
        {
            Vector3 pos = victim.corePosition;
            if (BondrewdVfx.ShakerDetonateVfx != null)
            {
                // The effect size grows 0.4 per stack from 2.5 and clamps at 7. Five stacks give
                // 4.5; twelve would give 7.3 and are clamped to 7.
                EffectManager.SpawnEffect(BondrewdVfx.ShakerDetonateVfx, new EffectData
                {
                    origin = pos,
                    scale = Mathf.Clamp(2.5f + stacks * 0.4f, 2.5f, 7f)
                }, true);
            }
            BondrewdController.EmitServerSound("Play_voidman_m2_explode", victim.gameObject);
            // A 6-unit blast with no falloff deals stacks × detonation multiplier × attacker
            // damage, with its own crit roll. Its NoneSpecified source keeps its hits out of the
            // Primary and Secondary branches, but its 0.4 proc coefficient still grants charge
            // through the damage handler.
            BlastAttack blast = new BlastAttack
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                teamIndex = attacker.teamComponent != null ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                position = pos,
                radius = 6f,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = stacks * BondrewdSynergies.GetNeedleDetonationMultiplier(attacker) * attacker.damage,
                damageType = DamageType.Generic | DamageSource.NoneSpecified,
                crit = Util.CheckRoll(attacker.crit, attacker.master),
                procCoefficient = 0.4f
            };
            blast.Fire();
        }
    }

    /// <summary>Ping on an enemy to direct all Umbras onto that target, or on a pickup to send an Umbra for it.</summary>
    [HarmonyLib.HarmonyPatch(typeof(RoR2.PingerController), "SetCurrentPing")]
    internal static class BondrewdPingHooks
    {
        /// <summary>
        /// Runs after SetCurrentPing on the server only; __0 is the ping just set, and the pinger's
        /// own object must carry a CharacterMaster whose body is a Bondrewd.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(RoR2.PingerController __instance, RoR2.PingerController.PingInfo __0)
        {
            if (!NetworkServer.active || __instance == null || !__0.active || __0.targetNetworkIdentity == null) return;
            CharacterMaster master = __instance.GetComponent<CharacterMaster>();
            CharacterBody body = master != null ? master.GetBody() : null;
            BondrewdController ctrl = body != null ? body.GetComponent<BondrewdController>() : null;
            if (body == null || ctrl == null) return;

            GameObject obj = __0.targetNetworkIdentity.gameObject;
            if (obj == null) return;

            CharacterBody targetBody = obj.GetComponent<CharacterBody>();
            // A living body on another team counts as an enemy. It focuses the Umbras and marks
            // the target, and the return below keeps that ping from also being treated as a
            // pickup.
            if (targetBody != null && targetBody.healthComponent != null && targetBody.healthComponent.alive
                && targetBody.teamComponent != null && body.teamComponent != null
                && targetBody.teamComponent.teamIndex != body.teamComponent.teamIndex)
            {
                ctrl.FocusUmbrasOnTarget(obj);
                if (BondrewdVfx.VoidImpact != null)
                {
                    EffectManager.SpawnEffect(BondrewdVfx.VoidImpact, new EffectData
                    {
                        origin = targetBody.corePosition,
                        scale = 1.6f
                    }, true);
                }
                return;
            }

            // Any other pinged object sends an Umbra only if it has a GenericPickupController.
            GenericPickupController pickup = obj.GetComponent<GenericPickupController>();
            if (pickup != null)
                ctrl.DispatchUmbraForPickup(pickup);
        }
    }
}
