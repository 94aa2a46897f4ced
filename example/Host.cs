/*
 * Boots the game around the plug-in and runs the character-select commands typed by the user,
 * passing every other command to ExecuteMatchCommand. Boot loads the plug-in DLL, prints each
 * Harmony-patched method, loads the game's catalogs, picks the survivor, prints the select screen
 * and opens the lobby. Execute turns each line into words and handles quit, lang, select and skin
 * itself. The select and skin choices are kept in _loadout and _skin, which CurrentLoadout reads
 * whenever a network user's loadout is built. SlotNames ties the typed slot names to skill
 * components through SkillOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Console = System.Console;

namespace BondrewdExample
{
    /// <summary>
    /// Plays the host's part: the game's boot, its character-select screen and a match, driven
    /// by typed commands, printing what the game would show.
    /// </summary>
    public partial class Host
    {
        private readonly string _pluginDirectory;
        /// <summary>
        /// Slot name as typed, mapped to the chosen variant index; EndMatch clears it, so each new
        /// lobby starts from the default variants.
        /// </summary>
        private readonly Dictionary<string, int> _loadout = new Dictionary<string, int>();
        /// <summary>
        /// Skin index chosen at select; EndMatch resets it to 0.
        /// </summary>
        private int _skin;

        public Host(string pluginDirectory)
        {
            _pluginDirectory = pluginDirectory;
        }

        public SurvivorDef Survivor { get; private set; }

        public void Boot()
        {
            // The plug-in is loaded before the game content, so its patches and its Awake are in
            // place when RoR2Application.LoadGame builds the catalogs.
            Chainloader.LoadPlugin(Path.Combine(_pluginDirectory, "BondrewdMod.dll"));
            foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
                Console.WriteLine($"[loader] patched {method.DeclaringType.Name}.{method.Name}");
            RoR2Application.LoadGame();
            // Falls back to the last registered survivor when none is named Bondrewd; with an
            // empty catalog Survivor stays null, and ShowCharacterSelect then prints only a
            // notice.
            Survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.cachedName == "Bondrewd") ?? SurvivorCatalog.allSurvivorDefs.LastOrDefault();
            ShowCharacterSelect();
            EnterLobby();
        }

        /// <summary>Runs one command line; false when the session ends.</summary>
        public bool Execute(string line)
        {
            // Empty entries are dropped, so "select  primary 1" still gives three words.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without being echoed, so script
            // files can hold comments.
            if (words.Length == 0 || words[0].StartsWith("#"))
                return true;
            Console.WriteLine("> " + line.Trim());
            try
            {
                switch (words[0])
                {
                    case "quit":
                        return false;
                    case "lang":
                        Language.SetCurrentLanguage(words[1]);
                        ShowCharacterSelect();
                        break;
                    case "select":
                        // The choice is stored before the variant is looked up, so an index past
                        // the family's variants stays in _loadout even though the line ends in
                        // "bad arguments".
                        _loadout[words[1]] = int.Parse(words[2]);
                        Console.WriteLine($"{words[1]}: {Language.GetString(SkillFamilyOf(Survivor.bodyPrefab, words[1])?.variants[_loadout[words[1]]].skillDef.skillNameToken)}");
                        ShowMannequin();
                        break;
                    case "skin":
                        _skin = int.Parse(words[1]);
                        Console.WriteLine($"skin: {Language.GetString(SkinsOf(Survivor.bodyPrefab)[_skin].nameToken)}");
                        ShowMannequin();
                        break;
                    default:
                        // ExecuteMatchCommand returns false only for a word it does not know.
                        if (!ExecuteMatchCommand(words))
                            Console.WriteLine("unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentOutOfRangeException)
            {
                Console.WriteLine("bad arguments: " + line.Trim());
            }
            return true;
        }

        /// <summary>
        /// Order matters: SkillOf maps the first four names to the SkillLocator's named slots by
        /// index, and misc, the fifth, to the one skill the locator does not name.
        /// </summary>
        private static readonly string[] SlotNames = { "primary", "secondary", "utility", "special", "misc" };

        private void ShowCharacterSelect()
        {
            if (Survivor == null)
            {
                Console.WriteLine("No survivor registered.");
                return;
            }
            Console.WriteLine($"Survivor: {Language.GetString(Survivor.displayNameToken)}, {Language.GetString(Survivor.bodyPrefab.GetComponent<CharacterBody>()?.subtitleNameToken)}");
            // Only the text before the first '<' is shown, which drops any rich-text tags and what
            // follows them; "Dives deep.<style>..." gives "Dives deep.".
            Console.WriteLine($"Description: {Language.GetString(Survivor.descriptionToken).Split('<')[0].Trim()}");
            foreach (string slot in SlotNames)
            {
                SkillFamily family = SkillFamilyOf(Survivor.bodyPrefab, slot);
                if (family != null)
                    Console.WriteLine($"  {slot}: {string.Join(" | ", family.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)))}");
            }
            // The ?. chain below lets a missing umbra body print through Language.GetString with a
            // null token.
            GameObject umbra = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("BondrewdUmbraBody"));
            Console.WriteLine($"Umbra Hand: {Language.GetString(umbra?.GetComponent<CharacterBody>()?.baseNameToken)}");
            Console.WriteLine($"Skins: {string.Join(" | ", SkinsOf(Survivor.bodyPrefab).Select(s => Language.GetString(s.nameToken)))}");
        }

        /// <summary>The body's skill in a slot; misc is the one the skill locator does not name.</summary>
        public static GenericSkill SkillOf(GameObject body, string slot)
        {
            SkillLocator locator = body.GetComponent<SkillLocator>();
            GenericSkill[] named = { locator.primary, locator.secondary, locator.utility, locator.special };
            int index = Array.IndexOf(SlotNames, slot);
            // A slot name outside SlotNames gives null, which callers treat as no skill.
            if (index < 0)
                return null;
            // Misc is the first GenericSkill on the body that is none of the four named ones; with
            // five GenericSkill components and four assigned, it is the fifth, and with none left
            // over it is null.
            return index < 4 ? named[index] : body.GetComponents<GenericSkill>().FirstOrDefault(s => !named.Contains(s));
        }

        internal static SkillFamily SkillFamilyOf(GameObject body, string slot) => SkillOf(body, slot)?.skillFamily;

        internal static SkinDef[] SkinsOf(GameObject body)
        {
            // Inactive children are searched too. A body with no ModelSkinController gives an
            // empty array, so callers can Select over it directly; indexing it with skin 0 throws,
            // and Execute reports that as bad arguments.
            return body.GetComponentInChildren<ModelSkinController>(true)?.skins ?? Array.Empty<SkinDef>();
        }
    }
}
