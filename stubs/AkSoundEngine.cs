// Stand-in for the Wwise sound engine (loads banks, prints events, plays nothing): only what the plug-in and the start reach.
public static partial class AkSoundEngine
{
}

public partial class AkCallbackInfo
{
}

public partial class AkEventCallbackInfo : AkCallbackInfo
{
}

public partial class AkDurationCallbackInfo : AkEventCallbackInfo
{
}

public enum AkCallbackType
{
}

public static partial class AkCallbackManager
{
        public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public enum AKRESULT
{
}

public enum AkCurveInterpolation
{
}

