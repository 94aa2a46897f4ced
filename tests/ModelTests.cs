/*
 * Checks the model readouts in status and the character-select display lines. A skill press sets a
 * pose that turns bones such as Head for a short while, then the pose returns to none. Blessed
 * Form shows horns and light. Each clone keeps its own bones, and the display mannequin reacts
 * only to changes away from its starting loadout and skin.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BondrewdTests
{
    [Collection("game")]
    public class ModelTests
    {
        private readonly Game _game = Game.Instance;

        [Fact]
        public void SkillPosesTurnTheirBonesWhileTheyLastAndBlessedFormShowsHornsAndLight()
        {
            string idle = _game.Play("start", "spawn Golem 0 0 10 boss", "aim 0 1 10", "wait 0.5", "status");
            // Negative zero prints as -0.00, so it is folded into 0.00 before the idle rotation is
            // compared.
            Assert.Contains("model: pose none, Head (0.00, 0.00, 0.00)", idle.Replace("-0.00", "0.00"));
            string posing = _game.Run("press primary", "wait 0.1", "status");
            Assert.Contains("model: pose Sparagmos", posing);
            Assert.DoesNotContain("Head (0.00, 0.00, 0.00)", posing.Replace("-0.00", "0.00"));
            // The pose is gone two seconds after the press.
            Assert.Contains("model: pose none", _game.Run("wait 2", "status"));
            string blessed = _game.Run(Game.Hits(32).Append("status").ToArray());
            Assert.Contains("horns shown, Blessed light on", blessed);
        }

        [Fact]
        public void EachCloneKeepsItsOwnBonesSoTheMuzzleStaysAtThePlayersHand()
        {
            // The special is cast while aiming 20 units along x, so the Umbra Hand stands away
            // from the player before the shot toward the Beetle.
            string shot = _game.Play("start", "aim 20 1 0", "press special", "wait 3", "spawn Beetle 0 0 12", "aim 0 1 12", "press primary", "wait 0.5");
            // With an Umbra Hand beside him, the flash still starts from the player's own hand, near x = 0.
            var muzzle = Regex.Match(shot, @"MuzzleflashBondrewdSparagmos at \((-?[\d.]+),");
            // The flash's x must stay within 0.6 of the player's x of 0; a flash starting near the
            // hand aimed at x = 20 would fail this range.
            Assert.InRange(float.Parse(muzzle.Groups[1].Value, CultureInfo.InvariantCulture), -0.6f, 0.6f);
        }

        [Fact]
        public void CharacterSelectDisplayReactsToSkillAndSkinChangesOnly()
        {
            // The loadout the mannequin started with is only its baseline: choosing it again plays nothing.
            string same = _game.Play("select primary 0");
            Assert.DoesNotContain("display: pose Sparagmos", same);
            string skill = _game.Run("select primary 1");
            Assert.Contains("display: pose Shaker", skill);
            // A skin change both plays a pose and swaps the Top part's material.
            string skin = _game.Run("skin 1");
            Assert.Contains("[select] skin 1: Crimson Dawn", skin);
            Assert.Contains("display: pose Blessing", skin);
            Assert.Contains("display: skin 1, BondrewdPart_Top material Top_Crimson", skin);
        }
    }
}
