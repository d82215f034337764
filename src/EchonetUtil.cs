/*
 * Converts ECHONET Lite property bytes to .NET values and back. The Echo* decoders read integers
 * as big-endian: they reverse the bytes before Buffer.BlockCopy copies them into a T array on a
 * little-endian host. The *ToEcho encoders reverse that path. EchoToInteger and IntegerToEcho
 * choose the single or array form from the data length or from an object[] argument. The String*
 * methods read configuration text such as "0x0EF0", which IntegerToCodeString writes. No state is
 * kept; bad lengths or values throw FormatException, and wrong argument types throw
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CaoProv.EchonetLite
{
    public static class EchonetUtil
    {
        /// <summary>
        /// Exactly one T-sized value returns a boxed T or double. Any other multiple of the size
        /// returns an array, so 6 bytes as UInt16 give three values and empty data gives an empty
        /// array.
        /// </summary>
        public static Object EchoToInteger<T>(Byte[] data, Int32? digit = null)
        {
            int T_LEN = Marshal.SizeOf(typeof(T));
            if (data.Length % T_LEN != 0) { throw new FormatException(); }

            if (data.Length == T_LEN)
            {
                return EchoToIntegerSingle<T>(data, digit);
            }
            else
            {
                return EchoToIntegerArray<T>(data, digit);
            }
        }

        /// <summary>
        /// Reverses the bytes into host order and boxes the copied value. A digit above zero scales
        /// the value down: UInt32 bytes 00 00 30 39 are 12345, and digit 3 turns that into 12.345.
        /// A null or zero digit keeps the integer.
        /// </summary>
        public static object EchoToIntegerSingle<T>(byte[] data, int? digit = null)
        {
            int T_LEN = Marshal.SizeOf(typeof(T));
            if (data.Length != T_LEN) { throw new FormatException(); }
            data = data.Reverse().ToArray();
            var tmp = new T[1];
            Buffer.BlockCopy(data, 0, tmp, 0, T_LEN);
            Object ret = tmp[0];
            if (digit > 0)
            {
                return Convert.ToDouble(ret) / Math.Pow(10, digit.Value);
            }
            else
            {
                return ret;
            }
        }

        /// <summary>
        /// A count byte comes first, then that many 3-byte big-endian codes, each zero-extended to
        /// UInt32, so 01 01 30 01 gives 0x013001. Empty input, a partial entry, or bytes left after
        /// count entries all throw. Data that ends on an entry boundary before count is reached
        /// stops early without error.
        /// </summary>
        public static UInt32[] EchoToInstanceList(Byte[] data)
        {
            List<UInt32> ret = new List<UInt32>();
            using (MemoryStream ms = new MemoryStream(data))
            {
                int count = ms.ReadByte();
                if (count < 0) { throw new FormatException(); }

                for (int i = 0; i < count; i++)
                {
                    byte[] buf = new Byte[3];
                    var rl = ms.Read(buf, 0, 3);
                    if (rl == 0) { break; }
                    if (rl != 3) { throw new FormatException(); }

                    var b = new List<Byte>(buf);
                    b.Reverse();
                    b.Add(0);
                    ret.Add(BitConverter.ToUInt32(b.ToArray(), 0));
                }
                if (ms.Position != ms.Length) { throw new FormatException(); }
            }
            return ret.ToArray();
        }

        public static UInt32 EchoToObjectCode(byte[] data)
        {
            if (data.Length != 3) { throw new FormatException(); }
            return BitConverter.ToUInt32(data.Reverse().Concat(new byte[] { 0 }).ToArray(), 0);
        }
        /// <summary>
        /// Drops everything from the first zero byte on.
        /// </summary>
        public static string EchoToString(byte[] data)
        {
            return Encoding.ASCII.GetString(data.TakeWhile(x => x != 0).ToArray());
        }
        /// <summary>
        /// A big-endian two-byte year, then month, then day; DateTime throws for an invalid month
        /// or day.
        /// </summary>
        public static DateTime EchoToDate(byte[] data)
        {
            if (data.Length != 4) { throw new FormatException(); }
            return new DateTime((UInt16)EchoToIntegerSingle<UInt16>(data.Take(2).ToArray()), data[2], data[3]);
        }
        /// <summary>
        /// Hour and minute bytes, two digits each, so 09 05 gives "09:05".
        /// </summary>
        public static string EchoToTime(byte[] data)
        {
            if (data.Length != 2) { throw new FormatException(); }
            return String.Format("{0:00}:{1:00}", data[0], data[1]);
        }
        /// <summary>
        /// A unit byte, then a four-byte big-endian count, so 42 00 00 00 1E gives "30m".
        /// </summary>
        public static string EchoToElapsedTime(byte[] data)
        {
            if (data.Length != 5) { throw new FormatException(); }
            var dt = (UInt32)EchoToIntegerSingle<UInt32>(data.Skip(1).ToArray());
            string suffix;
            switch (data[0])
            {
                case 0x41:
                    suffix = "s"; break;
                case 0x42:
                    suffix = "m"; break;
                case 0x43:
                    suffix = "H"; break;
                case 0x44:
                    suffix = "D"; break;
                default:
                    throw new FormatException();
            }

            return String.Format("{0}{1}", dt, suffix);
        }

        /// <summary>
        /// The first byte counts the properties. Under 16, the codes follow as a plain list.
        /// Otherwise the 16 bytes that follow are a bitmap: code 0x80+i is present when bit (i /
        /// 16) of byte (i % 16) + 1 is set, so 0x9E is bit 1 of byte 15. A bitmap of any other
        /// length yields an empty array.
        /// </summary>
        public static Byte[] EchoToProperties(Byte[] edt)
        {
            List<Byte> ret = new List<byte>();
            var count = edt[0];

            if (count < 0x10)
            {
                ret.AddRange(edt.Skip(1).Take(count));
            }
            else if (edt.Count() == 17)
            {
                const int LINE_MASK = 0x10;
                for (Byte i = 0; i < 0x80; i++)
                {
                    var groupno = i / LINE_MASK; // 行単位
                    var bitno = i % LINE_MASK;   // グループ内を0-15でカウント
                    var targ = edt[bitno + 1];
                    if (((targ >> groupno) & 1) != 0)
                    {
                        ret.Add((Byte)(0x80 + i));
                    }
                }
            }
            return ret.ToArray();
        }
        public static Object EchoToBoolean(Byte[] data, Byte? trueValue, Byte? falseValue)
        {
            if (!trueValue.HasValue || !falseValue.HasValue) { throw new ArgumentException(); }
            var v = (Byte)EchoToIntegerSingle<Byte>(data);
            if (v == trueValue) { return true; }
            else if (v == falseValue) { return false; }
            else { throw new FormatException(); }
        }
        /// <summary>
        /// Fills each T-sized buffer from the stream before decoding it. The result is a double[]
        /// when digit is above zero and a typed T[] otherwise, so 00 01 00 02 as UInt16 gives {1,
        /// 2}.
        /// </summary>
        public static object EchoToIntegerArray<T>(byte[] data, int? digit = null)
        {
            int T_LEN = Marshal.SizeOf(typeof(T));
            if (data.Length % T_LEN != 0) { throw new FormatException(); }

            int count = data.Length / T_LEN;

            List<Object> ret = new List<object>();
            using (MemoryStream ms = new MemoryStream(data))
            {
                for (int i = 0; i < count; i++)
                {
                    byte[] buf = new byte[T_LEN];
                    for (int j = 0; j < T_LEN; )
                    {
                        var rl = ms.Read(buf, j, T_LEN - j);
                        if (rl == 0) { throw new FormatException(); }
                        j += rl;
                    }
                    ret.Add(EchoToIntegerSingle<T>(buf, digit));
                }
            }

            if (digit.HasValue && digit.Value > 0)
            {
                return ret.Select(x => Convert.ToDouble(x)).ToArray();
            }
            else
            {
                return ret.Select(x => (T)Convert.ChangeType(x, typeof(T))).ToArray();
            }
        }

        /// <summary>
        /// Takes the low len bytes, most significant first, so 0x010203 with len 3 gives 01 02 03;
        /// higher bytes are dropped.
        /// </summary>
        public static byte[] ToBigEndianData(UInt32 val, int len)
        {
            return BitConverter.GetBytes(val).Take(len).Reverse().ToArray();
        }

        public static byte[] IntegerToEcho<T>(Object data, Int32? digit)
        {
            if(data is Object[])
            {
                return IntegerArrayToEcho<T>(data, digit);
            }
            else
            {
                return SingleIntegerToEcho<T>(data, digit);
            }
        }

        /// <summary>
        /// Any set digit, even 0, multiplies by 10^digit before conversion, so 12.345 with digit 3
        /// as UInt32 becomes 12345 and is written 00 00 30 39. Convert.ChangeType rounds fractions
        /// and throws OverflowException when T cannot hold the value.
        /// </summary>
        public static byte[] SingleIntegerToEcho<T>(Object data, Int32? digit)
        {
            if (digit.HasValue)
            {
                data = Convert.ToDouble(data) * Math.Pow(10, digit.Value);
            }
            data = Convert.ChangeType(data, typeof(T));
            int T_LEN = Marshal.SizeOf(typeof(T));
            var buf = new Byte[T_LEN];
            Buffer.BlockCopy(new T[] { (T)data }, 0, buf, 0, T_LEN);
            return buf.Reverse().ToArray();
        }

        /// <summary>
        /// Accepts only a boxed UInt32 and writes its low three bytes.
        /// </summary>
        public static byte[] ObjectCodeToEcho(object data)
        {
            if (!(data is UInt32)) { throw new ArgumentException(); }
            return ToBigEndianData((UInt32)data, 3);
        }
        public static Byte[] StringToEcho(object data)
        {
            return Encoding.ASCII.GetBytes(data.ToString());
        }
        public static Byte[] BooleanToEcho(Object data, Byte? trueValue, Byte? falseValue)
        {
            if (!trueValue.HasValue || !falseValue.HasValue) { throw new ArgumentException(); }
            var b = Convert.ToBoolean(data);
            return new byte[] { (b) ? trueValue.Value : falseValue.Value };
        }
        public static Byte[] DateToEcho(object data)
        {
            DateTime dt;
            if (data is DateTime)
            {
                dt = (DateTime)data;
            }
            else if (data is String)
            {
                dt = DateTime.Parse((String)data, CultureInfo.InvariantCulture);
            }
            else
            {
                throw new ArgumentException();
            }

            var ret = new List<Byte>();
            ret.AddRange(ToBigEndianData((UInt32)dt.Year, 2));
            ret.Add((byte)dt.Month);
            ret.Add((byte)dt.Day);
            return ret.ToArray();
        }
        /// <summary>
        /// Parses "H:M" into two bytes, so "9:05" gives 09 05; hours above 23 or minutes above 59
        /// throw.
        /// </summary>
        public static Byte[] TimeToEcho(Object data)
        {
            if (!(data is String)) { throw new ArgumentException(); }
            var tmp = ((String)data).Split(':');
            if (tmp.Length != 2) { throw new FormatException(); }
            byte h = Byte.Parse(tmp[0]);
            byte m = Byte.Parse(tmp[1]);
            if (h > 23 || m > 59) { throw new FormatException(); }
            return new byte[] { h, m };
        }
        public static Byte[] IntegerArrayToEcho<T>(Object data, Int32? digit)
        {
            var tmp = data as Object[];
            if (!(data is Object[])) { throw new ArgumentException(); }
            var buf = new List<byte>();
            foreach (var item in tmp)
            {
                buf.AddRange(SingleIntegerToEcho<T>(item, digit));
            }
            return buf.ToArray();
        }

        /// <summary>
        /// Reads hex digit pairs without a prefix, so "0A1B" gives 0A 1B.
        /// </summary>
        public static Byte[] StringToByteArray(String data)
        {
            if (data.Length % 2 != 0) { throw new FormatException(); }
            List<Byte> ret = new List<byte>();
            for (int i = 0; i < data.Length; i += 2)
            {
                ret.Add(Convert.ToByte(data.Substring(i, 2), 16));
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Only a lowercase "0x" prefix selects hex; any other text is parsed as decimal by
        /// Convert.ChangeType. Hex is read big-endian and left-padded to the size of T, so "0x12"
        /// as UInt16 is 0x0012. An odd digit count or more digits than T holds throws.
        /// </summary>
        public static T StringToInteger<T>(String data)
        {
            if (data.StartsWith("0x"))
            {
                data = data.Substring(2);
            }
            else
            {
                return (T)Convert.ChangeType(data, typeof(T));
            }
            int T_LEN = Marshal.SizeOf(typeof(T));
            var bytes = StringToByteArray(data);
            if (bytes.Length > T_LEN)
            {
                throw new FormatException();
            }
            else if (bytes.Length < T_LEN)
            {
                bytes = new byte[T_LEN - bytes.Length].Concat(bytes).ToArray();
            }
            bytes = bytes.Reverse().ToArray();
            var ret = new T[1];
            Buffer.BlockCopy(bytes, 0, ret, 0, T_LEN);
            return ret[0];
        }

        /// <summary>
        /// Rejects values wider than three bytes, the range ObjectCodeToEcho writes.
        /// </summary>
        public static UInt32 StringToObjectCode(String data)
        {
            var v = StringToInteger<UInt32>(data);
            if (v > 0xffffff) { throw new FormatException(); }
            return v;
        }
        /// <summary>
        /// Writes uppercase hex padded to digit places, so 0xEF0 with 4 gives "0x0EF0".
        /// </summary>
        public static String IntegerToCodeString(UInt32 data, Int32 digit)
        {
            return String.Format("0x{0}", data.ToString(String.Format("X{0}", digit)));
        }
    }
}
