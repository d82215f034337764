/*
 * Plays another node through Peer against the provider's own node profile and controller object.
 * The tests cover the multicast announcement at start-up, Get, SetC and SetI on the controller,
 * INF_REQ answered by multicast INF, and the SNA replies for properties an object does not support
 * for that service.
 */
using System.Linq;
using CaoProv.EchonetLite.Protocol;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    /// <summary>
    /// Another node talks to the provider's own node profile and controller object.
    /// </summary>
    public class LocalNodeTests : NetworkTest
    {
        private const uint NODE_PROFILE = Peer.NODE_PROFILE;
        private const uint CONTROLLER = Peer.CONTROLLER;
        /// <summary>
        /// A count of 1 followed by the controller's 3-byte object code 0x05FF01.
        /// </summary>
        private static readonly byte[] INSTANCE_LIST = { 0x01, 0x05, 0xFF, 0x01 };
        /// <summary>
        /// Field initializers run before the constructor body, so the peer has joined the multicast
        /// group before Connect starts the provider's node and its start-up announcement is caught.
        /// </summary>
        private readonly Peer _peer = new Peer();

        public LocalNodeTests()
        {
            Connect("");
        }

        [Fact]
        public void NodeAnnouncesAndAnswersGetInfReqAndSet()
        {
            // The first multicast INF comes from the node profile and carries the instance list
            // under EPC 0xD5.
            var announced = _peer.Receive(true, x => x.ESV == ServiceCode.INF);
            Assert.Equal(NODE_PROFILE, announced.SEOJ);
            Assert.Equal(INSTANCE_LIST, announced.Data.Single(x => x.EPC == 0xD5).EDT);

            var profile = _peer.Ask(NODE_PROFILE, ServiceCode.Get, 0xD6);
            Assert.Equal(ServiceCode.Get_Res, profile.ESV);
            Assert.Equal(INSTANCE_LIST, profile.Data[0].EDT);
            // Only the length of the 0x83 value is checked.
            Assert.Equal(17, _peer.Ask(NODE_PROFILE, ServiceCode.Get, 0x83).Data[0].EDT.Length);

            // SetC gets a Set_Res, and the stored value is read back next.
            Assert.Equal(ServiceCode.Set_Res, _peer.Ask(CONTROLLER, ServiceCode.SetC, 0x81, 0x11).ESV);
            Assert.Equal(new byte[] { 0x11 }, _peer.Ask(CONTROLLER, ServiceCode.Get, 0x81).Data[0].EDT);
            // SetI is sent without waiting because no reply is expected; the following Get shows
            // it was applied.
            _peer.Send(CONTROLLER, ServiceCode.SetI, 0x81, 0x22);
            Assert.Equal(new byte[] { 0x22 }, _peer.Ask(CONTROLLER, ServiceCode.Get, 0x81).Data[0].EDT);

            // INF_REQ is answered by a multicast INF from the object asked, not by a unicast
            // reply, so the answer is read from the group.
            _peer.Send(CONTROLLER, ServiceCode.INF_REQ, 0x80);
            Assert.Equal(new byte[] { 0x30 }, _peer.Receive(true, x => x.ESV == ServiceCode.INF && x.SEOJ == CONTROLLER).Data[0].EDT);
            _peer.Send(NODE_PROFILE, ServiceCode.INF_REQ, 0xD5);
            Assert.Equal(INSTANCE_LIST, _peer.Receive(true, x => x.ESV == ServiceCode.INF && x.SEOJ == NODE_PROFILE).Data[0].EDT);
        }

        [Fact]
        public void WhatTheNodeDoesNotHoldIsAnsweredWithSna()
        {
            // The property numbers differ per object and service: the same code can be gettable on
            // one object and answered with SNA on the other.
            Assert.Equal(ServiceCode.Get_SNA, _peer.Ask(NODE_PROFILE, ServiceCode.Get, 0x81).ESV);
            Assert.Equal(ServiceCode.SetC_SNA, _peer.Ask(NODE_PROFILE, ServiceCode.SetC, 0x80, 0x31).ESV);
            Assert.Equal(ServiceCode.INF_SNA, _peer.Ask(NODE_PROFILE, ServiceCode.INF_REQ, 0x83).ESV);
            Assert.Equal(ServiceCode.Get_SNA, _peer.Ask(CONTROLLER, ServiceCode.Get, 0x84).ESV);
            Assert.Equal(ServiceCode.SetC_SNA, _peer.Ask(CONTROLLER, ServiceCode.SetC, 0x80, 0x31).ESV);
            Assert.Equal(ServiceCode.INF_SNA, _peer.Ask(CONTROLLER, ServiceCode.INF_REQ, 0x81).ESV);
        }

        public override void Dispose()
        {
            // The peer's sockets are closed before the base class disconnects the controllers and
            // stops the nodes.
            _peer.Dispose();
            base.Dispose();
        }
    }
}
