/*
 * Connects a CAO controller to one ECHONET Lite device and exposes its properties, device
 * discovery and cancel operations to COM clients. FinalConnect parses the option string and
 * obtains an EchonetManager, shared per local IP address through a static reference-counted map.
 * It then optionally resolves a Device and subscribes to its property changes, which are forwarded
 * as CAO messages. Variables read and write through GetValue and SetValue using the connection
 * timeout, and named provider commands are routed to the Exec handlers registered in the
 * constructor. FinalDisconnect, or a failed connect, calls Release, which unsubscribes and gives
 * back this controller's single reference so the last user stops and disposes the shared manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ORiN2.CAO.Provider;
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;
using System.Runtime.InteropServices;
using CaoProv.EchonetLite.Protocol;
using System.Net;
using CAOPROVLib;
using CaoProv.EchonetLite.Setting;

namespace CaoProv.EchonetLite
{
    [Serializable]
    [ComVisible(true)]
    [Guid("da326ffd-3b72-4f76-9590-dd3590f382cf")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("CaoProv.ECHONETLite")]
    [ComSourceInterfaces(typeof(CAOPROVLib._ICaoProvControllerEvents))]
    public class CaoManagedProvController : CaoManagedProvControllerBase
    {
        /// <summary>
        /// Local address the shared manager is keyed by; stays null if connecting fails before MyIP
        /// is resolved.
        /// </summary>
        IPAddress _myIp;
        EchonetManager _manager;
        /// <summary>
        /// Records whether this controller holds a reference in _managerMap, so ReleaseManager
        /// decrements at most once per InitManager even if Release runs from both a failed connect
        /// and a later disconnect.
        /// </summary>
        bool _refCountIncremented;

        /// <summary>
        /// Pairs a shared manager with the number of controllers currently using it.
        /// </summary>
        private class ManagerInfo
        {
            public EchonetManager Manager { get; set; }
            public int RefCount { get; set; }
        }
        static readonly object _managerSyncRoot = new object();
        /// <summary>
        /// Static across all controllers in the process and guarded by _managerSyncRoot; each local
        /// IP address maps to one running manager.
        /// </summary>
        static readonly Dictionary<IPAddress, ManagerInfo> _managerMap = new Dictionary<IPAddress, ManagerInfo>();

        /// <summary>
        /// Set only during FinalConnect, and stays null unless an ObjectCode option and either
        /// Address or IdentificationNumber were given and the manager returned a device.
        /// </summary>
        internal Device Device
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads a property through the connected device with the timeout from the connect options;
        /// without a device the call throws NotImplementedException.
        /// </summary>
        internal object GetValue(EchoPropertySetting setting)
        {
            if (Device == null)
            {
                throw new NotImplementedException();
            }
            return Device.GetValue(setting, _timeout);
        }

        internal void SetValue(EchoPropertySetting setting, object value)
        {
            if (Device == null)
            {
                throw new NotImplementedException();
            }
            Device.SetValue(setting, value, _timeout);
        }

        /// <summary>
        /// Passed to device lookup, reads and writes; FinalConnect resets it to 1000 before
        /// applying any Timeout option.
        /// </summary>
        int _timeout = 1000;

        /// <summary>
        /// Registers the provider command names with the base class so each name is mapped to one
        /// Exec handler below.
        /// </summary>
        public CaoManagedProvController()
        {
            RegistExecuteFunction("GetDeviceList", ExecGetDeviceList);
            RegistExecuteFunction("GetVariableList", ExecGetVariableList);
            RegistExecuteFunction("RefreshDeviceList", ExecRefreshDeviceList);
            RegistExecuteFunction("GetDefinedClassList", ExecGetDefinedClassList);
            RegistExecuteFunction("ProviderCancel", ExecProviderCancel);
            RegistExecuteFunction("ProviderClear", ExecProviderClear);
        }

        /// <summary>
        /// Called during COM registration to register the type as a local server under the ProgId
        /// CaoProv.ECHONETLite.
        /// </summary>
        [ComRegisterFunction]
        static internal void RegisterFunction(Type type)
        {
            CaoManagedProvControllerBase.RegasmRegisterLocalServer(type, "CaoProv.ECHONETLite", "ECHONET Lite CAO Provider");
        }

        [ComUnregisterFunction]
        static internal void UnregisterFunction(Type type)
        {
            CaoManagedProvControllerBase.RegasmUnregisterLocalServer(type);
        }

        #region Property & Method

        /// <summary>
        /// The order matters: the manager must be obtained before the timeout is read and the
        /// device resolved, and Device_PropertyChanged is subscribed only once a device exists. A
        /// parse error anywhere, such as an invalid MyIP or Timeout, reaches the catch, which
        /// releases any manager reference already taken before rethrowing.
        /// </summary>
        protected override void FinalConnect(string bstrName, string bstrOption)
        {
            try
            {
                OptionStringParser option = new OptionStringParser(bstrOption);

                _myIp = IPAddress.Any;
                if (option.ContainsKey("MyIP"))
                {
                    _myIp = IPAddress.Parse(option["MyIP"]);
                }
                _manager = InitManager(_myIp);

                _timeout = 1000;
                if (option.ContainsKey("Timeout"))
                {
                    _timeout = int.Parse(option["Timeout"]);
                }
                // Address takes precedence over IdentificationNumber when both are present; with
                // neither, no device is resolved and Device stays null.
                if (option.ContainsKey("ObjectCode"))
                {
                    uint objectCode = EchonetUtil.StringToObjectCode(option["ObjectCode"]);
                    if (option.ContainsKey("Address"))
                    {
                        Device = _manager.GetDevice(IPAddress.Parse(option["Address"]), objectCode, _timeout);
                    }
                    else if (option.ContainsKey("IdentificationNumber"))
                    {
                        Device = _manager.GetDevice(EchonetUtil.StringToByteArray(option["IdentificationNumber"]), objectCode, _timeout);
                    }
                }
                if (Device != null)
                {
                    Device.PropertyChanged += new PropertyChangedEventHandler(Device_PropertyChanged);
                }
            }
            catch
            {
                Release();
                throw;
            }
        }


        /// <summary>
        /// Creates and starts a manager the first time an address is seen, then counts one more
        /// user. Example: two controllers connecting with no MyIP both get the manager for
        /// IPAddress.Any and its count reaches 2; it returns to 0 only when both have released.
        /// </summary>
        private EchonetManager InitManager(IPAddress myIp)
        {
            lock (_managerSyncRoot)
            {
                if (!_managerMap.ContainsKey(myIp))
                {
                    var manager = new EchonetManager();
                    manager.Start(myIp);
                    _managerMap[myIp] = new ManagerInfo
                    {
                        Manager = manager,
                        RefCount = 0
                    };
                }
                _managerMap[myIp].RefCount++;
                _refCountIncremented = true;
                return _managerMap[myIp].Manager;
            }
        }

        /// <summary>
        /// Forwards a device notification as a CAO message whose number is the property code and
        /// whose value is the new value.
        /// </summary>
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FireOnMessage(new CaoManagedProvMessage(e.PropertyCode, e.Value), 0);
        }

        protected override void FinalDisconnect()
        {
            Release();
        }

        /// <summary>
        /// Unsubscribing with a new delegate works because delegates compare equal when target and
        /// method match. This may run after a partial connect: when no reference was taken, the
        /// flag check in ReleaseManager returns before touching the map.
        /// </summary>
        private void Release()
        {
            if (Device != null)
            {
                Device.PropertyChanged -= new PropertyChangedEventHandler(Device_PropertyChanged);
            }

            ReleaseManager(_myIp);
        }

        /// <summary>
        /// The flag is checked before the map, so a null _myIp from a failed parse never reaches a
        /// dictionary lookup. When the count drops to 0 the manager is stopped, disposed and
        /// removed, so the next connect for that address starts a new one. Exceptions here are
        /// swallowed, so disconnect does not report release failures.
        /// </summary>
        private void ReleaseManager(IPAddress myIp)
        {
            try
            {
                lock (_managerSyncRoot)
                {
                    if (!_refCountIncremented)
                    {
                        return;
                    }
                    if (_managerMap.ContainsKey(myIp))
                    {
                        _managerMap[myIp].RefCount--;
                        _refCountIncremented = false;
                        if (_managerMap[myIp].RefCount == 0)
                        {
                            _managerMap[myIp].Manager.Stop();
                            _managerMap[myIp].Manager.Dispose();
                            _managerMap.Remove(myIp);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        #region override method

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #endregion

        #region override property

        public override int Attribute
        {
            get { return 0; }
        }

        protected override object FinalExecute(string command, object data)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns the connected device's description, or an empty string when no device was
        /// resolved.
        /// </summary>
        public override string Help
        {
            get
            {
                if (Device == null)
                {
                    return "";
                }
                return Device.Description;
            }
        }

        public override object get_CommandNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_ExtensionNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_RobotNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_TaskNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Lists the two reserved variables first, then the device's own variable names when a
        /// device is connected.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            string[] list = new[]
                {
                    CaoManagedProvVariable.VAR_NAME_MAKER_NAME,
                    CaoManagedProvVariable.VAR_NAME_VERSION
                };
            if (Device != null)
            {
                list = list.Concat(Device.GetVariableNames()).ToArray();
            }

            return list;
        }

        /// <summary>
        /// Each factory ignores name and option and returns a fresh object; CaoManagedProvVariable
        /// reaches back to this controller through its Parent to read the device.
        /// </summary>
        protected override CaoManagedProvCommandBase CreateCommand(string name, string option)
        {
            return new CaoManagedProvCommand();
        }

        protected override CaoManagedProvExtensionBase CreateExtension(string name, string option)
        {
            return new CaoManagedProvExtension();
        }

        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            return new CaoManagedProvFile();
        }

        protected override CaoManagedProvRobotBase CreateRobot(string name, string option)
        {
            return new CaoManagedProvRobot();
        }

        protected override CaoManagedProvTaskBase CreateTask(string name, string option)
        {
            return new CaoManagedProvTask();
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }

        #endregion

        #region ProviderExecute

        /// <summary>
        /// Formats the identification bytes as uppercase hex without separators, e.g. { 0xFE, 0x00,
        /// 0x1A } gives "FE001A"; null gives an empty string.
        /// </summary>
        private string GetIdentificationNumberString(byte[] id)
        {
            if(id == null)
            {
                return "";
            }
            return string.Join("", id.Select(x => x.ToString("X2")));
        }

        /// <summary>
        /// The argument is a wait in milliseconds before the manager's current device list is read;
        /// empty or missing means no wait, and a negative value throws ArgumentException. Each row
        /// is { object code, identification number, node address, description }, with the code
        /// padded to six hex digits, e.g. 0x13001 becomes "0x013001".
        /// </summary>
        object ExecGetDeviceList(string command, object arg)
        {
            int timeout = string.IsNullOrEmpty(Convert.ToString(arg)) ? 0 : Convert.ToInt32(arg);
            if(timeout < 0)
            {
                throw new ArgumentException();
            }
            System.Threading.Thread.Sleep(timeout);
            var resultList = new List<object>();
            var list = _manager.GetDeviceList();
            foreach (var d in list)
            {
                var listData = new[]{
                    "0x" + d.ObjectCode.ToString("X6"),
                    GetIdentificationNumberString(d.Node.IdentificationNumber),
                    d.Node.NodeAddress.ToString(),
                    d.Description
                };
                resultList.Add(listData);
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// Asks the manager to refresh its device list and returns null; the list is read with
        /// GetDeviceList.
        /// </summary>
        object ExecRefreshDeviceList(string command, object arg)
        {
            _manager.RefreshDeviceList();
            return null;
        }

        /// <summary>
        /// Null gives an empty string; a value such as 10 gives "0x0A".
        /// </summary>
        string ByteToHexString(byte? data)
        {
            if (!data.HasValue)
            {
                return string.Empty;
            }
            return "0x" + data.Value.ToString("X2");
        }

        object ExecGetVariableList(string command, object arg)
        {
            List<EchoPropertySetting> list;
            string objectCodeString = Convert.ToString(arg);
            if (!string.IsNullOrEmpty(objectCodeString))
            {
                list = Device.GetPropertyList(EchonetUtil.StringToObjectCode(objectCodeString));
            }
            else
            {
                if (Device == null)
                {
                    throw new NotImplementedException();
                }
                list = Device.GetPropertyList();
            }
            var resultList = new List<object>();
            foreach (var ep in list)
            {
                var obj = new[]{
                    ep.VariableName, 
                    ep.Description.ToString(),
                    ByteToHexString(ep.PropertyCode),
                    ep.Attribute.ToString(), 
                    ep.ValueType.ToString(), 
                    ByteToHexString(ep.TrueValue),
                    ByteToHexString(ep.FalseValue),
                    ep.Digit.HasValue ? ep.Digit.Value.ToString() :string.Empty, 
                    string.IsNullOrEmpty(ep.DefaultItemName) ? ep.VariableName.Substring(ep.VariableName.StartsWith("@") ? 1 : 0) : ep.DefaultItemName 
                };
                resultList.Add(obj);
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// Returns pairs of { class code, description } for each class the device reports as
        /// defined.
        /// </summary>
        object ExecGetDefinedClassList(string command, object arg)
        {
            var classes = Device.GetDefinedClassList();
            var list = new List<object>();
            foreach(var cl in classes)
            {
                list.Add(new object[]{
                    cl.ClassCode,
                    cl.Description.ToString()
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Cancel and Clear act on the manager shared by every controller connected with the same
        /// local address; Clear calls CancelReset.
        /// </summary>
        object ExecProviderCancel(string command, object arg)
        {
            _manager.Cancel();
            return null;
        }

        object ExecProviderClear(string command, object arg)
        {
            _manager.CancelReset();
            return null;
        }

        #endregion

        #region override method
        public override object ID
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        #endregion

        #region other attributes

        protected override bool ProviderCancelEnabled
        {
            get
            {
                return false;
            }
        }

        #endregion
    }
}
