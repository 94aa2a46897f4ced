// Stand-in for the game (RoR2.Skills): only what the plug-in and the start reach.
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>A skill's data; GenericSkill runs it.</summary>
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
    }

    public partial class SkillFamily : ScriptableObject
    {
        public Variant[] variants = System.Array.Empty<Variant>();
        public uint defaultVariantIndex;

        /// <summary>
        /// An out-of-range default index gives null in this stub, where the game indexes the array
        /// directly and throws.
        /// </summary>
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;

        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
