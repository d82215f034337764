/*
 * Carries the sender address and packet of a received INF or INFC notification to
 * NotifyInformation subscribers, taking both from the receive event.
 */
using System;
using System.Net;

namespace CaoProv.EchonetLite.Protocol
{
    class NotifyInformationEventArgs : EventArgs
    {
        public IPAddress Address { get; private set; }
        public EchonetPacket Packet { get; private set; }

        public NotifyInformationEventArgs(PacketReceivedEventArgs e)
        {
            Address = e.Address;
            Packet = e.Packet;
        }
    }
}
