// Stand-in for the game (RoR2.Networking): only what the plug-in and the start reach.
using System;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem
    {
        public static event Action onStartServerGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;

        // Host-facing: the match's server starts in this process with the host's own client.
        public static NetworkClient StartHost()
        {
            StopHost();
            NetworkClient host = new NetworkClient();
            NetworkServer.Clients.Add(host);
            NetworkServer.localClient = host;
            ClientScene.current = host;
            onStartServerGlobal?.Invoke();
            onStartClientGlobal?.Invoke(host);
            return host;
        }

        // Host-facing: another player's client joins in the same process.
        public static NetworkClient AddClient()
        {
            NetworkClient client = new NetworkClient();
            NetworkServer.Clients.Add(client);
            ClientScene.Run(client, () => onStartClientGlobal?.Invoke(client));
            return client;
        }

        // Host-facing: runs code as another player's client, as that player's input runs there.
        public static void RunOnClient(NetworkClient client, Action action) => ClientScene.Run(client, action);

        public static void StopHost()
        {
            NetworkServer.Clients.Clear();
            NetworkServer.Handlers.Clear();
            NetworkServer.localClient = null;
            ClientScene.current = null;
        }
    }
}
