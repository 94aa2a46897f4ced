// Stand-in for the game (RoR2.Audio): only what the plug-in and the start reach.
namespace RoR2.Audio
{
    public static partial class EntitySoundManager
    {
        public static void EmitSoundServer(string soundEvent, UnityEngine.GameObject gameObject)
        {
            AkSoundEngine.PostEvent(soundEvent, gameObject);
        }
    }
}
