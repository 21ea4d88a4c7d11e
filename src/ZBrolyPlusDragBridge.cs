/*
 * Carries the live position and yaw of one specific enemy type from the client that owns it,
 * through the host, to every other client over Netcode named messages, then smooths that motion
 * onto the enemy's transform on the receiving side. Harmony postfixes on three game Update methods
 * drive a single tick per frame. That tick keeps the message handlers bound to the current
 * NetworkManager, prunes stale streams and interpolates. The owner's send hook sends packets
 * uplink, or relays them directly when the owner is the host. The server checks ownership,
 * sequence and plausible movement before relaying each packet downlink to the remaining clients.
 * Per-object StreamState records are shared by receive, interpolation and cleanup, and each rebind
 * of the handlers clears them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ZBrolyReskin
{
    /// <summary>
    /// All state lives in one static instance; the public static methods are Harmony patch targets
    /// that forward into it.
    /// </summary>
    public sealed class ZBrolyPlusDragBridge
    {
        private const string UplinkName = "com.zbroly.reskin.plus.drag.v1.up";
        private const string DownlinkName = "com.zbroly.reskin.plus.drag.v1.down";
        /// <summary>
        /// Seconds after the last accepted packet beyond which LateUpdate stops driving the
        /// transform.
        /// </summary>
        private const float StreamExpiry = 0.65f;
        /// <summary>
        /// For this many seconds after a native position RPC reaches a non-owner, the bridge leaves
        /// that enemy's transform alone.
        /// </summary>
        private const float NativePriority = 0.45f;
        private static ZBrolyPlusDragBridge instance;
        private bool reportedFirstTick;

        /// <summary>
        /// The same postfix goes on up to three loops; the frame check in HarmonyFrameTick makes
        /// several hooks still run the bridge once per frame. The patched count only reports how
        /// many loops were found and hooked.
        /// </summary>
        public static void EnsureRunning(Harmony harmony)
        {
            if (instance == null) instance = new ZBrolyPlusDragBridge();
            int patched = 0;
            patched += PatchFrameLoop(harmony, typeof(StartOfRound), "Update");
            patched += PatchFrameLoop(harmony, typeof(HUDManager), "Update");
            patched += PatchFrameLoop(harmony, typeof(GameNetworkManager), "Update");
            if (patched == 0)
            {
                Debug.LogError("[Z Broly Reskin] BC+ BRIDGE: NO FRAME LOOP PATCHED; no regular network registration or interpolation will run.");
            }
            else
            {
                Debug.Log("[Z Broly Reskin] BC+ BRIDGE: Harmony driver initialized | patchedLoops=" + patched + " no GameObject needed");
            }
        }
        /// <summary>
        /// Returns 1 or 0 so the caller can sum results. The result is 0 when the type does not
        /// declare the method or when Harmony throws.
        /// </summary>
        private static int PatchFrameLoop(Harmony harmony, Type type, string name)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name);
            if (method == null) return 0;
            try
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(ZBrolyPlusDragBridge), nameof(HarmonyFrameTick)));
                Debug.Log("[Z Broly Reskin] BC+ BRIDGE: frame loop hooked " + type.FullName + "." + name);
                return 1;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Z Broly Reskin] BC+ BRIDGE: frame hook failed for " + type.FullName + "." + name + ": " + ex);
                return 0;
            }
        }
        /// <summary>
        /// The first hooked Update to run in a frame does the work, and later ones see a matching
        /// lastTickFrame and return. Update runs before LateUpdate, so registration and cleanup
        /// happen before interpolation. Exceptions are caught here so they do not propagate into
        /// the patched game method.
        /// </summary>
        public static void HarmonyFrameTick()
        {
            if (instance == null) return;
            if (instance.lastTickFrame == Time.frameCount) return;
            instance.lastTickFrame = Time.frameCount;
            try
            {
                if (!instance.reportedFirstTick)
                {
                    instance.reportedFirstTick = true;
                    Debug.Log("[Z Broly Reskin] BC+ BRIDGE DIAG: FIRST_HARMONY_TICK frame=" + Time.frameCount);
                }
                instance.Update();
                instance.LateUpdate();
                ZBrolyPlusEffectsBridge.Tick();
            }
            catch (Exception ex) { Debug.LogError("[Z Broly Reskin] BC+ BRIDGE: frame tick failed: " + ex); }
        }
        /// <summary>
        /// Harmony binds __instance and the other arguments by name, so these parameter names must
        /// match the patched method's. The diagnostic line is throttled to one every 2 s.
        /// </summary>
        public static void AfterPlusSend(object __instance, Vector3 pos, float yaw, bool final)
        {
            if (instance == null) return;
            EnemyAI ai = __instance as EnemyAI;
            if (ai == null) return;
            instance.hookCalls++;
            if (Time.unscaledTime >= instance.nextHookLog)
            {
                instance.nextHookLog = Time.unscaledTime + 2.0f;
                NetworkObject diagObj = ai.GetComponent<NetworkObject>();
                Debug.Log("[Z Broly Reskin] BC+ BRIDGE DIAG: POS_HOOK | calls=" + instance.hookCalls + " isOwner=" + ai.IsOwner + " isServer=" + ai.IsServer + " spawned=" + (diagObj != null && diagObj.IsSpawned) + " ownerId=" + (diagObj != null ? diagObj.OwnerClientId.ToString() : "none") + " final=" + final + " pos=" + pos.ToString("F2"));
            }
            instance.SendOwnerPosition(ai, pos, yaw, final);
        }

        /// <summary>
        /// Only stamps the native RPC time on non-owners. GetState may create an entry with no
        /// sequence yet, and LateUpdate skips such entries.
        /// </summary>
        public static void AfterNativePositionRpc(object __instance, Vector3 pos, float yaw, bool final)
        {
            if (instance == null) return;
            EnemyAI ai = __instance as EnemyAI;
            if (ai == null || ai.IsOwner) return;
            NetworkObject obj = ai.GetComponent<NetworkObject>();
            if (obj == null || !obj.IsSpawned) return;
            StreamState state = instance.GetState(obj.NetworkObjectId);
            state.lastNativeTime = Time.unscaledTime;
        }
        /// <summary>
        /// Starts at -1 so the first real frame always differs and ticks.
        /// </summary>
        private int lastTickFrame = -1;
        private readonly Dictionary<ulong, StreamState> streams = new Dictionary<ulong, StreamState>();
        /// <summary>
        /// Keys are gathered here and removed after the loop, because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private readonly List<ulong> toRemove = new List<ulong>();
        private string lastRegistrationStatus = "not checked";
        private NetworkManager boundNetwork;
        private CustomMessagingManager boundMessages;
        /// <summary>
        /// A single counter is shared by every object this peer sends for. Receivers only need each
        /// stream's numbers to increase, so gaps are harmless.
        /// </summary>
        private uint nextOutgoingSequence;
        private float nextCleanup;
        private float nextHeartbeat;
        private float nextHookLog;
        private float nextSkipLog;
        private int hookCalls;
        private int frames;

        /// <summary>
        /// Logs a heartbeat every 5 s and checks registration every frame. Every 3 s it drops
        /// streams whose object is no longer spawned, and inactive streams that have had no packet
        /// for over 10 s.
        /// </summary>
        private void Update()
        {
            frames++;
            if (Time.unscaledTime >= nextHeartbeat)
            {
                nextHeartbeat = Time.unscaledTime + 5f;
                NetworkManager netMgr = NetworkManager.Singleton;
                Debug.Log("[Z Broly Reskin] BC+ BRIDGE DIAG: HEARTBEAT | frames=" + frames + " hookCalls=" + hookCalls + " driver=Harmony manager=" + (netMgr != null) + " listening=" + (netMgr != null && netMgr.IsListening) + " server=" + (netMgr != null && netMgr.IsServer) + " client=" + (netMgr != null && netMgr.IsClient) + " messaging=" + (netMgr != null && netMgr.CustomMessagingManager != null) + " registered=" + (boundMessages != null) + " status=" + lastRegistrationStatus);
            }
            try { CheckRegistration(); }
            catch (Exception ex) { lastRegistrationStatus = "exception:" + ex.GetType().Name; Debug.LogError("[Z Broly Reskin] BC+ BRIDGE DIAG: registration exception: " + ex); }
            if (Time.unscaledTime < nextCleanup) return;
            nextCleanup = Time.unscaledTime + 3f;
            if (boundNetwork == null || boundNetwork.SpawnManager == null) return;
            toRemove.Clear();
            foreach (KeyValuePair<ulong, StreamState> pair in streams)
            {
                NetworkObject obj;
                if (!boundNetwork.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out obj) || obj == null || !obj.IsSpawned)
                    toRemove.Add(pair.Key);
                else if (!pair.Value.active && Time.unscaledTime - pair.Value.lastPacketTime > 10f)
                    toRemove.Add(pair.Key);
            }
            foreach (ulong id in toRemove) streams.Remove(id);
        }
        /// <summary>
        /// There are three outcomes. If there is no manager, no listening or no messaging manager,
        /// the handlers are unbound. If the bound pair is unchanged, nothing happens. Otherwise the
        /// handlers are rebound to the new manager.
        /// </summary>
        private void CheckRegistration()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || network.CustomMessagingManager == null)
            {
                lastRegistrationStatus = network == null ? "no NetworkManager" : (!network.IsListening ? "manager not listening" : "no CustomMessagingManager");
                if (boundMessages != null) Unregister();
                return;
            }
            if (network == boundNetwork && network.CustomMessagingManager == boundMessages)
            {
                lastRegistrationStatus = "registered";
                return;
            }
            Debug.Log("[Z Broly Reskin] BC+ BRIDGE DIAG: registering handlers | server=" + network.IsServer + " client=" + network.IsClient + " localId=" + network.LocalClientId);

            // Unregister runs first so handlers on an old messaging manager are removed and stream
            // state from the previous session is discarded.
            Unregister();
            boundNetwork = network;
            boundMessages = network.CustomMessagingManager;
            boundMessages.RegisterNamedMessageHandler(UplinkName, ReceiveUplink);
            boundMessages.RegisterNamedMessageHandler(DownlinkName, ReceiveDownlink);
            lastRegistrationStatus = "registered";
            Debug.Log("[Z Broly Reskin] BC+ BRIDGE: message handlers registered | server=" + network.IsServer + " client=" + network.IsClient + " localId=" + network.LocalClientId);
        }
        /// <summary>
        /// Errors while unregistering are ignored; the bound references and every stream are
        /// cleared regardless.
        /// </summary>
        private void Unregister()
        {
            if (boundMessages != null)
            {
                try
                {
                    boundMessages.UnregisterNamedMessageHandler(UplinkName);
                    boundMessages.UnregisterNamedMessageHandler(DownlinkName);
                }
                catch (Exception) { }
            }
            boundMessages = null;
            boundNetwork = null;
            streams.Clear();
        }
        private StreamState GetState(ulong id)
        {
            StreamState state;
            if (!streams.TryGetValue(id, out state)) { state = new StreamState(); streams.Add(id, state); }
            return state;
        }
        /// <summary>
        /// Succeeds only for a spawned object whose EnemyAI runtime type is exactly
        /// "CustomEnnemies.BrolyAI" and declares SendPosStream. Failing any of these returns false
        /// with the outs possibly partly set.
        /// </summary>
        private bool TryFindPlus(ulong id, out NetworkObject obj, out EnemyAI ai)
        {
            obj = null; ai = null;
            if (boundNetwork == null || boundNetwork.SpawnManager == null) return false;
            if (!boundNetwork.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) || obj == null || !obj.IsSpawned) return false;
            ai = obj.GetComponent<EnemyAI>();
            return ai != null && ai.GetType().FullName == "CustomEnnemies.BrolyAI" && AccessTools.DeclaredMethod(ai.GetType(), "SendPosStream") != null;
        }
        /// <summary>
        /// Binds lazily if the handlers are not registered yet. Sends only for a live enemy that
        /// this peer owns according to both the NetworkBehaviour and the NetworkObject, with a
        /// finite position and yaw.
        /// </summary>
        private void SendOwnerPosition(EnemyAI ai, Vector3 pos, float yaw, bool final)
        {
            if (boundMessages == null)
            {
                try { CheckRegistration(); }
                catch (Exception ex) { Debug.LogError("[Z Broly Reskin] BC+ BRIDGE DIAG: send registration exception: " + ex); return; }
            }
            if (boundNetwork == null || boundMessages == null || !boundNetwork.IsListening || !ai.IsOwner || ai.isEnemyDead)
            { LogSkippedSend("network/owner/dead gate", ai, null); return; }
            NetworkObject obj = ai.GetComponent<NetworkObject>();
            if (obj == null || !obj.IsSpawned || obj.OwnerClientId != boundNetwork.LocalClientId || !ValidPosition(pos) || float.IsNaN(yaw) || float.IsInfinity(yaw))
            { LogSkippedSend("spawn/id/position gate", ai, obj); return; }
            var packet = new Packet { networkId = obj.NetworkObjectId, ownerClientId = obj.OwnerClientId, sequence = ++nextOutgoingSequence, position = pos, yaw = yaw, final = final };
            // The host has no uplink to itself, so it relays straight to the other clients.
            if (boundNetwork.IsServer) RelayToSpectators(packet, packet.ownerClientId);
            else
            {
                try
                {
                    using (FastBufferWriter writer = MakeWriter(packet))
                        boundMessages.SendNamedMessage(UplinkName, NetworkManager.ServerClientId, writer, final ? NetworkDelivery.ReliableSequenced : NetworkDelivery.UnreliableSequenced);
                    LogOccasionally("OWNER_SEND", packet);
                }
                catch (Exception ex) { Debug.LogError("[Z Broly Reskin] BC+ BRIDGE: send failed: " + ex); }
            }
        }
        /// <summary>
        /// A single 2 s throttle is shared across all skip reasons and objects.
        /// </summary>
        private void LogSkippedSend(string reason, EnemyAI ai, NetworkObject obj)
        {
            if (Time.unscaledTime < nextSkipLog) return;
            nextSkipLog = Time.unscaledTime + 2f;
            Debug.Log("[Z Broly Reskin] BC+ BRIDGE DIAG: SEND_SKIPPED | reason=" + reason + " owner=" + ai.IsOwner + " dead=" + ai.isEnemyDead + " networkReady=" + (boundNetwork != null && boundNetwork.IsListening) + " handlerReady=" + (boundMessages != null) + " spawned=" + (obj != null && obj.IsSpawned) + " netOwner=" + (obj != null ? obj.OwnerClientId.ToString() : "none") + " localId=" + (boundNetwork != null ? boundNetwork.LocalClientId.ToString() : "none"));
        }
        /// <summary>
        /// Server only. A packet is dropped unless the sender is a remote client that both claims
        /// and currently holds ownership of a valid enemy. The packet also passes the movement
        /// checks in AcceptPacket. The relay then excludes the sender.
        /// </summary>
        private void ReceiveUplink(ulong senderClientId, FastBufferReader reader)
        {
            if (boundNetwork == null || !boundNetwork.IsServer) return;
            Packet packet;
            try { packet = ReadPacket(reader); }
            catch (Exception ex) { Debug.LogWarning("[Z Broly Reskin] BC+ BRIDGE: bad uplink: " + ex.GetType().Name); return; }
            NetworkObject obj; EnemyAI ai;
            if (!TryFindPlus(packet.networkId, out obj, out ai) || ai.isEnemyDead || senderClientId == NetworkManager.ServerClientId || packet.ownerClientId != senderClientId || obj.OwnerClientId != senderClientId || !ValidPosition(packet.position) || float.IsNaN(packet.yaw) || float.IsInfinity(packet.yaw)) return;
            StreamState state = GetState(packet.networkId);
            if (!AcceptPacket(state, packet, ai.transform.position, true)) return;
            LogOccasionally("HOST_RECEIVED", packet);
            RelayToSpectators(packet, senderClientId);
        }
        /// <summary>
        /// Accepted only on a non-host client and only from the server. Objects this client owns
        /// are ignored. Passing validateServer false means only sequence ordering is enforced here.
        /// </summary>
        private void ReceiveDownlink(ulong senderClientId, FastBufferReader reader)
        {
            if (boundNetwork == null || boundNetwork.IsServer || senderClientId != NetworkManager.ServerClientId) return;
            Packet packet;
            try { packet = ReadPacket(reader); }
            catch (Exception ex) { Debug.LogWarning("[Z Broly Reskin] BC+ BRIDGE: bad downlink: " + ex.GetType().Name); return; }
            NetworkObject obj; EnemyAI ai;
            if (!TryFindPlus(packet.networkId, out obj, out ai) || ai.isEnemyDead || ai.IsOwner || obj.OwnerClientId != packet.ownerClientId || !ValidPosition(packet.position) || float.IsNaN(packet.yaw) || float.IsInfinity(packet.yaw)) return;
            StreamState state = GetState(packet.networkId);
            if (AcceptPacket(state, packet, ai.transform.position, false))
            {
                LogOccasionally("SPECTATOR_RECEIVED", packet);
            }
        }
        /// <summary>
        /// Reports acceptance and updates the stream state. On an owner change, the sequence,
        /// activity and velocities are reset so the new owner's counter is accepted from any value.
        /// </summary>
        private bool AcceptPacket(StreamState state, Packet packet, Vector3 currentRootPosition, bool validateServer)
        {
            float now = Time.unscaledTime;
            if (state.owner != packet.ownerClientId)
            {
                state.owner = packet.ownerClientId;
                state.hasSequence = false;
                state.active = false;
                state.velocity = Vector3.zero;
                state.smoothVelocity = Vector3.zero;
            }
            // Duplicate or older sequence numbers are rejected, and this includes reordered
            // unreliable frames.
            if (state.hasSequence && packet.sequence <= state.sequence) return false;
            // The gap is floored at 16 ms to keep the velocity division bounded. Without a prior
            // sequence, the value is unused except by the 150 m check branch, which ignores it.
            float elapsed = Mathf.Max(0.016f, now - state.lastPacketTime);
            if (validateServer && state.hasSequence)
            {
                // On the server, non-final packets arriving under 25 ms after the previous one are
                // dropped. The allowed jump is max(12, 120·elapsed+2). With elapsed 0.05 that
                // gives 8, so 12 m is allowed; with elapsed 0.5 it allows 62 m.
                if (!packet.final && elapsed < 0.025f) return false;
                float allowed = Mathf.Max(12.0f, 120.0f * elapsed + 2.0f);
                if (Vector3.Distance(state.position, packet.position) > allowed) return false;
            }
            else if (validateServer && !state.hasSequence && Vector3.Distance(currentRootPosition, packet.position) > 150.0f)
            {
                return false;
            }
            // Velocity is displacement over gap, capped at 120. For example, 3 m over 0.1 s gives
            // 30 m/s. Gaps of 1 s or more give zero.
            if (state.hasSequence && elapsed < 1.0f) state.velocity = Vector3.ClampMagnitude((packet.position - state.position) / elapsed, 120.0f);
            else state.velocity = Vector3.zero;
            state.hasSequence = true; state.sequence = packet.sequence; state.position = packet.position; state.yaw = packet.yaw;
            state.lastPacketTime = now; state.active = !packet.final;
            // A final packet marks the stream inactive and stops extrapolation.
            if (packet.final) state.velocity = Vector3.zero;
            return true;
        }
        /// <summary>
        /// One serialized writer is reused for every recipient. The server's own id and the
        /// original sender are skipped.
        /// </summary>
        private void RelayToSpectators(Packet packet, ulong originalSender)
        {
            if (boundNetwork == null || !boundNetwork.IsServer || boundMessages == null) return;
            try
            {
                using (FastBufferWriter writer = MakeWriter(packet))
                {
                    foreach (ulong clientId in boundNetwork.ConnectedClientsIds)
                    {
                        if (clientId == NetworkManager.ServerClientId || clientId == originalSender) continue;
                        boundMessages.SendNamedMessage(DownlinkName, clientId, writer, packet.final ? NetworkDelivery.ReliableSequenced : NetworkDelivery.UnreliableSequenced);
                    }
                }
                LogOccasionally("HOST_RELAY", packet);
            }
            catch (Exception ex) { Debug.LogError("[Z Broly Reskin] BC+ BRIDGE: relay failed: " + ex); }
        }
        /// <summary>
        /// Moves the transforms of enemies this peer does not own toward their last streamed
        /// position. The game's serverPosition field is then set to the result.
        /// </summary>
        private void LateUpdate()
        {
            if (boundNetwork == null || !boundNetwork.IsListening || boundNetwork.SpawnManager == null) return;
            float now = Time.unscaledTime;
            // The floor keeps SmoothDamp from receiving a zero time step.
            float visDt = Mathf.Max(Time.deltaTime, 0.001f);
            foreach (KeyValuePair<ulong, StreamState> pair in streams)
            {
                StreamState state = pair.Value;
                if (!state.hasSequence) continue;
                if (now - state.lastNativeTime < NativePriority) continue;
                float elapsed = now - state.lastPacketTime;
                if (elapsed < 0f || elapsed > StreamExpiry) continue;
                // After a final packet, the stream is still applied for 0.1 s so the last position
                // settles.
                if (!state.active && elapsed > 0.10f) continue;
                NetworkObject obj; EnemyAI ai;
                if (!TryFindPlus(pair.Key, out obj, out ai) || ai.IsOwner || ai.isEnemyDead || obj.OwnerClientId != state.owner) continue;
                Vector3 target = state.position;
                // Extrapolation is capped at 0.1 s. At velocity (30,0,0), an elapsed time of 0.04
                // puts the target 1.2 m ahead, and an elapsed time of 0.3 puts it 3 m ahead.
                if (state.active) target += state.velocity * Mathf.Min(elapsed, 0.1f);
                // Beyond 12 m the enemy snaps to the target and the damping velocity resets;
                // closer than that it is damped with a 0.06 s smooth time at up to 120 m/s.
                if (Vector3.Distance(ai.transform.position, target) > 12f)
                {
                    ai.transform.position = target;
                    state.smoothVelocity = Vector3.zero;
                }
                else
                {
                    ai.transform.position = Vector3.SmoothDamp(ai.transform.position, target, ref state.smoothVelocity, 0.06f, 120f, visDt);
                }
                // The turn rate factor is 14·deltaTime, clamped to 1, so a frame of 1/14 s or
                // longer snaps straight to the streamed yaw.
                ai.transform.rotation = Quaternion.Slerp(ai.transform.rotation, Quaternion.Euler(0f, state.yaw, 0f), Mathf.Clamp01(14f * Time.deltaTime));
                if (EnemyServerPosition != null)
                {
                    try { EnemyServerPosition.SetValue(ai, ai.transform.position); } catch (Exception) { }
                }
                if (now >= state.nextApplyLogTime) { state.nextApplyLogTime = now + 2f; Debug.Log("[Z Broly Reskin] BC+ BRIDGE " + (boundNetwork.IsServer ? "HOST_APPLIED" : "SPECTATOR_APPLIED") + " net=" + pair.Key + " root=" + ai.transform.position.ToString("F2") + " target=" + target.ToString("F2")); }
            }
        }
        /// <summary>
        /// Field order is ulong id, ulong owner, uint sequence, Vector3, float yaw, then a flag
        /// byte, and ReadPacket must read them in the same order. The caller owns the writer and
        /// must dispose it.
        /// </summary>
        private static FastBufferWriter MakeWriter(Packet packet)
        {
            FastBufferWriter writer = new FastBufferWriter(96, Allocator.Persistent, -1);
            writer.WriteValueSafe(in packet.networkId);
            writer.WriteValueSafe(in packet.ownerClientId);
            writer.WriteValueSafe(in packet.sequence);
            writer.WriteValueSafe(in packet.position);
            writer.WriteValueSafe(in packet.yaw);
            byte flags = (byte)(packet.final ? 1 : 0);
            writer.WriteValueSafe(in flags);
            return writer;
        }
        private static Packet ReadPacket(FastBufferReader reader)
        {
            var packet = new Packet();
            reader.ReadValueSafe(out packet.networkId);
            reader.ReadValueSafe(out packet.ownerClientId);
            reader.ReadValueSafe(out packet.sequence);
            reader.ReadValueSafe(out packet.position);
            reader.ReadValueSafe(out packet.yaw);
            byte flags; reader.ReadValueSafe(out flags);
            // Only bit 0 of the flags is read.
            packet.final = (flags & 1) != 0;
            return packet;
        }
        private struct Packet { public ulong networkId; public ulong ownerClientId; public uint sequence; public Vector3 position; public float yaw; public bool final; }
        /// <summary>
        /// Besides finiteness, positions must lie within 10000 units of the origin, since the
        /// square of 10000 is 1e8.
        /// </summary>
        private static bool ValidPosition(Vector3 p) { return IsFinite(p.x) && IsFinite(p.y) && IsFinite(p.z) && p.sqrMagnitude < 100000000f; }
        private static bool IsFinite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        /// <summary>
        /// Resolved once. The result is null if EnemyAI has no such field, and LateUpdate then
        /// skips the write.
        /// </summary>
        private static readonly FieldInfo EnemyServerPosition = AccessTools.Field(typeof(EnemyAI), "serverPosition");
        /// <summary>
        /// Holds one stream's state per NetworkObjectId, shared by the receive handlers,
        /// LateUpdate, cleanup and logging.
        /// </summary>
        private sealed class StreamState
        {
            /// <summary>
            /// The client whose packets this stream currently follows.
            /// </summary>
            public ulong owner;
            public uint sequence;
            public bool hasSequence;
            public Vector3 position;
            public Vector3 velocity;
            public Vector3 smoothVelocity;
            public float yaw;
            public float lastPacketTime;
            public float nextLogTime;
            public float nextApplyLogTime;
            public bool active;
            /// <summary>
            /// Starts far in the past so the native-priority window is closed until a native RPC is
            /// actually seen.
            /// </summary>
            public float lastNativeTime = -1000f;
        }
        /// <summary>
        /// Logs at most once every 2 s per stream, but final packets always log. Calling it also
        /// creates a stream entry on the sending side.
        /// </summary>
        private void LogOccasionally(string action, Packet packet)
        {
            StreamState state = GetState(packet.networkId);
            float now = Time.unscaledTime;
            if (!packet.final && now < state.nextLogTime) return;
            state.nextLogTime = now + 2f;
            Debug.Log("[Z Broly Reskin] BC+ BRIDGE " + action + " net=" + packet.networkId + " owner=" + packet.ownerClientId + " seq=" + packet.sequence + " final=" + packet.final + " pos=" + packet.position.ToString("F2"));
        }
    }
}
