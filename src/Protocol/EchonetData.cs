using System;
using System.Linq;

namespace CaoProv.EchonetLite.Protocol
{
    /// <summary>
    /// EchonetData
    /// </summary>
    public class EchonetData
    {
        /// <summary>
        /// EPC 
        /// </summary>
        public byte EPC { get; private set; }
        /// <summary>
        /// PDC 
        /// </summary>
        public byte PDC { get { return (byte)(EDT == null ? 0 : EDT.Count()); } }
        /// <summary>
        /// EDT 
        /// </summary>
        public byte[] EDT { get; private set; }
        public EchonetData(byte epc, byte[] edt)
        {
            this.EPC = epc;
            this.EDT = edt;
        }
    }
}
