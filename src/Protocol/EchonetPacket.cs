/*
 * Parses and builds ECHONET Lite frames. The byte-array constructor reads the header, transaction
 * ID, source and destination object codes, service code and a counted list of property records
 * from a stream. ToDatagram writes the same fields back in the same order. Parsed and added
 * records share one private list, and both Data and OPC are derived from it, so the count written
 * matches the records written. Truncated input, input with the wrong header and input with
 * leftover bytes all end in FormatException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CaoProv.EchonetLite.Protocol
{
    /// <summary>
    /// ECHONETフレームです。
    /// </summary>
    class EchonetPacket
    {
        /// <summary>
        /// Creates an empty frame with TID, SEOJ, DEOJ and ESV at their defaults and no records;
        /// callers set the fields and call AddEchonetData before ToDatagram.
        /// </summary>
        public EchonetPacket()
        {
        }

        /// <summary>
        /// 指定されたデータ長を受信して、Big Endian順に変換します。
        /// </summary>
        /// <param name="st"></param>
        /// <param name="readLen"></param>
        /// <param name="dataSize"></param>
        /// <returns></returns>
        static byte[] ReadBigEndianData(Stream st, int readLen, int dataSize)
        {
            var data = ReadData(st, readLen);
            //Big Endian順に変換するためにリバース
            data.Reverse();
            //指定されたBitサイズの保障
            while (data.Count < dataSize)
            {
                // The wire bytes come most significant first, so reversing them and padding zeros
                // at the end gives the order BitConverter reads on a little-endian host; for
                // example SEOJ bytes 05 FF 01 become 01 FF 05 00, read as 0x0005FF01.
                data.Add(0);
            }
            return data.ToArray();
        }

        /// <summary>
        /// 指定されたデータ長を受信します。
        /// </summary>
        /// <param name="st"></param>
        /// <param name="readLen"></param>
        /// <returns></returns>
        static List<byte> ReadData(Stream st, int readLen)
        {
            var data = new List<byte>();
            for (int i = 0; i < readLen; i++)
            {
                int x = st.ReadByte();
                // Running out of stream before readLen bytes becomes FormatException, so a
                // truncated frame fails to parse rather than yielding a short value.
                if (x < 0) throw new FormatException();
                data.Add((byte)x);
            }
            return data;
        }

        private ushort ReadUshort(Stream st, int len)
        {
            return BitConverter.ToUInt16(ReadBigEndianData(st, len, 2), 0);
        }

        private uint ReadUlong(Stream st, int len)
        {
            return BitConverter.ToUInt32(ReadBigEndianData(st, len, 4), 0);
        }

        /// <summary>
        /// Uses the same end-of-stream rule as ReadData, for one-byte fields such as ESV, OPC, EPC
        /// and PDC.
        /// </summary>
        private byte ReadByte(Stream st)
        {
            int x = st.ReadByte();
            if (x < 0) throw new FormatException();
            return (byte)x;
        }

        public EchonetPacket(byte[] data)
        {
            using (var memStream = new MemoryStream(data))
            {
                //EHDを読み取り
                if (memStream.ReadByte() != EHD[0] || memStream.ReadByte() != EHD[1]) throw new FormatException();
                // The field order here must match ToDatagram: TID takes 2 bytes, SEOJ and DEOJ
                // take 3 bytes each, then ESV and OPC take one byte each.
                this.TID = ReadUshort(memStream, 2);
                this.SEOJ = ReadUlong(memStream, 3);
                this.DEOJ = ReadUlong(memStream, 3);
                // Any byte is cast to ServiceCode, including values that have no named member.
                this.ESV = (ServiceCode)ReadByte(memStream);
                byte opc = ReadByte(memStream);
                // Each of the OPC records is an EPC byte, then a PDC byte giving the EDT length,
                // then that many bytes; a PDC of 0 gives an empty EDT array.
                for (int i = 0; i < opc; i++)
                {
                    //EPCを読み取り
                    var epc = ReadByte(memStream);
                    //PDCを読み取り
                    var pdc = ReadByte(memStream);
                    //EDTを読み取り
                    var edt = ReadData(memStream, pdc).ToArray();
                    AddEchonetData(new EchonetData(epc, edt));
                }
                // Bytes left after the last declared record mean OPC and the payload disagree, so
                // the whole frame is rejected.
                if (memStream.Position != memStream.Length) throw new FormatException();
            }
        }

        /// <summary>
        /// EHD 電文ヘッダ
        /// </summary>
        public static byte[] EHD { get { return new byte[] { 0x10, 0x81 }; } }
        /// <summary>
        /// TID トランザクションID。応答電文は要求電文と同じ数値。
        /// </summary>
        public ushort TID { get; set; }
        /// <summary>
        /// SEOJ 送信元ECHONETオブジェクトのクラスグループコード、クラスコード、インスタンスコード
        /// </summary>
        public uint SEOJ { get; set; }
        /// <summary>
        /// DEOJ 送信先ECHONETオブジェクトのクラスグループコード、クラスコード、インスタンスコード
        /// </summary>
        public uint DEOJ { get; set; }
        /// <summary>
        /// ESV:　ECHONETサービス
        /// </summary>
        public ServiceCode ESV { get; set; }
        /// <summary>
        /// OPC 処理プロパティカウンタ（後続プロパティの個数）
        /// </summary>
        public byte OPC { get { return (byte)Data.Length; } }
        /// <summary>
        /// 処理プロパティ
        /// </summary>
        public EchonetData[] Data
        {
            // Returns a new array on each call, so changing it does not change the frame; OPC
            // counts this array.
            get { return _dataList.ToArray(); }
        }
        List<EchonetData> _dataList = new List<EchonetData>();
        /// <summary>
        /// データを追加します。
        /// </summary>
        /// <param name="data"></param>
        public void AddEchonetData(EchonetData data)
        {
            // Records keep the order they were added in, which is the order ToDatagram writes
            // them; duplicate EPCs stay as separate records.
            _dataList.Add(data);
        }

        byte[] ToBigEndianData(uint val, int len)
        {
            return EchonetUtil.ToBigEndianData(val, len);
        }

        /// <summary>
        /// 項目をByte配列に変換します。
        /// </summary>
        /// <returns></returns>
        public byte[] ToDatagram()
        {
            var data = new List<byte>();
            data.AddRange(EHD);
            //TID
            data.AddRange(ToBigEndianData(this.TID, 2));
            //SEOJ
            data.AddRange(ToBigEndianData(this.SEOJ, 3));
            //DEOJ
            data.AddRange(ToBigEndianData(this.DEOJ, 3));
            //ESV
            data.Add((byte)this.ESV);
            //OPC
            data.Add(this.OPC);
            foreach (var d in this.Data)
            {
                data.Add(d.EPC);
                // A null EDT is written as PDC 0 with no data bytes, which the parser reads back
                // as an empty array.
                data.Add((byte)(d.EDT == null ? 0 : d.EDT.Length));
                if (d.EDT != null)
                {
                    data.AddRange(d.EDT);
                }
            }
            return data.ToArray();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Numbers print as hex padded to the field width; for example TID 1 prints as 0001 and
            // SEOJ 0x05FF01 as 05FF01.
            sb.AppendFormat("TID:{0:X4}, SEOJ:{1:X6}, DEOJ:{2:X6}, ESV:{3:X2}, OPC:{4:X2}", TID, SEOJ, DEOJ, (byte)ESV, OPC);
            if (Data != null)
            {
                for (int i = 0; i < Data.Length; i++)
                {
                    var d = Data[i];
                    // The record index is added to each label, giving EPC0, PDC0, EDT0, then EPC1
                    // and so on.
                    sb.AppendFormat(", EPC{0}:{1:X2}, PDC{0}:{2:X2}, EDT{0}:{3}", i, d.EPC, d.PDC, d.EDT == null ? "" : String.Join(" ", d.EDT.Select(x => x.ToString("X2"))));
                }
            }
            return sb.ToString();
        }
    }
}
