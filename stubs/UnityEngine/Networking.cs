// Stand-in for Unity's networking (in-process): only what the plug-in and the start reach.
namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
    }

    public partial class NetworkClient
    {
    }

    public partial class NetworkWriter
    {
    }

    public partial class NetworkReader
    {
    }

    public partial class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    public partial class NetworkMessage
    {
    }

    public partial struct NetworkInstanceId
    {
    }

    public partial class NetworkIdentity : UnityEngine.Behaviour
    {
    }

    public partial class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
    }

    public static partial class ClientScene
    {
    }

    public partial struct NetworkHash128
    {
    }
}
