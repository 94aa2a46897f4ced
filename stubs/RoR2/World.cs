// Stand-in for the game (RoR2): only what the plug-in and the start reach.
namespace RoR2
{
    public partial class CharacterMaster : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class Inventory : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class MasterSummon
    {
    }

    public partial class MinionOwnership : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class GenericSkill : UnityEngine.MonoBehaviour
    {
    }

    public partial class SkillLocator : UnityEngine.MonoBehaviour
    {
    }

    public partial class EntityStateMachine : UnityEngine.MonoBehaviour
    {
    }

    public partial class NetworkStateMachine : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class Run : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class Stage : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class TeleporterInteraction : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class GenericPickupController : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class PickupPickerController : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class PingerController : UnityEngine.Networking.NetworkBehaviour
    {
        public partial struct PingInfo
        {
        }
    }

    public partial class PlayerCharacterMasterController : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class NetworkUser : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public static partial class InstanceTracker
    {
    }

    public static partial class LocalUserManager
    {
    }

    public partial class LocalUser
    {
    }

    public partial class Console : UnityEngine.MonoBehaviour
    {
    }

    public partial class Interactor : UnityEngine.MonoBehaviour
    {
    }

    public partial class CaptainDefenseMatrixController : UnityEngine.MonoBehaviour
    {
    }

    public partial class CaptainSupplyDropController : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial class CharacterDirection : UnityEngine.MonoBehaviour
    {
    }

    public partial class InputBankTest : UnityEngine.MonoBehaviour
    {
    }
}
