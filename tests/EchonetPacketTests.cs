/*
 * Round-trip and rejection tests for EchonetPacket. A single Get_Res datagram is parsed field by
 * field and must serialize back to the same bytes. Three altered copies of it, with a changed
 * header byte, a cut-off property and an extra byte, must each be rejected with FormatException.
 */
using System;
using CaoProv.EchonetLite.Protocol;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    public class EchonetPacketTests
    {
        // Get_Res, TID 0x1234, from 0x013001 to 0x05FF01: 0x80 = 0x30 and 0x9E with no data.
        private static readonly byte[] DATAGRAM =
        {
            0x10, 0x81, 0x12, 0x34, 0x01, 0x30, 0x01, 0x05, 0xFF, 0x01, 0x72, 0x02, 0x80, 0x01, 0x30, 0x9E, 0x00
        };

        [Fact]
        public void DatagramReadsAndWritesBackTheSame()
        {
            // The layout is 2 header bytes, 2 TID bytes, 3 SEOJ bytes, 3 DEOJ bytes, then ESV
            // (0x72), OPC (2), and for each property its EPC, a count byte and that many data
            // bytes: 0x80, 1, 0x30, then 0x9E, 0.
            var packet = new EchonetPacket(DATAGRAM);

            Assert.Equal(0x1234, packet.TID);
            Assert.Equal(0x013001u, packet.SEOJ);
            Assert.Equal(0x05FF01u, packet.DEOJ);
            Assert.Equal(ServiceCode.Get_Res, packet.ESV);
            Assert.Equal(2, packet.OPC);
            Assert.Equal(0x9E, packet.Data[1].EPC);
            Assert.Equal(new byte[] { 0x30 }, packet.Data[0].EDT);
            // Exact equality with the input shows that ToDatagram emits properties in parsed order
            // and writes the empty second property as a zero count.
            Assert.Equal(DATAGRAM, packet.ToDatagram());
        }

        [Fact]
        public void BadHeaderShortFieldAndTrailingByteAreRefused()
        {
            var badHeader = (byte[])DATAGRAM.Clone();
            // Only the second header byte changes; everything after the header is still well
            // formed.
            badHeader[1] = 0x82;
            Assert.Throws<FormatException>(() => new EchonetPacket(badHeader));

            // Dropping the last 3 of 17 bytes leaves 14, ending on the first property's count of 1
            // with no data byte after it and the second property missing.
            var shortField = new byte[DATAGRAM.Length - 3];
            Array.Copy(DATAGRAM, shortField, shortField.Length);
            Assert.Throws<FormatException>(() => new EchonetPacket(shortField));

            // The extra zero byte after the last property must also be refused, so the parser
            // requires the datagram to end exactly where the declared properties end.
            var trailing = new byte[DATAGRAM.Length + 1];
            Array.Copy(DATAGRAM, trailing, DATAGRAM.Length);
            Assert.Throws<FormatException>(() => new EchonetPacket(trailing));
        }
    }
}
