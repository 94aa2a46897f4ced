// Stand-in for the game (RoR2): only what the plug-in and the start reach.
namespace RoR2
{
    public partial class CharacterBody : UnityEngine.Networking.NetworkBehaviour
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
        }
    }

    public partial class HealthComponent : UnityEngine.Networking.NetworkBehaviour
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
        }
    }

    public partial class DamageInfo
    {
    }

    public partial class DamageReport
    {
    }

    public partial struct DamageTypeCombo
    {
    }

    public enum DamageType
    {
    }

    public enum DamageSource
    {
    }

    public enum TeamIndex
    {
    }

    public partial class TeamComponent : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public partial struct TeamMask
    {
    }

    public partial class GlobalEventManager : UnityEngine.MonoBehaviour
    {
    }

    public partial class BulletAttack
    {
    }

    public partial class BlastAttack
    {
    }

    public partial class BullseyeSearch
    {
    }

    public partial class SphereSearch
    {
    }

    public partial class HurtBox : UnityEngine.MonoBehaviour
    {
    }

    public partial class HurtBoxGroup : UnityEngine.MonoBehaviour
    {
    }

    public partial interface IOnIncomingDamageServerReceiver
    {
    }

    public partial interface IOnTakeDamageServerReceiver
    {
    }

    public static partial class EffectManager
    {
    }

    public partial class EffectData
    {
    }

    public partial class EffectComponent : UnityEngine.MonoBehaviour
    {
    }

    public static partial class EffectManagerHelper
    {
    }

    public static partial class Util
    {
    }

    public static partial class Chat
    {
    }

    public partial class CharacterMotor : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public static partial class TeleportHelper
    {
    }
}
