/*
 * Moves four kinds of gameplay events between host and clients over the game's
 * UnityEngine.Networking layer: battle-call voice lines, controller state, pull forces and tendril
 * strand visuals. Init subscribes to client and server start; each start then registers the
 * message ids whose handlers run on that side. Voice and state flow only from the server to
 * clients. Pull requests flow from a client to the server, which checks them before moving the
 * target. Strands go from a client to the server, which relays them to all clients, while each
 * message class serializes its fields in one fixed order.
 */
using BondrewdMod.States;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace BondrewdMod
{
    /// <summary>
    /// Lightweight replication of battle calls, controller state, pull forces and
    /// visual strands between host and clients.
    /// </summary>
    public static class BondrewdNetwork
    {
        /// <summary>
        /// Each id selects one handler on the receiving side. VisualSegMsgId is used in both
        /// directions: clients register it to draw and the server registers it to relay. All peers
        /// must use the same ids for messages to be routed.
        /// </summary>
        private const short VoiceMsgId = 29481;
        private const short StateMsgId = 29482;
        private const short PullForceMsgId = 29483;
        private const short VisualSegMsgId = 29484;
        /// <summary>
        /// These caps are used only in OnServerReceivePullForce, so they bound client requests and
        /// not pulls the server applies itself.
        /// </summary>
        private const float MaxServerPullForce = 48f;
        private const float MaxServerPullRange = 120f;

        /// <summary>
        /// Keeps the start callbacks from being subscribed twice, which would register handlers
        /// again on every client or server start.
        /// </summary>
        private static bool _initialized;

        /// <summary>Registers the message handlers once client and server start.</summary>
        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;
            NetworkManagerSystem.onStartClientGlobal += RegisterClientHandlers;
            NetworkManagerSystem.onStartServerGlobal += RegisterServerHandlers;
        }

        /// <summary>
        /// The pull-force id is not registered here because clients never receive pull messages;
        /// they only send them.
        /// </summary>
        private static void RegisterClientHandlers(NetworkClient client)
        {
            if (client == null) return;
            client.RegisterHandler(VoiceMsgId, OnClientReceiveVoice);
            client.RegisterHandler(StateMsgId, OnClientReceiveState);
            client.RegisterHandler(VisualSegMsgId, OnClientReceiveVisualSeg);
        }

        /// <summary>
        /// Registers handlers for the messages clients send up: pull requests and strands to relay.
        /// </summary>
        private static void RegisterServerHandlers()
        {
            NetworkServer.RegisterHandler(PullForceMsgId, OnServerReceivePullForce);
            NetworkServer.RegisterHandler(VisualSegMsgId, OnServerReceiveVisualSeg);
        }

        /// <summary>
        /// Sends a battle call to all clients from the server, or plays it locally
        /// when no clients are connected.
        /// </summary>
        public static void BroadcastVoice(GameObject sourceBodyObj, float volume, float cooldown, bool interrupt, params string[] fileNames)
        {
            // The clip is picked before any network check, so the host and all clients play the
            // same file rather than each choosing its own. If no clip is available, nothing is
            // sent or played.
            string picked = BondrewdAudio.PickAvailableClip(fileNames);
            if (string.IsNullOrEmpty(picked)) return;

            // A caller that is only a client, with no server running, falls through and plays the
            // call locally without sending it to anyone.
            bool hasClients = NetworkServer.active && NetworkClient.allClients.Count > 0;
            if (hasClients)
            {
                // The source body travels as its net id, and clients resolve it back to their own
                // copy. With no object or identity the id is Invalid, and receivers then play with
                // a null source.
                NetworkIdentity srcId = sourceBodyObj != null ? sourceBodyObj.GetComponent<NetworkIdentity>() : null;
                VoiceMsg msg = new VoiceMsg
                {
                    SourceNetId = srcId != null ? srcId.netId : NetworkInstanceId.Invalid,
                    Clip = picked,
                    Volume = volume,
                    Cooldown = cooldown,
                    Interrupt = interrupt
                };
                // The return skips local playback because the host's own client also receives this
                // message and plays it in OnClientReceiveVoice.
                NetworkServer.SendToAll(VoiceMsgId, msg);
                return;
            }

            BondrewdAudio.PlayVoice(picked, volume, cooldown, interrupt, sourceBodyObj);
        }

        /// <summary>
        /// Sends the server-authoritative controller state to all clients.
        /// </summary>
        public static void BroadcastControllerState(
            GameObject bodyObj,
            float abyssCharge,
            bool isOverdrive,
            float overdriveTimer,
            float zoaholicTimer,
            float cartridgeCooldown,
            int convertedCount)
        {
            // Runs only on a server with at least one client and a networked body. Clients calling
            // this do nothing, since their state comes from OnClientReceiveState.
            if (!NetworkServer.active || NetworkClient.allClients.Count == 0 || bodyObj == null) return;
            NetworkIdentity bodyId = bodyObj.GetComponent<NetworkIdentity>();
            if (bodyId == null) return;

            StateMsg msg = new StateMsg
            {
                BodyNetId = bodyId.netId,
                AbyssCharge = abyssCharge,
                IsOverdrive = isOverdrive,
                OverdriveTimer = overdriveTimer,
                ZoaholicTimer = zoaholicTimer,
                CartridgeCooldown = cartridgeCooldown,
                ConvertedCount = convertedCount
            };
            NetworkServer.SendToAll(StateMsgId, msg);
        }

        /// <summary>
        /// Applies a pull on the server, or asks the server to apply it from a client.
        /// </summary>
        public static void SendPullForce(GameObject attackerObj, CharacterBody targetBody, Vector3 force, bool forceUnground)
        {
            // These checks run on both sides, so bosses and bodies without a motor are never
            // pulled, whether the call is direct or a request.
            if (targetBody == null || targetBody.isBoss || targetBody.characterMotor == null) return;

            if (NetworkServer.active)
            {
                // A server-side call applies the force as given, without the range, team or
                // magnitude checks used for client requests.
                ApplyMotorPull(targetBody, force, forceUnground);
                return;
            }

            // A client needs a ready connection to the server; without one the pull is dropped,
            // not queued.
            NetworkConnection conn = ClientScene.readyConnection;
            if (!NetworkClient.active || conn == null) return;

            NetworkIdentity targetId = targetBody.GetComponent<NetworkIdentity>();
            // Only the target must have a valid id here. A request without a valid attacker id is
            // still sent, but the server rejects it.
            if (targetId == null || targetId.netId == NetworkInstanceId.Invalid) return;

            NetworkIdentity attackerId = attackerObj != null ? attackerObj.GetComponent<NetworkIdentity>() : null;
            PullForceMsg msg = new PullForceMsg
            {
                AttackerNetId = attackerId != null ? attackerId.netId : NetworkInstanceId.Invalid,
                TargetNetId = targetId.netId,
                Force = force,
                ForceUnground = forceUnground
            };
            conn.Send(PullForceMsgId, msg);
        }

        /// <summary>
        /// Replicates a visual strand: the server sends it to all clients, a client
        /// sends it to the server.
        /// </summary>
        public static void BroadcastVisualSeg(
            GameObject ownerObj,
            Vector3 start,
            Vector3 end,
            Color startColor,
            Color endColor,
            float width,
            float duration,
            float waveAmp,
            float wavePhase)
        {
            NetworkIdentity ownerId = ownerObj != null ? ownerObj.GetComponent<NetworkIdentity>() : null;
            // The Color arguments are stored in Color32 fields, so each channel is quantized to 8
            // bits before it is sent.
            VisualSegMsg msg = new VisualSegMsg
            {
                OwnerNetId = ownerId != null ? ownerId.netId : NetworkInstanceId.Invalid,
                Start = start,
                End = end,
                StartColor = startColor,
                EndColor = endColor,
                Width = width,
                Duration = duration,
                WaveAmp = waveAmp,
                WavePhase = wavePhase
            };

            if (NetworkServer.active)
            {
                // On a host, allClients holds only its local client, which skips the strand it
                // drew; with none, nothing is sent.
                if (NetworkClient.allClients.Count > 0)
                    NetworkServer.SendToAll(VisualSegMsgId, msg);
                return;
            }

            // From a client the strand goes only to the server. It reaches other clients through
            // the relay in OnServerReceiveVisualSeg.
            NetworkConnection conn = ClientScene.readyConnection;
            if (NetworkClient.active && conn != null)
                conn.Send(VisualSegMsgId, msg);
        }

        /// <summary>
        /// Shared by direct server pulls and validated client requests.
        /// </summary>
        private static void ApplyMotorPull(CharacterBody targetBody, Vector3 force, bool forceUnground)
        {
            if (targetBody.characterMotor == null) return;
            // Forcing the motor off the ground for 0.1 seconds keeps a grounded target from
            // keeping its footing, so upward force can take effect. Motor may be null, in which
            // case this step is skipped.
            if (forceUnground) targetBody.characterMotor.Motor?.ForceUnground(0.1f);
            // The force is multiplied by the motor's mass before being applied, and alwaysApply is
            // set so the motor takes it in any state.
            targetBody.characterMotor.ApplyForce(force * targetBody.characterMotor.mass, alwaysApply: true);
        }

        private static void OnServerReceivePullForce(NetworkMessage netMsg)
        {
            if (!NetworkServer.active) return;
            PullForceMsg msg = netMsg.ReadMessage<PullForceMsg>();
            // Both ids must be valid. Requests without a resolvable attacker are dropped, because
            // the team and range checks below need one.
            if (msg.TargetNetId == NetworkInstanceId.Invalid || msg.AttackerNetId == NetworkInstanceId.Invalid) return;

            GameObject attackerObj = NetworkServer.FindLocalObject(msg.AttackerNetId);
            GameObject targetObj = NetworkServer.FindLocalObject(msg.TargetNetId);
            CharacterBody target = targetObj != null ? targetObj.GetComponent<CharacterBody>() : null;
            if (attackerObj == null || target == null || target.isBoss || target.characterMotor == null) return;
            // The target must be alive and have a team, so the attacker's team can be compared
            // with it.
            if (target.healthComponent == null || !target.healthComponent.alive || target.teamComponent == null) return;
            // A pull is refused when attacker and target share a team, so clients cannot use this
            // message to move allies.
            if (TeamComponent.GetObjectTeam(attackerObj) == target.teamComponent.teamIndex) return;
            // Compares squared distances to avoid a square root: the limit is 120 × 120 = 14400. A
            // target 100 units away (10000) passes, and one 130 away (16900) is rejected.
            if ((attackerObj.transform.position - target.corePosition).sqrMagnitude > MaxServerPullRange * MaxServerPullRange) return;

            // ClampMagnitude keeps the direction and shortens only long vectors. For example (60,
            // 0, 80), magnitude 100, becomes (28.8, 0, 38.4), magnitude 48, while a vector of
            // length 30 is unchanged.
            Vector3 force = Vector3.ClampMagnitude(msg.Force, MaxServerPullForce);
            ApplyMotorPull(target, force, msg.ForceUnground);
        }

        /// <summary>
        /// Host fans a validated client visual segment out to all clients.
        /// </summary>
        private static void OnServerReceiveVisualSeg(NetworkMessage netMsg)
        {
            // With no clients there is no one to relay to, so the message is not even read.
            if (!NetworkServer.active || NetworkClient.allClients.Count == 0) return;
            VisualSegMsg msg = netMsg.ReadMessage<VisualSegMsg>();
            if (msg.OwnerNetId == NetworkInstanceId.Invalid) return;
            // The owner must exist on the server, so strands for unknown objects are not spread.
            // Positions, colors and sizes are relayed unchecked; receiving clients clamp the
            // sizes.
            if (NetworkServer.FindLocalObject(msg.OwnerNetId) == null) return;
            // The sender is included in SendToAll. It drops its own copy in
            // OnClientReceiveVisualSeg because it has authority over the owner.
            NetworkServer.SendToAll(VisualSegMsgId, msg);
        }

        /// <summary>
        /// Client-side: skip the segment when the local player has authority over its
        /// owner (the owner already drew it locally).
        /// </summary>
        private static void OnClientReceiveVisualSeg(NetworkMessage netMsg)
        {
            VisualSegMsg msg = netMsg.ReadMessage<VisualSegMsg>();
            // Strands with an Invalid owner, or an owner this client cannot find, are always
            // drawn.
            if (msg.OwnerNetId != NetworkInstanceId.Invalid)
            {
                GameObject ownerObj = ClientScene.FindLocalObject(msg.OwnerNetId);
                if (ownerObj != null && Util.HasEffectiveAuthority(ownerObj)) return;
            }

            // Received sizes are clamped on every client. For example, a width of 2 is drawn at
            // 0.6 and a duration of 0 lasts 0.05 seconds. The wave phase is used as sent.
            BondrewdVfx.SpawnTendrilStrand(
                msg.Start,
                msg.End,
                msg.StartColor,
                msg.EndColor,
                Mathf.Clamp(msg.Width, 0.01f, 0.6f),
                Mathf.Clamp(msg.Duration, 0.05f, 1f),
                Mathf.Clamp(msg.WaveAmp, 0f, 1.5f),
                msg.WavePhase);
        }

        /// <summary>Client-side: play a networked battle call.</summary>
        private static void OnClientReceiveVoice(NetworkMessage netMsg)
        {
            VoiceMsg msg = netMsg.ReadMessage<VoiceMsg>();
            // An empty clip name is ignored, so a message whose clip was never set plays nothing.
            if (string.IsNullOrEmpty(msg.Clip)) return;

            // The source may not exist on this client yet; it is then passed to PlayVoice as null.
            GameObject sourceObj = msg.SourceNetId != NetworkInstanceId.Invalid
                ? ClientScene.FindLocalObject(msg.SourceNetId)
                : null;

            BondrewdAudio.PlayVoice(msg.Clip, msg.Volume, msg.Cooldown, msg.Interrupt, sourceObj);
        }

        private static void OnClientReceiveState(NetworkMessage netMsg)
        {
            // On a host the controller already holds the authoritative values, so the host's own
            // client must not overwrite them with its echo.
            if (NetworkServer.active) return;

            StateMsg msg = netMsg.ReadMessage<StateMsg>();
            if (msg.BodyNetId == NetworkInstanceId.Invalid) return;

            GameObject bodyObj = ClientScene.FindLocalObject(msg.BodyNetId);
            BondrewdController controller = bodyObj != null ? bodyObj.GetComponent<BondrewdController>() : null;
            // State for a body that has no BondrewdController on this client is discarded.
            if (controller == null) return;

            controller.ApplyClientSyncedState(
                msg.AbyssCharge,
                msg.IsOverdrive,
                msg.OverdriveTimer,
                msg.ZoaholicTimer,
                msg.CartridgeCooldown,
                msg.ConvertedCount);
        }

        /// <summary>
        /// Serialize and Deserialize must write and read the same fields in the same order and
        /// types. Changing one without the other, or between peers, misreads every later field. The
        /// same rule holds for the other message classes here.
        /// </summary>
        private sealed class VoiceMsg : MessageBase
        {
            public NetworkInstanceId SourceNetId;
            public string Clip = string.Empty;
            public float Volume;
            public float Cooldown;
            public bool Interrupt;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(SourceNetId);
                writer.Write(Clip);
                writer.Write(Volume);
                writer.Write(Cooldown);
                writer.Write(Interrupt);
            }

            public override void Deserialize(NetworkReader reader)
            {
                SourceNetId = reader.ReadNetworkId();
                Clip = reader.ReadString();
                Volume = reader.ReadSingle();
                Cooldown = reader.ReadSingle();
                Interrupt = reader.ReadBoolean();
            }
        }

        private sealed class StateMsg : MessageBase
        {
            public NetworkInstanceId BodyNetId;
            public float AbyssCharge;
            public bool IsOverdrive;
            public float OverdriveTimer;
            public float ZoaholicTimer;
            public float CartridgeCooldown;
            public int ConvertedCount;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(BodyNetId);
                writer.Write(AbyssCharge);
                writer.Write(IsOverdrive);
                writer.Write(OverdriveTimer);
                writer.Write(ZoaholicTimer);
                writer.Write(CartridgeCooldown);
                // The count is sent as a packed unsigned integer, which uses fewer bytes for small
                // values. Negative counts are sent as 0: for example -3 becomes 0.
                writer.WritePackedUInt32((uint)Mathf.Max(0, ConvertedCount));
            }

            public override void Deserialize(NetworkReader reader)
            {
                BodyNetId = reader.ReadNetworkId();
                AbyssCharge = reader.ReadSingle();
                IsOverdrive = reader.ReadBoolean();
                OverdriveTimer = reader.ReadSingle();
                ZoaholicTimer = reader.ReadSingle();
                CartridgeCooldown = reader.ReadSingle();
                // Reads back the packed value written by Serialize and casts it to int.
                ConvertedCount = (int)reader.ReadPackedUInt32();
            }
        }

        /// <summary>
        /// Carries a pull request from a client. Force is the vector before the mass scaling in
        /// ApplyMotorPull.
        /// </summary>
        private sealed class PullForceMsg : MessageBase
        {
            public NetworkInstanceId AttackerNetId;
            public NetworkInstanceId TargetNetId;
            public Vector3 Force;
            public bool ForceUnground;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(AttackerNetId);
                writer.Write(TargetNetId);
                writer.Write(Force);
                writer.Write(ForceUnground);
            }

            public override void Deserialize(NetworkReader reader)
            {
                AttackerNetId = reader.ReadNetworkId();
                TargetNetId = reader.ReadNetworkId();
                Force = reader.ReadVector3();
                ForceUnground = reader.ReadBoolean();
            }
        }

        private sealed class VisualSegMsg : MessageBase
        {
            public NetworkInstanceId OwnerNetId;
            public Vector3 Start;
            public Vector3 End;
            /// <summary>
            /// Colors are sent as Color32, four bytes each, rather than four floats.
            /// </summary>
            public Color32 StartColor;
            public Color32 EndColor;
            public float Width;
            public float Duration;
            public float WaveAmp;
            public float WavePhase;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(OwnerNetId);
                writer.Write(Start);
                writer.Write(End);
                writer.Write(StartColor);
                writer.Write(EndColor);
                writer.Write(Width);
                writer.Write(Duration);
                writer.Write(WaveAmp);
                writer.Write(WavePhase);
            }

            public override void Deserialize(NetworkReader reader)
            {
                OwnerNetId = reader.ReadNetworkId();
                Start = reader.ReadVector3();
                End = reader.ReadVector3();
                StartColor = reader.ReadColor32();
                EndColor = reader.ReadColor32();
                Width = reader.ReadSingle();
                Duration = reader.ReadSingle();
                WaveAmp = reader.ReadSingle();
                WavePhase = reader.ReadSingle();
            }
        }
    }
}
