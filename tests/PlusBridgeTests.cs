/*
 * Tests the drag and effects bridge by running the owner client, the host and a spectator one
 * after another and feeding each the payloads the previous one queued. Position packets go up on
 * the drag up channel and come back down on the drag down channel, while step mute and slam events
 * use the fx pair. The helpers chain: OwnerStream or OwnerEffects collect the owner's uplink,
 * HostRelay or a direct Deliver hands it to the host, and the host's downlink is then delivered to
 * client 2. The tests check relaying, ordering, the distance limit, ownership, the hold after a
 * native RPC, duplicate blasts and periodic resends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CustomEnnemies;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ZBrolyReskin.Tests
{
    /// <summary>
    /// One peer runs per process: each role (owner client 1, host, spectator client 2) runs in turn,
    /// and what one sent is handed to the next, as the network would.
    /// </summary>
    public class PlusBridgeTests
    {
        private const string DragUp = "com.zbroly.reskin.plus.drag.v1.up";
        private const string DragDown = "com.zbroly.reskin.plus.drag.v1.down";
        private const string FxUp = "com.zbroly.reskin.plus.fx.v1.up";
        private const string FxDown = "com.zbroly.reskin.plus.fx.v1.down";

        /// <summary>
        /// Filters everything the manager queued by channel name, so messages on other channels are
        /// ignored.
        /// </summary>
        private static List<byte[]> Sent(NetworkManager network, string name)
        {
            return network.CustomMessagingManager.Sent.Where(m => m.Name == name).Select(m => m.Payload).ToList();
        }

        /// <summary>The owner client's enemy streams these positions, the last one final.</summary>
        private static List<byte[]> OwnerStream(params Vector3[] positions)
        {
            NetworkManager network = Game.Client(1);
            BrolyAI enemy = Game.Spawn(1);
            // The final flag is set only on the last position, and the yaw is always 90, which the
            // spectator's rotation check relies on.
            for (int i = 0; i < positions.Length; i++)
            {
                enemy.transform.position = positions[i];
                enemy.SendPosStream(positions[i], 90f, i == positions.Length - 1);
                // Advancing two frames between sends gives each packet its own time, which the
                // host's ordering and speed checks use.
                Game.Run(2 * Game.Frame);
            }
            // Every owner message must target client 0, the server, and never another client
            // directly.
            Assert.All(network.CustomMessagingManager.Sent, m => Assert.Equal(0UL, m.ClientId));
            return Sent(network, DragUp);
        }

        /// <summary>The owner client's enemy does this; its effects messages to the host.</summary>
        private static List<byte[]> OwnerEffects(Action<BrolyAI> act)
        {
            NetworkManager network = Game.Client(1);
            BrolyAI enemy = Game.Spawn(1);
            // Clearing first means only the messages caused by act are returned.
            network.CustomMessagingManager.Sent.Clear();
            act(enemy);
            return Sent(network, FxUp);
        }

        private static void Deliver(NetworkManager network, string name, ulong sender, IEnumerable<byte[]> payloads)
        {
            foreach (byte[] payload in payloads)
            {
                // Deliver returning true shows that a handler is registered for the channel on
                // this peer.
                Assert.True(network.CustomMessagingManager.Deliver(name, sender, payload));
                Game.Run(2 * Game.Frame);
            }
        }

        /// <summary>The host, with clients 1 and 2, takes the owner's stream; what it relays.</summary>
        private static List<byte[]> HostRelay(List<byte[]> uplink, out BrolyAI hostCopy)
        {
            NetworkManager host = Game.Host(1, 2);
            hostCopy = Game.Spawn(1);
            Deliver(host, DragUp, 1, uplink);
            // The host relays only to client 2, so the stream is never echoed back to its owner,
            // client 1.
            Assert.All(host.CustomMessagingManager.Sent, m => Assert.Equal(2UL, m.ClientId));
            return Sent(host, DragDown);
        }

        [Fact]
        public void PositionStreamGoesFromOwnerThroughHostToSpectator()
        {
            Vector3 last = new Vector3(0f, 0f, 0.3f);
            List<byte[]> uplink = OwnerStream(new Vector3(0f, 0f, 0.1f), new Vector3(0f, 0f, 0.2f), last);
            Assert.Equal(3, uplink.Count);

            List<byte[]> downlink = HostRelay(uplink, out BrolyAI hostCopy);
            Assert.Equal(3, downlink.Count);
            // A tenth of a second lets the host copy settle within 0.05 of the last position
            // instead of jumping straight to it.
            Game.Run(0.1f);
            Assert.True(Vector3.Distance(hostCopy.transform.position, last) < 0.05f);

            NetworkManager spectator = Game.Client(2);
            BrolyAI spectatorCopy = Game.Spawn(1);
            // Downlink packets carry sender 0 because they come from the host.
            Deliver(spectator, DragDown, 0, downlink);
            Game.Run(0.1f);
            Assert.True(Vector3.Distance(spectatorCopy.transform.position, last) < 0.05f);
            Assert.True(Quaternion.Dot(spectatorCopy.transform.rotation, Quaternion.Euler(0f, 90f, 0f)) > 0.99f);
            // After applying the stream, the spectator's serverPosition matches its transform, so
            // the stream updates both.
            Assert.Equal(spectatorCopy.transform.position, spectatorCopy.serverPosition);
        }

        [Fact]
        public void RepeatedOrOlderPacketsAreDropped()
        {
            List<byte[]> uplink = OwnerStream(new Vector3(0f, 0f, 0.1f), new Vector3(0f, 0f, 0.2f));

            // Sending newer, older, then newer again: the older packet and the repeated one are
            // both dropped, so one relay remains.
            List<byte[]> downlink = HostRelay(new List<byte[]> { uplink[1], uplink[0], uplink[1] }, out _);
            Assert.Single(downlink);
        }

        [Fact]
        public void JumpTooFarForTheElapsedTimeIsDropped()
        {
            // Moving from z 0.1 to z 50 over two frames is too far for the time that has passed,
            // so only the first packet is relayed and the host copy stays below z 1.
            List<byte[]> uplink = OwnerStream(new Vector3(0f, 0f, 0.1f), new Vector3(0f, 0f, 50f));

            List<byte[]> downlink = HostRelay(uplink, out BrolyAI hostCopy);
            Assert.Single(downlink);
            Assert.True(hostCopy.transform.position.z < 1f);
        }

        [Fact]
        public void ClientMovingAnEnemyItDoesNotOwnIsDropped()
        {
            List<byte[]> uplink = OwnerStream(new Vector3(0f, 0f, 0.1f));

            NetworkManager host = Game.Host(1, 2);
            // Owner 2 is given here while client 1 sends the stream, so the host neither moves its
            // copy nor relays anything.
            BrolyAI hostCopy = Game.Spawn(2);
            Deliver(host, DragUp, 1, uplink);
            Assert.Empty(host.CustomMessagingManager.Sent);
            Assert.Equal(Vector3.zero, hostCopy.transform.position);
        }

        [Fact]
        public void NativePositionRpcHoldsTheBridgeOffFor45Hundredths()
        {
            List<byte[]> downlink = HostRelay(OwnerStream(new Vector3(0f, 0f, 0.1f), new Vector3(0f, 0f, 0.2f)), out _);

            NetworkManager spectator = Game.Client(2);
            BrolyAI spectatorCopy = Game.Spawn(1);
            Vector3 native = new Vector3(3f, 0f, 0f);
            Assert.True(spectator.CustomMessagingManager.Deliver(DragDown, 0, downlink[0]));
            // A native RPC arriving after a bridge packet takes over; after 0.4 seconds the copy
            // is still exactly at the native position.
            spectatorCopy.PosStreamClientRpc(native, 0f, false);
            Game.Run(0.4f);
            Assert.Equal(native, spectatorCopy.transform.position);

            // This brings the total to 0.5 seconds, past the 0.45 hold, so the next packet is
            // applied again.
            Game.Run(0.1f);
            Deliver(spectator, DragDown, 0, downlink.Skip(1));
            // Starting about 3 units from z 0.2, only two frames of movement follow, so the check
            // only needs the copy within 2 units.
            Assert.True(Vector3.Distance(spectatorCopy.transform.position, new Vector3(0f, 0f, 0.2f)) < 2f);
        }

        [Fact]
        public void StepMuteAndSlamGoFromOwnerThroughHostToSpectator()
        {
            Vector3 slam = new Vector3(2f, 0f, 4f);
            List<byte[]> uplink = OwnerEffects(enemy =>
            {
                enemy.MuteSteps(true);
                enemy.SendChargeSlam(slam);
            });
            // Muting and the slam each produce one uplink message.
            Assert.Equal(2, uplink.Count);

            NetworkManager host = Game.Host(1, 2);
            BrolyAI hostCopy = Game.Spawn(1);
            Deliver(host, FxUp, 1, uplink);
            Assert.True(hostCopy.stepSound.mute);
            // The host shows the slam as an active Explosion under mapPropsContainer, placed at
            // the slam point.
            Transform hostBlast = RoundManager.Instance.mapPropsContainer.transform.Find("Explosion");
            Assert.True(hostBlast.gameObject.activeSelf);
            Assert.True(Vector3.Distance(hostBlast.position, slam) < 0.001f);
            Assert.All(host.CustomMessagingManager.Sent, m => Assert.Equal(2UL, m.ClientId));
            List<byte[]> downlink = Sent(host, FxDown);
            Assert.Equal(2, downlink.Count);

            Game.Client(2);
            BrolyAI spectatorCopy = Game.Spawn(1);
            // Delivery goes through NetworkManager.Singleton instead of a return value, so this
            // assumes Game.Client(2) made the spectator the active manager.
            Deliver(NetworkManager.Singleton, FxDown, 0, downlink);
            Assert.True(spectatorCopy.stepSound.mute);
            Assert.NotNull(RoundManager.Instance.mapPropsContainer.transform.Find("Explosion"));
        }

        [Fact]
        public void OlderStepsEventIsDropped()
        {
            List<byte[]> uplink = OwnerEffects(enemy =>
            {
                enemy.MuteSteps(true);
                enemy.MuteSteps(false);
            });

            NetworkManager host = Game.Host(1, 2);
            BrolyAI hostCopy = Game.Spawn(1);
            // The unmute is delivered before the earlier mute, so the mute is dropped as older,
            // the sound stays unmuted and only one event is relayed.
            Deliver(host, FxUp, 1, new[] { uplink[1], uplink[0] });
            Assert.False(hostCopy.stepSound.mute);
            Assert.Single(Sent(host, FxDown));
        }

        [Fact]
        public void BlastAlreadySpawnedLocallyIsNotSpawnedTwice()
        {
            Vector3 slam = new Vector3(2f, 0f, 4f);
            List<byte[]> uplink = OwnerEffects(enemy => enemy.SendChargeSlam(slam));

            NetworkManager host = Game.Host(1, 2);
            BrolyAI hostCopy = Game.Spawn(1);
            // The host plays the same blast itself first, so the incoming slam is logged once as a
            // duplicate and no Explosion is added.
            hostCopy.SpawnBlast(slam, 3f, 6f, 50f, 20f);
            Deliver(host, FxUp, 1, uplink);
            Assert.Equal(1, Game.Count("blast already played locally; skip duplicate"));
            Assert.Null(RoundManager.Instance.mapPropsContainer.transform.Find("Explosion"));
            // The skipped blast is still relayed to the spectator.
            Assert.Single(Sent(host, FxDown));
        }

        [Fact]
        public void OwnerResendsTheMuteStateEveryTwoSeconds()
        {
            List<byte[]> uplink = OwnerEffects(enemy =>
            {
                enemy.MuteSteps(true);
                // Over 4.1 seconds, resends every two seconds add one or two messages after the
                // first, giving the 2 to 3 range.
                Game.Run(4.1f);
            });
            Assert.InRange(uplink.Count, 2, 3);

            NetworkManager host = Game.Host(1, 2);
            BrolyAI hostCopy = Game.Spawn(1);
            // Skipping the first message shows that a resend alone carries the mute state to the
            // host.
            Deliver(host, FxUp, 1, uplink.Skip(1));
            Assert.True(hostCopy.stepSound.mute);
        }
    }
}
