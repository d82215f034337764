/*
 * Tests for the EchonetUtil conversions between byte arrays and .NET values: big-endian integers
 * with an optional decimal digit, booleans that use configurable true and false bytes, object
 * codes, zero-terminated strings, dates, times, elapsed times, property maps and instance lists.
 * The tests also cover hex and decimal string parsing. Each test pairs good inputs with the
 * exception type that bad input must raise.
 */
using System;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    public class EchonetUtilTests
    {
        [Fact]
        public void IntegersConvertBigEndianWithAndWithoutDigit()
        {
            // Bytes are big-endian, so 0x01, 0x02 becomes 0x0102 = 258.
            Assert.Equal((ushort)258, EchonetUtil.EchoToInteger<ushort>(new byte[] { 0x01, 0x02 }));
            // With a signed type, 0xFE reads as two's complement -2.
            Assert.Equal((sbyte)-2, EchonetUtil.EchoToInteger<sbyte>(new byte[] { 0xFE }));
            // A digit of 1 divides the raw 258 by 10, giving the double 25.8. The next line shows
            // that a digit of 0 keeps the plain integer type.
            Assert.Equal(25.8, EchonetUtil.EchoToInteger<ushort>(new byte[] { 0x01, 0x02 }, 1));
            Assert.Equal((ushort)258, EchonetUtil.EchoToInteger<ushort>(new byte[] { 0x01, 0x02 }, 0));

            // Encoding -2 as short gives its two's complement 0xFFFE, high byte first.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, EchonetUtil.IntegerToEcho<short>(-2, null));
            // The digit scales the other way when encoding: 12.3 times 10 is 123 = 0x007B.
            Assert.Equal(new byte[] { 0x00, 0x7B }, EchonetUtil.IntegerToEcho<ushort>(12.3, 1));
            // A decimal string is accepted as input and parsed: "27" becomes 0x1B.
            Assert.Equal(new byte[] { 0x1B }, EchonetUtil.IntegerToEcho<byte>("27", null));
            // 256 does not fit in a byte, so encoding overflows instead of wrapping.
            Assert.Throws<OverflowException>(() => EchonetUtil.IntegerToEcho<byte>(256, null));
            // Three bytes cannot make one ushort (2 bytes) or a whole number of them, so the
            // length is refused.
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToInteger<ushort>(new byte[] { 0x01, 0x02, 0x03 }));
        }

        [Fact]
        public void IntegerArraysConvertElementByElement()
        {
            // Four bytes for a 2-byte type decode as an array of two elements, each big-endian.
            Assert.Equal(new ushort[] { 1, 2 }, EchonetUtil.EchoToInteger<ushort>(new byte[] { 0, 1, 0, 2 }));
            // The digit is applied to each element, so raw 1 and 2 become 0.1 and 0.2.
            Assert.Equal(new[] { 0.1, 0.2 }, EchonetUtil.EchoToInteger<ushort>(new byte[] { 0, 1, 0, 2 }, 1));
            // An object[] input is encoded element by element and concatenated in order.
            Assert.Equal(new byte[] { 0, 1, 0, 2 }, EchonetUtil.IntegerToEcho<ushort>(new object[] { 1, 2 }, null));
            // An int[] passed to IntegerArrayToEcho is refused with ArgumentException, where the
            // object[] above is accepted.
            Assert.Throws<ArgumentException>(() => EchonetUtil.IntegerArrayToEcho<ushort>(new[] { 1, 2 }, null));
        }

        [Fact]
        public void BooleanUsesItsTrueAndFalseBytes()
        {
            // The result is true when the byte equals the second argument and false when it equals
            // the third.
            Assert.Equal(true, EchonetUtil.EchoToBoolean(new byte[] { 0x30 }, 0x30, 0x31));
            Assert.Equal(false, EchonetUtil.EchoToBoolean(new byte[] { 0x31 }, 0x30, 0x31));
            // A byte that matches neither the true nor the false value is a FormatException rather
            // than false.
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToBoolean(new byte[] { 0x32 }, 0x30, 0x31));
            // Both bytes must be given. A null false byte is refused as an argument error, even
            // though the input matches the true byte.
            Assert.Throws<ArgumentException>(() => EchonetUtil.EchoToBoolean(new byte[] { 0x30 }, 0x30, null));

            // The string "true" is accepted as well as a bool and maps to the true byte 0x41.
            Assert.Equal(new byte[] { 0x41 }, EchonetUtil.BooleanToEcho("true", 0x41, 0x42));
            Assert.Equal(new byte[] { 0x42 }, EchonetUtil.BooleanToEcho(false, 0x41, 0x42));
            // A missing true byte is refused the same way when encoding.
            Assert.Throws<ArgumentException>(() => EchonetUtil.BooleanToEcho(true, null, 0x42));
        }

        [Fact]
        public void ObjectCodeAndStringConvertBothWays()
        {
            // Three bytes form the object code big-endian: 0x01, 0x30, 0x01 becomes 0x013001.
            Assert.Equal(0x013001u, EchonetUtil.EchoToObjectCode(new byte[] { 0x01, 0x30, 0x01 }));
            Assert.Equal(new byte[] { 0x01, 0x30, 0x01 }, EchonetUtil.ObjectCodeToEcho(0x013001u));
            // Without the u suffix, 0x013001 is an int rather than a uint, and that type is
            // refused.
            Assert.Throws<ArgumentException>(() => EchonetUtil.ObjectCodeToEcho(0x013001));
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToObjectCode(new byte[] { 0x01, 0x30 }));

            // Decoding stops at the first 0x00, so the 0x43 after it is dropped.
            Assert.Equal("AB", EchonetUtil.EchoToString(new byte[] { 0x41, 0x42, 0x00, 0x43 }));
            Assert.Equal(new byte[] { 0x41, 0x42 }, EchonetUtil.StringToEcho("AB"));
        }

        [Fact]
        public void DateTimeAndElapsedTimeConvert()
        {
            // The year takes two big-endian bytes (0x07E8 = 2024), followed by one byte each for
            // month and day.
            Assert.Equal(new DateTime(2024, 12, 14), EchonetUtil.EchoToDate(new byte[] { 0x07, 0xE8, 12, 14 }));
            // A date string and a DateTime encode the same way; the next lines show that a plain
            // integer is refused and a three-byte input cannot be decoded.
            Assert.Equal(new byte[] { 0x07, 0xE8, 12, 14 }, EchonetUtil.DateToEcho("2024-12-14"));
            Assert.Equal(new byte[] { 0x07, 0xE8, 12, 14 }, EchonetUtil.DateToEcho(new DateTime(2024, 12, 14)));
            Assert.Throws<ArgumentException>(() => EchonetUtil.DateToEcho(20241214));
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToDate(new byte[] { 0x07, 0xE8, 12 }));

            // Hour and minute bytes are formatted with two digits each, so 9 and 5 become "09:05".
            Assert.Equal("09:05", EchonetUtil.EchoToTime(new byte[] { 9, 5 }));
            // Parsing accepts a one-digit hour.
            Assert.Equal(new byte[] { 9, 5 }, EchonetUtil.TimeToEcho("9:05"));
            // Hour 24 is out of range, "9" has no minute part, and a number in place of a string
            // is an argument error.
            Assert.Throws<FormatException>(() => EchonetUtil.TimeToEcho("24:00"));
            Assert.Throws<FormatException>(() => EchonetUtil.TimeToEcho("9"));
            Assert.Throws<ArgumentException>(() => EchonetUtil.TimeToEcho(905));

            // The first byte selects the unit letter (0x42 gives "m", 0x44 gives "D") and the next
            // four bytes are a big-endian count, so 0, 0, 1, 2 gives 258. A unit byte of 0x45 is
            // refused.
            Assert.Equal("10m", EchonetUtil.EchoToElapsedTime(new byte[] { 0x42, 0, 0, 0, 10 }));
            Assert.Equal("258D", EchonetUtil.EchoToElapsedTime(new byte[] { 0x44, 0, 0, 1, 2 }));
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToElapsedTime(new byte[] { 0x45, 0, 0, 0, 10 }));
        }

        [Fact]
        public void PropertyMapsReadInListAndBitmapForm()
        {
            // With a leading count of 3, the three bytes after it are read as the property codes
            // themselves.
            Assert.Equal(new byte[] { 0x80, 0x81, 0x9F }, EchonetUtil.EchoToProperties(new byte[] { 3, 0x80, 0x81, 0x9F }));

            // Byte k after the count, bit b, stands for 0x80 + b * 0x10 + k.
            var bitmap = new byte[17];
            // A count of 0x11 selects the bitmap form. Byte k=0 has bits 0 and 7 set, giving 0x80
            // and 0x80 + 0x70 = 0xF0. Byte k=15 has bit 1 set, giving 0x80 + 0x10 + 15 = 0x9F. The
            // result comes out in ascending order.
            bitmap[0] = 0x11;
            bitmap[1] = 0x81;
            bitmap[16] = 0x02;
            Assert.Equal(new byte[] { 0x80, 0x9F, 0xF0 }, EchonetUtil.EchoToProperties(bitmap));
            // In bitmap form, a single map byte after the count yields an empty result rather than
            // an exception.
            Assert.Empty(EchonetUtil.EchoToProperties(new byte[] { 0x11, 0x01 }));
        }

        [Fact]
        public void InstanceListReadsCountedObjectCodes()
        {
            // A count byte is followed by that many 3-byte object codes.
            Assert.Equal(new[] { 0x013001u, 0x0EF001u }, EchonetUtil.EchoToInstanceList(new byte[] { 2, 0x01, 0x30, 0x01, 0x0E, 0xF0, 0x01 }));
            // The length must be exactly 1 + 3 × count: one extra byte, a cut-off code and an
            // empty array are all refused.
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToInstanceList(new byte[] { 1, 0x01, 0x30, 0x01, 0x00 }));
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToInstanceList(new byte[] { 1, 0x01, 0x30 }));
            Assert.Throws<FormatException>(() => EchonetUtil.EchoToInstanceList(new byte[0]));
        }

        [Fact]
        public void StringsParseAsHexOrDecimal()
        {
            // A "0x" prefix means hex, and fewer digits than the type holds are accepted. Without
            // the prefix the text is read as decimal, so "304" equals 0x0130.
            Assert.Equal((ushort)0x0130, EchonetUtil.StringToInteger<ushort>("0x0130"));
            Assert.Equal((ushort)0x0001, EchonetUtil.StringToInteger<ushort>("0x01"));
            Assert.Equal((ushort)304, EchonetUtil.StringToInteger<ushort>("304"));
            Assert.Equal(0x013001u, EchonetUtil.StringToObjectCode("0x013001"));
            Assert.Equal(new byte[] { 0xFE, 0x01 }, EchonetUtil.StringToByteArray("FE01"));

            // Hex text is refused when it holds more bytes than the type (three for a ushort) or
            // an odd number of digits. An object code is limited to three bytes, and a plain byte
            // string must also have an even digit count.
            Assert.Throws<FormatException>(() => EchonetUtil.StringToInteger<ushort>("0x012345"));
            Assert.Throws<FormatException>(() => EchonetUtil.StringToInteger<ushort>("0x130"));
            Assert.Throws<FormatException>(() => EchonetUtil.StringToObjectCode("0x01000000"));
            Assert.Throws<FormatException>(() => EchonetUtil.StringToByteArray("FE0"));
        }
    }
}
