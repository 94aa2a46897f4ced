// Stand-in for the character motor library: only what the plug-in and the start reach.
namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : UnityEngine.MonoBehaviour
    {
    }
}
