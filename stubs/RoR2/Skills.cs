// Stand-in for the game (RoR2.Skills): only what the plug-in and the start reach.
namespace RoR2.Skills
{
    public partial class SkillDef : UnityEngine.ScriptableObject
    {
    }

    public partial class SkillFamily : UnityEngine.ScriptableObject
    {
    }
}
