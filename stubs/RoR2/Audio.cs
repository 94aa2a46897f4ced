// Stand-in for the game (RoR2.Audio): only what the plug-in and the start reach.
namespace RoR2.Audio
{
    public static partial class EntitySoundManager
    {
    }
}
