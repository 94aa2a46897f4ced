// Stand-in for the game (RoR2): only what the plug-in and the start reach.
namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }
}
