/*
 * Exercises each skill variant through host commands and counts the effect, stun, net and status
 * lines that are printed. Play resets the match before a test's setup while Run continues it, so
 * each assertion reads only the output of its own commands. The select commands come before start
 * because the loadout is chosen before the match begins. Two tests set the special's stock through
 * Host.SkillOf so that a second cast can follow without waiting out the cooldown.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BondrewdExample;
using Xunit;

namespace BondrewdTests
{
    [Collection("game")]
    public class SkillTests
    {
        private readonly Game _game = Game.Instance;

        /// <summary>
        /// Escapes the text so the brackets in the printed lines are matched literally, then counts
        /// the non-overlapping occurrences.
        /// </summary>
        private static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        [Fact]
        public void GangwayRicochetsTenBeamsAndFourteenInBlessedForm()
        {
            // Special variant 1 is Prushka's Cartridge, which the second half of the test uses to
            // enter Blessed Form.
            _game.Play("select special 1", "start", "spawn Lemurian 0 0 10 boss", "spawn Wisp -2 0 11 boss", "aim 0 1 10");
            string normal = _game.Run("press secondary", "wait 1", "status");
            // Each beam prints one tracer, so this count is the number of beams.
            Assert.Equal(10, Count(normal, "[effect] TracerBondrewdGangwayPurple"));
            // The beams alternate between the two, 90% of 13 damage each.
            Assert.Contains("enemy Lemurian: 19", normal);
            // These prefixes only place both enemies in the 190s; the exact health is not fixed.
            Assert.Contains("enemy Wisp: 19", normal);
            // The cartridge starts Blessed Form, which raises the beam count from 10 to 14.
            string blessed = _game.Run("press special", "wait 4", "press secondary", "wait 1");
            Assert.Equal(14, Count(blessed, "[effect] TracerBondrewdGangwayPurple"));
            // A locked enemy beyond the search radius from the player is still the first target.
            Assert.Contains("enemy Lemurian: 1", _game.Play("start", "spawn Lemurian 0 0 100", "aim 0 1 100", "press secondary", "wait 1", "status"));
        }

        [Fact]
        public void SecondaryHitsDetonateShakerNeedles()
        {
            // Two presses of primary variant 1 leave Shaker Needle stacks on the Lemurian for the
            // Gangway to set off.
            _game.Play("select primary 1", "start", "spawn Lemurian 0 0 10", "aim 0 1 10", "press primary", "wait 0.5", "press primary", "wait 0.5");
            string gangway = _game.Run("press secondary", "wait 1", "status");
            Assert.Contains("[effect] VfxBondrewdShakerDetonate", gangway);
            // Detonation removes the needle buff entirely, so its name disappears from status.
            Assert.DoesNotContain("bdBondrewdShakerNeedle", gangway);
        }

        [Fact]
        public void GangwayWithNoEnemyBouncesOffTheGround()
        {
            // No enemy is spawned and the aim rests on the ground, so the beam has only terrain to
            // hit.
            string empty = _game.Play("start", "aim 0 0 10", "press secondary", "wait 1");
            // The first segment hits the ground ahead, the bounce goes up and reaches no wall.
            Assert.Equal(2, Count(empty, "[effect] TracerBondrewdGangwayPurple"));
            Assert.Contains("[effect] VoidSurvivorBeamImpact at (0.00, 0.00, 10.00)", empty);
        }

        [Fact]
        public void ThirdWorksSlashesStunsAndDetonates()
        {
            // Secondary variant 1 does the slash; the two enemies stand 4 units and about 5 units
            // ahead of the player.
            string slash = _game.Play("select secondary 1", "select primary 1", "start", "spawn Lemurian 0 0 4", "spawn Beetle 1 0 5", "aim 0 1 10",
                "press primary", "wait 0.5", "press secondary", "wait 0.3", "status");
            Assert.Contains("[stun] Lemurian stunned for 1 s", slash);
            Assert.Contains("[stun] Beetle stunned for 1 s", slash);
            // One detonation effect for each of the two enemies.
            Assert.Equal(2, Count(slash, "[effect] VfxBondrewdShakerDetonate"));
            // The search starts at the Lemurian's line, so the stunned mark found belongs to it
            // and not to the Beetle.
            Assert.Contains("stunned", slash.Substring(slash.IndexOf("enemy Lemurian")));
        }

        [Fact]
        public void FarCaressYanksLightEnemiesAndPullsThePlayerToBosses()
        {
            string light = _game.Play("start", "spawn Lemurian 0 0 12", "aim 0 1 12", "press utility", "wait 0.5", "status");
            Assert.Contains("utility: Far Caress 3/4", light);
            // 26 damage, twice the base of 13.
            Assert.Contains("enemy Lemurian: 274/300 hp", light);
            // Any z other than 12 passes, which shows the Lemurian was moved from where it
            // spawned.
            Assert.DoesNotContain("enemy Lemurian: 274/300 hp at (0.00, 0.00, 12", light);
            string boss = _game.Play("start", "spawn Golem 0 0 20 boss", "aim 0 1 20", "press utility", "wait 0.5", "status");
            // The boss stays where it stood and loses 22; the player is the one that moves.
            Assert.Contains("enemy Golem: 1978/2000 hp at (0.00, 0.00, 20.00)", boss);
            Assert.DoesNotContain("player: 120/120 hp at (0.00, 0.00, 0.00)", boss);
        }

        [Fact]
        public void AllysClientAsksTheHostForPullsWhichRefusesItsOwnTeamAndRelaysStrands()
        {
            string pull = _game.Play("start", "ally", "spawn Lemurian 2 0 16", "aim 2 1 16 ally", "press utility ally", "wait 1", "status");
            // The client's utility press sends a 29483 line to the host, and a 29482 line comes
            // back; the pull itself is carried out on the host.
            Assert.Contains("[net] 29483 client 1 -> host", pull);
            Assert.Contains("[net] 29482 host -> client 1", pull);
            // Hurt on the host and pulled past the ally; the hit raised the ally's charge there.
            Assert.Contains("enemy Lemurian: 274/300 hp at (2.00, 0.00, -6.64)", pull);
            // 3.2 is the charge that one hit gives.
            Assert.Contains("  charge: 3.2", pull);
            string strands = _game.Run("aim 2 0 10 ally", "press secondary ally", "wait 1");
            // Strands travel under 29484 both ways: from the client to the host, then relayed
            // back.
            Assert.Contains("[net] 29484 client 1 -> host", strands);
            Assert.Contains("[net] 29484 host -> client 1", strands);
            // A teammate is no Far Caress target: the ally asks for no pull, and the host's own
            // cast leaves the ally where it stands.
            string refused = _game.Run("aim 0 1 0 ally", "wait 4", "press utility ally", "wait 1", "status");
            // The ally aims at the host player, a teammate, so no pull request leaves the client.
            Assert.DoesNotContain("[net] 29483", refused);
            // The host player is still at the origin with full health.
            Assert.Contains("player: 120/120 hp at (0.00, 0.00, 0.00)", refused);
            // A fresh match in which the host aims at the ally's spot at x = 2.
            string host = _game.Play("start", "ally", "aim 2 1 0", "press utility", "wait 0.5", "status");
            // The ally keeps its spot and its full health.
            Assert.Contains("ally: 120/120 hp at (2.00, 0.00, 0.00)", host);
            // The host's own strands reach the ally's client.
            Assert.Contains("[net] 29484 host -> client 1", _game.Run("aim 0 0 10", "press secondary", "wait 1"));
        }

        [Fact]
        public void CartridgeEjectDashesWithBuffsAndChargeAndBlastsWhenBlessed()
        {
            // Utility variant 1 is Cartridge Eject; special variant 1 is chosen for the Blessed
            // Form blast later in the test.
            string dash = _game.Play("select utility 1", "select special 1", "start", "spawn Lemurian 0 0 3", "aim 0 1 10", "press utility", "wait 0.3", "status");
            Assert.Contains("buffs: ArmorBoost x1, CloakSpeed x1", dash);
            // 210 is the base 10 plus 200 while the dash's ArmorBoost lasts.
            Assert.Contains("armor 210", dash);
            Assert.Contains("charge: 15.0", dash);
            Assert.DoesNotContain("player: 120/120 hp at (0.00, 0.00, 0.00)", dash);
            // The cartridge press enters Blessed Form. The second eject, aimed 30 units ahead,
            // then blasts and stuns the Lemurian.
            string blast = _game.Run("wait 5", "press special", "wait 0.5", "aim 0 1 30", "press utility", "wait 0.3");
            Assert.Contains("[stun] Lemurian stunned for 1 s", blast);
        }

        [Fact]
        public void ZoaholicSummonsUmbraHandsUpToTheCapEvictingTheOldest()
        {
            _game.Play("start", "spawn Lemurian 0 0 12");
            string first = _game.Run("press special", "wait 1", "status");
            Assert.Contains("[effect] NullifierExplosion", first);
            Assert.Contains("Umbra Hand deployed (1/5, 30s decay)", first);
            Assert.Contains("Umbra Hands: 1", first);
            string more = "";
            for (int i = 0; i < 5; i++)
            {
                // Refilling the stock skips the special's cooldown, so six summons fit into a few
                // seconds.
                Host.SkillOf(_game.Host.PlayerBody.gameObject, "special").stock = 1;
                more += _game.Run("press special", "wait 0.2");
            }
            // The loop's five presses report counts of 2, 3, 4, 5 and then 5 again, because the
            // sixth summon evicts the oldest hand; that gives two 5/5 lines.
            Assert.Equal(2, Count(more, "Umbra Hand deployed (5/5, 30s decay)"));
            // The count holds at the cap of five after the eviction.
            Assert.Contains("Umbra Hands: 5", _game.Run("status"));
        }

        [Fact]
        public void PrushkasCartridgeHealsBlastsAndStartsOrExtendsBlessedForm()
        {
            // Starts at 60/120 after hurt 60; the cartridge then heals the player and blasts the
            // Lemurian 5 units away.
            string cast = _game.Play("select special 1", "start", "spawn Lemurian 0 0 5", "hurt 60", "press special", "wait 1", "status");
            Assert.Contains("Overdrive active!", cast);
            // 115 means the cartridge healed 55.
            Assert.Contains("player: 115/120 hp", cast);
            // The blast took 78, six times the base of 13.
            Assert.Contains("enemy Lemurian: 222/300 hp", cast);
            // The form lasts 8 s, read here one second after the cast.
            Assert.Contains("Blessed Form: on, 7.0s left", cast);
            // Setting the stock to 1 lets the second cast come before the cooldown ends. 4 s left
            // plus 5.2 makes 9.2, which is capped to 8 and reads 7.0 a second later.
            Host.SkillOf(_game.Host.PlayerBody.gameObject, "special").stock = 1;
            // With 4 s left, 65% of the 8 s is added, capped at 8 s.
            Assert.Contains("Blessed Form: on, 7.0s left", _game.Run("wait 3", "press special", "wait 1", "status"));
        }
    }
}
