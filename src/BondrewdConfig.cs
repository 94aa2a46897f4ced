/*
 * Binds the mod's gameplay and HUD/audio settings to a BepInEx config file and exposes them as
 * read-only static properties. Each property reads its entry's current Value on every access, so a
 * change to an entry shows at the next read. Values are clamped only when read, not when stored: a
 * VoiceVolumeScale of 3 in the file reads as 2. Before Init runs every entry is null, and each
 * property returns the same default that Init binds.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BondrewdMod
{
    public static class BondrewdConfig
    {
        // Gameplay
        private static ConfigEntry<float> _abyssalChargeMultiplier;
        private static ConfigEntry<float> _cartridgeEjectBurst;
        private static ConfigEntry<float> _blessedDuration;
        private static ConfigEntry<float> _cartridgeSaveThreshold;
        private static ConfigEntry<float> _cartridgeSaveCooldown;
        private static ConfigEntry<float> _contagionChance;
        private static ConfigEntry<bool> _umbraAutoPickup;
        private static ConfigEntry<float> _umbraPickupRange;
        private static ConfigEntry<bool> _persistentUmbraHands;
        private static ConfigEntry<bool> _multiplayerSharedZoaholic;

        // HUD & audio
        private static ConfigEntry<bool> _showHudBars;
        private static ConfigEntry<float> _hudScale;
        private static ConfigEntry<float> _hudVerticalOffset;
        private static ConfigEntry<float> _voiceVolumeScale;

        /// <summary>
        /// Clamped to 0.1–5, so charge gain can be slowed or sped up but never switched off.
        /// </summary>
        public static float AbyssalChargeGainMultiplier => Mathf.Clamp(_abyssalChargeMultiplier?.Value ?? 1f, 0.1f, 5f);
        public static float CartridgeEjectChargeBurst => Mathf.Clamp(_cartridgeEjectBurst?.Value ?? 15f, 0f, 100f);
        public static float BlessedFormDuration => Mathf.Clamp(_blessedDuration?.Value ?? 8f, 2f, 30f);
        /// <summary>
        /// Read as a percentage and clamped to 25–100.
        /// </summary>
        public static float CartridgeSaveThreshold => Mathf.Clamp(_cartridgeSaveThreshold?.Value ?? 75f, 25f, 100f);
        public static float CartridgeSaveCooldown => Mathf.Clamp(_cartridgeSaveCooldown?.Value ?? 45f, 5f, 180f);
        /// <summary>
        /// Clamp01 keeps this a probability: 0.03 is a 3% chance, and any value above 1 reads as 1.
        /// </summary>
        public static float ContagionProcChance => Mathf.Clamp01(_contagionChance?.Value ?? 0.03f);
        public static bool UmbraAutoPickupItems => _umbraAutoPickup?.Value ?? true;
        public static float UmbraPickupRange => Mathf.Clamp(_umbraPickupRange?.Value ?? 36f, 5f, 80f);
        public static bool PersistentUmbraHands => _persistentUmbraHands?.Value ?? false;
        public static bool MultiplayerSharedZoaholic => _multiplayerSharedZoaholic?.Value ?? true;

        public static bool ShowHudBars => _showHudBars?.Value ?? true;
        public static float HudScale => Mathf.Clamp(_hudScale?.Value ?? 1f, 0.5f, 2f);
        /// <summary>
        /// In pixels, clamped to -300..400; positive values move the gauges upward, as the bound
        /// description states.
        /// </summary>
        public static float HudVerticalOffset => Mathf.Clamp(_hudVerticalOffset?.Value ?? 0f, -300f, 400f);
        /// <summary>
        /// Multiplies each voice line's volume in BondrewdAudio.PlayVoice. A value of 0 mutes every
        /// line, because gains at or below 0.001 are skipped there.
        /// </summary>
        public static float VoiceVolumeScale => Mathf.Clamp(_voiceVolumeScale?.Value ?? 1f, 0f, 2f);

        /// <summary>
        /// Must run before the properties return anything but defaults. Bind takes an existing
        /// value from the config file if one is present, and otherwise uses the given default.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            _abyssalChargeMultiplier = config.Bind("Gameplay", "AbyssalChargeGainMultiplier", 1f, "Multiplier for all Abyssal Charge gained from hits and skills (lower = slower Blessed Form buildup).");
            _cartridgeEjectBurst = config.Bind("Gameplay", "CartridgeEjectChargeBurst", 15f, "Flat Abyssal Charge gained when casting Cartridge Eject (Utility Alt).");
            _blessedDuration = config.Bind("Gameplay", "BlessedFormDuration", 8f, "Duration in seconds of Blessed Form Overdrive once Abyssal Charge reaches 100%.");
            _cartridgeSaveThreshold = config.Bind("Gameplay", "CartridgeSaveThreshold", 75f, "Minimum Abyssal Charge percentage required to absorb a lethal blow when no Umbra Hand is active.");
            _cartridgeSaveCooldown = config.Bind("Gameplay", "CartridgeSaveCooldown", 45f, "Cooldown in seconds after expending a Cartridge Save.");
            _contagionChance = config.Bind("Gameplay", "ContagionProcChance", 0.03f, "Chance on kill (0.03 = 3%) to convert slain enemies into friendly Umbra Hands when Zoaholic Contagion is equipped.");
            _umbraAutoPickup = config.Bind("Gameplay", "UmbraAutoPickupItems", true, "Allow summoned & converted Umbra Hands to autonomously run to and collect eligible ground items (excluding Lunar & Void) into Bondrewd's shared inventory.");
            _umbraPickupRange = config.Bind("Gameplay", "UmbraPickupRange", 36f, "Search radius in meters around an Umbra Hand / Bondrewd for item foraging.");
            _persistentUmbraHands = config.Bind("Gameplay", "PersistentUmbraHands", false, "Disable passive Squid-Turret-style HP decay on summoned & converted Umbra Hands so they remain until slain in combat (still capped at 5 + bonus Special charges for Zoaholic and max Contagion allies).");
            _multiplayerSharedZoaholic = config.Bind("Gameplay", "MultiplayerSharedZoaholic", true, "Allow Allied Bondrewd players to share Zoaholic vessels in multiplayer: casting R while a Bondrewd teammate is dead revives them at the vessel (60% HP), and fatal blows can consume an allied Bondrewd's active R Umbra Hand.");

            _showHudBars = config.Bind("HUD & Audio", "ShowHudBars", true, "Show Bondrewd's native HUD gauges for Abyssal Charge, Blessed Form, and active Umbra Hands.");
            _hudScale = config.Bind("HUD & Audio", "HudScale", 1f, "Scale multiplier for Bondrewd's HUD gauges.");
            _hudVerticalOffset = config.Bind("HUD & Audio", "HudVerticalOffset", 0f, "Vertical pixel offset (positive moves gauges upward) from default anchor.");
            _voiceVolumeScale = config.Bind("HUD & Audio", "VoiceVolumeScale", 1f, "Master volume multiplier (0 to 2) for Bondrewd's voice lines.");
        }
    }
}
