/*
 * Tests connecting a controller to appliance nodes that run on loopback addresses. They cover
 * finding a node by address or by identification number, failing after the timeout when no node
 * answers, releasing the port after a failed bind, and keeping one shared connection alive until
 * the last controller on it disconnects.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CaoProv.EchonetLite.Protocol;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    public class ConnectTests : NetworkTest
    {
        [Fact]
        public void ConnectByAddressGivesTheClassDescription()
        {
            StartNode("127.0.0.2");

            var controller = Connect(AIR_CONDITIONER_2);

            Assert.Equal("Home air conditioner", controller.Help);
            Assert.Equal(IPAddress.Parse("127.0.0.2"), controller.Device.Node.NodeAddress);
        }

        [Fact]
        public void AddressWithNoDeviceFailsAfterTimeoutAndHoldsNothing()
        {
            var watch = Stopwatch.StartNew();
            Assert.Throws<ArgumentException>(() => Connect("ObjectCode=0x013001,Address=127.0.0.9,Timeout=300"));
            // Connect must fail no sooner than the 300 ms timeout given in the option string and
            // within ten times that long.
            Assert.InRange(watch.ElapsedMilliseconds, 300, 3000);
            Assert.False(NodeAnswers());

            // The IPv6 group cannot be joined on an interface address; the socket is closed again,
            // so another can bind the port (Mono sets ReuseAddress on every socket, so it is unset).
            Assert.ThrowsAny<SocketException>(() => new CaoManagedProvController().Connect("ECHONETLite", "MyIP=::1"));
            using (var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                socket.Bind(new IPEndPoint(IPAddress.IPv6Loopback, EchonetUDPClient.ECHONET_PORT));
            }

            // A node started after both failures can still be reached, so neither failure left the
            // port held.
            StartNode("127.0.0.2");
            Assert.Equal("Home air conditioner", Connect(AIR_CONDITIONER_2).Help);
        }

        [Fact]
        public void ConnectByIdentificationNumberFindsThatNode()
        {
            StartNode("127.0.0.2");
            StartNode("127.0.0.3");

            var controller = Connect("ObjectCode=0x013001,IdentificationNumber=" + ID_3);

            Assert.Equal(IPAddress.Parse("127.0.0.3"), controller.Device.Node.NodeAddress);
            Assert.Equal((byte)25, Read(controller, "@SetTemperatureValue"));
            // DeviceNode ends its identification number with the last byte of its address, so a
            // number ending in 09 matches no running node and the connect fails once its 200 ms
            // timeout runs out.
            Assert.Throws<ArgumentException>(() => Connect("ObjectCode=0x013001,IdentificationNumber=FEFFFFFF00000000000000000000000009,Timeout=200"));
        }

        [Fact]
        public void ControllersOnOneAddressShareAManagerUntilTheLastDisconnects()
        {
            StartNode("127.0.0.2");
            var first = Connect("");
            var second = Connect(AIR_CONDITIONER_2);

            first.Disconnect();
            // The node still answers while one controller remains connected, and stops answering
            // only after the last one disconnects; a new connect after that reads the value again.
            Assert.True(NodeAnswers());
            Assert.Equal((byte)25, Read(second, "@SetTemperatureValue"));

            second.Disconnect();
            Assert.False(NodeAnswers());
            Assert.Equal((byte)25, Read(Connect(AIR_CONDITIONER_2), "@SetTemperatureValue"));
        }
    }
}
