/*
 * Serves as the BepInEx entry point for the mod. Awake stores the logger and plugin folder, then
 * hooks content-pack collection, language changes and game load. It applies every Harmony patch in
 * the assembly and initializes config, networking, combat hooks and audio. When the game finishes
 * loading, the display text for the character, skills and skins is written into the current
 * language, and a "guid;version" entry is added to the network mod list. Text is written again on
 * every language change, because a change produces a language that lacks these strings.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BondrewdMod.States;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;

namespace BondrewdMod
{
    /// <summary>
    /// BepInEx reads the id, name and version from this attribute to identify and load the plugin.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class BondrewdPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id names the plugin, the Harmony instance and the network compatibility entry,
        /// so changing it affects all three.
        /// </summary>
        public const string PluginGuid = "com.bribedex_.bondrewd";
        public const string PluginName = "Bondrewd";
        /// <summary>
        /// The version goes into the network mod list, so peers with different values here are
        /// treated as incompatible.
        /// </summary>
        public const string PluginVersion = "0.1.2";

        /// <summary>
        /// Set in Awake; it is null for any code that runs before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Starts as empty rather than null so readers need no null check. It also stays empty when
        /// Info.Location has no directory part.
        /// </summary>
        internal static string PluginDirectory = string.Empty;

        private void Awake()
        {
            Log = base.Logger;
            // Path.GetDirectoryName returns null for a root or empty path, so the null-coalesce
            // keeps the empty-string rule.
            PluginDirectory = Path.GetDirectoryName(Info.Location) ?? string.Empty;
            // The content pack is supplied through the game's provider callback, not registered
            // directly, so it joins the game's normal content loading.
            ContentManager.collectContentPackProviders += CollectContentPackProviders;
            Language.onCurrentLanguageChanged += OnLanguageChanged;
            // Language and compatibility setup are deferred to game load, after the language
            // system exists.
            RoR2Application.onLoad += OnGameLoad;

            // PatchAll with no argument applies every Harmony patch class in this assembly, under
            // the plugin id as the Harmony id.
            new Harmony(PluginGuid).PatchAll();

            // Config is bound to BepInEx's Config file before the other systems are set up.
            BondrewdConfig.Init(Config);
            // BondrewdNetwork.Init only subscribes to start events, so no handlers exist until a
            // client or server actually starts.
            BondrewdNetwork.Init();
            BondrewdCombatHooks.Init();
            // The plugin instance is passed in, so audio preloading can use it as a MonoBehaviour.
            BondrewdAudio.PreloadAll(this);

            Log.LogInfo("Bondrewd mod initialized.");
        }

        /// <summary>
        /// Tokens are written before the compatibility entry is added; the two steps are
        /// independent of each other.
        /// </summary>
        private static void OnGameLoad()
        {
            BondrewdPlugin.RegisterLanguageTokens();
            BondrewdPlugin.RegisterNetworkCompatibility();
        }

        /// <summary>
        /// Adds this mod's id and version to the network mod list so that all players
        /// must run the same version.
        /// </summary>
        private static void RegisterNetworkCompatibility()
        {
            // The entry has the form "guid;version". A version change alone produces a new,
            // different entry.
            string listEntry = $"{PluginGuid};{PluginVersion}";
            // The Contains check keeps the entry from being appended twice if game load fires
            // again. Append returns a new sequence, which is assigned back to the list.
            if (!NetworkModCompatibilityHelper.networkModList.Contains(listEntry))
                NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Append(listEntry);
        }

        private static void CollectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            // Called each time the game collects providers, adding one BondrewdContent provider
            // per call.
            addContentPackProvider(new BondrewdContent());
        }

        private static void OnLanguageChanged()
        {
            // Each newly selected language starts without these tokens, so the full set is written
            // again.
            RegisterLanguageTokens();
        }

        internal static void RegisterLanguageTokens()
        {
            // Tokens are written into the current language object only, not into every loaded
            // language.
            Language language = Language.currentLanguage;
            // Before a language is loaded there is nothing to write into, and the method returns.
            // The language-change hook later fills in the text.
            if (language == null) return;

            // Maps each token key to its display text. The <style=...> and <color=...> tags are
            // the game's rich-text markup, and \r\n or \n make line breaks. The numbers in
            // descriptions, such as damage percentages, charge counts and durations, are plain
            // text. Changing a skill's behavior does not update them, so they must be edited here
            // by hand. A key that differs from the token used by a body, skill or skin leaves that
            // text unresolved in game.
            var tokens = new System.Collections.Generic.Dictionary<string, string>
            {
                ["BONDREWD_NAME"] = PluginName,
                ["BONDREWD_SUBTITLE"] = "Lord of Dawn",
                ["BONDREWD_UMBRA_NAME"] = "Umbra Hand",
                ["BONDREWD_UMBRA_SUBTITLE"] = "Vessel of Zoaholic",
                ["BONDREWD_DESCRIPTION"] =
                    "Bondrewd, the Sovereign of Dawn, is a relentless White Whistle scientist who turns relics of the Abyss, " +
                    "expendable Cartridges, and shared-consciousness Umbra Hands into overwhelming battlefield control." +
                    "<style=cSub>\r\n\r\n" +
                    "< ! > Aggression fills <style=cIsUtility>Abyssal Charge</style> to awaken your horned <style=cIsDamage>Blessed Form</style> " +
                    "(+50% attack speed, +100% crit, +60 armor, empowered relics)—and holding 75%+ charge lets a Cartridge absorb a fatal blow.\r\n\r\n" +
                    "< ! > <style=cIsDamage>Gangway</style> concentrates all 10+ visor rays onto available targets—bouncing around cover to melt lone bosses or detonate stacked <style=cIsUtility>Shaker</style> needles.\r\n\r\n" +
                    "< ! > What <style=cIsDamage>Sparagmos</style> touches stays <style=cIsDamage>Unraveled</style>. Hold the light on a boss and everyone, " +
                    "your Umbra Hands included, hits it harder for the rest of the fight.\r\n\r\n" +
                    "< ! > Every <style=cIsUtility>Shaker</style> needle exposes its victim to the <style=cIsDamage>Ascent Curse</style>. Keep a target pinned to wither it before you harvest the needles.\r\n\r\n" +
                    "< ! > Chain up to 4 charges of <style=cIsUtility>Far Caress</style> to sling through combat or yank priority targets straight into <style=cIsDamage>Sparagmos</style> and <style=cIsDamage>Third Works</style> range.\r\n\r\n" +
                    "< ! > <style=cIsUtility>Zoaholic</style> deploys <style=cIsUtility>Umbra Hand</style> vessels that inherit your items, fire Gangway alongside you, and carry your consciousness if your current body falls.\r\n\r\n" +
                    "< ! > <style=cIsUtility>Abyssal Synergies</style>: <style=cIsUtility>Warbanners</style>, <style=cIsUtility>Masks</style>, <style=cIsUtility>Drone Parts</style> & minion/void items extend & buff Umbra Hands; " +
                    "<style=cIsUtility>Shields</style>, <style=cIsUtility>Fuel/Lysate Cells</style>, <style=cIsUtility>Clovers</style>, <style=cIsUtility>War Horns</style>, <style=cIsUtility>Growth Nectar</style> & <style=cIsUtility>Alien Heads</style> accelerate <style=cIsDamage>Abyssal Charge</style> & <style=cIsDamage>Blessed Form</style>; " +
                    "<style=cIsUtility>Backup Mags</style>, <style=cIsUtility>Tri-Tips/Needletick</style> & <style=cIsUtility>Afterburners</style> empower your relics.\r\n</style>\r\n\r\n" +
                    "<color=#CCD3E0>\"Subarashii.\"</color>",
                ["BONDREWD_LORE"] =
                    "To peer into the Seventh Layer requires more than courage; it demands an unwavering devotion to discovery.\n\n" +
                    "Through Zoaholic, the Soul-Slave Machine, consciousness is no longer bound to a single fragile vessel. " +
                    "Through Cartridges, even the Curse of the Abyss itself becomes a resource to be weighed, refined, and endured.\n\n" +
                    "On Petrichor V, the Sovereign of Dawn found a new front line—and endless specimens.",
                ["BONDREWD_BODY_LORE"] =
                    "To peer into the Seventh Layer requires more than courage; it demands an unwavering devotion to discovery.\n\n" +
                    "Through Zoaholic, the Soul-Slave Machine, consciousness is no longer bound to a single fragile vessel. " +
                    "Through Cartridges, even the Curse of the Abyss itself becomes a resource to be weighed, refined, and endured.",
                ["BONDREWD_OUTRO_FLAVOR"] = "..and so he left, still searching for the next blessing.",
                ["BONDREWD_OUTRO_FAILURE"] = "..and so he vanished, another cartridge expended.",
                ["BONDREWD_SKIN_DEFAULT_NAME"] = "Sovereign of Dawn",
                ["BONDREWD_SKIN_CRIMSON_NAME"] = "Crimson Dawn",
                ["BONDREWD_SKIN_BLESSED_NAME"] = "Blessed Sovereign",
                ["BONDREWD_PRIMARY_NAME"] = "Sparagmos",
                ["BONDREWD_PRIMARY_DESC"] =
                    "Fire the <style=cIsDamage>Essence-Returning Light</style> from your elbow for <style=cIsDamage>220% piercing damage</style> that ignores armor. " +
                    "Every hit <style=cIsDamage>Unravels</style> the target for good: <style=cIsDamage>+2% damage taken</style> from all sources per stack (up to 10).",
                ["BONDREWD_PRIMARY_BLESSED_NAME"] = "Sparagmos — Unbound",
                ["BONDREWD_PRIMARY_BLESSED_DESC"] =
                    "<style=cIsUtility>[Blessed Form]</style> Fire a wider beam for <style=cIsDamage>280% piercing damage</style> that ignores armor and erupts on impact for <style=cIsDamage>120%</style>. Each hit applies <style=cIsDamage>2 stacks of Unravel</style>.",
                ["BONDREWD_PRIMARY_ALT_NAME"] = "Shaker (Cursed Needle)",
                ["BONDREWD_PRIMARY_ALT_DESC"] =
                    "Fire Curse Steel needles from your gauntlet for <style=cIsDamage>150% damage</style> (twin volley in <style=cIsUtility>Blessed Form</style>). " +
                    "Each needle embeds a stack of <style=cIsDamage>Ascent Curse</style>: <style=cIsUtility>-3% movement speed, -3% attack speed and -2% damage</style> per stack (up to 10). " +
                    "Secondary skills <style=cIsDamage>detonate</style> the needles.",
                ["BONDREWD_PRIMARY_ALT_BLESSED_NAME"] = "Shaker — Twin Salvo",
                ["BONDREWD_PRIMARY_ALT_BLESSED_DESC"] =
                    "<style=cIsUtility>[Blessed Form]</style> Launch twin Curse Steel needles (<style=cIsDamage>110% damage</style> each), stacking <style=cIsDamage>Ascent Curse</style> twice as fast.",
                ["BONDREWD_SECONDARY_NAME"] = "Gangway",
                ["BONDREWD_SECONDARY_DESC"] =
                    "Focus Umbra Hands and sweep a staggered visor laser whose <style=cIsUtility>10 beams</style> (<style=cIsUtility>14</style> in Blessed Form) ricochet onto available targets " +
                    "for <style=cIsDamage>90% damage</style> each (<style=cIsDamage>105%</style> in Blessed Form), <style=cIsUtility>detonating Shaker Needles</style>.",
                ["BONDREWD_SECONDARY_BLESSED_NAME"] = "Gangway — Focused Array",
                ["BONDREWD_SECONDARY_BLESSED_DESC"] =
                    "<style=cIsUtility>[Blessed Form]</style> Unleash <style=cIsUtility>14 ricochet beams</style> for <style=cIsDamage>105% damage</style> each, detonating Shaker Needles.",
                ["BONDREWD_SECONDARY_ALT_NAME"] = "Third Works",
                ["BONDREWD_SECONDARY_ALT_DESC"] =
                    "Slash with mechanical prosthetic limbs for <style=cIsDamage>380% damage</style>, <style=cIsUtility>stunning</style> enemies " +
                    "and <style=cIsUtility>detonating Shaker Needles</style>. In <style=cIsUtility>Blessed Form</style>, widens to <style=cIsDamage>460% damage</style> and pulls foes inward.",
                ["BONDREWD_SECONDARY_ALT_BLESSED_NAME"] = "Third Works — Abyssal Rend",
                ["BONDREWD_SECONDARY_ALT_BLESSED_DESC"] =
                    "<style=cIsUtility>[Blessed Form]</style> Wide <style=cIsDamage>460% damage</style> rend that <style=cIsUtility>pulls and stuns</style> foes while detonating Shaker Needles.",
                ["BONDREWD_UTILITY_NAME"] = "Far Caress",
                ["BONDREWD_UTILITY_DESC"] =
                    "Launch black tendrils (<style=cIsUtility>4 charges</style>) that grapple terrain/bosses or yank lighter enemies straight to you for <style=cIsDamage>200% damage</style>. " +
                    "Chains to 3 nearby foes in <style=cIsUtility>Blessed Form</style>.",
                ["BONDREWD_UTILITY_BLESSED_NAME"] = "Far Caress — Chain Surge",
                ["BONDREWD_UTILITY_BLESSED_DESC"] =
                    "<style=cIsUtility>[Blessed Form]</style> Grapple tendrils chain to <style=cIsUtility>3 extra targets</style> for <style=cIsDamage>200% damage</style>.",
                ["BONDREWD_UTILITY_ALT_NAME"] = "Cartridge Eject",
                ["BONDREWD_UTILITY_ALT_DESC"] =
                    "Dash mid-combat while preserving jump momentum and eject a Cartridge, gaining <style=cIsUtility>armor</style>, <style=cIsUtility>speed</style>, and <style=cIsUtility>+15% Abyssal Charge</style>. " +
                    "Unleashes an <style=cIsDamage>Abyssal Stun Blast</style> in <style=cIsUtility>Blessed Form</style>.",
                ["BONDREWD_UTILITY_ALT_BLESSED_NAME"] = "Cartridge Eject — Blast",
                ["BONDREWD_UTILITY_ALT_BLESSED_DESC"] =
                    "<style=cIsUtility>[Blessed Form]</style> Surge forward and unleash a <style=cIsDamage>280% Abyssal Stun Blast</style> around you.",
                ["BONDREWD_PASSIVE_NAME"] = "Cartridges & Blessing of the Abyss",
                ["BONDREWD_PASSIVE_DESC"] =
                    "Dealing damage builds <style=cIsUtility>Abyssal Charge</style>. At 100%, enter <style=cIsDamage>Blessed Form</style> for 8s (+50% attack speed, +100% crit, +60 armor, empowered relics). " +
                    "Expends 75%+ charge to survive a lethal blow when no Umbra Hand is active.",
                ["BONDREWD_SPECIAL_NAME"] = "Zoaholic",
                ["BONDREWD_SPECIAL_DESC"] =
                    "Deploy an <style=cIsUtility>Umbra Hand</style> ally whose health slowly decays over time (30s base; slowed by minion items & sustained by healing; re-casting while active summons additional Umbra Hands, up to 5 + bonus Special charges), inheriting your items and unleashing a <style=cIsDamage>500% damage</style> burst. " +
                    "Fatal damage transfers consciousness to the nearest living Umbra Hand (<style=cIsHealing>60% health</style>); in multiplayer, casting while an allied Bondrewd is dead revives them into the vessel instead.",
                ["BONDREWD_SPECIAL_ALT_NAME"] = "Prushka's Cartridge",
                ["BONDREWD_SPECIAL_ALT_DESC"] =
                    "Consume a cherished Cartridge to immediately trigger <style=cIsDamage>Blessed Form</style>, heal <style=cIsHealing>40% health</style>, and unleash a <style=cIsDamage>600% damage</style> burst.",
                ["BONDREWD_MISC_CONTAGION_NAME"] = "Zoaholic Contagion",
                ["BONDREWD_MISC_CONTAGION_DESC"] =
                    "Killing an enemy has a <style=cIsUtility>3% chance</style> to convert them into a friendly <style=cIsUtility>Umbra Hand</style> ally whose health slowly decays over time (45s base, up to 5 active).",
                ["BONDREWD_MISC_OVERFLOW_NAME"] = "Cartridge Overflow",
                [
                    "BONDREWD_MISC_OVERFLOW_DESC"
                ] =
                    "Gain <style=cIsUtility>+35% Abyssal Charge</style> from all sources and heal <style=cIsHealing>10% health</style> when entering <style=cIsDamage>Blessed Form</style>."
            };

            // Every key is written on each call, so running this again, as on language changes and
            // game load, replaces the text with the same values.
            foreach (var kv in tokens)
                language.SetStringByToken(kv.Key, kv.Value);
        }
    }
}
