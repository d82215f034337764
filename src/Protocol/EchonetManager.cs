/*
 * Discovers ECHONET Lite nodes over a shared UDP client, keeps each node's profile and objects in
 * maps, and runs Get and SetC requests that block until a matching reply arrives. Start opens the
 * client, brings up the local node profile and multicasts a request for identification numbers.
 * Replies flow through Client_PacketReceived into ParseReceivedData, which fills _nodeMap and
 * _idMap and asks each new node for its instance list; UpdateDeviceMap then builds Device objects
 * from that list. Requests are paired with replies through _waitMap, keyed by address, object code
 * and transaction ID. The lock on _nodeMap guards both node maps and every DeviceMap, and the lock
 * on _waitMap guards the waiters and the cancel flag.
 */
using CaoProv.EchonetLite.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace CaoProv.EchonetLite.Protocol
{
    class EchonetManager : IDisposable
    {
        /// <summary>
        /// Node profiles keyed by the node's current address. A profile appears here as soon as an
        /// instance list or an identification number arrives from that address.
        /// </summary>
        private readonly Dictionary<IPAddress, RemoteNodeProfile> _nodeMap = new Dictionary<IPAddress, RemoteNodeProfile>();
        /// <summary>
        /// The same profile objects keyed by identification number, so a node that changes address
        /// is moved rather than duplicated. An entry is added only after that node's identification
        /// number has been received.
        /// </summary>
        private readonly Dictionary<IdentificationNumberInfo, RemoteNodeProfile> _idMap = new Dictionary<IdentificationNumberInfo, RemoteNodeProfile>();
        private EchonetUDPClient _client;
        private const uint OBJECT_CODE_NODE_PROFILE = 0x0EF001;
        private const uint OBJECT_CODE_SENDER = 0x05FF01;
        private const byte PROPERTY_INSTANCE_LIST = 0xD6;
        private const byte PROPERTY_IDENTIFICATION_NUMBER = 0x83;
        private const byte PROPERTY_INSTANCE_LIST_NOTIFY = 0xD5;
        /// <summary>
        /// The last transaction ID handed out, shared by every request built here.
        /// </summary>
        private volatile int _currentTid;

        /// <summary>
        /// Interlocked.Increment gives concurrent callers distinct values, and the cast keeps the
        /// low 16 bits. IDs therefore run 1, 2, up to 65535, then 0 when the counter reaches 65536,
        /// and the cycle repeats.
        /// </summary>
        private ushort GetTid()
        {
            return (ushort)Interlocked.Increment(ref _currentTid);
        }

        /// <summary>
        /// Builds a single-property request from this node's sender object with a fresh transaction
        /// ID. The data stays null for Get and INF_REQ, which carry no value.
        /// </summary>
        private EchonetPacket CreateRequestPacket(uint destObjCode, ServiceCode esv, byte propertyCode, byte[] data = null)
        {
            var ret = new EchonetPacket
            {
                TID = GetTid(),
                SEOJ = OBJECT_CODE_SENDER,
                DEOJ = destObjCode,
                ESV = esv
            };
            ret.AddEchonetData(new EchonetData(propertyCode, data));
            return ret;
        }

        /// <summary>
        /// Throws if already started; Stop clears the client, so Start can run again afterwards.
        /// The handler is attached before Open, so no packet received after Open goes unhandled.
        /// </summary>
        public void Start(IPAddress myIp)
        {
            if (_client != null)
            {
                throw new InvalidOperationException();
            }

            Device.InitTypeMap();

            _client = new EchonetUDPClient();
            _client.PacketReceived += new PacketReceivedEventHandler(Client_PacketReceived);
            _client.Open(myIp);

            // The instance is not stored. The client's event keeps it, and the LocalController it
            // creates, alive so both can answer requests addressed to this host.
            new LocalNodeProfile(_client);

            RefreshDeviceList();
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while replies keep
        /// updating the maps. Each node also contributes its own profile, because every DeviceMap
        /// holds it.
        /// </summary>
        public List<Device> GetDeviceList()
        {
            var ret = new List<Device>();
            lock (_nodeMap)
            {
                foreach (var devices in _nodeMap)
                {
                    ret.AddRange(devices.Value.DeviceMap.Values);
                }
            }
            return ret;
        }

        /// <summary>
        /// Multicasts an INF_REQ for the identification number to node profiles; each node that
        /// answers with an INF reaches the identification-number branch of ParseReceivedData.
        /// Nothing is awaited here.
        /// </summary>
        public void RefreshDeviceList()
        {
            var packet = CreateRequestPacket(OBJECT_CODE_NODE_PROFILE, ServiceCode.INF_REQ, PROPERTY_IDENTIFICATION_NUMBER);
            _client.SendMulticast(packet);
        }

        /// <summary>
        /// Runs for every packet the client raises. Maps and waiters are updated before
        /// NotifyInformation fires, so subscribers already see the new state.
        /// </summary>
        private void Client_PacketReceived(object sender, PacketReceivedEventArgs e)
        {
            try
            {
                if (e.Packet.Data != null)
                {
                    foreach (var data in e.Packet.Data)
                    {
                        ParseReceivedData(e, data);
                    }
                }

                if (e.Packet.ESV == ServiceCode.INF || e.Packet.ESV == ServiceCode.INFC)
                {
                    NotifyInformation?.Invoke(this, new NotifyInformationEventArgs(e));
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing, or in a subscriber, is logged and swallowed, so it
                // never reaches the code that raised the event.
                ORiN2.ManagedCaoProvBase.Logger.GetLogger("CAO").LogEvent(ORiN2.ManagedCaoProvBase.LogLevel.Error, Marshal.GetHRForException(ex), "[CaoProv.ECHONETLite] Failed to processing received packet.\n{0}", ex);
            }
        }

        /// <summary>
        /// Handles one data item. Node profile instance lists and identification numbers from
        /// Get_Res, INF or INFC update the maps, and any reply type that can answer SendAndWait
        /// completes its waiter. Items without EDT are ignored entirely, including for waiter
        /// matching.
        /// </summary>
        private void ParseReceivedData(PacketReceivedEventArgs e, EchonetData data)
        {
            if (data.EDT != null)
            {
                if (e.Packet.ESV == ServiceCode.Get_Res ||
                    e.Packet.ESV == ServiceCode.INF ||
                    e.Packet.ESV == ServiceCode.INFC)
                {
                    if (e.Packet.SEOJ == OBJECT_CODE_NODE_PROFILE)
                    {
                        if (data.EPC == PROPERTY_INSTANCE_LIST ||
                            data.EPC == PROPERTY_INSTANCE_LIST_NOTIFY)
                        {
                            UpdateDeviceMap(e.Address, data);
                        }
                        else if (data.EPC == PROPERTY_IDENTIFICATION_NUMBER)
                        {
                            lock (_nodeMap)
                            {
                                var id = new IdentificationNumberInfo(data.EDT);

                                RemoteNodeProfile profile;
                                // A known identification number arriving from a new address moves
                                // the profile: its old address entry is removed, and any entry
                                // already at the new address is replaced. No instance-list request
                                // is sent in this case, so the existing DeviceMap is kept.
                                if (_idMap.ContainsKey(id))
                                {
                                    // override IP address.
                                    profile = _idMap[id];
                                    _nodeMap.Remove(profile.NodeAddress);

                                    profile.SetProfileInfo(e.Address, data.EDT);
                                    _nodeMap[e.Address] = profile;
                                }
                                else
                                {
                                    // An unknown number either completes a profile already created
                                    // from an instance list, which had no identification yet, or
                                    // starts a new profile.
                                    if (_nodeMap.ContainsKey(e.Address))
                                    {
                                        _nodeMap[e.Address].SetProfileInfo(e.Address, data.EDT);
                                        _idMap[id] = _nodeMap[e.Address];
                                    }
                                    else
                                    {
                                        var newProfile = CreateNewProfile(e.Address, data.EDT);
                                        _idMap[id] = newProfile;
                                        _nodeMap[e.Address] = newProfile;
                                    }

                                    // Asks a newly identified node for its instance list; the
                                    // resulting notification goes through UpdateDeviceMap to fill
                                    // DeviceMap.
                                    var req = CreateRequestPacket(OBJECT_CODE_NODE_PROFILE, ServiceCode.INF_REQ, PROPERTY_INSTANCE_LIST_NOTIFY);
                                    _client.Send(e.Address, req);
                                }
                            }
                        }
                    }
                }

                if (e.Packet.ESV == ServiceCode.Get_Res ||
                    e.Packet.ESV == ServiceCode.Set_Res ||
                    e.Packet.ESV == ServiceCode.Get_SNA ||
                    e.Packet.ESV == ServiceCode.SetC_SNA)
                {
                    // For SendAndWait's key to be found, the reply's sender object must equal the
                    // object the request was sent to, and the TID and address must also match.
                    // Replies that match no waiter are dropped.
                    var key = new WaitHandleKey(e.Address, e.Packet.SEOJ, e.Packet.TID);
                    lock (_waitMap)
                    {
                        if (_waitMap.ContainsKey(key))
                        {
                            _waitMap[key].SetResponse(e.Packet);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds one node's DeviceMap from an instance list. A node first seen this way gets a
        /// profile with no identification number plus a Get for it, and the later reply links it
        /// into _idMap.
        /// </summary>
        private void UpdateDeviceMap(IPAddress address, EchonetData data)
        {
            lock (_nodeMap)
            {
                if (!_nodeMap.ContainsKey(address))
                {
                    var newProfile = CreateNewProfile(address, null);
                    _nodeMap[address] = newProfile;

                    var idReq = CreateRequestPacket(OBJECT_CODE_NODE_PROFILE, ServiceCode.Get, PROPERTY_IDENTIFICATION_NUMBER);
                    _client.Send(address, idReq);
                }

                var nodeProfile = _nodeMap[address];
                // Clearing makes objects missing from the new list disappear, and every kept
                // object becomes a new Device. Device references taken earlier therefore no longer
                // match the map entries.
                nodeProfile.DeviceMap.Clear();
                nodeProfile.DeviceMap[OBJECT_CODE_NODE_PROFILE] = nodeProfile;
                // The ContainsKey test skips codes listed twice, and also skips a listed node
                // profile code, which already maps to the profile itself.
                foreach (var code in EchonetUtil.EchoToInstanceList(data.EDT))
                {
                    if (!nodeProfile.DeviceMap.ContainsKey(code))
                    {
                        var newDevice = new Device();
                        newDevice.Init(nodeProfile, code, this);
                        nodeProfile.DeviceMap[code] = newDevice;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a profile that is its own node and its own DeviceMap entry under the node
        /// profile code, so lookups for that code return the profile.
        /// </summary>
        private RemoteNodeProfile CreateNewProfile(IPAddress address, byte[] id)
        {
            var ret = new RemoteNodeProfile();
            ret.Init(ret, OBJECT_CODE_NODE_PROFILE, this);
            ret.SetProfileInfo(address, id);
            ret.DeviceMap[OBJECT_CODE_NODE_PROFILE] = ret;
            return ret;
        }

        /// <summary>
        /// Disposes the client and wakes every pending SendAndWait as canceled. Unlike Cancel, it
        /// leaves _canceled unset.
        /// </summary>
        public void Stop()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }

            lock (_waitMap)
            {
                foreach (var w in _waitMap)
                {
                    w.Value.Cancel();
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Blocks until the reply arrives or the timeout passes. Any reply other than a Get_Res
        /// with exactly one data item, such as Get_SNA, becomes ArgumentException.
        /// </summary>
        public byte[] GetValue(IPAddress address, uint destObjCode, byte propertyCode, int timeout)
        {
            var req = CreateRequestPacket(destObjCode, ServiceCode.Get, propertyCode);
            var res = SendAndWait(address, destObjCode, req, timeout);
            if (res.ESV != ServiceCode.Get_Res || res.Data == null || res.Data.Length != 1)
            {
                throw new ArgumentException();
            }
            return res.Data[0].EDT;
        }

        /// <summary>
        /// Wakes all current waiters as canceled and makes every later SendAndWait throw
        /// OperationCanceledException until CancelReset clears the flag. Because the flag is set
        /// under the same lock as registration, a request either sees the flag or is found and
        /// canceled here.
        /// </summary>
        public void Cancel()
        {
            lock (_waitMap)
            {
                foreach (var pair in _waitMap)    
                {
                    pair.Value.Cancel();
                }
                _canceled = true;
            }
        }

        public void CancelReset()
        {
            lock (_waitMap)
            {
                _canceled = false;
            }
        }
        /// <summary>
        /// Read and written only under _waitMap's lock.
        /// </summary>
        private bool _canceled = false;

        /// <summary>
        /// Dictionary key that matches a reply to its request by value. Equals and GetHashCode
        /// compare the address by value, along with the object code and the TID.
        /// </summary>
        private class WaitHandleKey
        {
            public IPAddress Address { get; private set; }
            public uint ObjectCode { get; private set; }
            public ushort Tid { get; private set; }

            public WaitHandleKey(IPAddress address, uint objectCode, ushort tid)
            {
                Address = address;
                ObjectCode = objectCode;
                Tid = tid;
            }

            public override bool Equals(object obj)
            {
                var other = obj as WaitHandleKey;
                if (other == null)
                {
                    return false;
                }
                return Address.Equals(other.Address) &&
                    ObjectCode == other.ObjectCode &&
                    Tid == other.Tid;
            }

            /// <summary>
            /// Multiplies and adds inside an unchecked block, so overflow wraps instead of
            /// throwing; equal keys always give equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = 1816946304 * -1521134295 + Address.GetHashCode();
                    hash = hash * -1521134295 + ObjectCode.GetHashCode();
                    return hash * -1521134295 + Tid.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Mailbox for one pending request. The event stays signaled once set, and whichever of
        /// SetResponse and Cancel runs last decides whether the waiter returns Response or throws.
        /// </summary>
        private class ResponseWaitInfo : IDisposable
        {
            public EchonetPacket Response { get; private set; }
            public ManualResetEvent Event { get; private set; }
            public bool Canceled { get; private set; }

            public void Dispose()
            {
                if (Event != null)
                {
                    Event.Dispose();
                    Event = null;
                }
            }

            public void SetResponse(EchonetPacket res)
            {
                Response = res;
                Canceled = false;
                Event.Set();
            }

            public void Cancel()
            {
                Canceled = true;
                Event.Set();
            }

            public ResponseWaitInfo()
            {
                Event = new ManualResetEvent(false);
                Canceled = false;
            }
        }

        private readonly Dictionary<WaitHandleKey, ResponseWaitInfo> _waitMap = new Dictionary<WaitHandleKey, ResponseWaitInfo>();
        /// <summary>
        /// Sends the packet and blocks the caller until a matching reply, a cancel, or the timeout
        /// in milliseconds. A negative timeout is rejected, and zero does not wait.
        /// </summary>
        private EchonetPacket SendAndWait(IPAddress address, uint destObjCode, EchonetPacket packet, int timeout)
        {
            if (timeout < 0)
            {
                throw new ArgumentException();
            }

            var key = new WaitHandleKey(address, destObjCode, packet.TID);
            using (var res = new ResponseWaitInfo())
            {
                lock (_waitMap)
                {
                    if (_canceled)
                    {
                        throw new OperationCanceledException();
                    }
                    // Registered before sending, so a reply that arrives at once still finds its
                    // waiter.
                    _waitMap[key] = res;
                }
                try
                {
                    _client.Send(address, packet);
                    if (res.Event.WaitOne(timeout))
                    {
                        if (res.Canceled)
                        {
                            throw new OperationCanceledException();
                        }
                        return res.Response;
                    }
                    else
                    {
                        throw new TimeoutException();
                    }
                }
                finally
                {
                    // Removed under the lock before the using block disposes the event, so the
                    // receive handler can no longer reach this entry once its event is gone.
                    lock (_waitMap)
                    {
                        _waitMap.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a SetC request. Any reply other than Set_Res, including SetC_SNA, becomes
        /// ArgumentException.
        /// </summary>
        public void SetValue(IPAddress address, uint destObjCode, byte propertyCode, byte[] data, int timeout)
        {
            var req = CreateRequestPacket(destObjCode, ServiceCode.SetC, propertyCode, data);
            var res = SendAndWait(address, destObjCode, req, timeout);
            if (res.ESV != ServiceCode.Set_Res)
            {
                throw new ArgumentException();
            }
        }

        public event NotifyInformationEventHandler NotifyInformation;

        /// <summary>
        /// Polls the maps every 100 ms until the object appears, repeating an instance-list Get
        /// while the address is unknown. Each pass checks before sleeping: with timeout 250 it
        /// sleeps 100, 100 and 50, checks once more, and then throws ArgumentException because the
        /// remaining 0 gives sub 0.
        /// </summary>
        public Device GetDevice(IPAddress address, uint objectCode, int timeout = 1000)
        {
            while (true)
            {
                lock (_nodeMap)
                {
                    if (!_nodeMap.ContainsKey(address))
                    {
                        var req = CreateRequestPacket(OBJECT_CODE_NODE_PROFILE, ServiceCode.Get, PROPERTY_INSTANCE_LIST);
                        _client.Send(address, req);
                    }
                }
                var ret = GetDeviceFromObjectCode(address, objectCode);
                if (ret != null)
                {
                    return ret;
                }
                int sub = Math.Min(100, timeout);
                if (sub <= 0)
                {
                    throw new ArgumentException();
                }
                Thread.Sleep(sub);
                timeout -= sub;
            }
        }

        /// <summary>
        /// Polls the same way as the address overload but sends nothing, so it only finds nodes
        /// already identified through discovery or an earlier identification reply.
        /// </summary>
        public Device GetDevice(byte[] id, uint objectCode, int timeout = 1000)
        {
            while (true)
            {
                var ret = GetDeviceFromIdentificationNumber(id, objectCode);
                if (ret != null)
                {
                    return ret;
                }
                int sub = Math.Min(100, timeout);
                if (sub <= 0)
                {
                    throw new ArgumentException();
                }
                Thread.Sleep(sub);
                timeout -= sub;
            }
        }

        private Device GetDeviceFromObjectCode(IPAddress address, uint objectCode)
        {
            Device ret = null;
            lock (_nodeMap)
            {
                if (_nodeMap.ContainsKey(address) && _nodeMap[address].DeviceMap.ContainsKey(objectCode))
                {
                    ret = _nodeMap[address].DeviceMap[objectCode];
                }
            }
            return ret;
        }

        /// <summary>
        /// Turns the bytes into the same key type that ParseReceivedData stores, so equal content
        /// matches whichever array holds it.
        /// </summary>
        private Device GetDeviceFromIdentificationNumber(byte[] id, uint objectCode)
        {
            var value = new IdentificationNumberInfo(id);

            lock (_nodeMap)
            {
                if (_idMap.ContainsKey(value) && _idMap[value].DeviceMap.ContainsKey(objectCode))
                {
                    return _idMap[value].DeviceMap[objectCode];
                }
            }
            return null;
        }
    }
}
