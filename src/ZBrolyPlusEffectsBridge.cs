/*
 * Keeps footstep mute state, charge-slam blasts and door blasts of one patched enemy type in step
 * across Netcode peers. Harmony postfixes on that type call SendEvent on the owning peer. A
 * non-host owner sends an "up" named message to the server, which checks, deduplicates and applies
 * it, then relays it "down" to every other client. When the host is the owner it only relays,
 * since it already played the effect. Tick must be called from outside to drive Update, which
 * re-registers the handlers when the session changes, resends footstep snapshots, logs diagnostics
 * and prunes the dedup tables. One static instance holds all state, and Unregister clears it
 * whenever the session ends.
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
    public sealed class ZBrolyPlusEffectsBridge
    {
        /// <summary>
        /// Wire payload. Write and Read handle the fields in this order: type, id, owner, sequence,
        /// muted as a byte, point; any change must be made in both.
        /// </summary>
        private struct EventData
        {
            public byte type;
            public ulong id;
            public ulong owner;
            public uint sequence;
            public bool muted;
            public Vector3 point;
        }

        /// <summary>
        /// For each owned enemy, the last mute state sent and when it was sent, used to suppress
        /// repeated snapshots.
        /// </summary>
        private struct FootstepInfo
        {
            public bool mute;
            public float lastSent;
        }

        /// <summary>
        /// Up carries owner-to-server messages and Down carries server-to-client messages; every
        /// peer must use the same names.
        /// </summary>
        private const string Up = "com.zbroly.reskin.plus.fx.v1.up";
        private const string Down = "com.zbroly.reskin.plus.fx.v1.down";
        private const byte Steps = 1, Slam = 2, DoorBlast = 3;
        /// <summary>
        /// Seconds during which a blast for the same object at the same rounded position counts as
        /// already played.
        /// </summary>
        private const float DuplicateWindow = 2;
        private static ZBrolyPlusEffectsBridge instance;
        private static FieldInfo stepField; private static Type plusType;
        private NetworkManager network; private CustomMessagingManager messages;
        private uint outgoingSequence; private float nextSnapshot, nextReport, nextAudioDiagnostic;
        /// <summary>
        /// Highest footstep sequence accepted per "id:owner" lane, so an older mute state that
        /// arrives late cannot override a newer one.
        /// </summary>
        private readonly Dictionary<string, uint> latestSteps = new Dictionary<string, uint>();
        private readonly Dictionary<ulong, FootstepInfo> localStepState = new Dictionary<ulong, FootstepInfo>();
        /// <summary>
        /// Both tables store the unscaled time an entry was recorded: explosions are keyed by
        /// BlastKey, events by id:owner:type:sequence.
        /// </summary>
        private readonly Dictionary<string, float> seenExplosions = new Dictionary<string, float>();
        private readonly Dictionary<string, float> seenEvents = new Dictionary<string, float>();
        /// <summary>
        /// Scratch list reused when pruning, because a dictionary cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<string> expired = new List<string>();

        /// <summary>
        /// Caches the enemy type and its stepSound field, creates the single instance once, then
        /// patches four methods; each patch is tried separately, so a missing method only logs a
        /// warning.
        /// </summary>
        public static void Install(Harmony harmony, Type type)
        {
            plusType = type; stepField = AccessTools.Field(type, "stepSound");
            if (instance == null) instance = new ZBrolyPlusEffectsBridge();
            Patch(harmony, type, "MuteSteps", new Type[] { typeof(bool) }, "AfterMuteSteps");
            Patch(harmony, type, "SendChargeSlam", new Type[] { typeof(Vector3) }, "AfterChargeSlam");
            Patch(harmony, type, "SpawnDoorExplosion", new Type[] { typeof(Vector3) }, "AfterDoorBlast");
            Patch(harmony, type, "SpawnBlast", new Type[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) }, "AfterNativeBlast");
            Debug.Log("[Z Broly Reskin] BC+ FX: effects bridge installed; no changes to drag bridge");
        }
        /// <summary>
        /// Looks up a method declared on the type itself with exactly these parameter types; the
        /// postfix is found by name on this class, so callback names must match the static methods
        /// below.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string name, Type[] args, string callback)
        {
            try
            {
                MethodInfo target = AccessTools.DeclaredMethod(type, name, args);
                if (target == null) { Debug.LogWarning("[Z Broly Reskin] BC+ FX: missing " + name); return; }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(ZBrolyPlusEffectsBridge), callback));
                Debug.Log("[Z Broly Reskin] BC+ FX: hooked " + name);
            }
            catch (Exception e) { Debug.LogError("[Z Broly Reskin] BC+ FX: hook " + name + " failed: " + e); }
        }
        /// <summary>
        /// Harmony binds __instance and the other parameters by name, so mute, position and center
        /// must match the target methods' parameter names; only the owner sends, so each event
        /// starts from exactly one peer.
        /// </summary>
        public static void AfterMuteSteps(object __instance, bool mute)
        { EnemyAI ai = __instance as EnemyAI; if (instance != null && ai != null && ai.IsOwner) instance.SendEvent(ai, Steps, Vector3.zero, mute, false); }
        public static void AfterChargeSlam(object __instance, Vector3 position)
        { EnemyAI ai = __instance as EnemyAI; if (instance != null && ai != null && ai.IsOwner) instance.SendEvent(ai, Slam, position, false, false); }
        public static void AfterDoorBlast(object __instance, Vector3 center)
        { EnemyAI ai = __instance as EnemyAI; if (instance != null && ai != null && ai.IsOwner) instance.SendEvent(ai, DoorBlast, center, false, false); }
        /// <summary>
        /// Sends nothing; it records a blast this peer spawned itself, so a relayed Slam or
        /// DoorBlast at the same spot within two seconds is skipped in Apply. The exact type check
        /// excludes subclasses.
        /// </summary>
        public static void AfterNativeBlast(object __instance, Vector3 center)
        {
            EnemyAI ai = __instance as EnemyAI; if (instance == null || ai == null || ai.GetType() != plusType) return;
            NetworkObject local = ai.GetComponent<NetworkObject>(); if (local != null && local.IsSpawned) instance.RememberBlast(local.NetworkObjectId, center);
        }
        /// <summary>
        /// Exceptions are logged and swallowed so that a failure here never propagates into the
        /// caller.
        /// </summary>
        public static void Tick()
        { if (instance != null) { try { instance.Update(); } catch (Exception e) { Debug.LogError("[Z Broly Reskin] BC+ FX: tick error " + e); } } }
        private void Update()
        {
            EnsureRegistered(); if (network == null || network.SpawnManager == null) return;
            // Unscaled time keeps the timers running whatever the time scale is.
            float now = Time.unscaledTime;
            // Audio source diagnostic every 5s
            if (now >= nextAudioDiagnostic)
            {
                nextAudioDiagnostic = now + 5;
                DiagnoseAudioSources();
            }
            // Snapshot every 2 s for local-owner plus roots. This covers clients which joined late
            // or missed a footstep event. The server deduplicates by sender+netId+sequence.
            if (now >= nextSnapshot)
            {
                nextSnapshot = now + 2;
                foreach (KeyValuePair<ulong, NetworkObject> kv in network.SpawnManager.SpawnedObjects)
                {
                    NetworkObject obj = kv.Value; if (obj == null || !obj.IsSpawned || obj.OwnerClientId != network.LocalClientId) continue;
                    EnemyAI ai = obj.GetComponent<EnemyAI>();
                    if (ai == null || ai.GetType() != plusType || ai.isEnemyDead) continue;
                    AudioSource steps = stepField != null ? stepField.GetValue(ai) as AudioSource : null;
                    if (steps == null) continue;
                    SendEvent(ai, Steps, Vector3.zero, steps.mute, true);
                    if (now >= nextReport) Debug.Log("[Z Broly Reskin] BC+ FX: STEP_SOURCE owner=" + obj.OwnerClientId + " mute=" + steps.mute + " playing=" + steps.isPlaying + " volume=" + steps.volume + " maxDistance=" + steps.maxDistance);
                }
                // Advanced only after the loop, so every owned enemy logs during the same pass;
                // with snapshots every 2 s, reports land at snapshot ticks about 8 s apart, e.g.
                // 0, 8, 16.
                if (now >= nextReport) nextReport = now + 8;
            }
            // Pruning starts only once the two tables hold more than 100 entries together, and
            // then drops entries older than 5 s from both; e.g. with 101 entries, any recorded
            // more than 5 s ago are removed.
            if (seenExplosions.Count + seenEvents.Count > 100)
            {
                expired.Clear(); foreach (KeyValuePair<string, float> kv in seenExplosions) if (now - kv.Value > 5) expired.Add(kv.Key);
                foreach (string key in expired) seenExplosions.Remove(key); expired.Clear();
                foreach (KeyValuePair<string, float> kv in seenEvents) if (now - kv.Value > 5) expired.Add(kv.Key);
                foreach (string key in expired) seenEvents.Remove(key);
            }
        }
        /// <summary>
        /// Logs, for each spawned enemy of the plus type, its step source state and distances to
        /// the local player; the player distances are -1 when there is no local player.
        /// </summary>
        private void DiagnoseAudioSources()
        {
            if (network == null || network.SpawnManager == null || stepField == null) return;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            Transform local = gnm != null && gnm.localPlayerController != null ? gnm.localPlayerController.transform : null;
            foreach (KeyValuePair<ulong, NetworkObject> kv in network.SpawnManager.SpawnedObjects)
            {
                NetworkObject obj = kv.Value; if (obj == null || !obj.IsSpawned) continue;
                EnemyAI ai = obj.GetComponent<EnemyAI>();
                if (ai == null || ai.GetType() != plusType) continue;
                AudioSource steps = stepField.GetValue(ai) as AudioSource;
                if (steps == null) { Debug.LogWarning("[Z Broly Reskin] BC+ FX AUDIO_DIAG: net=" + kv.Key + " stepSound=NULL"); continue; }
                float srcToPlayer = local != null ? Vector3.Distance(steps.transform.position, local.position) : -1;
                float rootToPlayer = local != null ? Vector3.Distance(ai.transform.position, local.position) : -1;
                float srcToRoot = Vector3.Distance(steps.transform.position, ai.transform.position);
                string clipName = steps.clip != null ? steps.clip.name : "NULL";
                Debug.Log("[Z Broly Reskin] BC+ FX AUDIO_DIAG: net=" + kv.Key
                    + " localOwner=" + ai.IsOwner + " server=" + network.IsServer
                    + " state=" + ai.currentBehaviourStateIndex + " dead=" + ai.isEnemyDead
                    + " clip=" + clipName + " mute=" + steps.mute + " playing=" + steps.isPlaying
                    + " virtual=" + steps.isVirtual + " enabled=" + steps.enabled + " active=" + steps.gameObject.activeInHierarchy
                    + " volume=" + steps.volume.ToString("F2") + " listenerVolume=" + AudioListener.volume.ToString("F2")
                    + " spatialBlend=" + steps.spatialBlend.ToString("F2")
                    + " minDist=" + steps.minDistance.ToString("F1") + " maxDist=" + steps.maxDistance.ToString("F1")
                    + " srcToPlayer=" + srcToPlayer.ToString("F1") + " rootToPlayer=" + rootToPlayer.ToString("F1")
                    + " srcToRoot=" + srcToRoot.ToString("F1")
                    + " srcPos=" + steps.transform.position.ToString("F1") + " rootPos=" + ai.transform.position.ToString("F1"));
            }
        }
        /// <summary>
        /// Rebinds the handlers whenever the singleton or its messaging manager changes, clearing
        /// per-session state through Unregister; while not listening it only tears down.
        /// </summary>
        private void EnsureRegistered()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) { Unregister(); return; }
            if (network == nm && messages == nm.CustomMessagingManager) return;
            Unregister(); network = nm; messages = nm.CustomMessagingManager;
            messages.RegisterNamedMessageHandler(Up, ReceiveUp); messages.RegisterNamedMessageHandler(Down, ReceiveDown);
            Debug.Log("[Z Broly Reskin] BC+ FX: handlers registered server=" + nm.IsServer + " local=" + nm.LocalClientId);
        }
        private void Unregister()
        {
            // Errors from unregistering are ignored so that the state reset below always runs.
            if (messages != null) { try { messages.UnregisterNamedMessageHandler(Up); messages.UnregisterNamedMessageHandler(Down); } catch (Exception) { } }
            messages = null; network = null; latestSteps.Clear(); localStepState.Clear(); seenExplosions.Clear(); seenEvents.Clear();
        }
        /// <summary>
        /// Succeeds only for a spawned object with this id whose EnemyAI is exactly the plus type.
        /// </summary>
        private bool TryGetPlus(ulong id, out NetworkObject obj, out EnemyAI ai)
        {
            obj = null; ai = null;
            if (network == null || network.SpawnManager == null || !network.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) || obj == null || !obj.IsSpawned) return false;
            ai = obj.GetComponent<EnemyAI>(); return ai != null && ai.GetType() == plusType;
        }
        private void SendEvent(EnemyAI ai, byte type, Vector3 point, bool muted, bool snapshot)
        {
            EnsureRegistered();
            if (network == null || messages == null || !ai.IsOwner || ai.isEnemyDead) return;
            NetworkObject obj = ai.GetComponent<NetworkObject>();
            if (obj == null || !obj.IsSpawned || obj.OwnerClientId != network.LocalClientId) return;
            // Steps events carry Vector3.zero and ignore the point; a blast whose point is NaN,
            // infinite, or at distance 10000 or more (squared magnitude ≥ 1e8) is dropped before
            // sending.
            if (type != Steps && !ValidPoint(point)) return;
            if (type == Steps)
            {
                FootstepInfo local;
                // A periodic snapshot is skipped if the same mute state went out less than 1.8 s
                // ago; a state change or a postfix event always goes through. E.g. mute sent at
                // t=10 blocks an identical snapshot at t=11, but not one at t=12.
                if (snapshot && localStepState.TryGetValue(obj.NetworkObjectId, out local) && local.mute == muted && Time.unscaledTime - local.lastSent < 1.8f) return;
                localStepState[obj.NetworkObjectId] = new FootstepInfo { mute = muted, lastSent = Time.unscaledTime };
            }
            // The sequence grows per sender across all event types; receivers use it both to drop
            // repeats and to order footstep states.
            EventData evt = new EventData { type = type, id = obj.NetworkObjectId, owner = obj.OwnerClientId, sequence = ++outgoingSequence, muted = muted, point = point };
            // The host already played the effect itself, so it only relays; since the owner is the
            // server, Relay excludes no client beyond the host.
            if (network.IsServer)
            {
                Relay(evt, evt.owner);
                Debug.Log("[Z Broly Reskin] BC+ FX: HOST_ORIGIN type=" + type + " mute=" + muted);
                return;
            }
            try
            {
                // The writer is disposed once the send is queued; ReliableSequenced keeps this
                // sender's events in order.
                using (FastBufferWriter writer = Write(evt)) messages.SendNamedMessage(Up, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                if (!snapshot) Debug.Log("[Z Broly Reskin] BC+ FX: OWNER_SEND type=" + type + " mute=" + muted + " point=" + point.ToString("F2"));
            }
            catch (Exception e) { Debug.LogError("[Z Broly Reskin] BC+ FX: owner send failed " + e); }
        }
        /// <summary>
        /// Runs only on the server; it accepts an event only when the claimed owner is both the
        /// real sender and the object's current owner, and not the server, so a client can report
        /// only on enemies it owns.
        /// </summary>
        private void ReceiveUp(ulong sender, FastBufferReader reader)
        {
            if (network == null || !network.IsServer) return;
            EventData evt; try { evt = Read(reader); } catch (Exception e) { Debug.LogWarning("[Z Broly Reskin] BC+ FX bad uplink: " + e); return; }
            NetworkObject obj; EnemyAI ai;
            if (!TryGetPlus(evt.id, out obj, out ai) || evt.owner != sender || sender == NetworkManager.ServerClientId || obj.OwnerClientId != sender || !IsValid(evt)) return;
            if (!MarkEvent(evt)) return;
            Debug.Log("[Z Broly Reskin] BC+ FX: HOST_RECEIVED type=" + evt.type + " mute=" + evt.muted);
            Apply(evt, ai);
            Relay(evt, sender);
        }
        private void ReceiveDown(ulong sender, FastBufferReader reader)
        {
            // Clients accept only server messages about enemies they do not own, since the owner
            // already played its own effect, and only when the claimed owner still owns the
            // object.
            if (network == null || network.IsServer || sender != NetworkManager.ServerClientId) return;
            EventData evt; try { evt = Read(reader); } catch (Exception e) { Debug.LogWarning("[Z Broly Reskin] BC+ FX bad downlink: " + e); return; }
            NetworkObject obj; EnemyAI ai;
            if (!TryGetPlus(evt.id, out obj, out ai) || obj.OwnerClientId != evt.owner || ai.IsOwner || !IsValid(evt)) return;
            if (!MarkEvent(evt)) return;
            Debug.Log("[Z Broly Reskin] BC+ FX: CLIENT_RECEIVED type=" + evt.type + " mute=" + evt.muted);
            Apply(evt, ai);
        }
        /// <summary>
        /// Returns false for an exact repeat; for steps it also rejects any sequence not above the
        /// last one accepted in the lane. E.g. after 7 is accepted, 5 is rejected, although its key
        /// is still recorded in seenEvents first.
        /// </summary>
        private bool MarkEvent(EventData evt)
        {
            string key = evt.id + ":" + evt.owner + ":" + evt.type + ":" + evt.sequence;
            if (seenEvents.ContainsKey(key)) return false;
            seenEvents[key] = Time.unscaledTime;
            if (evt.type == Steps)
            {
                string lane = evt.id + ":" + evt.owner; uint previous;
                if (latestSteps.TryGetValue(lane, out previous) && evt.sequence <= previous) return false;
                latestSteps[lane] = evt.sequence;
            }
            return true;
        }
        /// <summary>
        /// Sends to every connected client except the server and the origin, reusing one writer for
        /// all sends.
        /// </summary>
        private void Relay(EventData evt, ulong origin)
        {
            if (network == null || !network.IsServer || messages == null) return;
            try
            {
                using (FastBufferWriter writer = Write(evt))
                {
                    foreach (ulong client in network.ConnectedClientsIds) { if (client == NetworkManager.ServerClientId || client == origin) continue; messages.SendNamedMessage(Down, client, writer, NetworkDelivery.ReliableSequenced); }
                }
            }
            catch (Exception e) { Debug.LogError("[Z Broly Reskin] BC+ FX: relay failed " + e); }
        }
        private void Apply(EventData evt, EnemyAI ai)
        {
            if (evt.type == Steps)
            {
                // Only the mute flag changes, so the source's positional and distance settings are
                // left as they are.
                AudioSource steps = stepField != null ? stepField.GetValue(ai) as AudioSource : null;
                if (steps == null) { Debug.LogWarning("[Z Broly Reskin] BC+ FX: remote stepSound missing"); return; }
                // Keep the plus prefab's positional/distance settings intact, matching its local path.
                steps.mute = evt.muted;
                Debug.Log("[Z Broly Reskin] BC+ FX: STEPS_APPLIED mute=" + evt.muted + " playing=" + steps.isPlaying + " maxDistance=" + steps.maxDistance);
            }
            else if (HasRecentBlast(evt.id, evt.point)) Debug.Log("[Z Broly Reskin] BC+ FX: blast already played locally; skip duplicate");
            else
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || sor.explosionPrefab == null) return;
                // Without a RoundManager or props container, the blast is created at the scene
                // root.
                Transform parent = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null ? RoundManager.Instance.mapPropsContainer.transform : null;
                GameObject blast = UnityEngine.Object.Instantiate(sor.explosionPrefab, evt.point, Quaternion.Euler(-90, 0, 0), parent);
                // The blast object is destroyed after 10 s, and remembering it stops a second
                // event at the same spot from spawning another.
                blast.SetActive(true); UnityEngine.Object.Destroy(blast, 10);
                RememberBlast(evt.id, evt.point);
                Debug.Log("[Z Broly Reskin] BC+ FX: BLAST_VISUAL_AUDIO_APPLIED type=" + evt.type + " pos=" + evt.point.ToString("F2") + " (NO extra knockback)");
            }
        }
        /// <summary>
        /// Rounds each coordinate to the nearest half unit: (1.2, 0, -3.7) gives 2, 0, -7, so it
        /// becomes "id:2:0:-7". Points straddling a boundary, such as x 1.24 versus 1.26 (2 versus
        /// 3), get different keys.
        /// </summary>
        private static string BlastKey(ulong id, Vector3 point)
        {
            return id + ":" + Mathf.RoundToInt(point.x * 2) + ":" + Mathf.RoundToInt(point.y * 2) + ":" + Mathf.RoundToInt(point.z * 2);
        }
        private bool HasRecentBlast(ulong id, Vector3 p)
        {
            float at; return seenExplosions.TryGetValue(BlastKey(id, p), out at) && Time.unscaledTime - at <= DuplicateWindow;
        }
        private void RememberBlast(ulong id, Vector3 p) { seenExplosions[BlastKey(id, p)] = Time.unscaledTime; }
        private static bool ValidPoint(Vector3 p) { return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z) && p.sqrMagnitude < 1e8f; }
        /// <summary>
        /// The type byte must be one of the three known values, and blast types also need a valid
        /// point; any other type is rejected.
        /// </summary>
        private static bool IsValid(EventData evt) { return evt.type == Steps || ((evt.type == Slam || evt.type == DoorBlast) && ValidPoint(evt.point)); }
        private static FastBufferWriter Write(EventData evt)
        {
            // The 64-byte buffer holds the 34-byte payload: 1 + 8 + 8 + 4 + 1 + 12.
            FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp, -1);
            writer.WriteValueSafe(in evt.type); writer.WriteValueSafe(in evt.id); writer.WriteValueSafe(in evt.owner); writer.WriteValueSafe(in evt.sequence);
            byte muted = evt.muted ? (byte)1 : (byte)0; writer.WriteValueSafe(in muted); writer.WriteValueSafe(in evt.point);
            return writer;
        }
        /// <summary>
        /// ReadValueSafe throws on a short buffer; both receivers catch that and drop the message.
        /// </summary>
        private static EventData Read(FastBufferReader reader)
        {
            EventData evt = new EventData();
            reader.ReadValueSafe(out evt.type); reader.ReadValueSafe(out evt.id); reader.ReadValueSafe(out evt.owner); reader.ReadValueSafe(out evt.sequence);
            byte muted; reader.ReadValueSafe(out muted); reader.ReadValueSafe(out evt.point); evt.muted = muted != 0;
            return evt;
        }
    }
}
