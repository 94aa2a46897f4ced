/*
 * Defines four custom buffs and applies their effects through two Harmony patches. After
 * CharacterBody.RecalculateStats finishes, a postfix adjusts the stats the game has just computed,
 * writing them back through property setters bound by reflection. Before
 * HealthComponent.TakeDamageProcess runs, a prefix scales the incoming DamageInfo. Both patches
 * read the BuffDef references that BondrewdBuffs.Build assigns, so buff effects only start once
 * Build has run.
 */
using RoR2;
using UnityEngine;

namespace BondrewdMod
{
    /// <summary>
    /// As a postfix, every value it writes is applied on top of the game's own recalculation, and
    /// is replaced on the next recalculation.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    internal static class BondrewdStatHooks
    {
        public const int BaseMaxAscentCurseStacks = 10;
        public const int MaxAscentCurseStacks = 10;
        public const float CurseMovePenaltyPerStack = 0.03f;
        public const float CurseAttackSpeedPenaltyPerStack = 0.03f;
        public const float CurseDamagePenaltyPerStack = 0.02f;
        /// <summary>
        /// Flat armor, added rather than multiplied.
        /// </summary>
        public const float BlessedArmorBonus = 60f;
        public const int BaseMaxUnravelStacks = 10;
        public const int MaxUnravelStacks = 10;
        /// <summary>
        /// Fraction of extra incoming damage per Unraveled stack; for example, 3 stacks scale a hit
        /// by 1.06.
        /// </summary>
        public const float UnravelDamageTakenPerStack = 0.02f;

        // Set once at first successful resolve, cached thereafter.
        private static System.Action<CharacterBody, float> _setArmor;
        private static System.Action<CharacterBody, float> _setMoveSpeed;
        private static System.Action<CharacterBody, float> _setAttackSpeed;
        private static System.Action<CharacterBody, float> _setDamage;
        private static System.Action<CharacterBody, float> _setRegen;
        /// <summary>
        /// Once set, binding is never retried, and the stat postfix does nothing for the rest of
        /// the session.
        /// </summary>
        private static bool _settersFailed;

        private static bool EnsureSetters()
        {
            // _setArmor is bound first and is reset to null on failure, so a non-null value means
            // all five setters were bound.
            if (_setArmor != null) { return true; }
            if (_settersFailed) { return false; }
            try
            {
                _setArmor = Setter("armor");
                _setMoveSpeed = Setter("moveSpeed");
                _setAttackSpeed = Setter("attackSpeed");
                _setDamage = Setter("damage");
                _setRegen = Setter("regen");
                return true;
            }
            catch (System.Exception ex)
            {
                _settersFailed = true;
                _setArmor = null;
                BondrewdPlugin.Log?.LogError($"BondrewdStatHooks: could not bind CharacterBody stat setters: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Looks up the named property's setter and wraps it in a typed delegate; any exception
        /// thrown here is caught by EnsureSetters.
        /// </summary>
        private static System.Action<CharacterBody, float> Setter(string property)
        {
            return HarmonyLib.AccessTools.MethodDelegate<System.Action<CharacterBody, float>>(
                HarmonyLib.AccessTools.PropertySetter(typeof(CharacterBody), property));
        }

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(CharacterBody __instance)
        {
            CharacterBody body = __instance;
            // Without a body or bound setters, the stats stay as the game computed them.
            if (body == null || !EnsureSetters())
            {
                return;
            }

            // Blessed Form: +60 flat armor while the buff is active.
            if (BondrewdBuffs.BlessedForm != null && body.HasBuff(BondrewdBuffs.BlessedForm))
            {
                // Reads body.armor after the base recalculation, so the bonus stacks with every
                // other armor source.
                _setArmor(body, body.armor + BlessedArmorBonus);
            }

            // Umbra: armor, damage, regen, attack speed and move speed bonuses.
            if (body.baseNameToken == "BONDREWD_UMBRA_NAME")
            {
                // Umbra is recognised by its name token. Additive bonuses apply only when
                // positive; multipliers apply only above 1.001, so values at or below that leave
                // the stat unchanged.
                float armorBonus = BondrewdSynergies.GetUmbraArmorBonus(body);
                if (armorBonus > 0f)
                {
                    _setArmor(body, body.armor + armorBonus);
                }

                float damageMultiplier = BondrewdSynergies.GetUmbraDamageMultiplier(body);
                if (damageMultiplier > 1.001f)
                {
                    _setDamage(body, body.damage * damageMultiplier);
                }

                float regenBonus = BondrewdSynergies.GetUmbraRegenBonus(body);
                if (regenBonus > 0f)
                {
                    _setRegen(body, body.regen + regenBonus);
                }

                float attackSpeedMultiplier = BondrewdSynergies.GetUmbraAttackSpeedMultiplier(body);
                if (attackSpeedMultiplier > 1.001f)
                {
                    _setAttackSpeed(body, body.attackSpeed * attackSpeedMultiplier);
                }

                float moveSpeedMultiplier = BondrewdSynergies.GetUmbraMoveSpeedMultiplier(body);
                if (moveSpeedMultiplier > 1.001f)
                {
                    _setMoveSpeed(body, body.moveSpeed * moveSpeedMultiplier);
                }
            }

            // Shaker Needle: stacking speed and damage penalties.
            if (BondrewdBuffs.ShakerNeedle != null)
            {
                // The stack count is capped, so the penalty stops growing past that cap.
                int count = Mathf.Min(body.GetBuffCount(BondrewdBuffs.ShakerNeedle), BondrewdSynergies.AbsoluteMaxAscentCurseStacks);
                if (count > 0)
                {
                    // Penalties run after the Umbra multipliers and compound with them: damage
                    // ×1.2 followed by 5 stacks (×0.9) gives ×1.08. With 5 stacks, move and attack
                    // speed are each scaled by 0.85.
                    _setMoveSpeed(body, body.moveSpeed * (1f - (CurseMovePenaltyPerStack * count)));
                    _setAttackSpeed(body, body.attackSpeed * (1f - (CurseAttackSpeedPenaltyPerStack * count)));
                    _setDamage(body, body.damage * (1f - (CurseDamagePenaltyPerStack * count)));
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamageProcess))]
    internal static class UnravelDamagePatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(HealthComponent __instance, DamageInfo __0)
        {
            // Runs only on the server. It also returns when Unraveled has not been built, which
            // skips the Umbra reduction as well.
            if (!UnityEngine.Networking.NetworkServer.active ||
                __0 == null ||
                __instance == null ||
                BondrewdBuffs.Unraveled == null ||
                __instance.body == null)
            {
                return;
            }

            CharacterBody body = __instance.body;

            if (BondrewdBuffs.Unraveled != null)
            {
                int unravelCount = Mathf.Min(body.GetBuffCount(BondrewdBuffs.Unraveled), BondrewdSynergies.AbsoluteMaxUnravelStacks);
                if (unravelCount > 0)
                {
                    // Edits the DamageInfo in place before the game processes it; 4 stacks turn
                    // 100 damage into 108.
                    __0.damage *= 1f + (BondrewdStatHooks.UnravelDamageTakenPerStack * unravelCount);
                }
            }

            // Umbra takes 40% less damage from attackers that are not on the player team.
            // Self-inflicted hits and hits without an attacker are not reduced. This runs after
            // Unravel, so the two compound: 108 becomes 64.8.
            if (body.baseNameToken == "BONDREWD_UMBRA_NAME" &&
                __0.attacker != null &&
                __0.attacker != __instance.gameObject &&
                TeamComponent.GetObjectTeam(__0.attacker) != TeamIndex.Player)
            {
                __0.damage *= 0.6f;
            }
        }
    }

    public static class BondrewdBuffs
    {
        public static BuffDef BlessedForm { get; private set; }
        public static BuffDef ZoaholicActive { get; private set; }
        public static BuffDef ShakerNeedle { get; private set; }
        public static BuffDef Unraveled { get; private set; }

        public static void Build(RoR2.ContentManagement.ContentPack contentPack)
        {
            // The two bool arguments are canStack and isDebuff: Blessed Form does not stack,
            // Zoaholic stacks, and Shaker Needle and Unraveled are stacking debuffs.
            BlessedForm = CreateBuff("bdBondrewdBlessedForm", "BuffBlessed.png", new Color(0.88f, 0.35f, 1f, 1f), false, false);
            ZoaholicActive = CreateBuff("bdBondrewdZoaholic", "BuffZoaholic.png", new Color(0.35f, 0.8f, 1f, 1f), true, false);
            ShakerNeedle = CreateBuff("bdBondrewdShakerNeedle", "BuffShaker.png", new Color(1f, 0.25f, 0.45f, 1f), true, true);
            Unraveled = CreateBuff("bdBondrewdUnraveled", "BuffUnravel.png", new Color(1f, 0.86f, 0.45f, 1f), true, true);

            // Registers all four buffs with the content pack so the game recognises them.
            contentPack.buffDefs.Add(BlessedForm, ZoaholicActive, ShakerNeedle, Unraveled);
        }

        private static BuffDef CreateBuff(string name, string iconFile, Color color, bool canStack, bool isDebuff)
        {
            // Each BuffDef is created at runtime, and DontDestroyOnLoad keeps it alive across
            // scene loads.
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.iconSprite = BondrewdModelLoader.LoadSprite(iconFile);
            def.buffColor = color;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            def.isHidden = false;
            Object.DontDestroyOnLoad(def);
            return def;
        }
    }
}
