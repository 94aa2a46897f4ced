/*
 * Checks two things: the gauge readout that status prints, and the voice lines that are posted as
 * sound events. Play ends the previous match and Run continues the current one, so each Run sees
 * the state left by the commands before it. Cases that need a config file start a separate process
 * through StartWithConfig, because the shared host has already booted.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BondrewdTests
{
    /// <summary>
    /// Joins the game collection, which turns off parallel runs, because every test reads the one
    /// console writer that Game installs.
    /// </summary>
    [Collection("game")]
    public class HudVoiceTests
    {
        private readonly Game _game = Game.Instance;

        [Fact]
        public void HudShowsChargeWithSaveMarkThenBlessedFormAndHands()
        {
            _game.Play(new[] { "start", "spawn Golem 0 0 10 boss", "aim 0 1 10" }.Concat(Game.Hits(25)).ToArray());
            string charge = _game.Run("press special", "wait 1", "status");
            Assert.Contains("  hud: scale 1.00, position (0.00, 150.00)", charge);
            // Charge trace: 25 hits at 3.2 each give 80, which is above the 0.75 save mark. After
            // the special and a second's wait, the gauge reads 89%.
            Assert.Contains("    ABYSSAL CHARGE: 89%  [CARTRIDGE SAVE READY] (fill 0.89, save mark at 0.75)", charge);
            Assert.Contains("    ZOAHOLIC UMBRA HAND: 100% HP (fill 1.00)", charge);
            // Four more hits add 12.8 to about 89 and pass 100, so Blessed Form starts and the
            // save mark is no longer printed.
            string blessed = _game.Run(Game.Hits(4).Append("status").ToArray());
            Assert.Contains("    BLESSED FORM: ", blessed);
            Assert.DoesNotContain("save mark", blessed);
        }

        [Fact]
        public void HudConfigHidesScalesAndMovesTheGauges()
        {
            string moved = Game.StartWithConfig("[HUD & Audio]\nHudScale = 1.5\nHudVerticalOffset = 500\n", "start", "spawn Golem 0 0 10 boss", "aim 0 1 10", "press primary", "wait 0.5", "status");
            // The height 550 is the default 150 plus the 500 offset; the 1.5 scale leaves the
            // position itself unchanged.
            Assert.Contains("  hud: scale 1.50, position (0.00, 550.00)", moved);
            string hidden = Game.StartWithConfig("[HUD & Audio]\nShowHudBars = false\n", "start", "spawn Golem 0 0 10 boss", "aim 0 1 10", "press primary", "wait 0.5", "status");
            Assert.Contains("  hud: hidden", hidden);
        }

        [Fact]
        public void VoiceLinesPlayByClipNameWithCooldownsOverTheNetwork()
        {
            string cast = _game.Play("start", "spawn Golem 0 0 10 boss", "aim 0 1 10", "wait 10", "press primary", "wait 0.5", "press primary", "wait 0.5");
            // One of Sparagmos's two lines; the second cast comes inside the line's cooldown.
            Assert.Single(Regex.Matches(cast, @"\[sound\] Play_Bondrewd_VO_voice_(sparagmos|light_essential)"));
            Assert.Contains("[sound] Bondrewd_VO_Gain = ", cast);
            // Nine more seconds pass before the teleporter event, which draws its line from its
            // own pair of clips.
            string tp = _game.Run("wait 9", "teleporter", "wait 0.5");
            Assert.Matches(@"\[sound\] Play_Bondrewd_VO_voice_(aubade|show_it_to_me)", tp);
            // Thirty-two hits fill the charge and start Blessed Form, whose lines are among these
            // three.
            Assert.Matches("Play_Bondrewd_VO_(you_are_truly_worthy_of_receiving_the_blessing|voice_aubade|simply_spectacular)", _game.Run(Game.Hits(32)));
        }

        [Fact]
        public void VoiceVolumeScaleZeroPostsNoVoice()
        {
            string silent = Game.StartWithConfig("[HUD & Audio]\nVoiceVolumeScale = 0\n", "start", "spawn Golem 0 0 10 boss", "aim 0 1 10", "press primary", "wait 1", "teleporter", "wait 1");
            // The skill's own sound still plays at a zero voice scale; only clips under the VO
            // prefix are dropped.
            Assert.Contains("[sound] Play_railgunner_m2_alt_fire", silent);
            Assert.DoesNotContain("Play_Bondrewd_VO_", silent);
        }
    }
}
