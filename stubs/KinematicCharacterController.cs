// Stand-in for the character motor library: only what the plug-in and the start reach.
namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : UnityEngine.MonoBehaviour
    {
        private float _mustUngroundUntil = float.NegativeInfinity;

        // The motor may not snap to the ground for this many seconds; only the peer with authority
        // moves the body.
        public void ForceUnground(float time = 0.1f)
        {
            if (RoR2.Util.HasEffectiveAuthority(gameObject))
            {
                _mustUngroundUntil = UnityEngine.Time.fixedTime + time;
            }
        }

        public bool MustUnground()
        {
            return UnityEngine.Time.fixedTime < _mustUngroundUntil;
        }
    }
}
