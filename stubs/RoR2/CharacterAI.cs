// Stand-in for the game (RoR2.CharacterAI): only what the plug-in and the start reach.
namespace RoR2.CharacterAI
{
    public partial class BaseAI : UnityEngine.MonoBehaviour
    {
    }

    public partial class AISkillDriver : UnityEngine.MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, CurrentLeader, Custom, NearestFriendlyInSkillRange }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }
    }
}
