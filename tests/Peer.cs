using System;
using System.Net;
using System.Net.Sockets;
using CaoProv.EchonetLite.Protocol;

namespace CaoProv.EchonetLite.Tests
{
    /// <summary>
    /// Another node at 127.0.0.4 that sends requests to the provider's node and reads what comes
    /// back, by unicast or on the multicast group.
    /// </summary>
    internal sealed class Peer : IDisposable
    {
        public const uint NODE_PROFILE = 0x0EF001;
        public const uint CONTROLLER = 0x05FF01;
        /// <summary>
        /// The group that multicast announcements and INF replies are read from.
        /// </summary>
        private static readonly IPAddress MULTICAST = IPAddress.Parse("224.0.23.0");
        private readonly UdpClient _unicast;
        private readonly UdpClient _multicast;

        public Peer()
        {
            var address = IPAddress.Parse("127.0.0.4");
            _unicast = new UdpClient(new IPEndPoint(address, EchonetUDPClient.ECHONET_PORT));
            _multicast = new UdpClient();
            // ReuseAddress must be set before Bind so this socket can share the ECHONET port bound
            // to the group address with other sockets on the same port.
            _multicast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _multicast.Client.Bind(new IPEndPoint(MULTICAST, EchonetUDPClient.ECHONET_PORT));
            _multicast.JoinMulticastGroup(MULTICAST, address);
            // After one second Receive throws SocketException, which Receive below turns into
            // null.
            _unicast.Client.ReceiveTimeout = _multicast.Client.ReceiveTimeout = 1000;
        }

        public void Send(uint deoj, ServiceCode esv, byte epc, params byte[] edt)
        {
            // Every request uses TID 7 and claims to come from a controller object.
            var request = new EchonetPacket { TID = 7, SEOJ = CONTROLLER, DEOJ = deoj, ESV = esv };
            // With no data bytes the property is sent with a null EDT, as a Get or INF_REQ needs.
            request.AddEchonetData(new EchonetData(epc, edt.Length > 0 ? edt : null));
            var datagram = request.ToDatagram();
            _unicast.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Parse("127.0.0.1"), EchonetUDPClient.ECHONET_PORT));
        }

        /// <summary>
        /// Sends a request and returns the unicast answer from the object it was sent to, or null
        /// when none comes within a second.
        /// </summary>
        public EchonetPacket Ask(uint deoj, ServiceCode esv, byte epc, params byte[] edt)
        {
            Send(deoj, esv, epc, edt);
            // Only the source object is matched, so unrelated unicast packets from other objects
            // are skipped.
            return Receive(false, x => x.SEOJ == deoj);
        }

        public EchonetPacket Receive(bool multicast, Func<EchonetPacket, bool> match)
        {
            try
            {
                // Non-matching packets are discarded and reading continues; each read can still
                // time out on its own.
                while (true)
                {
                    IPEndPoint remote = null;
                    // Any packet that does not parse as ECHONET Lite throws FormatException out of
                    // Receive rather than being skipped.
                    var packet = new EchonetPacket((multicast ? _multicast : _unicast).Receive(ref remote));
                    if (match(packet))
                    {
                        return packet;
                    }
                }
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _unicast.Close();
            _multicast.Close();
        }
    }
}
