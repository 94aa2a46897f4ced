// Stand-in for the game (RoR2): only what the plug-in and the start reach.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// A character's lasting part: team, inventory, loadout and lives. It spawns its body from
    /// bodyPrefab; a player master whose body dies is out of lives until the next stage.
    /// </summary>
    public partial class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public bool preventRespawnUntilNextStageServer;
        private GameObject bodyInstanceObject;
        private bool lostBodyToDeath;

        public event Action<CharacterBody> onBodyStart;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public bool hasBody => bodyInstanceObject != null;

        public GameObject GetBodyObject() => hasBody ? bodyInstanceObject : null;

        public CharacterBody GetBody() => hasBody ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        public bool IsDeadAndOutOfLivesServer() => lostBodyToDeath && !hasBody;

        private void OnEnable() => GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;

        private void OnDisable() => GlobalEventManager.onCharacterDeathServer -= OnCharacterDeath;

        private void OnCharacterDeath(DamageReport report)
        {
            if (report.victimBody != null && report.victimBody.master == this)
                LoseBody();
        }

        /// <summary>
        /// A player master that loses its body is out of lives here no matter what it carries; the
        /// game first spends an extra-life item, if the master has one, and respawns it.
        /// </summary>
        private void LoseBody()
        {
            lostBodyToDeath = true;
            bodyInstanceObject = null;
            if (playerCharacterMasterController != null)
            {
                preventRespawnUntilNextStageServer = true;
                System.Console.WriteLine($"[death] {name} is dead and out of lives");
            }
        }

        /// <summary>Kills the master for good: the body goes and no life is left.</summary>
        public void TrueKill()
        {
            GameObject body = GetBodyObject();
            LoseBody();
            if (body != null)
                Destroy(body);
        }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (bodyPrefab == null)
                return null;
            if (hasBody)
                Destroy(bodyInstanceObject);
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyInstanceObject = bodyObject;
            lostBodyToDeath = false;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            TeamComponent team = bodyObject.GetComponent<TeamComponent>();
            if (team != null)
                team.teamIndex = teamIndex;
            NetworkUser user = playerCharacterMasterController != null ? playerCharacterMasterController.networkUser : null;
            if (user != null)
                ApplyPlayer(bodyObject, user);
            onBodyStart?.Invoke(body);
            return body;
        }

        // The player's loadout picks skill variants (by skill order on the body) and the skin; the
        // player's connection gets authority over the body.
        private void ApplyPlayer(GameObject bodyObject, NetworkUser user)
        {
            var loadout = new Loadout();
            user.networkLoadout.CopyLoadout(loadout);
            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
            GenericSkill[] skills = bodyObject.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
            {
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, i);
                SkillFamily family = skills[i].skillFamily;
                if (family != null && variant < family.variants.Length)
                    skills[i].SetBaseSkill(family.variants[variant].skillDef);
            }
            ModelSkinController skins = bodyObject.GetComponentInChildren<ModelSkinController>();
            if (skins != null)
                skins.ApplySkin((int)loadout.bodyLoadoutManager.GetSkinIndex(bodyIndex));
            NetworkIdentity userIdentity = user.GetComponent<NetworkIdentity>();
            NetworkIdentity bodyIdentity = bodyObject.GetComponent<NetworkIdentity>();
            if (userIdentity != null && bodyIdentity != null)
                bodyIdentity.clientAuthorityOwner = userIdentity.clientAuthorityOwner;
        }

        /// <summary>
        /// wasRevivedMidStage is ignored here.
        /// </summary>
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            return preventRespawnUntilNextStageServer ? null : SpawnBody(footPosition, rotation);
        }

        /// <summary>
        /// ignoreMetamorphosis and spawnPointIsFootPos are ignored here; the game uses
        /// ignoreMetamorphosis to keep a respawning player's body when Artifact of Metamorphosis
        /// would otherwise pick a random survivor.
        /// </summary>
        public CharacterBody Respawn(ref RespawnArgs args)
        {
            return Respawn(args.spawnBodyArgs.spawnPointPosition, args.spawnBodyArgs.spawnPointRotation, args.wasRevivedMidStage);
        }

        public struct SpawnBodyArgs
        {
            public Vector3 spawnPointPosition;
            public Quaternion spawnPointRotation;
            public bool spawnPointIsFootPos;
        }

        public struct RespawnArgs
        {
            public SpawnBodyArgs spawnBodyArgs;
            public bool wasRevivedMidStage;
            public bool ignoreMetamorphosis;
        }
    }

    /// <summary>Item stacks of a master; every change raises onInventoryChanged.</summary>
    public partial class Inventory : NetworkBehaviour
    {
        private Dictionary<ItemIndex, int> itemStacks;

        public event Action onInventoryChanged;

        private void Awake() => itemStacks = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex itemIndex) => itemStacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public int GetItemCountEffective(ItemDef itemDef) => itemDef != null ? GetItemCount(itemDef.itemIndex) : 0;

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0)
                return;
            itemStacks[itemIndex] = GetItemCount(itemIndex) + count;
            onInventoryChanged?.Invoke();
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => GiveItem(itemIndex, count);

        public void CopyItemsFrom(Inventory other)
        {
            itemStacks = new Dictionary<ItemIndex, int>(other.itemStacks);
            onInventoryChanged?.Invoke();
        }
    }

    /// <summary>Makes a minion: a master from masterPrefab on the summoner's team, owned by the summoner's master, with its body.</summary>
    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        public bool? useAmbientLevel;

        /// <summary>
        /// There is no team member limit here: ignoreTeamMemberLimit and useAmbientLevel are
        /// ignored. In the game, a summon over the team's limit fails unless ignoreTeamMemberLimit
        /// is set.
        /// </summary>
        public CharacterMaster Perform()
        {
            CharacterBody summoner = summonerBodyObject != null ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (summoner != null)
            {
                master.teamIndex = TeamComponent.GetObjectTeam(summonerBodyObject);
                MinionOwnership ownership = masterObject.GetComponent<MinionOwnership>() ?? masterObject.AddComponent<MinionOwnership>();
                ownership.ownerMaster = summoner.master;
            }
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public partial class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    /// <summary>Keeps a minion's master across stages when its owner's master is kept.</summary>
    public partial class MatchOwnerDontDestroyOnLoad : MonoBehaviour
    {
        private void Start()
        {
            MinionOwnership ownership = GetComponent<MinionOwnership>();
            CharacterMaster owner = ownership != null ? ownership.ownerMaster : null;
            if (owner != null && owner.transform.root.gameObject.dontDestroyOnLoad)
                DontDestroyOnLoad(gameObject);
        }
    }

    /// <summary>
    /// A skill slot: its SkillDef (the base skill or the strongest override), stock and recharge.
    /// ExecuteIfReady starts the SkillDef's state on the body's machine it names.
    /// </summary>
    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Loadout,
            Upgrade,
            Network,
            Replacement,
            Contextual
        }

        [SerializeField]
        private SkillFamily _skillFamily;
        public string skillName;
        public string loadoutTitleToken;
        public bool hideInCharacterSelect;
        public bool hideInLoadoutSelect;
        public int stock;
        public float rechargeStopwatch;
        private List<(object source, SkillDef skillDef, SkillOverridePriority priority)> overrides;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        /// <summary>
        /// Max stock is only the SkillDef's baseMaxStock; bonus charges from items, which the game
        /// adds to a slot's max stock, never count here.
        /// </summary>
        public int maxStock => skillDef != null ? skillDef.baseMaxStock : 0;
        public SerializableEntityStateType activationState => skillDef != null ? skillDef.activationState : null;

        private void Awake()
        {
            overrides = new List<(object, SkillDef, SkillOverridePriority)>();
            if (_skillFamily != null)
                SetBaseSkill(_skillFamily.defaultSkillDef);
        }

        public bool IsReady() => skillDef != null && stock >= skillDef.requiredStock;

        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            baseSkill = newBaseSkill;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (!overrides.Contains((source, skillDef, priority)))
                overrides.Add((source, skillDef, priority));
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Remove((source, skillDef, priority));
            Refresh();
        }

        // The latest override of the highest priority wins; a new skill starts with full stock.
        private void Refresh()
        {
            SkillDef current = baseSkill;
            int best = -1;
            foreach (var entry in overrides)
            {
                if ((int)entry.priority >= best)
                {
                    best = (int)entry.priority;
                    current = entry.skillDef;
                }
            }
            if (current == skillDef)
                return;
            skillDef = current;
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        public bool ExecuteIfReady()
        {
            EntityStateMachine machine = skillDef != null ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
            if (!IsReady() || machine == null)
                return false;
            EntityState state = skillDef.activationState.Instantiate();
            if (state is BaseSkillState skillState)
                skillState.activatorSkillSlot = this;
            if (!machine.SetInterruptState(state, skillDef.interruptPriority))
                return false;
            stock -= skillDef.stockToConsume;
            return true;
        }

        private void FixedUpdate()
        {
            if (skillDef == null || stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            if (skillDef.beginSkillCooldownOnSkillEnd && IsStateRunning())
                return;
            rechargeStopwatch += Time.fixedDeltaTime;
            // The recharge uses baseRechargeInterval as it stands, so cooldown reductions from
            // items or buffs, which the game applies to the interval, have no effect in this stub.
            if (rechargeStopwatch >= skillDef.baseRechargeInterval)
            {
                rechargeStopwatch -= skillDef.baseRechargeInterval;
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
            }
        }

        private bool IsStateRunning()
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            return machine != null && (machine.state is BaseSkillState current && current.activatorSkillSlot == this
                || machine.nextState is BaseSkillState next && next.activatorSkillSlot == this);
        }
    }

    /// <summary>The body's skill slots.</summary>
    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
        /// <summary>
        /// allSkills holds only what was serialized and is empty by default, so FindSkillByDef
        /// finds nothing unless it is filled; the game's SkillLocator gathers the body's
        /// GenericSkill components itself in Awake.
        /// </summary>
        [SerializeField]
        private GenericSkill[] allSkills = Array.Empty<GenericSkill>();

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary:
                    return primary;
                case SkillSlot.Secondary:
                    return secondary;
                case SkillSlot.Utility:
                    return utility;
                case SkillSlot.Special:
                    return special;
                default:
                    return null;
            }
        }


        public GenericSkill FindSkillByDef(SkillDef skillDef) => allSkills.FirstOrDefault(s => s != null && s.skillDef == skillDef);

        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }
    }

    /// <summary>
    /// Runs one EntityState at a time. A next state set during a step takes over at the machine's
    /// next FixedUpdate or Update; a state with a higher minimum priority refuses weaker interrupts.
    /// The machine of an object a client has authority over runs its states as that client, and the
    /// server runs its own copy of each state the client changes to, as the game's networked
    /// machines do.
    /// </summary>
    public partial class EntityStateMachine : MonoBehaviour
    {
        internal const short SetStateMsgId = 48;

        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private readonly EntityState[] ownStates = new EntityState[2];
        private readonly EntityState[] serverStates = new EntityState[2];

        // The states of the peer running now: the server's copy while the server runs, else the owner's.
        private EntityState[] states => NetworkServer.active && RemoteOwner != null ? serverStates : ownStates;

        public EntityState state
        {
            get => states[0];
            private set => states[0] = value;
        }

        internal EntityState nextState
        {
            get => states[1];
            private set => states[1] = value;
        }

        // The client with authority over this object, unless it is the server's own.
        private NetworkClient RemoteOwner
        {
            get
            {
                NetworkClient owner = GetComponent<NetworkIdentity>()?.clientAuthorityOwner?.client;
                return owner != NetworkServer.localClient ? owner : null;
            }
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            return gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);
        }

        private void Start()
        {
            RunCopies(() =>
            {
                if (state == null && nextState == null)
                    SetState(initialStateType?.Instantiate() ?? new Idle());
            });
        }

        private void FixedUpdate()
        {
            RunCopies(() =>
            {
                ApplyNextState();
                state?.FixedUpdate();
            });
        }

        private void Update()
        {
            RunCopies(() =>
            {
                ApplyNextState();
                state?.Update();
            });
        }

        // A client's own copy runs as that client, then the server's copy.
        private void RunCopies(Action step)
        {
            NetworkClient owner = RemoteOwner;
            if (owner != null)
                ClientScene.Run(owner, step);
            step();
        }

        private void ApplyNextState()
        {
            if (nextState != null)
                SetState(nextState);
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
            NetworkClient owner = RemoteOwner;
            if (owner == null || ClientScene.current != owner)
                return;
            owner.connection.SendToServer(SetStateMsgId, () =>
            {
                var copy = (EntityState)Activator.CreateInstance(newNextState.GetType());
                if (copy is BaseSkillState skillState)
                    skillState.activatorSkillSlot = (newNextState as BaseSkillState)?.activatorSkillSlot;
                SetNextState(copy);
            });
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            if (current != null && current.GetMinimumInterruptPriority() > interruptPriority)
                return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType?.Instantiate() ?? new Idle());
    }

    /// <summary>Lists the body's state machines for the network (in-process, nothing to send).</summary>
    public partial class NetworkStateMachine : NetworkBehaviour
    {
        [SerializeField]
        private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    /// <summary>
    /// The match. The host adds players with AddPlayer, calls BeginStage once, and AdvanceStage
    /// for each next stage: the scene's objects go (DontDestroyOnLoad ones stay) and the players
    /// respawn on the new stage.
    /// </summary>
    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public int stageClearCount;

        public bool NetworkinSceneTransition { get; private set; }

        private void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        public CharacterMaster AddPlayer(NetworkUser user, GameObject bodyPrefab)
        {
            var masterObject = new GameObject("PlayerMaster");
            DontDestroyOnLoad(masterObject);
            masterObject.AddComponent<Inventory>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            masterObject.AddComponent<PingerController>();
            if (Stage.instance != null)
                master.Respawn(SpawnPoint(PlayerCharacterMasterController.instances.Count - 1), Quaternion.identity);
            return master;
        }

        private static Vector3 SpawnPoint(int playerIndex) => new Vector3(2f * playerIndex, 0f, 0f);

        public void BeginStage()
        {
            Stage stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            stage.sceneDef.baseSceneName = "stage" + (stageClearCount + 1);
            new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
            System.Console.WriteLine($"[stage] {stage.sceneDef.baseSceneName} begins");
            int index = 0;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray())
            {
                player.master.preventRespawnUntilNextStageServer = false;
                player.master.Respawn(SpawnPoint(index++), Quaternion.identity);
            }
        }

        public void AdvanceStage()
        {
            stageClearCount++;
            NetworkinSceneTransition = true;
            EngineLoop.UnloadScene();
            NetworkinSceneTransition = false;
            BeginStage();
        }

        public readonly struct FixedTimeStamp
        {
            public readonly float t;

            public FixedTimeStamp(float t)
            {
                this.t = t;
            }

            public static FixedTimeStamp now => new FixedTimeStamp(Time.fixedTime);
            public float timeSince => Time.fixedTime - t;
        }
    }

    public partial class SceneDef : ScriptableObject
    {
        public string baseSceneName;
        public bool suppressNpcEntry;
    }

    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }

    public partial class TeleporterInteraction : NetworkBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public bool isCharging { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// Charging here only sets the flag and raises the event, so isCharging stays true until
        /// the object goes. The game's teleporter has a charge that fills over time, a boss event,
        /// and an end to charging.
        /// </summary>
        public void BeginCharging()
        {
            if (isCharging)
                return;
            isCharging = true;
            System.Console.WriteLine("[teleporter] charging");
            onTeleporterBeginChargingGlobal?.Invoke(this);
        }
    }

    public partial struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    /// <summary>A pickup lying in the world; granting it gives its item to the body's master and removes it.</summary>
    public partial class GenericPickupController : NetworkBehaviour
    {
        /// <summary>
        /// waitDuration and waitStartTime are never checked, and touching the pickup grants
        /// nothing: only OnInteractionBegin does. In the game, a body that stays in an item
        /// pickup's trigger collects it once waitDuration has passed.
        /// </summary>
        public UniquePickup pickup;
        public float waitDuration = 0.5f;
        private bool consumed;
        private Run.FixedTimeStamp waitStartTime;

        public static GenericPickupController CreatePickup(PickupIndex pickupIndex, Vector3 position)
        {
            var pickupObject = new GameObject("GenericPickup");
            pickupObject.transform.position = position;
            pickupObject.AddComponent<NetworkIdentity>();
            GenericPickupController controller = pickupObject.AddComponent<GenericPickupController>();
            controller.pickup.pickupIndex = pickupIndex;
            return controller;
        }

        private void Awake() => waitStartTime = Run.FixedTimeStamp.now;

        private void OnEnable() => InstanceTracker.Add(this);

        private void OnDisable() => InstanceTracker.Remove(this);

        public void OnInteractionBegin(Interactor activator)
        {
            CharacterBody body = activator.GetComponent<CharacterBody>();
            if (body != null)
                AttemptGrant(body);
        }

        private void AttemptGrant(CharacterBody body)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            Inventory inventory = body.inventory;
            // Only item pickups are granted. A pickup without an item index, such as equipment,
            // stays where it lies; the game grants those too.
            if (consumed || def == null || def.itemIndex == ItemIndex.None || inventory == null)
                return;
            consumed = true;
            inventory.GiveItemPermanent(def.itemIndex, 1);
            System.Console.WriteLine($"[pickup] {body.GetDisplayName()} picked up {ItemCatalog.GetItemDef(def.itemIndex).name}");
            Destroy(gameObject);
        }
    }

    public partial class PickupPickerController : NetworkBehaviour
    {
    }

    /// <summary>A player's ping; the plug-in patches SetCurrentPing.</summary>
    public partial class PingerController : NetworkBehaviour
    {
        /// <summary>
        /// Only prints the ping: no currentPing is kept and no indicator appears, unlike the game's
        /// PingerController, which stores the ping and shows it to the players.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCurrentPing(PingInfo newPingInfo)
        {
            GameObject target = newPingInfo.targetGameObject;
            System.Console.WriteLine(newPingInfo.active ? $"[ping] {(target != null ? target.name : "nothing")}" : "[ping] cleared");
        }

        public partial struct PingInfo
        {
            public bool active;
            public NetworkIdentity targetNetworkIdentity;

            public GameObject targetGameObject => targetNetworkIdentity != null ? targetNetworkIdentity.gameObject : null;
        }
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static IReadOnlyList<PlayerCharacterMasterController> instances => instancesList;

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public bool isConnected => networkUser != null;

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);
    }

    /// <summary>A connected player: name and chosen loadout. isLocalPlayer comes from its NetworkIdentity's owner.</summary>
    public partial class NetworkUser : NetworkBehaviour
    {
        public string userName;

        public NetworkLoadout networkLoadout { get; private set; }

        private void Awake() => networkLoadout = new NetworkLoadout();
    }

    public partial class NetworkLoadout
    {
        private readonly Loadout loadout = new Loadout();

        public void CopyLoadout(Loadout target) => loadout.Copy(target);

        public void SetLoadout(Loadout source) => source.Copy(loadout);
    }

    public static partial class InstanceTracker
    {
        private static class Instances<T>
        {
            public static readonly List<T> list = new List<T>();
        }

        public static List<T> GetInstancesList<T>() => Instances<T>.list;

        public static void Add<T>(T instance) => Instances<T>.list.Add(instance);

        public static void Remove<T>(T instance) => Instances<T>.list.Remove(instance);
    }

    public static partial class LocalUserManager
    {
        /// <summary>
        /// Each call builds a new LocalUser from the first player master whose user is local, so
        /// two calls never give the same object; the game keeps one LocalUser per local player and
        /// returns the first of them.
        /// </summary>
        public static LocalUser GetFirstLocalUser()
        {
            PlayerCharacterMasterController player = PlayerCharacterMasterController.instances
                .FirstOrDefault(p => p.networkUser != null && p.networkUser.isLocalPlayer);
            return player != null ? new LocalUser { cachedMasterController = player } : null;
        }
    }

    public partial class LocalUser
    {
        public PlayerCharacterMasterController cachedMasterController;

        public GameObject cachedBodyObject => cachedMasterController.master.GetBodyObject();
    }

    /// <summary>The game's console: its convars, read by name.</summary>
    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private Dictionary<string, BaseConVar> conVars;

        /// <summary>
        /// Only these two convars exist here, so FindConVar gives null for any other name; the
        /// game's console registers many more.
        /// </summary>
        private void Awake()
        {
            instance = this;
            conVars = new Dictionary<string, BaseConVar>
            {
                ["volume_master"] = new BaseConVar("100"),
                ["volume_sfx"] = new BaseConVar("100")
            };
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        public BaseConVar FindConVar(string name) => conVars.TryGetValue(name, out BaseConVar conVar) ? conVar : null;
    }

    public partial class BaseConVar
    {
        /// <summary>
        /// The value is fixed when the convar is made and has no setter; the game's convars can be
        /// changed by name from the console.
        /// </summary>
        private readonly string value;

        public BaseConVar(string value)
        {
            this.value = value;
        }

        public string GetString() => value;
    }

    public partial class Interactor : MonoBehaviour
    {
    }

    public partial class CaptainDefenseMatrixController : MonoBehaviour
    {
    }

    public partial class CaptainSupplyDropController : NetworkBehaviour
    {
    }

    /// <summary>Turns the body to face where it aims, on the ground plane.</summary>
    public partial class CharacterDirection : MonoBehaviour
    {
        /// <summary>
        /// The whole transform snaps straight to the flattened aim direction on each step, with no
        /// turn speed; the game's CharacterDirection turns its target model toward a forward
        /// direction at a set turn speed.
        /// </summary>
        private void FixedUpdate()
        {
            InputBankTest input = GetComponent<InputBankTest>();
            Vector3 flat = input != null ? new Vector3(input.aimDirection.x, 0f, input.aimDirection.z) : Vector3.zero;
            if (flat.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    /// <summary>The body's inputs: where it aims and where it moves (handed to its CharacterMotor).</summary>
    public partial class InputBankTest : MonoBehaviour
    {
        private Vector3 _aimDirection = Vector3.forward;
        public Vector3 moveVector;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set => _aimDirection = value.sqrMagnitude > 0f ? value.normalized : _aimDirection;
        }

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body != null ? body.corePosition : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        private void FixedUpdate()
        {
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor != null)
                motor.moveDirection = moveVector;
        }
    }
}
