// Stand-in for an ECHONET Lite appliance node: a node profile and one home air conditioner that
// keep their property values, answer Get, SetC, SetI and INF_REQ, and announce changes by INF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CaoProv.EchonetLite;
using CaoProv.EchonetLite.Protocol;

namespace EchonetDevice
{
    /// <summary>
    /// Binds its own address and the ECHONET Lite multicast group on that address. On Linux a
    /// socket bound to one address gets no multicast, so replies and announcements go by unicast
    /// to the nodes that have sent a request.
    /// </summary>
    public class DeviceNode : IDisposable
    {
        public const uint NODE_PROFILE = 0x0EF001;
        public const uint AIR_CONDITIONER = 0x013001;
        private const byte PROPERTY_ANNOUNCE_MAP = 0x9D;
        private const byte PROPERTY_SET_MAP = 0x9E;
        private static readonly byte[] MAKER_CODE = { 0xFF, 0xFF, 0xFF };
        private static readonly IPAddress MULTICAST_ADDRESS = IPAddress.Parse("224.0.23.0");

        private readonly object _syncRoot = new object();
        private readonly Dictionary<uint, Dictionary<byte, byte[]>> _objects = new Dictionary<uint, Dictionary<byte, byte[]>>();
        private readonly HashSet<IPAddress> _requesters = new HashSet<IPAddress>();
        private readonly UdpClient _unicast;
        private readonly UdpClient _multicast;

        public DeviceNode(IPAddress address)
        {
            // The identification number ends with the address's last byte, so two nodes differ.
            var id = new byte[17];
            id[0] = 0xFE;
            Array.Copy(MAKER_CODE, 0, id, 1, MAKER_CODE.Length);
            id[16] = address.GetAddressBytes().Last();

            _objects[NODE_PROFILE] = new Dictionary<byte, byte[]>
            {
                { 0x80, new byte[] { 0x30 } },
                { 0x82, new byte[] { 0x01, 0x0D, 0x01, 0x00 } },
                { 0x83, id },
                { 0x9D, new byte[] { 0x02, 0x80, 0xD5 } },
                { 0x9E, new byte[] { 0x00 } },
                { 0x9F, new byte[] { 0x0B, 0x80, 0x82, 0x83, 0x9D, 0x9E, 0x9F, 0xD3, 0xD4, 0xD5, 0xD6, 0xD7 } },
                { 0xD3, new byte[] { 0x00, 0x00, 0x01 } },
                { 0xD4, new byte[] { 0x00, 0x02 } },
                { 0xD5, new byte[] { 0x01, 0x01, 0x30, 0x01 } },
                { 0xD6, new byte[] { 0x01, 0x01, 0x30, 0x01 } },
                { 0xD7, new byte[] { 0x01, 0x01, 0x30 } },
            };
            _objects[AIR_CONDITIONER] = new Dictionary<byte, byte[]>
            {
                { 0x80, new byte[] { 0x31 } },
                { 0x81, new byte[] { 0x00 } },
                { 0x8A, MAKER_CODE },
                { 0x9D, new byte[] { 0x03, 0x80, 0x81, 0xB0 } },
                { 0x9E, new byte[] { 0x04, 0x80, 0x81, 0xB0, 0xB3 } },
                { 0x9F, new byte[] { 0x09, 0x80, 0x81, 0x8A, 0x9D, 0x9E, 0x9F, 0xB0, 0xB3, 0xBB } },
                { 0xB0, new byte[] { 0x41 } },
                { 0xB3, new byte[] { 25 } },
                { 0xBB, new byte[] { 22 } },
            };

            _unicast = new UdpClient(new IPEndPoint(address, EchonetUDPClient.ECHONET_PORT));
            _multicast = new UdpClient();
            _multicast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _multicast.Client.Bind(new IPEndPoint(MULTICAST_ADDRESS, EchonetUDPClient.ECHONET_PORT));
            _multicast.JoinMulticastGroup(MULTICAST_ADDRESS, address);
            foreach (var client in new[] { _unicast, _multicast })
            {
                var receiver = client;
                new Thread(() => ReceiveLoop(receiver)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// The value an object holds now, or null.
        /// </summary>
        public byte[] GetValue(uint objectCode, byte propertyCode)
        {
            lock (_syncRoot)
            {
                byte[] value;
                return _objects[objectCode].TryGetValue(propertyCode, out value) ? value : null;
            }
        }

        public void Dispose()
        {
            _unicast.Close();
            _multicast.Close();
        }

        private void ReceiveLoop(UdpClient client)
        {
            try
            {
                while (true)
                {
                    IPEndPoint remote = null;
                    var datagram = client.Receive(ref remote);
                    try
                    {
                        var packet = new EchonetPacket(datagram);
                        Console.WriteLine("{0} {1}", remote.Address, packet);
                        Handle(remote.Address, packet);
                    }
                    catch (FormatException)
                    {
                        Console.WriteLine("{0} bad frame {1}", remote.Address, BitConverter.ToString(datagram));
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Handle(IPAddress from, EchonetPacket request)
        {
            lock (_syncRoot)
            {
                _requesters.Add(from);
                Dictionary<byte, byte[]> values;
                // An object code with instance 0, which ECHONET Lite uses to address every
                // instance of a class, matches no key here, so such a request gets no answer.
                if (!_objects.TryGetValue(request.DEOJ, out values))
                {
                    return;
                }
                switch (request.ESV)
                {
                    case ServiceCode.Get:
                        Send(from, Read(request, values, ServiceCode.Get_Res, ServiceCode.Get_SNA));
                        break;
                    case ServiceCode.INF_REQ:
                        Send(from, Read(request, values, ServiceCode.INF, ServiceCode.INF_SNA));
                        break;
                    case ServiceCode.SetC:
                    // A rejected SetI gets no reply here, whereas ECHONET Lite answers it with
                    // SetI_SNA.
                    case ServiceCode.SetI:
                        Write(from, request, values);
                        break;
                }
            }
        }

        /// <summary>
        /// Answers with every requested value; one that the object doesn't hold turns the answer
        /// into the SNA code, with that property left empty.
        /// </summary>
        private static EchonetPacket Read(EchonetPacket request, Dictionary<byte, byte[]> values, ServiceCode ok, ServiceCode sna)
        {
            var response = Reply(request, ok);
            foreach (var data in request.Data)
            {
                byte[] value;
                if (!values.TryGetValue(data.EPC, out value))
                {
                    response.ESV = sna;
                }
                response.AddEchonetData(new EchonetData(data.EPC, value));
            }
            return response;
        }

        /// <summary>
        /// Stores the values when all are in the Set property map; SetC is answered either way.
        /// A stored change of a property in the announcement map is sent to every requester.
        /// </summary>
        private void Write(IPAddress from, EchonetPacket request, Dictionary<byte, byte[]> values)
        {
            var settable = EchonetUtil.EchoToProperties(values[PROPERTY_SET_MAP]);
            var announcing = EchonetUtil.EchoToProperties(values[PROPERTY_ANNOUNCE_MAP]);
            // Acceptance is all or nothing here: one property outside the Set map rejects every
            // property, stores none and echoes each with its data, whereas in an ECHONET Lite SNA
            // answer only the rejected properties carry data and the accepted ones come back
            // empty.
            bool accepted = request.Data.All(x => settable.Contains(x.EPC));
            var response = Reply(request, accepted ? ServiceCode.Set_Res : ServiceCode.SetC_SNA);
            var announced = new EchonetPacket { SEOJ = request.DEOJ, DEOJ = NODE_PROFILE, ESV = ServiceCode.INF };
            foreach (var data in request.Data)
            {
                response.AddEchonetData(new EchonetData(data.EPC, accepted ? null : data.EDT));
                if (accepted)
                {
                    bool changed = !values[data.EPC].SequenceEqual(data.EDT);
                    values[data.EPC] = data.EDT;
                    if (changed && announcing.Contains(data.EPC))
                    {
                        announced.AddEchonetData(data);
                    }
                }
            }
            if (request.ESV == ServiceCode.SetC)
            {
                Send(from, response);
            }
            if (announced.OPC > 0)
            {
                foreach (var requester in _requesters)
                {
                    Send(requester, announced);
                }
            }
        }

        private static EchonetPacket Reply(EchonetPacket request, ServiceCode esv)
        {
            return new EchonetPacket { TID = request.TID, SEOJ = request.DEOJ, DEOJ = request.SEOJ, ESV = esv };
        }

        private void Send(IPAddress to, EchonetPacket packet)
        {
            var datagram = packet.ToDatagram();
            _unicast.Send(datagram, datagram.Length, new IPEndPoint(to, EchonetUDPClient.ECHONET_PORT));
        }
    }
}
