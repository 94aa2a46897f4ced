/*
 * Checks the Umbra Hand minions and the lethal-hit rules around them. A killing hit is taken first
 * by a living hand; with no hand, a cartridge save catches it when the charge is at least 75% and
 * the save is off its cooldown. Otherwise the player dies. Hands decay unless set persistent, copy
 * the owner's items, pick up allowed drops, answer pings and follow stage changes. Contagion and
 * Overflow feed the hands and the charge, and config-dependent cases run in their own process.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BondrewdTests
{
    [Collection("game")]
    public class UmbraTests
    {
        private readonly Game _game = Game.Instance;

        [Fact]
        public void LethalHitTransfersToAnUmbraHandBeforeACartridgeSave()
        {
            // 25 hits give 80 charge, above the 75% save mark, before the special summons a hand.
            _game.Play(new[] { "start", "spawn Golem 0 0 10 boss", "aim 0 1 10" }.Concat(Game.Hits(25)).ToArray());
            // The hand takes the lethal 500 hit, and the player is left at 72/120, which is 60% of
            // maximum.
            string transfer = _game.Run("press special", "wait 1", "hurt 500", "status");
            Assert.Contains("Consciousness transferred to an Umbrae!", transfer);
            Assert.Contains("player: 72/120 hp", transfer);
            Assert.Contains("Umbra Hands: 0", transfer);
            // No umbra hand line remains in status once the hand is spent.
            Assert.DoesNotContain("umbra hand:", transfer);
            // With no hand left, the next lethal hit uses the cartridge save.
            string save = _game.Run("wait 4", "hurt 500", "status");
            Assert.Contains("Cartridge Expended:</color> Lethal Curse absorbed!", save);
            Assert.Contains("player: 30/120 hp", save);
            // The save empties the charge and starts a 45 s cooldown; 30/120 is a quarter of
            // maximum health.
            Assert.Contains("charge: 0.0, Blessed Form: off, Umbra Hands: 0, save cooldown: 45.0s", save);
        }

        [Fact]
        public void LethalHitKillsBelowTheSaveThresholdOrDuringItsCooldown()
        {
            // 23 hits at 3.2 give 73.6, under the 75 the save needs, so the 500 hit kills.
            string low = _game.Play(new[] { "start", "spawn Golem 0 0 10 boss", "aim 0 1 10" }.Concat(Game.Hits(23)).Concat(new[] { "status", "hurt 500", "status" }).ToArray());
            Assert.Contains("charge: 73.6", low);
            Assert.Contains("Bondrewd died", low);
            Assert.Contains("player: dead", low);
            // The first save starts a 45 s cooldown. The next 25 hits take 12.5 s and refill the
            // charge inside that window, so the second lethal hit kills.
            string cooldown = _game.Play(new[] { "start", "spawn Golem 0 0 10 boss", "aim 0 1 10" }.Concat(Game.Hits(25)).Concat(new[] { "hurt 500", "wait 4" })
                .Concat(Game.Hits(25)).Concat(new[] { "hurt 500" }).ToArray());
            Assert.Contains("Lethal Curse absorbed!", cooldown);
            Assert.Contains("Bondrewd died", cooldown);
        }

        [Fact]
        public void ContagionConvertsKillsAndOverflowRaisesChargeGain()
        {
            string[] line = Enumerable.Range(10, 6).Select(z => $"spawn Lemurian 0 0 {z}").ToArray();
            // ContagionProcChance = 1 makes every kill convert. The six Lemurians stand in a line
            // from z = 10 to 15 so that piercing beams reach all of them.
            string contagion = Game.StartWithConfig("[Gameplay]\nContagionProcChance = 1\n", new[] { "start" }.Concat(line).Append("aim 0 1 10")
                .Concat(Game.Hits(12)).Append("status").ToArray());
            // Six kills are claimed; past the cap of five the oldest converted hand goes. They share Blessed Form.
            Assert.Equal(6, Regex.Matches(contagion, "Lemurian claimed as an Umbra Hand!").Count);
            // Only five hands remain after the cap, and each shows the Blessed Form buff.
            Assert.Equal(5, Regex.Matches(contagion, "  umbra hand: .*bdBondrewdBlessedForm x1").Count);
            // Misc variant 1 is Cartridge Overflow.
            string overflow = _game.Play(new[] { "select misc 1", "start", "spawn Golem 0 0 10 boss", "aim 0 1 10" }.Concat(Game.Hits(3)).Append("status").ToArray());
            // 13.0 after three hits, against the 9.6 that three hits give without it.
            Assert.Contains("charge: 13.0", overflow);
        }

        [Fact]
        public void UmbraHandsDecayInheritItemsShieldThePlayerAndFollowToTheNextStage()
        {
            // Clover is given before the hand exists and Feather after, so the items check below
            // shows both are carried onto it.
            _game.Play("start", "spawn Golem 0 0 40 boss", "give Clover 2", "hurt 50", "press special", "wait 1", "give Feather");
            string life = _game.Run("status", "hurt 50", "wait 10", "status");
            // The new hand is at its full 350 health.
            Assert.Contains("umbra hand: 350/350 hp", life);
            Assert.Contains("items: Clover x2, Feather x1", life.Substring(life.IndexOf("umbra hand")));
            // One hand cuts the hit below the 45 that armor alone leaves.
            Assert.Contains("Bondrewd took a hit of 50: 36/120 hp", life);
            // After ten seconds the hand's health has decayed into the 200s.
            Assert.Contains("umbra hand: 2", life.Substring(life.LastIndexOf("player:")));
            string next = _game.Run("stage", "wait 1", "status");
            // The stage change carries the hand over.
            Assert.Contains("1 Umbra Hand transitioned with you.", next);
            // On the new stage the hand is back at full health.
            Assert.Contains("umbra hand: 350/350 hp", next);
        }

        [Fact]
        public void PersistentUmbraHandsDoNotDecay()
        {
            // Ten seconds drained the decaying hand in the previous test; a persistent hand keeps
            // its full health.
            string output = Game.StartWithConfig("[Gameplay]\nPersistentUmbraHands = true\n", "start", "press special", "wait 10", "status");
            Assert.Contains("Umbra Hand deployed (1/5, persistent)", output);
            Assert.Contains("umbra hand: 350/350 hp", output);
        }

        [Fact]
        public void UmbraHandsForageAllowedPickupsAndAnswerPings()
        {
            _game.Play("start", "press special", "wait 1");
            // Only the Feather is taken; FocusConvergence and CloverVoid are left lying.
            string forage = _game.Run("drop Feather 8 0 8", "drop FocusConvergence 6 0 -6", "drop CloverVoid -6 0 6", "wait 8", "status");
            Assert.Contains("[pickup] Bondrewd picked up Feather", forage);
            Assert.DoesNotContain("picked up FocusConvergence", forage);
            Assert.DoesNotContain("picked up CloverVoid", forage);
            Assert.Contains("items: Feather x1", forage);
            // Pinging the boss sends the hands to attack it; the prefix shows its health fell
            // below 2000.
            string ping = _game.Run("spawn Golem 20 0 20 boss", "ping Golem", "wait 3", "status");
            Assert.Contains("enemy Golem: 1", ping);
            // Pinging an item sends a hand to fetch it.
            string fetch = _game.Run("drop Clover 12 0 -20", "ping Clover", "wait 8", "status");
            Assert.Contains("[pickup] Bondrewd picked up Clover", fetch);
            // An unknown item drops nothing that a ping could find.
            Assert.Contains("nothing to ping: Nothing", _game.Run("drop Nothing 1 0 1", "ping Nothing"));
        }

        [Fact]
        public void ZoaholicRevivesAnAlliedBondrewdOutOfLives()
        {
            // The ally dies with no lives left, and the host's special then revives it into a
            // hand's vessel.
            string revive = _game.Play("start", "ally", "wait 1", "hurt 500 ally", "wait 1", "press special", "wait 1", "status");
            Assert.Contains("[death] PlayerMaster is dead and out of lives", revive);
            Assert.Contains("Ally's consciousness respawned into Player's Umbra vessel!", revive);
            Assert.Contains("ally: 74/120 hp", revive);
        }
    }
}
