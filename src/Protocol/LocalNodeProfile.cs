/*
 * Acts as this host's node profile object. At construction it derives a 17-byte identification
 * number from the maker code and the bound interface's physical address, subscribes to the shared
 * client, creates the LocalController, and multicasts its instance list once. Afterwards it
 * answers Get from a fixed table plus that identification number, answers INF_REQ for the instance
 * list by multicast, and rejects every Set. Packets for any other destination object are ignored,
 * which lets it share the client with LocalController.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace CaoProv.EchonetLite.Protocol
{
    class LocalNodeProfile
    {
        public const uint OBJECT_CODE = 0x0EF001;
        /// <summary>
        /// Shared with LocalController, which returns these same bytes for its own 0x8A code; they
        /// are also copied into bytes 1 to 3 of the identification number.
        /// </summary>
        public static readonly byte[] MAKER_CODE = { 0x00, 0x01, 0x2B };
        /// <summary>
        /// A count of 1 followed by one three-byte object code, which equals
        /// LocalController.OBJECT_CODE.
        /// </summary>
        private static readonly byte[] INSTANCE_LIST = new byte[] { 0x01, 0x05, 0xFF, 0x01 };
        private readonly EchonetUDPClient _client;

        /// <summary>
        /// Byte 0 is fixed, bytes 1 to 3 hold the maker code, and the physical address is
        /// right-aligned at the end, so a 6-byte address fills bytes 11 to 16 and leaves bytes 4 to
        /// 10 zero. If no address is found, or anything throws, every byte after the maker code
        /// stays zero.
        /// </summary>
        private byte[] CreateIdentifierNumber(IPEndPoint ep)
        {
            var id = new byte[17];
            id[0] = 0xFE; // based on FC003-S-1.11ver3.21(phase2) page 22
            Array.Copy(MAKER_CODE, 0, id, 1, MAKER_CODE.Length);

            try
            {
                var ifs = NetworkInterface.GetAllNetworkInterfaces();
                // A null endpoint or an empty interface list returns only the prefix.
                if (ep == null || ifs == null || ifs.Length == 0)
                {
                    return id;
                }
                byte[] physAddress = null;

                // A wildcard binding has no address to match, so the first interface listed
                // supplies the physical address.
                if (ep.Address.Equals(IPAddress.Any) || ep.Address.Equals(IPAddress.IPv6Any))
                {
                    physAddress = ifs[0].GetPhysicalAddress().GetAddressBytes();
                }
                else
                {
                    // Otherwise the interface whose unicast addresses include the bound address is
                    // used; with no match, the tail stays zero.
                    foreach (var network in ifs)
                    {
                        if (network.GetIPProperties().UnicastAddresses.Select(x => x.Address).Contains(ep.Address))
                        {
                            physAddress = network.GetPhysicalAddress().GetAddressBytes();
                            break;
                        }
                    }
                }
                if (physAddress != null)
                {
                    Array.Copy(physAddress, 0, id, id.Length - physAddress.Length, physAddress.Length);
                }
            }
            catch 
            { 
            }
           
            return id;
        }

        /// <summary>
        /// Replaced in the constructor; the initializer only holds until then.
        /// </summary>
        private byte[] _identifierNumber = new byte[17];

        public LocalNodeProfile(EchonetUDPClient client)
        {
            _client = client;
            _client.PacketReceived += new PacketReceivedEventHandler(Client_PacketReceived);

            // A local endpoint that is not an IPEndPoint becomes null and yields only the prefix.
            _identifierNumber = CreateIdentifierNumber(_client.LocalEndPoint as IPEndPoint);

            // Created after this handler is attached. It subscribes its own handler and is kept
            // alive by the client's event.
            new LocalController(_client);

            // The startup announcement uses TID 0 and is multicast; a send failure is swallowed so
            // construction still completes.
            try
            {
                var inf = new EchonetPacket
                {
                    TID = 0,
                    DEOJ = OBJECT_CODE,
                    SEOJ = OBJECT_CODE,
                    ESV = ServiceCode.INF
                };
                inf.AddEchonetData(new EchonetData(0xD5, INSTANCE_LIST));
                _client.SendMulticast(inf);
            }
            catch
            { 
            }
        }

        private void Client_PacketReceived(object sender, PacketReceivedEventArgs e)
        {
            if (e.Packet.DEOJ != OBJECT_CODE)
            {
                return;
            }

            if (e.Packet.ESV == ServiceCode.Get)
            {
                var res = new EchonetPacket
                {
                    TID = e.Packet.TID,
                    SEOJ = e.Packet.DEOJ,
                    DEOJ = e.Packet.SEOJ,
                    ESV = ServiceCode.Get_Res
                };
                try
                {
                    // As in LocalController, one unsupported code turns the whole reply into
                    // Get_SNA without data.
                    foreach (var data in e.Packet.Data)
                    {
                        byte[] value = null;
                        switch (data.EPC)
                        {
                            case 0x80:
                                value = new byte[] { 0x30 };
                                break;
                            case 0x82:
                                value = new byte[] { 0x01, 0x0D, 0x01, 0x00 };
                                break;
                            case 0x83:
                                value = _identifierNumber;
                                break;
                            case 0xD3:
                                value = new byte[] { 0x00, 0x00, 0x01 };
                                break;
                            case 0xD4:
                                // The class count includes the node profile class itself.
                                value = new byte[] { 0x00, 0x02 };
                                break;
                            case 0xD5:
                            // Both codes return the same shared array.
                            case 0xD6:
                                value = INSTANCE_LIST;
                                break;
                            case 0xD7:
                                // A count of 1 followed by the first two bytes of the single code
                                // in INSTANCE_LIST.
                                value = new byte[] { 0x01, 0x05, 0xFF };
                                break;
                            default:
                                throw new NotSupportedException();
                        }
                        res.AddEchonetData(new EchonetData(data.EPC, value));
                    }
                }
                catch (NotSupportedException)
                {
                    res = new EchonetPacket
                    {
                        TID = e.Packet.TID,
                        SEOJ = e.Packet.DEOJ,
                        DEOJ = e.Packet.SEOJ,
                        ESV = ServiceCode.Get_SNA
                    };
                }
                catch (Exception ex)
                {
                    ORiN2.ManagedCaoProvBase.Logger.GetLogger("CAO").LogEvent(ORiN2.ManagedCaoProvBase.LogLevel.Error, Marshal.GetHRForException(ex), "[CaoProv.ECHONETLite] Node profile response create error.\n{0}", ex);
                    res = new EchonetPacket
                    {
                        TID = e.Packet.TID,
                        SEOJ = e.Packet.DEOJ,
                        DEOJ = e.Packet.SEOJ,
                        ESV = ServiceCode.Get_SNA
                    };
                }
                _client.Send(e.Address, res);
            }
            else if (e.Packet.ESV == ServiceCode.INF_REQ)
            {
                // Only 0xD5 is answered, by multicasting INSTANCE_LIST as an INF. Any other code
                // is logged and answered to the requester alone with an INF_SNA that carries no
                // data.
                foreach (var data in e.Packet.Data)
                {
                    try
                    {
                        byte[] value = null;
                        if (data.EPC == 0xD5)
                        {
                            value = INSTANCE_LIST;
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }

                        var inf = new EchonetPacket
                        {
                            TID = e.Packet.TID,
                            SEOJ = e.Packet.DEOJ,
                            DEOJ = e.Packet.SEOJ,
                            ESV = ServiceCode.INF
                        };
                        inf.AddEchonetData(new EchonetData(data.EPC, value));
                        _client.SendMulticast(inf);
                    }
                    catch (Exception ex)
                    {
                        ORiN2.ManagedCaoProvBase.Logger.GetLogger("CAO").LogEvent(ORiN2.ManagedCaoProvBase.LogLevel.Error, Marshal.GetHRForException(ex), "[CaoProv.ECHONETLite] Node profile create notify error.\n{0}", ex);
                        var res = new EchonetPacket
                        {
                            TID = e.Packet.TID,
                            SEOJ = e.Packet.DEOJ,
                            DEOJ = e.Packet.SEOJ,
                            ESV = ServiceCode.INF_SNA
                        };
                        res.AddEchonetData(new EchonetData(data.EPC, null));
                        _client.Send(e.Address, res);
                    }
                }
            }
            else if (e.Packet.ESV == ServiceCode.SetC || e.Packet.ESV == ServiceCode.SetI)
            {
                // No properties are writable here, so every SetC gets SetC_SNA, and every SetI
                // SetI_SNA, that echoes each requested code with no data.
                var res = new EchonetPacket
                {
                    TID = e.Packet.TID,
                    SEOJ = e.Packet.DEOJ,
                    DEOJ = e.Packet.SEOJ,
                    ESV = e.Packet.ESV == ServiceCode.SetI ? ServiceCode.SetI_SNA : ServiceCode.SetC_SNA // return error for all property
                };
                foreach (var data in e.Packet.Data)
                {
                    res.AddEchonetData(new EchonetData(data.EPC, null));
                }
                _client.Send(e.Address, res);
            }
        }
    }
}
