/*
 * Derives the item-based bonuses for Bondrewd and his Umbras. Each getter reads the body's
 * effective stack counts of certain items and turns them into durations, multipliers, ranges,
 * radii or stack caps. Most results add a per-stack amount to a base, often taken from
 * BondrewdConfig, and then cap it. Every getter goes through Count, so a null body, item or
 * inventory simply yields the base value. The class holds no state, so the getters can be called
 * in any order.
 */
using RoR2;
using UnityEngine;
using static BondrewdMod.BondrewdConfig;

namespace BondrewdMod
{
    /// <summary>
    /// 아이템 시너지 보정 (서버 권위).
    /// </summary>
    public static class BondrewdSynergies
    {
        /// <summary>선두름 누적 절대 상한.</summary>
        public const int AbsoluteMaxAscentCurseStacks = 15;

        /// <summary>민해 스택 절대 상한.</summary>
        public const int AbsoluteMaxUnravelStacks = 15;

        /// <summary>
        /// Returns the effective stack count, clamped at zero so a negative count never lowers a
        /// bonus. A null body, item or inventory counts as zero.
        /// </summary>
        private static int Count(CharacterBody body, ItemDef item)
        {
            if (body == null || item == null)
                return 0;
            Inventory inv = body.inventory;
            if (inv == null)
                return 0;
            return Mathf.Max(0, inv.GetItemCountEffective(item));
        }

        // ---------------------------------------------------------------
        // Zoaholic & Contagion
        // ---------------------------------------------------------------

        public static float GetUmbraBonusDuration(CharacterBody body)
        {
            // Sums fixed seconds per stack with no cap. For example, 2 WardOnLevel and 1
            // GhostOnKill give 8 + 15 = 23 seconds.
            return 0f
                + Count(body, RoR2Content.Items.WardOnLevel) * 4f
                + Count(body, RoR2Content.Items.Squid) * 4f
                + Count(body, DLC3Content.Items.DronesDropDynamite) * 5f
                + Count(body, DLC1Content.Items.MinorConstructOnKill) * 6f
                + Count(body, RoR2Content.Items.BeetleGland) * 8f
                + Count(body, RoR2Content.Items.RoboBallBuddy) * 8f
                + Count(body, DLC3Content.Items.PhysicsProjectile) * 8f
                + Count(body, DLC1Content.Items.DroneWeapons) * 10f
                + Count(body, DLC1Content.Items.VoidMegaCrabItem) * 12f
                + Count(body, RoR2Content.Items.GhostOnKill) * 15f;
        }

        /// <summary>
        /// With the default base, the same 23-second bonus gives 53 seconds. Contagion shares the
        /// identical bonus on a 45-second base.
        /// </summary>
        public static float GetZoaholicDuration(CharacterBody body, float baseDuration = 30f)
        {
            return baseDuration + GetUmbraBonusDuration(body);
        }

        public static float GetContagionDuration(CharacterBody body, float baseDuration = 45f)
        {
            return baseDuration + GetUmbraBonusDuration(body);
        }

        public static int GetMaxContagionUmbras(CharacterBody body)
        {
            // GhostOnKill, EquipmentMagazineVoid and VoidMegaCrabItem stacks are pooled, and at
            // most 5 of them count toward the cap.
            int maskStacks = Count(body, RoR2Content.Items.GhostOnKill)
                + Count(body, DLC1Content.Items.EquipmentMagazineVoid)
                + Count(body, DLC1Content.Items.VoidMegaCrabItem);
            return BondrewdUmbraSquad.BaseMaxConvertedUmbras + Mathf.Min(5, maskStacks);
        }

        public static float GetContagionProcChance(CharacterBody body)
        {
            // Adds 1.5% per Clover and 2% per CloverVoid to the configured chance, clamped to
            // 0..1. With 2 Clovers the chance rises by 0.03.
            return Mathf.Clamp01(
                ContagionProcChance
                + Count(body, RoR2Content.Items.Clover) * 0.015f
                + Count(body, DLC1Content.Items.CloverVoid) * 0.02f);
        }

        // ---------------------------------------------------------------
        // Blessed / 심연 충전
        // ---------------------------------------------------------------

        public static float GetChargeGainMultiplier(CharacterBody body)
        {
            // Additive bonus starting at 1, with no cap. For example, 1 AlienHead and 2 Clover
            // give 1 + 0.25 + 0.30 = 1.55.
            float bonus = 1f
                            + Count(body, RoR2Content.Items.PersonalShield) * 0.06f
                            + Count(body, DLC3Content.Items.ShieldBooster) * 0.08f
                            + Count(body, DLC2Content.Items.IncreasePrimaryDamage) * 0.08f
                            + Count(body, DLC1Content.Items.EquipmentMagazineVoid) * 0.1f
                            + Count(body, DLC1Content.Items.CloverVoid) * 0.1f
                            + Count(body, RoR2Content.Items.ShieldOnly) * 0.12f
                            + Count(body, RoR2Content.Items.EquipmentMagazine) * 0.12f
                            + Count(body, RoR2Content.Items.Clover) * 0.15f
                            + Count(body, RoR2Content.Items.AlienHead) * 0.25f;

            // The configured multiplier scales the whole item bonus, so the two multiply rather
            // than add.
            return AbyssalChargeGainMultiplier * bonus;
        }

        public static float GetBlessedFormDuration(CharacterBody body)
        {
            // Item seconds added on top of the configured Blessed duration.
            float bonus = Count(body, RoR2Content.Items.EquipmentMagazine) * 0.8f
                            + Count(body, DLC1Content.Items.EquipmentMagazineVoid) * 0.8f
                            + Count(body, RoR2Content.Items.EnergizedOnEquipmentUse) * 1.2f
                            + Count(body, DLC2Content.Items.BoostAllStats) * 1.5f
                            + Count(body, RoR2Content.Items.HeadHunter) * 2.0f
                            + Count(body, RoR2Content.Items.AlienHead) * 2.5f;
            // The result always stays within 2 to 30 seconds, however large the config or the item
            // bonus is.
            return Mathf.Clamp(BlessedFormDuration + bonus, 2f, 30f);
        }

        public static float GetCartridgeSaveCooldown(CharacterBody body)
        {
            // Each EquipmentMagazine removes 3 seconds and each EquipmentMagazineVoid removes 2.
            float reduction = Count(body, RoR2Content.Items.EquipmentMagazine) * 3f
                            + Count(body, DLC1Content.Items.EquipmentMagazineVoid) * 2f;
            // The cooldown never drops below 15 seconds.
            return Mathf.Max(15f, CartridgeSaveCooldown - reduction);
        }

        // ---------------------------------------------------------------
        // 재편 슈트 / 군홧발 Umbra
        // ---------------------------------------------------------------

        public static float GetCanopyPerUmbraFraction(CharacterBody body)
        {
            // The extra 0.02 comes from having any WardOnLevel at all. It does not scale with
            // stacks.
            float extra = Count(body, RoR2Content.Items.WardOnLevel) > 0 ? 0.02f : 0f;
            return 0.12f + extra;
        }

        public static float GetCanopyMaxMitigation(CharacterBody body)
        {
            // Per-stack shield bonuses on a 0.25 base. For example, 2 ShieldOnly add 0.10 for
            // 0.35, while 3 would give 0.40 and are capped.
            float shieldBonus = Count(body, RoR2Content.Items.ArmorPlate) * 0.015f
                                + Count(body, RoR2Content.Items.PersonalShield) * 0.02f
                                + Count(body, DLC3Content.Items.ShieldBooster) * 0.04f
                                + Count(body, RoR2Content.Items.ShieldOnly) * 0.05f;
            // Mitigation never exceeds 0.38.
            return Mathf.Min(0.38f, 0.25f + shieldBonus);
        }

        /// <summary>WardOnLevel이 Umbra 전용으로 주는 갑옷.</summary>
        public static float GetUmbraArmorBonus(CharacterBody body)
        {
            // 15 armor per stack, so 6 stacks reach the 90 cap.
            return Mathf.Min(90f, Count(body, RoR2Content.Items.WardOnLevel) * 15f);
        }

        public static float GetUmbraDamageMultiplier(CharacterBody body)
        {
            // Four construct-type items are pooled. The regen bonus below uses the same pool.
            int constructs = Count(body, RoR2Content.Items.BeetleGland)
                             + Count(body, RoR2Content.Items.RoboBallBuddy)
                             + Count(body, DLC1Content.Items.MinorConstructOnKill)
                             + Count(body, DLC1Content.Items.VoidMegaCrabItem);
            // Adds 10% per pooled stack up to +80%, so 8 stacks reach the maximum of 1.8.
            return 1f + Mathf.Min(0.8f, constructs * 0.10f);
        }

        public static float GetUmbraRegenBonus(CharacterBody body)
        {
            int constructs = Count(body, RoR2Content.Items.BeetleGland)
                             + Count(body, RoR2Content.Items.RoboBallBuddy)
                             + Count(body, DLC1Content.Items.MinorConstructOnKill)
                             + Count(body, DLC1Content.Items.VoidMegaCrabItem);
            // Adds 1.2 per pooled stack, so 10 stacks reach the 12 cap.
            return Mathf.Min(12f, constructs * 1.2f);
        }

        public static float GetUmbraAttackSpeedMultiplier(CharacterBody body)
        {
            // DroneWeapons and DronesDropDynamite are pooled.
            int weaponDrones = Count(body, DLC1Content.Items.DroneWeapons)
                               + Count(body, DLC3Content.Items.DronesDropDynamite);
            // Adds 0.12 per stack, capped at +0.9. At 8 stacks the raw bonus would be 0.96, so it
            // stops at 1.9.
            return 1f + Mathf.Min(0.9f, weaponDrones * 0.12f);
        }

        public static float GetUmbraMoveSpeedMultiplier(CharacterBody body)
        {
            // GhostOnKill and PhysicsProjectile are pooled.
            int movement = Count(body, RoR2Content.Items.GhostOnKill)
                           + Count(body, DLC3Content.Items.PhysicsProjectile);
            // Adds 0.10 per stack, so 6 stacks reach the cap of 1.6.
            return 1f + Mathf.Min(0.6f, movement * 0.10f);
        }

        // ---------------------------------------------------------------
        // 선두름 / 민해 스택
        // ---------------------------------------------------------------

        public static int GetMaxUnravelStacks(CharacterBody body)
        {
            // Each FocusConvergence raises the base cap by one. The result never exceeds
            // AbsoluteMaxUnravelStacks, which is 15.
            return Mathf.Min(AbsoluteMaxUnravelStacks, BondrewdStatHooks.BaseMaxUnravelStacks + Count(body, RoR2Content.Items.FocusConvergence));
        }

        public static int GetMaxAscentCurseStacks(CharacterBody body)
        {
            // Each BleedOnHit or BleedOnHitVoid stack adds one to the cap, with the same absolute
            // limit of 15.
            int bleedBonus = Count(body, RoR2Content.Items.BleedOnHit)
                             + Count(body, DLC1Content.Items.BleedOnHitVoid);
            return Mathf.Min(AbsoluteMaxAscentCurseStacks, BondrewdStatHooks.BaseMaxAscentCurseStacks + bleedBonus);
        }

        public static float GetNeedleDetonationMultiplier(CharacterBody body)
        {
            // Uncapped multiplier on a 1.4 base. For example, 1 BleedOnHit and 1 DeathMark give
            // 1.4 + 0.15 + 0.20 = 1.75.
            return 1.4f
                   + Count(body, RoR2Content.Items.BleedOnHit) * 0.15f
                   + Count(body, DLC1Content.Items.BleedOnHitVoid) * 0.20f
                   + Count(body, RoR2Content.Items.DeathMark) * 0.20f;
        }

        // ---------------------------------------------------------------
        // Sparagmos / Gangway / Third-Works / Far-Caress
        // ---------------------------------------------------------------

        public static float GetSparagmosRange(CharacterBody body, float baseRange)
        {
            // Adds 20 per FocusConvergence to the caller's base range. The bonus stops at +80,
            // which is reached at 4 stacks.
            return baseRange + Mathf.Min(80f, Count(body, RoR2Content.Items.FocusConvergence) * 20f);
        }

        public static float GetSparagmosBonusCoefficient(CharacterBody body)
        {
            // Bonus coefficient of 0.35 per LaserTurbine with no cap. With no LaserTurbine it is
            // zero.
            return Count(body, RoR2Content.Items.LaserTurbine) * 0.35f;
        }

        public static float GetSparagmosBonusBlastRadius(CharacterBody body)
        {
            // Adds 1.5 per stack, so 4 stacks reach the 6 cap.
            return Mathf.Min(6f, Count(body, RoR2Content.Items.LaserTurbine) * 1.5f);
        }

        public static int GetGangwayExtraBeams(CharacterBody body)
        {
            // BounceNearby counts double. For example, 1 SecondarySkillMagazine and 2 BounceNearby
            // give 5 extra beams.
            int extraBeams = Count(body, RoR2Content.Items.SecondarySkillMagazine)
                            + Count(body, DLC1Content.Items.ChainLightningVoid)
                            + Count(body, RoR2Content.Items.BounceNearby) * 2;
            // At most 10 extra beams.
            return Mathf.Min(10, extraBeams);
        }

        public static float GetGangwaySearchRadius(CharacterBody body)
        {
            // Ranges from 90 to 150, with 15 per BounceNearby stack.
            return 90f + Mathf.Min(60f, Count(body, RoR2Content.Items.BounceNearby) * 15f);
        }

        public static float GetThirdWorksBonusRadius(CharacterBody body)
        {
            // The cap of 4.5 applies to the combined sum of both items, not to each item
            // separately.
            return Mathf.Min(4.5f, Count(body, RoR2Content.Items.SecondarySkillMagazine) * 0.6f
                + Count(body, RoR2Content.Items.StunChanceOnHit) * 0.5f);
        }

        public static float GetThirdWorksPullMultiplier(CharacterBody body)
        {
            // Adds 0.15 per StunChanceOnHit stack, capped at double. At 7 stacks the raw 1.05 is
            // cut to 1.
            return 1f + Mathf.Min(1f, Count(body, RoR2Content.Items.StunChanceOnHit) * 0.15f);
        }

        public static float GetFarCaressRange(CharacterBody body, float baseRange)
        {
            // Feather and UtilitySkillMagazine bonuses are summed before the shared +35 cap is
            // applied.
            return baseRange + Mathf.Min(35f, Count(body, RoR2Content.Items.Feather) * 6f
                + Count(body, RoR2Content.Items.UtilitySkillMagazine) * 10f);
        }

        public static float GetFarCaressSpeedMultiplier(CharacterBody body)
        {
            // Adds 0.12 per Feather, capped at +0.75. At 7 stacks the raw 0.84 is cut.
            return 1f + Mathf.Min(0.75f, Count(body, RoR2Content.Items.Feather) * 0.12f);
        }

        public static int GetFarCaressChainTargets(CharacterBody body, bool blessed)
        {
            // Blessed adds a flat 3 targets. UtilitySkillMagazine adds 2 per stack up to 6, so the
            // result tops out at 9.
            return (blessed ? 3 : 0) + Mathf.Min(6, Count(body, RoR2Content.Items.UtilitySkillMagazine) * 2);
        }

        // ---------------------------------------------------------------
        // Cartridge Eject / Prushka
        // ---------------------------------------------------------------

        public static float GetCartridgeEjectSpeedMultiplier(CharacterBody body)
        {
            // Adds 0.12 per SprintBonus, so 5 stacks reach the cap of 1.6.
            return 1f + Mathf.Min(0.6f, Count(body, RoR2Content.Items.SprintBonus) * 0.12f);
        }

        public static float GetCartridgeEjectChargeBurst(CharacterBody body)
        {
            // Adds 8 per UtilitySkillMagazine to the configured burst, with no cap.
            return CartridgeEjectChargeBurst + Count(body, RoR2Content.Items.UtilitySkillMagazine) * 8f;
        }

        public static float GetCartridgeEjectBlastRadius(CharacterBody body)
        {
            // Ranges from 8 to 16, with 3 per stack, so the cap is reached at the third stack.
            return 8f + Mathf.Min(8f, Count(body, RoR2Content.Items.UtilitySkillMagazine) * 3f);
        }

        public static float GetPrushkaHealFraction(CharacterBody body)
        {
            // Adds 0.15 per IncreaseHealing on 0.40. Three stacks give 0.85, which is the cap.
            return Mathf.Min(0.85f, 0.40f + Count(body, RoR2Content.Items.IncreaseHealing) * 0.15f);
        }

        public static float GetPrushkaDamageCoefficient(CharacterBody body)
        {
            // Adds 1.5 per Talisman on a base of 6, with no cap.
            return 6f + Count(body, RoR2Content.Items.Talisman) * 1.5f;
        }

        public static float GetPrushkaBlastRadius(CharacterBody body)
        {
            // Ranges from 16 to 24, with 3 per IncreaseHealing stack.
            return 16f + Mathf.Min(8f, Count(body, RoR2Content.Items.IncreaseHealing) * 3f);
        }
    }
}
