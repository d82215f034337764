/*
 * Answers requests addressed to this host's controller object over the shared client and ignores
 * packets for any other destination. Get is answered from a fixed table, where the stored location
 * is the only changing entry. INF_REQ multicasts a notification for the one supported code, and
 * SetC or SetI may replace the location. Replies reuse the request's TID and swap the source and
 * destination objects, and any unsupported code turns a Get or Set reply into its SNA form with no
 * data.
 */
using System;
using System.Runtime.InteropServices;
using CaoProv.EchonetLite.Setting;

namespace CaoProv.EchonetLite.Protocol
{
    class LocalController
    {
        public const uint OBJECT_CODE = 0x05FF01;
        private readonly EchonetUDPClient _client;
        /// <summary>
        /// Starts as a single zero byte and is replaced by whatever EDT a Set supplies, of any
        /// length.
        /// </summary>
        private byte[] _location = new byte[] { 0 };

        /// <summary>
        /// Subscribing here is what keeps this instance alive, since its creator keeps no reference
        /// to it.
        /// </summary>
        public LocalController(EchonetUDPClient client)
        {
            _client = client;
            _client.PacketReceived += new PacketReceivedEventHandler(Client_PacketReceived);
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
                    // One unsupported code aborts the loop, and the catch discards the items
                    // already added, so the reply is all or nothing. A null data list also ends in
                    // Get_SNA, through the general catch.
                    foreach (var data in e.Packet.Data)
                    {
                        byte[] value = null;
                        switch (data.EPC)
                        {
                            case 0x80:
                                value = new byte[] { 0x30 };
                                break;
                            case 0x81:
                                value = _location;
                                break;
                            case 0x82:
                                value = new byte[] { 0x00, 0x00, 0x4E, 0x00 };
                                break;
                            case 0x88:
                                value = new byte[] { 0x42 };
                                break;
                            case 0x8A:
                                value = LocalNodeProfile.MAKER_CODE;
                                break;
                            case 0x9D:
                                // Uses the same count-then-codes layout; its single code, 0x80, is
                                // the only one the INF_REQ branch below answers.
                                value = new byte[] { 0x01, 0x80 };
                                break;
                            case 0x9E:
                                // Its single code, 0x81, is the only one the Set branch accepts.
                                value = new byte[] { 0x01, 0x81 };
                                break;
                            case 0x9F:
                                // The first byte, 8, counts the codes that follow, and those eight
                                // codes are exactly the cases of this switch.
                                value = new byte[] { 0x08, 0x80, 0x81, 0x82, 0x88, 0x8A, 0x9D, 0x9E, 0x9F };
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
                // Sent only to the requester's address.
                _client.Send(e.Address, res);
            }
            else if (e.Packet.ESV == ServiceCode.INF_REQ)
            {
                // Each item is handled on its own: a supported one is multicast as its own INF,
                // and a failure sends INF_SNA only to the requester, so one request can produce
                // both.
                foreach (var data in e.Packet.Data)
                {
                    try
                    {
                        byte[] value = null;
                        if (data.EPC == 0x80)
                        {
                            value = new byte[] { 0x30 };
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
                        // Unsupported codes also land here and are logged as errors before the
                        // INF_SNA, which echoes the code with no data.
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
                var res = new EchonetPacket
                {
                    TID = e.Packet.TID,
                    SEOJ = e.Packet.DEOJ,
                    DEOJ = e.Packet.SEOJ,
                    ESV = ServiceCode.Set_Res
                };
                try
                {
                    // Starts from the current value, so a request with no items leaves the
                    // location unchanged; if 0x81 appears twice, the last value wins.
                    byte[] location = _location;
                    foreach (var data in e.Packet.Data)
                    {
                        if ( data.EPC == 0x81)
                        {
                            location = data.EDT;
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }
                        res.AddEchonetData(new EchonetData(data.EPC, null));
                    }
                    // The location changes only once every property in the request is accepted.
                    _location = location;
                }
                catch (NotSupportedException)
                {
                    // Rebuilt without the echoed items. The SNA code follows the request: SetI
                    // gets SetI_SNA and SetC gets SetC_SNA.
                    res = new EchonetPacket
                    {
                        TID = e.Packet.TID,
                        SEOJ = e.Packet.DEOJ,
                        DEOJ = e.Packet.SEOJ,
                        ESV = e.Packet.ESV == ServiceCode.SetI ? ServiceCode.SetI_SNA : ServiceCode.SetC_SNA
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
                        ESV = e.Packet.ESV == ServiceCode.SetI ? ServiceCode.SetI_SNA : ServiceCode.SetC_SNA
                    };
                }
                // SetI expects a reply only when it fails, so SetC always sends one and SetI only
                // its SNA.
                if (e.Packet.ESV == ServiceCode.SetC || res.ESV != ServiceCode.Set_Res)
                {
                    _client.Send(e.Address, res);
                }
            }
        }
    }
}
