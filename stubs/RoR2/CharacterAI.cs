// Stand-in for the game (RoR2.CharacterAI): only what the plug-in and the start reach.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    /// <summary>
    /// A master's AI: each step it picks its targets, walks its drivers in order and follows the
    /// first that fits (target in range, skill equipped and ready), moving and aiming the body
    /// through its InputBankTest and pressing the driver's skill.
    /// </summary>
    public partial class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public Vector3? lastKnownBullseyePosition;
            public Run.FixedTimeStamp lastKnownBullseyePositionTime;

            internal bool TryGetPosition(out Vector3 position, bool core)
            {
                CharacterBody body = gameObject != null ? gameObject.GetComponent<CharacterBody>() : null;
                if (body != null)
                    position = core ? body.corePosition : body.footPosition;
                else if (gameObject != null)
                    position = gameObject.transform.position;
                else
                    position = lastKnownBullseyePosition ?? Vector3.zero;
                return gameObject != null || lastKnownBullseyePosition.HasValue;
            }
        }

        public class NavigationAgent
        {
            public bool enabled = true;
            public Output output;

            public struct Output
            {
                public bool targetReachable;
            }
        }

        // A goal on the ground plane, or low enough above it to be reached from there.
        private const float ReachableHeight = 4f;

        private CharacterMaster master;

        public AISkillDriver[] skillDrivers { get; set; }
        public Target currentEnemy { get; private set; }
        public Target leader { get; private set; }
        public Target customTarget { get; private set; }
        public NavigationAgent broadNavigationAgent { get; private set; }

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            currentEnemy = new Target();
            leader = new Target();
            customTarget = new Target();
            broadNavigationAgent = new NavigationAgent();
            skillDrivers ??= GetComponents<AISkillDriver>();
        }

        public void SetGoalPosition(Vector3 position)
        {
            // Reachability here is only a height test: a goal at y 3 counts as reachable and one
            // at y 5 does not. The game's agent works this out by pathfinding over its node graph.
            broadNavigationAgent.output.targetReachable = position.y <= ReachableHeight;
        }

        private void FixedUpdate()
        {
            CharacterBody body = master != null ? master.GetBody() : null;
            if (!NetworkServer.active || body == null || body.inputBank == null)
                return;
            UpdateTargets(body);
            foreach (AISkillDriver driver in skillDrivers)
            {
                Target target = driver != null && driver.enabled ? GetTarget(driver.moveTargetType) : null;
                if (target == null || !target.TryGetPosition(out Vector3 targetPosition, false))
                    continue;
                float distance = Vector3.Distance(body.footPosition, targetPosition);
                GenericSkill skill = body.skillLocator != null ? body.skillLocator.GetSkill(driver.skillSlot) : null;
                // This stub never reads selectionRequiresTargetLoS,
                // activationRequiresAimConfirmation or ignoreNodeGraph, though the game's BaseAI
                // takes them into account when it picks and runs a driver.
                if (distance < driver.minDistance || distance > driver.maxDistance
                    || (driver.skillSlot != SkillSlot.None && skill == null)
                    || (driver.requiredSkill != null && (skill == null || skill.skillDef != driver.requiredSkill))
                    || (driver.requireSkillReady && (skill == null || !skill.IsReady())))
                {
                    continue;
                }
                Follow(body, driver, targetPosition, skill);
                return;
            }
            body.inputBank.moveVector = Vector3.zero;
        }

        private void UpdateTargets(CharacterBody body)
        {
            CharacterMaster owner = master.minionOwnership != null ? master.minionOwnership.ownerMaster : null;
            if (leader.gameObject == null && owner != null)
                leader.gameObject = owner.GetBodyObject();

            HealthComponent enemyHealth = currentEnemy.gameObject != null ? currentEnemy.gameObject.GetComponent<HealthComponent>() : null;
            if (enemyHealth != null && enemyHealth.alive)
                return;
            TeamMask enemies = TeamMask.GetEnemyTeams(TeamComponent.GetObjectTeam(body.gameObject));
            GameObject nearest = null;
            float best = float.PositiveInfinity;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                float distance = Vector3.Distance(other.footPosition, body.footPosition);
                if (other.healthComponent != null && other.healthComponent.alive
                    && enemies.HasTeam(TeamComponent.GetObjectTeam(other.gameObject)) && distance < best)
                {
                    best = distance;
                    nearest = other.gameObject;
                }
            }
            currentEnemy.gameObject = nearest;
        }

        private Target GetTarget(AISkillDriver.TargetType type)
        {
            switch (type)
            {
                case AISkillDriver.TargetType.CurrentEnemy:
                    return currentEnemy;
                case AISkillDriver.TargetType.CurrentLeader:
                    return leader;
                case AISkillDriver.TargetType.Custom:
                    return customTarget;
                default:
                    // NearestFriendlyInSkillRange gives no target here, so a driver that uses it
                    // is always skipped, while the game looks for a nearby ally in skill range.
                    return null;
            }
        }

        private void Follow(CharacterBody body, AISkillDriver driver, Vector3 targetPosition, GenericSkill skill)
        {
            InputBankTest input = body.inputBank;
            Vector3 toTarget = targetPosition - body.footPosition;
            toTarget.y = 0f;
            Vector3 direction = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : Vector3.zero;
            switch (driver.movementType)
            {
                case AISkillDriver.MovementType.ChaseMoveTarget:
                    input.moveVector = direction;
                    break;
                case AISkillDriver.MovementType.FleeMoveTarget:
                    input.moveVector = -direction;
                    break;
                case AISkillDriver.MovementType.StrafeMovetarget:
                    input.moveVector = Vector3.Cross(Vector3.up, direction);
                    break;
                default:
                    input.moveVector = Vector3.zero;
                    break;
            }
            body.isSprinting = driver.shouldSprint && input.moveVector != Vector3.zero;

            Target aimTarget = driver.aimType == AISkillDriver.AimType.AtCurrentEnemy ? currentEnemy
                : driver.aimType == AISkillDriver.AimType.AtCurrentLeader ? leader
                : driver.aimType == AISkillDriver.AimType.AtMoveTarget ? GetTarget(driver.moveTargetType) : null;
            if (aimTarget != null && aimTarget.TryGetPosition(out Vector3 aimPoint, true))
                input.aimDirection = aimPoint - input.aimOrigin;
            else if (driver.aimType == AISkillDriver.AimType.MoveDirection && input.moveVector != Vector3.zero)
                input.aimDirection = input.moveVector;

            if (skill != null && driver.buttonPressType != AISkillDriver.ButtonPressType.Abstain)
                skill.ExecuteIfReady();
        }
    }

    /// <summary>One rule of a BaseAI: when it applies, and how the AI moves, aims and presses then.</summary>
    public partial class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, CurrentLeader, Custom, NearestFriendlyInSkillRange }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public Skills.SkillDef requiredSkill;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool activationRequiresAimConfirmation;
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType;
        public ButtonPressType buttonPressType;
        public bool shouldSprint;
        public bool ignoreNodeGraph;
    }
}
