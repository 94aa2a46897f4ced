/*
 * Plays the mod's voice lines from a folder of MP3 clips. It prefers a Wwise sound bank that emits
 * from a game object, and falls back to Windows MCI playback at a distance-scaled 2D volume.
 * PreloadAll indexes the clips and schedules the bank load. The public play methods check
 * cooldowns, then try TryPlayWwise before PlayMci. Both paths share one current-line slot: each
 * stops the previous line first, and IsPlaying checks either the Wwise end time or the MCI alias.
 * Exceptions during Wwise playback, a missing or refused bank, or repeated silent events set a
 * sticky flag that sends every later line to MCI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace BondrewdMod
{
    public static class BondrewdAudio
    {
        // File naming is sacred: Play_Bondrewd_VO_<file basename, lowercased, non [a-z0-9] runs
        // collapsed to "_">. e.g. Umbra_Hand.mp3 -> Play_Bondrewd_VO_umbra_hand, please-come-back.mp3 -> Play_Bondrewd_VO_please_come_back.
        private const string BankFileName = "Bondrewd_Voice.bnk";
        private const string EventPrefix = "Play_Bondrewd_VO_";
        private const string GainRtpc = "Bondrewd_VO_Gain";
        private const float MaxGain = 4f;
        private const float FullVolumeDistance = 10f;
        private const float SilentDistance = 100f;

        // Fallback (WAVE_NOSOUND banks, headless, Wwise unavailable): winmm mciSendString.
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, System.Text.StringBuilder buffer, int bufferSize, IntPtr hwndCallback);
        private const string Alias = "bondrewd_voice";

        /// <summary>
        /// Keyed by file name with extension (e.g. Umbra_Hand.mp3) and compared case-insensitively;
        /// every play method ignores a name that is not present here.
        /// </summary>
        private static readonly Dictionary<string, string> ClipPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lets each failing Wwise event be logged only the first time it fails.
        /// </summary>
        private static readonly HashSet<string> ReportedMissingEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -999 so the first cooldown check always passes, since unscaled time begins
        /// near zero.
        /// </summary>
        private static float _lastPlayTime = -999f;
        private static float _lastLowHpTime = -999f;
        private static float _lastCombatQuipTime = -999f;

        // Wwise state
        private static bool _bankLoaded;
        private static bool _bankUnavailable;   // bank missing or load failed: stop retrying, go winmm
        private static bool _wwiseVerified;
        /// <summary>
        /// Kept in a static field so the same delegate instance is passed to every PostEvent and
        /// stays referenced while native code may call it back.
        /// </summary>
        private static readonly AkCallbackManager.EventCallback WwiseCallback = OnWwiseCallback;
        /// <summary>
        /// Counts local lines whose event ended before any duration callback arrived; see
        /// OnWwiseCallback.
        /// </summary>
        private static int _silentLocalPlays;
        private static uint _currentPlayingId;
        /// <summary>
        /// Unscaled time until which IsPlaying treats the Wwise line as playing: first a 20-second
        /// guess, then replaced by the duration callback.
        /// </summary>
        private static float _currentEndTime;
        private static bool _currentStarted;
        private static bool _currentIsLocal;

        // Fallback state
        private static bool _mciUsed;

        public static void PreloadAll(MonoBehaviour runner)
        {
            // Clearing first makes a repeat call rebuild the index from disk. With no Audio folder
            // the index stays empty and every play call returns without sound.
            ClipPaths.Clear();
            string dir = Path.Combine(BondrewdPlugin.PluginDirectory, "Assets", "Audio");
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*.mp3"))
                    ClipPaths[Path.GetFileName(file)] = file;
            }

            BondrewdPlugin.Log?.LogInfo($"Indexed {ClipPaths.Count} voice clips.");

            // Wwise is only ready once the game has finished loading.
            if (RoR2Application.loadFinished)
                TryLoadBank();
            else
                RoR2Application.onLoad += () => TryLoadBank();
        }

        /// <summary>
        /// Has three outcomes: true once loaded; false for good once _bankUnavailable is set; or
        /// false with neither flag set while the sound engine is not initialized, so the next
        /// TryPlayWwise tries again.
        /// </summary>
        private static bool TryLoadBank()
        {
            if (_bankLoaded) return true;
            if (_bankUnavailable) return false;

            string bankPath = Path.Combine(BondrewdPlugin.PluginDirectory, "Assets", "Audio", BankFileName);
            if (!File.Exists(bankPath))
            {
                _bankUnavailable = true;
                BondrewdPlugin.Log?.LogWarning($"{BankFileName} not found; voice lines will use the winmm fallback (no 3D audio).");
                return false;
            }

            try
            {
                if (!AkSoundEngine.IsInitialized())
                    return false; // retry on the next play attempt

                byte[] data = File.ReadAllBytes(bankPath);
                // The array is pinned so the native call gets a pointer the garbage collector
                // cannot move; the finally block releases the pin whether or not the load
                // succeeds.
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    AKRESULT result = AkSoundEngine.LoadBankMemoryCopy(pin.AddrOfPinnedObject(), (uint)data.Length, out uint bankId);
                    if (result == AKRESULT.AK_Success || result == AKRESULT.AK_BankAlreadyLoaded)
                    {
                        _bankLoaded = true;
                        BondrewdPlugin.Log?.LogInfo($"Loaded Wwise voice bank {BankFileName} (id {bankId}, {data.Length / 1024} KB).");
                    }
                    else
                    {
                        // NoSoundBank / FileNotFound / InvalidFile: treat as fatal, go winmm.
                        _bankUnavailable = true;
                        BondrewdPlugin.Log?.LogWarning($"Wwise refused {BankFileName}: {result}. Voice lines will use the winmm fallback.");
                    }
                }
                finally
                {
                    pin.Free();
                }
            }
            catch (Exception e)
            {
                _bankUnavailable = true;
                BondrewdPlugin.Log?.LogWarning($"Could not load {BankFileName}: {e.Message}. Voice lines will use the winmm fallback.");
            }

            return _bankLoaded;
        }

        public static bool IsPlaying()
        {
            // A Wwise line counts as playing until its end time. Once that passes, the id is
            // cleared here, so a later StopCurrent skips the stop request; after that only the MCI
            // alias is queried, and only if MCI has been used.
            if (_currentPlayingId != 0 && Time.unscaledTime < _currentEndTime)
                return true;
            _currentPlayingId = 0;
            return _mciUsed && IsMciPlaying();
        }

        /// <summary>
        /// Interrupting calls only respect a positive cooldown since the last successful play;
        /// non-interrupting calls also yield to any line still playing. E.g. with cooldown 4 and
        /// the last play at t=10, a call at t=12 returns and one at t=15 proceeds. Gain is the
        /// volume times the config scale, capped at 4, and nothing plays at 0.001 or below. The
        /// cooldown clock moves only when Wwise or MCI actually starts a line.
        /// </summary>
        public static void PlayVoice(string fileName, float volume = 0.85f, float cooldown = 0f, bool interrupt = true, GameObject source = null)
        {
            if (!ClipPaths.ContainsKey(fileName)) return;

            float now = Time.unscaledTime;
            if (!interrupt)
            {
                if (IsPlaying() || now - _lastPlayTime < cooldown)
                    return;
            }
            else
            {
                if (cooldown > 0f && now - _lastPlayTime < cooldown)
                    return;
            }

            float gain = Mathf.Clamp(volume * BondrewdConfig.VoiceVolumeScale, 0f, MaxGain);
            if (gain <= 0.001f) return;

            bool played = TryPlayWwise(fileName, gain, source) || PlayMci(fileName, gain, source);
            if (played)
                _lastPlayTime = now;
        }

        /// <summary>
        /// Returns a uniformly random name among those present in the clip index, or null when the
        /// array is null, empty or has none indexed. A name passed twice is twice as likely, and
        /// the integer Random.Range excludes its upper bound, so every index from 0 to Count-1 can
        /// be picked.
        /// </summary>
        public static string PickAvailableClip(params string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0) return null;

            List<string> available = new List<string>(fileNames.Length);
            foreach (string name in fileNames)
            {
                if (ClipPaths.ContainsKey(name))
                    available.Add(name);
            }

            if (available.Count == 0) return null;
            return available[UnityEngine.Random.Range(0, available.Count)];
        }

        public static void PlayRandomVoice(GameObject source, float volume, float cooldown, bool interrupt, params string[] fileNames)
        {
            string chosen = PickAvailableClip(fileNames);
            if (chosen != null)
                PlayVoice(chosen, volume, cooldown, interrupt, source);
        }

        public static void PlayCombatQuip(GameObject source, float volume, params string[] fileNames)
        {
            float now = Time.unscaledTime;
            // The 9-second window is stamped before playing, so the window is spent even when the
            // quip is then blocked: no indexed clip, a line still playing, or the 4-second
            // cooldown since the last line.
            if (now - _lastCombatQuipTime < 9f) return;
            _lastCombatQuipTime = now;
            PlayRandomVoice(source, volume, 4f, false, fileNames);
        }

        public static void PlayLowHealthWarning(GameObject source)
        {
            float now = Time.unscaledTime;
            // Has its own 25-second window, stamped even if the clip is absent. The line
            // interrupts whatever is playing and is held back only by a 2-second cooldown since
            // the last play.
            if (now - _lastLowHpTime < 25f) return;
            _lastLowHpTime = now;
            PlayVoice("please-come-back.mp3", 0.9f, 2f, true, source);
        }

        // ------------------------------------------------------------------
        // Wwise (emit-as-you-move)
        // ------------------------------------------------------------------

        private static string EventNameFor(string fileName)
        {
            // E.g. "Low HP!.mp3" becomes "low hp!", then "low_hp_", then trimmed to "low_hp",
            // giving Play_Bondrewd_VO_low_hp. Names that differ only in case or punctuation map to
            // the same event.
            string basename = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
            string collapsed = Regex.Replace(basename, "[^a-z0-9]+", "_").Trim('_');
            return EventPrefix + collapsed;
        }

        private static bool TryPlayWwise(string fileName, float gain, GameObject source)
        {
            // Returning false lets PlayVoice try MCI, both when the bank is unavailable and when
            // no emitter can be found.
            if (!TryLoadBank()) return false;

            GameObject emitter = ResolveEmitter(source, out bool isLocal);
            if (emitter == null) return false;

            try
            {
                // The previous line is stopped before posting, so even a failed post below leaves
                // it silenced.
                StopCurrent();

                string eventName = EventNameFor(fileName);
                // Duration and end-of-event callbacks feed OnWwiseCallback, which sets the real
                // end time and detects events that produce no sound.
                uint callbackFlags = (uint)(AkCallbackType.AK_EndOfEvent | AkCallbackType.AK_Duration);
                uint playingId = AkSoundEngine.PostEvent(eventName, emitter, callbackFlags, WwiseCallback, null);
                // A zero playing id means the event did not play. Only this line falls back to
                // MCI; Wwise stays enabled for the others.
                if (playingId == 0)
                {
                    if (ReportedMissingEvents.Add(eventName))
                        BondrewdPlugin.Log?.LogWarning($"Wwise event {eventName} did not play (rebuild the bank with tools/build_voice_bank.py?); using winmm for {fileName}.");
                    return false;
                }

                // Gain is passed as an offset from 1: e.g. 0.85 becomes -0.15, and the cap of 4
                // becomes 3.
                AkSoundEngine.SetRTPCValueByPlayingID(GainRtpc, gain - 1f, playingId);
                _currentPlayingId = playingId;
                _currentEndTime = Time.unscaledTime + 20f;
                _currentStarted = false;
                _currentIsLocal = isLocal;
                return true;
            }
            catch (Exception e)
            {
                // Any exception turns Wwise off for the rest of the run; this line still gets its
                // MCI attempt.
                _bankLoaded = false;
                _bankUnavailable = true;
                BondrewdPlugin.Log?.LogWarning($"Wwise voice playback failed ({e.Message}); switching to the winmm fallback.");
                return false;
            }
        }

        private static void StopCurrent()
        {
            if (_currentPlayingId != 0)
            {
                // Fades the Wwise line out over 120 ms on a linear curve.
                AkSoundEngine.StopPlayingID(_currentPlayingId, 120, AkCurveInterpolation.AkCurveInterpolation_Linear);
                _currentPlayingId = 0;
            }
            // Closes the alias whenever MCI has been used, so PlayMci can open the same alias name
            // again.
            if (_mciUsed)
                mciSendString("close " + Alias, null, 0, IntPtr.Zero);
        }

        private static void OnWwiseCallback(object cookie, AkCallbackType type, AkCallbackInfo info)
        {
            if (info is AkDurationCallbackInfo duration)
            {
                if (duration.playingID == _currentPlayingId)
                {
                    _currentStarted = true;
                    // fEstimatedDuration is in milliseconds: e.g. 3200 ms puts the end time 3.3 s
                    // from now, including the 0.1 s margin.
                    _currentEndTime = Time.unscaledTime + duration.fEstimatedDuration / 1000f + 0.1f;
                }
                // The first duration callback with a positive length, for any line, marks Wwise as
                // verified, which turns off the silent-event check below.
                if (!_wwiseVerified && duration.fDuration > 0f)
                {
                    _wwiseVerified = true;
                    BondrewdPlugin.Log?.LogInfo($"Wwise voice bank verified: first line started ({duration.fDuration:0} ms).");
                }
            }
            else if (type == AkCallbackType.AK_EndOfEvent && info is AkEventCallbackInfo end)
            {
                if (end.playingID == _currentPlayingId)
                {
                    // A local line that ends before its duration callback, while Wwise is still
                    // unverified, counts as silent, and the second such line turns Wwise off.
                    // Lines from non-local emitters never count.
                    if (!_currentStarted && _currentIsLocal && !_wwiseVerified && ++_silentLocalPlays >= 2)
                    {
                        // The bank loads but the events end without ever producing a sound
                        // (e.g. a WAVE_NOSOUND bank): bail to the winmm fallback entirely.
                        _bankUnavailable = true;
                        _bankLoaded = false;
                        BondrewdPlugin.Log?.LogError("Wwise voice events end without producing sound; switching to the winmm fallback.");
                    }
                    _currentPlayingId = 0;
                }
            }
        }

        /// <summary>
        /// An active source is used as given. It counts as local if it has no NetworkIdentity or
        /// this client has effective authority over it. Otherwise the line plays from the local
        /// player's body, then from the main camera, and a null result makes TryPlayWwise fall back
        /// to MCI.
        /// </summary>
        private static GameObject ResolveEmitter(GameObject source, out bool isLocal)
        {
            if (source != null && source.activeInHierarchy)
            {
                isLocal = source.GetComponent<NetworkIdentity>() == null || Util.HasEffectiveAuthority(source);
                return source;
            }

            isLocal = true;
            GameObject body = LocalPlayerBodyObject();
            if (body != null) return body;
            Camera cam = Camera.main;
            return cam != null ? cam.gameObject : null;
        }

        private static GameObject LocalPlayerBodyObject()
        {
            GameObject body = RoR2.LocalUserManager.GetFirstLocalUser()?.cachedBodyObject;
            return body != null && body.activeInHierarchy ? body : null;
        }

        // ------------------------------------------------------------------
        // Fallback (winmm, 2D)
        // ------------------------------------------------------------------

        private static bool PlayMci(string fileName, float gain, GameObject source)
        {
            // Checks the file on disk again, since the index is only built in PreloadAll.
            if (!ClipPaths.TryGetValue(fileName, out string file) || !File.Exists(file))
                return false;

            // MCI has no 3D audio, so the game's master and SFX volumes and the distance falloff
            // are multiplied in here, and gains above 1 are clipped. E.g. gain 0.85, master 80,
            // SFX 50 and a source 55 m away give 0.85 × 0.8 × 0.5 × 0.5 ≈ 0.17.
            float final = Mathf.Clamp01(gain * GameVolume() * DistanceFalloff(source));
            if (final <= 0.001f) return false;

            try
            {
                StopCurrent();

                // Set before opening, so StopCurrent and IsPlaying handle the alias even if this
                // open fails.
                _mciUsed = true;
                int open = mciSendString($"open \"{file}\" type mpegvideo alias {Alias}", null, 0, IntPtr.Zero);
                if (open != 0)
                {
                    BondrewdPlugin.Log?.LogWarning($"mciSendString open failed ({open}) for {fileName}");
                    return false;
                }

                // MCI volume runs from 0 to 1000, so 0.17 becomes 170.
                int mciVolume = Mathf.Clamp(Mathf.RoundToInt(final * 1000f), 0, 1000);
                mciSendString($"setaudio {Alias} volume to {mciVolume}", null, 0, IntPtr.Zero);
                mciSendString($"play {Alias} from 0", null, 0, IntPtr.Zero);
                return true;
            }
            catch (Exception e)
            {
                BondrewdPlugin.Log?.LogWarning($"Audio playback failed for {fileName}: {e.Message}");
                return false;
            }
        }

        private static bool IsMciPlaying()
        {
            try
            {
                var sb = new System.Text.StringBuilder(64);
                // Reads the alias mode into the buffer. A nonzero result, such as no open alias,
                // or an exception counts as not playing.
                if (mciSendString($"status {Alias} mode", sb, sb.Capacity, IntPtr.Zero) == 0)
                    return string.Equals(sb.ToString().Trim(), "playing", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }

        private static float GameVolume()
        {
            return ConVarFraction("volume_master") * ConVarFraction("volume_sfx");
        }

        private static float ConVarFraction(string name)
        {
            try
            {
                string value = RoR2.Console.instance?.FindConVar(name)?.GetString();
                // Console variables hold percentages as strings, parsed with the invariant
                // culture: e.g. "80" gives 0.8 and "150" clamps to 1. A missing console or
                // variable, or an unparseable value, yields 1, which is full volume.
                if (value != null && float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float pct))
                    return Mathf.Clamp01(pct / 100f);
            }
            catch { }
            return 1f;
        }

        private static float DistanceFalloff(GameObject source)
        {
            // No attenuation applies without a source, or when there is neither a local body nor a
            // main camera to measure from.
            if (source == null) return 1f;

            GameObject body = LocalPlayerBodyObject();
            Vector3? listener = body != null ? body.transform.position : Camera.main?.transform.position;
            if (listener == null) return 1f;

            float distance = Vector3.Distance(listener.Value, source.transform.position);
            if (distance <= FullVolumeDistance)
                return 1f;

            // Falls off linearly from full volume at 10 m to silence at 100 m: e.g. 55 m gives 1 -
            // 45/90 = 0.5, and anything beyond 100 m gives 0.
            return Mathf.Clamp01(1f - ((distance - FullVolumeDistance) / (SilentDistance - FullVolumeDistance)));
        }
    }
}
