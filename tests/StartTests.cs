/*
 * Checks what the plug-in's one-time boot leaves behind: the log lines captured in BootLog, the
 * config file written under the working folder, the Harmony patch set, the registered content and
 * the network mod list. BootLog is taken once when the shared instance is built, so these checks
 * hold whichever test first touched Game.Instance.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BondrewdTests
{
    [Collection("game")]
    public class StartTests
    {
        private readonly Game _game = Game.Instance;

        [Fact]
        public void PluginStartWritesConfigAppliesPatchesAndLogs()
        {
            Assert.Contains("[Info : Bondrewd] Indexed 22 voice clips.", _game.BootLog);
            Assert.Contains("[Info : Bondrewd] Bondrewd mod initialized.", _game.BootLog);
            // The path is relative, so it resolves against the test process's working folder,
            // where the boot wrote the file.
            string config = File.ReadAllText(Path.Combine("BepInEx", "config", "com.bribedex_.bondrewd.cfg"));
            // Counts key lines and skips comment lines, so all 14 settings must be written.
            Assert.Equal(14, config.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Contains("## Duration in seconds of Blessed Form Overdrive once Abyssal Charge reaches 100%.", config);
            // Both sides are sorted, so the order in which Harmony reports patched methods does
            // not matter, but an extra or absent patch still fails.
            Assert.Equal(new[] { "HealthComponent.TakeDamageProcess", "PingerController.SetCurrentPing", "CharacterBody.RecalculateStats" }.OrderBy(n => n),
                Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
        }

        [Fact]
        public void ContentRegistersSurvivorSkillsUmbraAndSkins()
        {
            Assert.Contains("[Info : Bondrewd] Registered Bondrewd survivor in ContentPack.", _game.BootLog);
            Assert.Contains("[Info : Bondrewd] Registered BondrewdUmbraBody & BondrewdUmbraMaster minion.", _game.BootLog);
            Assert.Contains("[Info : Bondrewd] Attached Bondrewd model to Body prefab.", _game.BootLog);
            Assert.Contains("[Info : Bondrewd] Attached Bondrewd model to Display prefab.", _game.BootLog);
            // The variants of each slot are joined by a bar in index order, which matches the
            // indexes that select uses.
            Assert.Contains("  primary: Sparagmos | Shaker (Cursed Needle)", _game.BootLog);
            Assert.Contains("  misc: Zoaholic Contagion | Cartridge Overflow", _game.BootLog);
            Assert.Contains("Umbra Hand: Umbra Hand", _game.BootLog);
            Assert.Contains("Skins: Sovereign of Dawn | Crimson Dawn | Blessed Sovereign", _game.BootLog);
        }

        [Fact]
        public void LanguageTokensAndModListSurviveALanguageChange()
        {
            string shown = _game.Play("lang de");
            Assert.Contains("Survivor: Bondrewd, Lord of Dawn", shown);
            Assert.Contains("  special: Zoaholic | Prushka's Cartridge", shown);
            // Switches back so that later tests on the shared host print English lines.
            _game.Run("lang en");
            // The game raising its load-finished event again adds no second entry.
            RoR2.RoR2Application.onLoad();
            // This overload of Assert.Single passes only when exactly one entry equals the
            // expected value.
            Assert.Single(RoR2.NetworkModCompatibilityHelper.networkModList, "com.bribedex_.bondrewd;0.1.2");
        }
    }
}
