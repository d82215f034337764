/*
 * Carries one parsed ECHONET Lite frame and the IP address it came from; both are set in the
 * constructor and are read-only afterwards.
 */
using System;
using System.Net;

namespace CaoProv.EchonetLite.Protocol
{
    /// <summary>
    /// 受信したECHONETパケットの情報
    /// </summary>
    class PacketReceivedEventArgs : EventArgs
    {
        public IPAddress Address { get; private set; }
        public EchonetPacket Packet { get; private set; }

        public PacketReceivedEventArgs(IPAddress address, EchonetPacket packet)
        {
            Address = address;
            Packet = packet;
        }
    }
}
