// Stand-in for the Unity engine: only what the plug-in and the start reach.
namespace UnityEngine
{
    public static partial class Physics
    {
    }

    public partial struct RaycastHit
    {
    }

    public partial class Collider : Component
    {
    }

    public partial class SphereCollider : Collider
    {
    }

    public partial class Rigidbody : Component
    {
    }

    public enum QueryTriggerInteraction
    {
    }
}
