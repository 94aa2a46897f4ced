// Stand-in for the game (EntityStates): only what the plug-in and the start reach.
namespace EntityStates
{
    public partial class EntityState
    {
        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
        }

        public virtual void Update()
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }

    public partial class BaseState : EntityState
    {
    }

    public partial class BaseSkillState : BaseState
    {
    }

    public partial class Idle : EntityState
    {
    }

    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    public partial class SerializableEntityStateType
    {
    }
}
