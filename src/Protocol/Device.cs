/*
 * Represents one ECHONET Lite device object reached through an EchonetManager. It merges JSON
 * property definitions for the device's class with a superclass definition, and converts raw EDT
 * byte arrays to typed values and back. Static state is filled lazily by InitTypeMap under one
 * shared lock and read by every instance: the superclass and node profile settings, plus a cache
 * of device settings keyed by class code. Init must run first; it loads the class file, subscribes
 * to manager notifications and sets the description. The per-instance property map is built on
 * first use by ApplyDeviceSetting, which asks the remote device for its Set and Get property maps
 * to give each EPC an access attribute; matching notifications are then decoded and raised as
 * PropertyChanged events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ORiN2.ManagedCaoProvBase;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using CaoProv.EchonetLite.Setting;


namespace CaoProv.EchonetLite.Protocol
{
    /// <summary>
    /// ECHONET Lite機器オブジェクトクラスです。
    /// </summary>
    internal class Device
    {
        #region フィールド値
        /// <summary>
        /// デバッグ用ログレベル
        /// </summary>
        private const LogLevel DEBUG_LOG_LEVEL = LogLevel.Detail;
        /// <summary>
        /// Setプロパティマップ EPC
        /// </summary>
        private const byte PROP_SET_PROPERTY_MAP = 0x9E;
        /// <summary>
        /// Getプロパティマップ EPC
        /// </summary>
        private const byte PROP_GET_PROPERTY_MAP = 0x9F;
        /// <summary>
        /// 設定ファイルフォルダ名
        /// </summary>
        private const string SETTING_DIR_NAME = "settings";

        /// <summary>
        /// static変数アクセス競合抑制用ロックオブジェクト
        /// </summary>
        private static readonly object _staticSyncRoot = new object();
        /// <summary>
        /// ノードプロファイル設定オブジェクト
        /// </summary>
        protected static EchoDeviceSetting NODE_PROFILE_SETTING = null;

        /// <summary>
        /// 機器オブジェクト設定クラスリストキー：クラスコード値
        /// </summary>
        private static readonly Dictionary<ushort, EchoDeviceSetting> _deviceSettings = new Dictionary<ushort, EchoDeviceSetting>();

        /// <summary>
        /// インスタンス変数アクセス競合抑制用ロックオブジェクト
        /// </summary>
        private readonly object _instanceSyncRoot = new object();
        /// <summary>
        /// 変数名（大文字小文字区別なし）対EPCマップ
        /// </summary>
        /// <remarks>
        /// このマップは機器オブジェクト（クラスコードではない）単位で生成されるため、
        /// オブジェクトの実体が持つEPCリストと一致するものしか登録されない。
        /// 詳細はApplyDeviceSetting()の実装を参照して下さい。
        /// </remarks>
        private readonly Dictionary<string, byte> _variableMap = new Dictionary<string, byte>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// この機器オブジェクトのノード
        /// </summary>
        private RemoteNodeProfile _node;
        /// <summary>
        /// 通信管理オブジェクト
        /// </summary>
        private EchonetManager _manager;
        /// <summary>
        /// EPC対プロパティ設定マップ
        /// </summary>
        private Dictionary<byte, EchoPropertySetting> _propertyMap;
        #endregion

        #region 設定クラスインスタンス生成メソッド
        /// <summary>
        /// 機器オブジェクト設定オブジェクトを取得するメソッド
        /// </summary>
        /// <param name="classCode"></param>
        /// <returns></returns>
        private static EchoDeviceSetting FindDeviceSetting(ushort classCode)
        {
            // InitTypeMap loads the class file on the first request for a class code. The lookup
            // below therefore sees either the loaded setting or a cached null, which is stored
            // both when no search directory held the file and when it failed to load.
            InitTypeMap(classCode);

            lock (Device._staticSyncRoot)
            {
                return _deviceSettings.ContainsKey(classCode)
                    ? _deviceSettings[classCode] : null;
            }
        }
        #endregion

        #region プロパティ
        /// <summary>
        /// 機器オブジェクトコードを取得するプロパティ
        /// </summary>
        public uint ObjectCode { get; private set; }

        /// <summary>
        /// 機器オブジェクトの説明（クラス紹介）文字列を取得するプロパティ
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// この機器オブジェクトのノードを取得するプロパティ
        /// </summary>
        public virtual RemoteNodeProfile Node
        {
            get { return _node; }
        }

        /// <summary>
        /// スーパークラス設定オブジェクト
        /// </summary>
        public static EchoDeviceSetting SUPERCLASS_SETTING { get; protected set; }
        #endregion

        #region 設定クラス生成・アクセスメソッド
        /// <summary>
        /// すべての登録されている機器オブジェクト名称とEPCの対応付けオブジェクトを
        /// プロパティコードをキーとするディクショナリ型へ変換して返す
        /// </summary>
        /// <param name="devList"></param>
        /// <returns></returns>
        private static Dictionary<byte, EchoPropertySetting> CreatePropertyMap(EchoDeviceSetting[] devList)
        {
            // Later entries overwrite earlier ones with the same EPC, so passing {
            // SUPERCLASS_SETTING, classSetting } lets the class file override the superclass. For
            // example, if both define EPC 0x80, the class file's definition is the one kept.
            var propMap = new Dictionary<byte, EchoPropertySetting>();
            foreach (var dev in devList)
            {
                // Either element can be null: the superclass is null if it was never loaded, and
                // the class setting is null when no file was found for the class code.
                if (dev == null || dev.Properties == null)
                    continue;

                foreach (var prop in dev.Properties)
                {
                    propMap[prop.PropertyCode] = prop;
                }
            }

            return propMap;
        }

        /// <summary>
        /// クラスコードから、そのクラスの説明を初期化するメソッド
        /// </summary>
        private void ApplyDescription()
        {
            // The class code is the middle two bytes of the object code, e.g. 0x013001 gives
            // 0x0130.
            ushort classCode = ObjectCodeToClassCode(ObjectCode);
            var devList = GetDeviceSettings(classCode);
            // Taking the last non-null entry prefers the class-specific description. If the class
            // file is missing, the superclass description is used instead.
            this.Description = devList.Where(x => x != null).LastOrDefault()?.Description.ToString();
        }

        /// <summary>
        /// この機器オブジェクトに対応する設定オブジェクトを取得するメソッド
        /// </summary>
        /// <returns></returns>
        protected virtual EchoDeviceSetting[] GetDeviceSettings(ushort classCode)
        {
            EchoDeviceSetting devSetting = FindDeviceSetting(classCode);

            // The order matters. CreatePropertyMap lets later entries win, and ApplyDescription
            // takes the last non-null entry, so the class setting must follow the superclass.
            return new EchoDeviceSetting[] { SUPERCLASS_SETTING, devSetting };
        }
        #endregion

        #region 各種値->IE変換メソッド
        /// <summary>
        /// プロパティ設定情報（設定ファイルの内容）から、
        /// 対象機器（本オブジェクトの実体）しか持たないプロパティ値を除いた
        /// このオブジェクトのプロパティマップを生成して面里する
        /// </summary>
        private void ApplyDeviceSetting()
        {
            lock (_instanceSyncRoot)
            {
                // Once built, the map is reused. Checking inside the lock means concurrent first
                // callers build it only once.
                if (_propertyMap != null)
                {
                    return;
                }

                // The field is assigned before it is filled, so later calls return early even when
                // the remote queries below fail; the filling happens within the same lock.
                _propertyMap = new Dictionary<byte, EchoPropertySetting>();

                var classCode = ObjectCodeToClassCode(ObjectCode);
                var propertyMap = CreatePropertyMap(GetDeviceSettings(classCode));

                #region プロパティマップにこの機器で実装されているEPCの一覧を追加する
                // Monitor locks are re-entrant for the owning thread, so taking the same lock
                // again here does not block.
                lock (_instanceSyncRoot)
                {
                    try
                    {
                        // Reads the device's Set property map (0x9E) and Get property map (0x9F)
                        // with a timeout of 1000, and decodes each into the list of EPCs it
                        // contains. These are two network round trips made while the instance lock
                        // is held.
                        var setPropMap = EchonetUtil.EchoToProperties(_manager.GetValue(this.Node.NodeAddress, this.ObjectCode, PROP_SET_PROPERTY_MAP, 1000));
                        var getPropMap = EchonetUtil.EchoToProperties(_manager.GetValue(this.Node.NodeAddress, this.ObjectCode, PROP_GET_PROPERTY_MAP, 1000));
                        HashSet<byte> setProps = new HashSet<byte>(setPropMap);
                        HashSet<byte> getProps = new HashSet<byte>(getPropMap);

                        Dictionary<byte, EchoPropertySetting> newPropertyMap = new Dictionary<byte, EchoPropertySetting>();
                        foreach (var prop in propertyMap)
                        {
                            // Access is derived from the two maps. An EPC in both becomes
                            // ReadWrite, in Set only WriteOnly, in Get only ReadOnly, and in
                            // neither InformationOnly. For example, an EPC the device lists only
                            // in its Get map becomes ReadOnly.
                            VariableAttribute attr = VariableAttribute.InformationOnly;
                            if (setProps.Contains(prop.Key))
                            {
                                attr = (getProps.Contains(prop.Key))
                                    ? VariableAttribute.ReadWrite : VariableAttribute.WriteOnly;
                            }
                            else if (getProps.Contains(prop.Key))
                            {
                                attr = VariableAttribute.ReadOnly;
                            }
                            // A new object is built instead of changing prop.Value. The
                            // definitions come from the static cache shared by every device of the
                            // same class, so editing them would carry this device's attributes
                            // over to the others.
                            newPropertyMap[prop.Key] = new EchoPropertySetting
                            {
                                Attribute = attr,
                                Description = prop.Value.Description,
                                Digit = prop.Value.Digit,
                                FalseValue = prop.Value.FalseValue,
                                PropertyCode = prop.Value.PropertyCode,
                                TrueValue = prop.Value.TrueValue,
                                ValueType = prop.Value.ValueType,
                                VariableName = prop.Value.VariableName
                            };
                        }

                        // The map is replaced only when both queries and decodes succeed. On
                        // failure the merged file definitions are kept with the attributes written
                        // in the files.
                        propertyMap = newPropertyMap;
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and not rethrown, so callers still get a
                        // property map, just one without attributes taken from the device.
                        Logger.GetLogger("CAO").LogEvent(LogLevel.Error, "[CaoProv.ECHONETLite] Init property map failed.\n{0}", ex);
                    }
                #endregion

                    // Every defined property is registered, including InformationOnly ones.
                    // GetVariableNames filters those out later, while GetPropertyList and
                    // GetProperty still return them.
                    foreach (EchoPropertySetting setting in propertyMap.Values)
                    {
                        // Names are compared case-insensitively. On a duplicate, the later EPC
                        // takes over the name mapping, but both EPCs stay in _propertyMap.
                        if (_variableMap.ContainsKey(setting.VariableName))
                        {
                            Logger.GetLogger("CAO").LogEvent(LogLevel.Warning,
                                "[CaoProv.ECHONETLite] Duplicate variable name. ClassCode:{0:X4}, VariableName:{1}",
                                classCode, setting.VariableName);
                        }
                        _variableMap[setting.VariableName] = setting.PropertyCode;
                        _propertyMap[setting.PropertyCode] = setting;
                    }
                }
            }
        }

        private static ushort ObjectCodeToClassCode(uint objectCode)
        {
            // The mask keeps bits 8–23 and drops the instance byte and any bits above. For
            // example, 0x013001 & 0x00FFFF00 is 0x013000, which shifted right by 8 gives class
            // code 0x0130.
            return (ushort)((objectCode & 0x00FFFF00) >> 8);
        }
        #endregion

        #region 初期化・終了処理メソッド
        /// <summary>
        /// 初期化メソッド（ECHONET Lite機器オブジェクトごとに一度呼び出して使用する）
        /// </summary>
        /// <param name="node"></param>検索して得られたECHONET Lite機器オブジェクトのノード情報
        /// <param name="objectCode"></param>ECHONET Lite機器オブジェクトコード（クラスコード+インスタンスコード）
        /// <param name="manager"></param>そのECHONET Lite機器オブジェクトをFindBaまたはFindChild等で検索し、取得した親ノードオブジェクト
        public void Init(RemoteNodeProfile node, uint objectCode, EchonetManager manager)
        {
            // Loads the static defaults and this class's file before anything reads them;
            // ApplyDescription below depends on this.
            InitTypeMap(ObjectCodeToClassCode(objectCode));

            _node = node;
            this.ObjectCode = objectCode;
            _manager = manager;
            // The manager calls this instance's handler for each notification it receives. The
            // handler ignores packets from other nodes or objects.
            _manager.NotifyInformation += new NotifyInformationEventHandler(Manager_NotifyInformation);
            // Must come after ObjectCode is set, because the description is looked up from its
            // class code.
            ApplyDescription();
        }
        #endregion

        #region 通知受信処理
        /// <summary>
        /// プロパティ値変更通知イベントの実体
        /// </summary>
        public event PropertyChangedEventHandler _propertyChanged;

        /// <summary>
        /// プロパティ値変更通知イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // The first subscription builds the property map, which queries the remote device.
                // Adding the first handler can therefore block for the length of those requests.
                if (_propertyChanged == null)
                {
                    ApplyDeviceSetting();
                }
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
            }
        }

        /// <summary>
        /// ECHONET 機器オブジェクトが依頼するECHONET Lite機器オブジェクトの
        /// プロパティ値（属性値）変更通知を処理する(PROPERTY_CHANGED）イベントの実体化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks>
        /// ECHONET メッセージ受信時に実行（単に通知イベントを実行するだけ）
        /// </remarks>
        private void Manager_NotifyInformation(object sender, NotifyInformationEventArgs e)
        {
            // Only packets whose source address and SEOJ match this device are handled, and only
            // while someone is subscribed; the manager raises this event for every device it
            // serves.
            // The handlers are read once, so a last unsubscribe on another thread cannot empty
            // the field between the check and the calls.
            var propertyChanged = _propertyChanged;
            if (e.Address.Equals(this.Node.NodeAddress) && e.Packet.SEOJ == this.ObjectCode && propertyChanged != null)
            {
                // Normally this returns at once because the first subscription already built the
                // map; it guarantees _propertyMap is non-null for the lookup below.
                ApplyDeviceSetting();

                if (e.Packet.Data != null)
                {
                    foreach (var data in e.Packet.Data)
                    {
                        EchoPropertySetting prop = null;
                        lock (_instanceSyncRoot)
                        {
                            if (_propertyMap.ContainsKey(data.EPC))
                            {
                                prop = _propertyMap[data.EPC];
                            }
                        }

                        // EPCs without a definition are raised with the raw EDT bytes as their
                        // value.
                        object value = data.EDT;
                        if (prop != null)
                        {
                            // A conversion failure is swallowed, so the handler receives the raw
                            // bytes instead of a typed value.
                            try
                            {
                                value = EchoToPropertyValue(prop, data.EDT);
                            }
                            catch
                            {
                                // do nothing
                            }
                        }

                        // One event is raised per property in the packet, in packet order, on the
                        // thread that raised the manager's event.
                        propertyChanged(this, new PropertyChangedEventArgs(this, data.EPC, value));
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// スーパークラス・ノードプロファイルの設定を読み込み、
        /// 指定したクラスコードの設定ファイルが未登録であれば読み込んで登録する
        /// </summary>
        /// <param name="classCode"></param>
        public static void InitTypeMap(ushort? classCode = null)
        {
            // All static state is read and written under this lock, so concurrent first calls load
            // the embedded files and each class file only once.
            lock (_staticSyncRoot)
            {
                // まずスーパークラスを取得・展開
                if (SUPERCLASS_SETTING == null)
                {
                    // The superclass and node profile definitions come from embedded resources. A
                    // missing or unreadable resource falls back to the CommonSetting defaults.
                    var reader = new DataContractJsonSerializer(typeof(EchoDeviceSetting));

                    // スーパークラスファイル展開
                    try
                    {
                        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CaoProv.EchonetLite.superclass.json"))
                        {
                            SUPERCLASS_SETTING = (EchoDeviceSetting)reader.ReadObject(stream);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The fallback is logged at the Detail level rather than as an error,
                        // since defaults are then in effect.
                        Logger.GetLogger("CAO").LogEvent(DEBUG_LOG_LEVEL, "[CaoProv.ECHONETLite] Failed to load the super class setting file.\n{0}", ex);
                        SUPERCLASS_SETTING = CommonSetting.DEVICE_SUPERCLASS_SETTING;
                    }

                    // ノードプロファイルクラスファイル読み込み
                    try
                    {
                        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CaoProv.EchonetLite.nodeprofile.json"))
                        {
                            // ノードプロファイルクラスファイル展開
                            NODE_PROFILE_SETTING = (EchoDeviceSetting)reader.ReadObject(stream);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger("CAO").LogEvent(DEBUG_LOG_LEVEL, "[CaoProv.ECHONETLite] Failed to load the node profile setting file.\n{0}", ex);
                        NODE_PROFILE_SETTING = CommonSetting.NODE_PROFILE_SETTING;
                    }

                    // The node profile is cached under its own class code, so FindDeviceSetting
                    // resolves it like any device class without a file search.
                    _deviceSettings[NODE_PROFILE_SETTING.ClassCode] = NODE_PROFILE_SETTING;
                }

                // A null classCode only ensures the defaults are loaded. A class code already in
                // the cache, even one cached as null, is not searched for again, so a file added
                // later is not picked up by this cache.
                if (classCode.HasValue && !_deviceSettings.ContainsKey(classCode.Value))
                {
                    EchoDeviceSetting settings = null;
                    foreach (string dir in GetSearchDirList())
                    {
                        // The file name is the class code in four uppercase hex digits, e.g.
                        // 0x0130 gives "0130.json" and 0x02A1 gives "02A1.json".
                        string filename = Path.Combine(dir, string.Format("{0:X4}.json", classCode.Value));
                        try
                        {
                            if (File.Exists(filename))
                            {
                                var reader = new DataContractJsonSerializer(typeof(EchoDeviceSetting));
                                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                                {
                                    settings = (EchoDeviceSetting)reader.ReadObject(stream);
                                    // Guards against a file whose content declares a different
                                    // class than its name. The throw is caught below and the next
                                    // directory is tried.
                                    if (settings.ClassCode != classCode.Value)
                                    {
                                        throw new FormatException("Class code unmatch.");
                                    }
                                }
                                Logger.GetLogger("CAO").LogEvent(LogLevel.Detail, "[CaoProv.ECHONETLite] Setting data load succeeded. Path:{0}.", filename);
                            }
                            else
                            {
                                Logger.GetLogger("CAO").LogEvent(LogLevel.Detail, "[CaoProv.ECHONETLite] Setting file not exist. {0}.", filename);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger("CAO").LogEvent(LogLevel.Error, Marshal.GetHRForException(ex), "[CaoProv.ECHONETLite] Setting data load failed. Path:{0}\n{1}", filename, ex);
                            // A file that fails to load or holds another class code yields
                            // nothing, so the next directory is tried.
                            settings = null;
                        }

                        // The first directory that yields a valid file wins, in the order given by
                        // GetSearchDirList.
                        if (settings != null) break;
                    }
                    // Null is stored as well, so a class with no usable file is remembered and not
                    // searched for on every call.
                    _deviceSettings[classCode.Value] = settings;
                }
            }
        }

        private static List<string> GetSearchDirList()
        {
            List<string> searchDirs = new List<string>();

            // IOTDSSHAREの設定ファイルを最優先とする
            string shareDir = Environment.GetEnvironmentVariable("IOTDSSHARE");
            // A folder named ECHONETLite under the directory in the IOTDSSHARE environment
            // variable is searched first. It is added only when the variable is non-empty and the
            // folder exists.
            if (!string.IsNullOrEmpty(shareDir))
            {
                shareDir = Path.Combine(shareDir, "ECHONETLite");
                if (Directory.Exists(shareDir))
                {
                    searchDirs.Add(shareDir);
                }
            }

            // CaoProv.ECHONETLite.dllのあるフォルダもチェック
            searchDirs.Add(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SETTING_DIR_NAME));

            // The settings folder next to the assembly is always added second, even when it does
            // not exist. InitTypeMap then finds no file there, and GetDefinedClassList catches the
            // directory error.
            foreach (string searchDir in searchDirs)
            {
                Logger.GetLogger("CAO").LogEvent(LogLevel.Detail, "[CaoProv.ECHONETLite] searchdir : {0}", searchDir);
            }
            
            return searchDirs;
        }

        /// <summary>
        /// ECHONET Lite対応機器の提供するオブジェクトをElementsのClasses要素値として表示するために利用
        /// </summary>
        /// <returns></returns>
        public static List<EchoDeviceSetting> GetDefinedClassList()
        {
            try
            {
                List<string> searchDirs = GetSearchDirList();

                // The comparer treats settings with equal class codes as equal, and HashSet.Add
                // ignores duplicates. Since directories are read in search order, the shared
                // folder's file wins over the assembly folder's.
                HashSet<EchoDeviceSetting> settingSet = new HashSet<EchoDeviceSetting>(new EchoDeviceSettingComparer());
                foreach (string dir in searchDirs)
                {
                    try
                    {
                        var files = Directory.GetFiles(dir, "*.json");

                        var reader = new DataContractJsonSerializer(typeof(EchoDeviceSetting));
                        foreach (string filepath in files)
                        {
                            Logger.GetLogger("CAO").LogEvent(LogLevel.Detail, "[CaoProv.ECHONETLite] readfile : {0}", filepath);
                            try
                            {
                                string filename = Path.GetFileNameWithoutExtension(filepath);
                                // Only names of exactly four characters are accepted and parsed as
                                // hex, e.g. "0130.json" gives 0x0130. "130.json" is rejected here,
                                // and a non-hex name such as "ZZZZ" fails to parse; both are
                                // caught and skipped.
                                if (filename.Length != 4)
                                {
                                    throw new FormatException("Invalid filename.");
                                }

                                ushort classCode = ushort.Parse(filename, System.Globalization.NumberStyles.HexNumber);
                                using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                                {
                                    var devmap = (EchoDeviceSetting)reader.ReadObject(stream);
                                    // The class code in the content must equal the one in the file
                                    // name, as InitTypeMap also requires.
                                    if (devmap.ClassCode != classCode)
                                    {
                                        throw new ApplicationException("Class code unmatch.");
                                    }
                                    settingSet.Add(devmap);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A bad file is logged and skipped without stopping the scan of
                                // the other files.
                                Logger.GetLogger("CAO").LogEvent(DEBUG_LOG_LEVEL, Marshal.GetHRForException(ex), "[CaoProv.ECHONETLite] {0}", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches per-directory errors such as a missing settings folder, so the
                        // remaining directories are still scanned.
                        Logger.GetLogger("CAO").LogEvent(DEBUG_LOG_LEVEL, Marshal.GetHRForException(ex), "[CaoProv.ECHONETLite] {0}", ex);
                    }
                }

                // The result is sorted by class code in ascending order.
                return settingSet.OrderBy(x => x.ClassCode).ToList();
            }
            catch (Exception ex)
            {
                // Any other failure yields an empty list instead of an exception.
                Logger.GetLogger("CAO").LogEvent(DEBUG_LOG_LEVEL, Marshal.GetHRForException(ex), "[CaoProv.ECHONETLite] {0}", ex);
                return new List<EchoDeviceSetting>();
            }
        }
        #region Value取得メソッド
        /// <summary>
        /// 指定した変数名などで特定される、対応したEPCに対応するEPCのプロパティマップエントリの
        /// 情報（EchoPropertySetting型）を取得して返す
        /// </summary>
        /// <param name="variableName"></param>
        /// <returns></returns>
        public EchoPropertySetting GetProperty(string variableName)
        {
            lock (_instanceSyncRoot)
            {
                ApplyDeviceSetting();

                // An unknown name returns null instead of throwing. The lookup ignores case
                // because of the comparer given to _variableMap.
                return _variableMap.ContainsKey(variableName) ? _propertyMap[_variableMap[variableName]] : null;
            }
        }

        /// <summary>
        /// プロパティマップの持つ属性名を返す
        /// つまり、プロパティマップから取得したEPCに対応する、すべてのIEのIEデータ部の名称
        /// </summary>
        /// <returns></returns>
        public string[] GetVariableNames()
        {
            lock (_instanceSyncRoot)
            {
                ApplyDeviceSetting();

                // InformationOnly entries are left out, so normally only EPCs the device listed in
                // its Set or Get map appear. If those queries failed, the attributes from the
                // files decide instead.
                return _propertyMap
                    .Where(x => (x.Value.Attribute != VariableAttribute.InformationOnly))
                    .Select(x => x.Value.VariableName)
                    .ToArray();
            }
        }

        /// <summary>
        /// 各EPCに該当するIEデータの通信上の表獲得現（バイト配列）を各種値に変換して返す
        /// 数字値->ASCIIコード，数字値->長整数など
        /// </summary>
        /// <param name="setting">EPC指定子をもとに取得したプロパティ情報</param>
        /// <param name="timeout">待ち時間</param>
        /// <returns></returns>
        public object GetValue(EchoPropertySetting setting, int timeout)
        {
            // Write-only and information-only properties cannot be read; NotImplementedException
            // is thrown before any request is sent.
            if (setting.Attribute == VariableAttribute.WriteOnly || setting.Attribute == VariableAttribute.InformationOnly)
            {
                throw new NotImplementedException();
            }

            // Performs a blocking request to the device with the caller's timeout, then converts
            // the returned EDT bytes.
            var value = _manager.GetValue(this.Node.NodeAddress, this.ObjectCode, setting.PropertyCode, timeout);
            return EchoToPropertyValue(setting, value);
        }

        /// <summary>
        /// 各EPCに該当するIEデータの通信上の表獲得現（バイト配列）を各種値に変換して返す
        /// 数字値->ASCIIコード，数字値->長整数など
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static object EchoToPropertyValue(EchoPropertySetting setting, byte[] data)
        {
            // Dispatches on the declared value type. Integer types also receive setting.Digit, and
            // an unlisted type throws NotSupportedException. GetValue and notification handling
            // both use this.
            switch (setting.ValueType)
            {
                case EchoValueType.BOOL:
                    return EchonetUtil.EchoToBoolean(data, setting.TrueValue, setting.FalseValue);
                case EchoValueType.UI1: return EchonetUtil.EchoToInteger<byte>(data, setting.Digit);
                case EchoValueType.I1: return EchonetUtil.EchoToInteger<sbyte>(data, setting.Digit);
                case EchoValueType.UI2: return EchonetUtil.EchoToInteger<ushort>(data, setting.Digit);
                case EchoValueType.I2: return EchonetUtil.EchoToInteger<short>(data, setting.Digit);
                case EchoValueType.UI4: return EchonetUtil.EchoToInteger<uint>(data, setting.Digit);
                case EchoValueType.I4: return EchonetUtil.EchoToInteger<int>(data, setting.Digit);
                case EchoValueType.UI8: return EchonetUtil.EchoToInteger<ulong>(data, setting.Digit);
                case EchoValueType.I8: return EchonetUtil.EchoToInteger<long>(data, setting.Digit);
                case EchoValueType.ObjectCode: return EchonetUtil.EchoToObjectCode(data);
                case EchoValueType.String: return EchonetUtil.EchoToString(data);
                case EchoValueType.Date: return EchonetUtil.EchoToDate(data);
                case EchoValueType.Time: return EchonetUtil.EchoToTime(data);
                case EchoValueType.Elapsed: return EchonetUtil.EchoToElapsedTime(data);
                case EchoValueType.PropertyMap: return EchonetUtil.EchoToProperties(data);

                default: throw new NotSupportedException();
            }
        }
        #endregion

        #region Value設定メソッド
        /// <summary>
        /// 各EPCに該当するIEデータの通信上の表現（バイト配列）に値のタイプの種類に応じて変換する
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        /// <param name="timeout"></param>
        public void SetValue(EchoPropertySetting setting, object value, int timeout)
        {
            // The mirror of GetValue's guard: read-only and information-only properties cannot be
            // written.
            if (setting.Attribute == VariableAttribute.ReadOnly || setting.Attribute == VariableAttribute.InformationOnly)
            {
                throw new NotImplementedException();
            }

            byte[] frame;
            switch (setting.ValueType)
            {
                case EchoValueType.BOOL: frame = EchonetUtil.BooleanToEcho(value, setting.TrueValue, setting.FalseValue); break;
                case EchoValueType.UI1: frame = EchonetUtil.IntegerToEcho<byte>(value, setting.Digit); break;
                case EchoValueType.I1: frame = EchonetUtil.IntegerToEcho<sbyte>(value, setting.Digit); break;
                case EchoValueType.UI2: frame = EchonetUtil.IntegerToEcho<ushort>(value, setting.Digit); break;
                case EchoValueType.I2: frame = EchonetUtil.IntegerToEcho<short>(value, setting.Digit); break;
                case EchoValueType.UI4: frame = EchonetUtil.IntegerToEcho<uint>(value, setting.Digit); break;
                case EchoValueType.I4: frame = EchonetUtil.IntegerToEcho<int>(value, setting.Digit); break;
                case EchoValueType.UI8: frame = EchonetUtil.IntegerToEcho<ulong>(value, setting.Digit); break;
                case EchoValueType.I8: frame = EchonetUtil.IntegerToEcho<long>(value, setting.Digit); break;
                case EchoValueType.ObjectCode: frame = EchonetUtil.ObjectCodeToEcho(value); break;
                case EchoValueType.String: frame = EchonetUtil.StringToEcho(value); break;
                case EchoValueType.Date: frame = EchonetUtil.DateToEcho(value); break;
                case EchoValueType.Time: frame = EchonetUtil.TimeToEcho(value); break;
                // Elapsed and PropertyMap values can be decoded but not encoded, so writing them
                // throws, as does any unlisted type.
                case EchoValueType.Elapsed:
                case EchoValueType.PropertyMap:
                default: throw new NotImplementedException();
            }

            // Sends the encoded EDT for this property's EPC to the device with the caller's
            // timeout.
            _manager.SetValue(this.Node.NodeAddress, this.ObjectCode, setting.PropertyCode, frame, timeout);
        }

        /// <summary>
        /// プロパティマップの各要素値（EPC）から、各EPCに対応するプロパティ情報からプロパティマップへの
        /// 登録データオブジェクトを静的インスタンスに登録して返す。
        /// 同時に、該当するEPCに該当するIEのIEデータ部の形式指定子（型）に基づくIEにデータを格納する
        /// </summary>
        /// <returns></returns>
        public List<EchoPropertySetting> GetPropertyList()
        {
            lock (_instanceSyncRoot)
            {
                ApplyDeviceSetting();

                // Returns a new list, so callers can change it without touching the map; the
                // setting objects in it are still the instance's own.
                return new List<EchoPropertySetting>(_propertyMap.Values);
            }
        }

        /// <summary>
        /// 各EPCに該当するプロパティ名称リストを返す
        /// </summary>
        /// <param name="objectCode">ECHONET Lite機器オブジェクトコード</param>
        public static List<EchoPropertySetting> GetPropertyList(uint objectCode)
        {
            // Uses the file definitions only, with no device query, so attributes are those
            // written in the files. When the class has no file, only the superclass properties are
            // returned.
            var setting = FindDeviceSetting(ObjectCodeToClassCode(objectCode));
            return new List<EchoPropertySetting>(CreatePropertyMap(new EchoDeviceSetting[] { SUPERCLASS_SETTING, setting }).Values);
        }

        #endregion


        /// <summary>
        /// Treats settings as equal when their class codes match; GetDefinedClassList uses it to
        /// keep one setting per class.
        /// </summary>
        private class EchoDeviceSettingComparer : IEqualityComparer<EchoDeviceSetting>
        {
            #region IEqualityComparer<EchoDeviceSetting> メンバ

            public bool Equals(EchoDeviceSetting x, EchoDeviceSetting y)
            {
                return x.ClassCode == y.ClassCode;
            }

            public int GetHashCode(EchoDeviceSetting obj)
            {
                return obj.ClassCode.GetHashCode();
            }

            #endregion
        }
    }
}
