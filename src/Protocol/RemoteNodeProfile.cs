/*
 * Represents a remote node's profile object, which is itself a Device. Its DeviceMap holds every
 * object known at that node, including the profile itself under the node profile code.
 * EchonetManager sets its address and identification bytes through SetProfileInfo, and NodeAddress
 * is its key in the address map.
 */
using CaoProv.EchonetLite.Setting;
using System.Collections.Generic;
using System.Net;

namespace CaoProv.EchonetLite.Protocol
{
    class RemoteNodeProfile : Device
    {
        public IPAddress NodeAddress { get; private set; }
        public Dictionary<uint, Device> DeviceMap { get; private set; }

        public override RemoteNodeProfile Node
        {
            get { return this; }
        }

        public byte[] IdentificationNumber { get; private set; }

        public RemoteNodeProfile()
        {
            DeviceMap = new Dictionary<uint, Device>();
            IdentificationNumber = null;
        }

        public void SetProfileInfo(IPAddress address, byte[] id)
        {
            NodeAddress = address;
            IdentificationNumber = id;
        }

        /// <summary>
        /// Every profile uses the single node profile setting, whatever class code is passed.
        /// </summary>
        protected override EchoDeviceSetting[] GetDeviceSettings(ushort classCode)
        {
            return new EchoDeviceSetting[] { Device.NODE_PROFILE_SETTING };
        }
    }
}
