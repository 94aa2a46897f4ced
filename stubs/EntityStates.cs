// Stand-in for the game (EntityStates): only what the plug-in and the start reach.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    /// <summary>One state of an EntityStateMachine; the machine calls OnEnter, FixedUpdate, Update and OnExit.</summary>
    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected bool isAuthority => Util.HasEffectiveAuthority(gameObject);

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += GetDeltaTime();
        }

        /// <summary>
        /// Update does nothing in this stub and there is no age field, while the game's EntityState
        /// adds Time.deltaTime to its age here.
        /// </summary>
        public virtual void Update()
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        protected float GetDeltaTime() => Time.fixedDeltaTime;

        protected TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);

        protected Transform GetModelTransform()
        {
            ModelLocator locator = outer.GetComponent<ModelLocator>();
            return locator != null ? locator.modelTransform : null;
        }

        protected Ray GetAimRay()
        {
            InputBankTest input = inputBank;
            return input != null ? input.GetAimRay() : new Ray(transform.position, transform.forward);
        }
    }

    /// <summary>A state that reads the body's stats when it begins.</summary>
    public partial class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat = 1f;
        protected float moveSpeedStat;
        protected float critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body != null)
            {
                damageStat = body.damage;
                attackSpeedStat = body.attackSpeed;
                moveSpeedStat = body.moveSpeed;
                critStat = body.crit;
            }
        }

        protected bool RollCrit()
        {
            CharacterBody body = characterBody;
            return Util.CheckRoll(critStat, body != null ? body.master : null);
        }
    }

    /// <summary>A state started by a skill; it knows the skill that started it.</summary>
    public partial class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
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

    [Serializable]
    public partial class SerializableEntityStateType
    {
        [SerializeField]
        private string _typeName;

        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType
        {
            get => _typeName != null ? Type.GetType(_typeName) : null;
            set => _typeName = value?.AssemblyQualifiedName;
        }

        internal EntityState Instantiate() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }
}
