/*
 * Checks the combat numbers that status prints: Sparagmos damage and its Unravel stacks, Shaker
 * Needle curses, the switch into and out of Blessed Form, and config values reaching gameplay.
 * Each test starts from Play so that charge, buffs and enemies from one match do not leak into the
 * next. Later Run output is then read for the state that the test's commands built.
 */
using System.Linq;
using Xunit;

namespace BondrewdTests
{
    [Collection("game")]
    public class MatchTests
    {
        private readonly Game _game = Game.Instance;


        [Fact]
        public void SparagmosPiercesIgnoresArmorAndUnravelRaisesDamageTaken()
        {
            _game.Play("start", "spawn Lemurian 0 0 10", "spawn Golem 0 0 16 boss", "aim 0 1 10");
            string first = _game.Run(Game.Hits(1).Append("status").ToArray());
            // 220% of 13 damage on both, the boss's 20 armor ignored.
            Assert.Contains("enemy Lemurian: 271/300 hp", first);
            // 2000 minus 28.6 is 1971.4, printed as 1971: the same loss as the Lemurian takes, so
            // the boss's armor made no difference.
            Assert.Contains("enemy Golem: 1971/2000 hp", first);
            Assert.Contains("buffs: bdBondrewdUnraveled x1", first);
            // The second beam lands on one Unravel stack: 28.6 * 1.02.
            Assert.Contains("enemy Golem: 1942/2000 hp", _game.Run(Game.Hits(1).Append("status").ToArray()));
        }

        [Fact]
        public void ShakerNeedlesCurseSpeedAndDamagePerStack()
        {
            string status = _game.Play(new[] { "select primary 1", "start", "spawn Lemurian 0 0 10", "aim 0 1 10" }
                .Concat(Game.Hits(3)).Append("status").ToArray());
            Assert.Contains("buffs: bdBondrewdShakerNeedle x3", status);
            // Attack speed and move speed both fall by the same 0.91 factor after three needle
            // stacks.
            Assert.Contains("stats: damage 11.28, attack speed 0.91, move speed 6.37", status);
        }

        [Fact]
        public void FullChargeStartsBlessedFormThenRevertsWhenItEnds()
        {
            _game.Play("start", "spawn Golem 0 0 10 boss", "aim 0 1 10");
            // Thirty-two hits at 3.2 charge give 102.4, past the 100 that starts Blessed Form.
            string blessed = _game.Run(Game.Hits(32).Append("status").ToArray());
            Assert.Contains("Overdrive active!", blessed);
            Assert.Contains("bdBondrewdBlessedForm x1", blessed);
            // Blessed Form adds 60 armor on top of the base 10 that is checked after it ends.
            Assert.Contains("armor 70", blessed);
            // TeamWarCry doubles attack speed and adds half to move speed, beside CloakSpeed's 40%.
            Assert.Contains("attack speed 2.00, move speed 13.30", blessed);
            // Skill names carry their Blessed suffix while the form lasts and lose it afterwards.
            Assert.Contains("primary: Sparagmos — Unbound 1/1", blessed);
            Assert.Contains("utility: Far Caress — Chain Surge 4/4", blessed);
            // Unravel stops at its cap of 10 stacks.
            Assert.Contains("bdBondrewdUnraveled x10", blessed);
            // Eight seconds outlast the form, so armor, skill names and the flag all revert.
            string after = _game.Run("wait 8", "status");
            Assert.Contains("Blessed Form: off", after);
            Assert.Contains("armor 10", after);
            Assert.Contains("primary: Sparagmos 1/1", after);
        }

        [Fact]
        public void ConfigFileValuesAreClampedAndReachGameplay()
        {
            // Runs in its own process so the config is read at start; both status calls appear in
            // the one output.
            string output = Game.StartWithConfig("[Gameplay]\nAbyssalChargeGainMultiplier = 10\nBlessedFormDuration = 100\n", new[] { "start", "spawn Golem 0 0 10 boss", "aim 0 1 10" }
                .Concat(Game.Hits(1)).Append("status").Concat(Game.Hits(11)).Append("status").ToArray());
            // Each hit gives the capped 9 charge; Blessed Form lasts the 30 s maximum.
            Assert.Contains("charge: 9.0, Blessed Form: off", output);
            // The 12th hit takes the charge from 99 to 108 and starts the 30 s form; the
            // half-second wait after it leaves 29.5 s.
            Assert.Contains("Blessed Form: on, 29.5s left", output);
        }
    }
}
