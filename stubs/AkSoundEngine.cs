// Stand-in for the Wwise sound engine (loads banks, prints events, plays nothing): only what the plug-in and the start reach.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

public static partial class AkSoundEngine
{
    private static readonly HashSet<uint> LoadedBanks = new HashSet<uint>();
    private static readonly List<Playing> Events = new List<Playing>();
    private static uint _lastPlayingId;
    private static UnityEngine.GameObject _pump;

    private sealed class Playing
    {
        public uint id;
        public uint flags;
        public AkCallbackManager.EventCallback callback;
        public object cookie;
        public bool stopped;
    }

    // Delivers the callbacks of the events posted since the last step.
    private sealed class Pump : UnityEngine.MonoBehaviour
    {
        private void LateUpdate()
        {
            RenderAudio();
        }
    }

    /// <summary>
    /// In this stub it always returns true, while Wwise reports whether the sound engine has
    /// actually been initialized.
    /// </summary>
    public static bool IsInitialized()
    {
        return true;
    }

    // A bank is known by its bytes: the same bytes loaded again give the same id and AK_BankAlreadyLoaded.
    public static AKRESULT LoadBankMemoryCopy(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
    {
        byte[] data = new byte[in_uInMemoryBankSize];
        Marshal.Copy(in_pInMemoryBankPtr, data, 0, data.Length);
        out_bankID = BitConverter.ToUInt32(SHA256.HashData(data), 0);
        return LoadedBanks.Add(out_bankID) ? AKRESULT.AK_Success : AKRESULT.AK_BankAlreadyLoaded;
    }

    public static uint PostEvent(string in_pszEventName, UnityEngine.GameObject in_gameObjectID)
    {
        return PostEvent(in_pszEventName, in_gameObjectID, 0, null, null);
    }

    public static uint PostEvent(string in_pszEventName, UnityEngine.GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        Console.WriteLine($"[sound] {in_pszEventName}");
        Playing playing = new Playing { id = ++_lastPlayingId, flags = in_uFlags, callback = in_pfnCallback, cookie = in_pCookie };
        Events.Add(playing);
        if (_pump == null)
        {
            _pump = new UnityEngine.GameObject("AkSoundEngine");
            UnityEngine.Object.DontDestroyOnLoad(_pump);
            _pump.AddComponent<Pump>();
        }
        return playing.id;
    }

    public static AKRESULT SetRTPCValueByPlayingID(string in_pszRtpcName, float in_value, uint in_playingID)
    {
        if (Events.Find(e => e.id == in_playingID && !e.stopped) == null)
        {
            return AKRESULT.AK_PlayingIDNotFound;
        }
        Console.WriteLine($"[sound] {in_pszRtpcName} = {in_value:0.##}");
        return AKRESULT.AK_Success;
    }

    /// <summary>
    /// Wwise stops the sound using the given fade; here the transition duration and curve are
    /// ignored, and the event is only marked stopped, which suppresses its duration callback.
    /// </summary>
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration, AkCurveInterpolation in_eFadeCurve)
    {
        foreach (Playing playing in Events)
        {
            playing.stopped |= playing.id == in_playingID;
        }
    }

    // Nothing plays, so every event started last step reports a zero duration and ends now.
    private static void RenderAudio()
    {
        Playing[] ended = Events.ToArray();
        Events.Clear();
        foreach (Playing playing in ended)
        {
            if (playing.callback == null)
            {
                continue;
            }
            if (!playing.stopped && (playing.flags & (uint)AkCallbackType.AK_Duration) != 0)
            {
                // fDuration and fEstimatedDuration are left at zero here, while Wwise fills them
                // with the event's real durations.
                playing.callback(playing.cookie, AkCallbackType.AK_Duration, new AkDurationCallbackInfo { playingID = playing.id });
            }
            if ((playing.flags & (uint)AkCallbackType.AK_EndOfEvent) != 0)
            {
                playing.callback(playing.cookie, AkCallbackType.AK_EndOfEvent, new AkEventCallbackInfo { playingID = playing.id });
            }
        }
    }
}

public partial class AkCallbackInfo
{
}

public partial class AkEventCallbackInfo : AkCallbackInfo
{
    public uint playingID;
}

public partial class AkDurationCallbackInfo : AkEventCallbackInfo
{
    public float fDuration;
    public float fEstimatedDuration;
}

public enum AkCallbackType
{
    AK_EndOfEvent = 0x1,
    AK_Duration = 0x8
}

public static partial class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public enum AKRESULT
{
    AK_Success = 1,
    AK_PlayingIDNotFound = 13,
    AK_BankAlreadyLoaded = 53
}

public enum AkCurveInterpolation
{
    AkCurveInterpolation_Linear = 4
}
