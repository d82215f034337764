/*
 * Defines the data-contract model for device class settings. Each EchoDeviceSetting carries a
 * class code, a DescriptionSetting and a list of EchoPropertySetting entries, and CommonSetting
 * supplies two built-in instances. Numeric codes and enum values are kept as typed properties but
 * serialized through string twins; these use EchonetUtil to write "0x" hex and accept hex or
 * decimal text on read. DescriptionSetting resolves localized text using a culture read once from
 * the registry and shared by all instances, falling back to its plain value. Variable names are
 * stored with a leading '@'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Globalization;
using Microsoft.Win32;

namespace CaoProv.EchonetLite.Setting
{
    /// <summary>
    /// Built-in settings created in code. readonly fixes only the field references; the lists and
    /// entries inside them remain mutable.
    /// </summary>
    public static class CommonSetting
    {
        /// <summary>
        /// Property set with class code 0x0000, keyed by property codes from 0x80 to 0x9F. Entries
        /// without a ValueType keep default(EchoValueType), and entries without an Attribute keep
        /// default(VariableAttribute), so their string twins serialize as absent.
        /// </summary>
        public static readonly EchoDeviceSetting DEVICE_SUPERCLASS_SETTING = new EchoDeviceSetting
        {
            ClassCode = 0x0000,
            Description = new DescriptionSetting("Undifined"),
            Properties = new List<EchoPropertySetting>{
                new EchoPropertySetting
                {
                    // Boolean entries give the byte for true and the byte for false, the pair that
                    // EchonetUtil.EchoToBoolean and BooleanToEcho take. Here 0x30 means true,
                    // while fault status and power saving below use 0x41 and 0x42. Digit on the
                    // cumulative consumption entry is a decimal scale of the kind
                    // EchoToIntegerSingle applies, where raw 12345 with Digit 3 reads as 12.345.
                    PropertyCode = 0x80,
                    VariableName = "@OperationStatus",
                    Description = new DescriptionSetting("Operation status"), 
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.BOOL,
                    TrueValue = 0x30,
                    FalseValue = 0x31
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x81,
                    Description = new DescriptionSetting("Installation location"), 
                    VariableName = "@InstallationLocation",
                    Attribute = VariableAttribute.ReadWrite,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x82,
                    Description = new DescriptionSetting("Standard version information"), 
                    VariableName = "@StandardVersion",
                    Attribute = VariableAttribute.ReadOnly,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x83,
                    VariableName = "@IdentificationNumber",
                    Description = new DescriptionSetting("Identification number"), 
                    Attribute = VariableAttribute.ReadOnly,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x84,
                    VariableName = "@MeasuredInstantaneousPowerConsumption",
                    Description = new DescriptionSetting("Measured instantaneous power consumption"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI2
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x85,
                    VariableName = "@MeasuredCumulativePowerConsumption",
                    Description = new DescriptionSetting("Measured cumulative power consumption"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI4,
                    Digit = 3,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x86,
                    VariableName = "@ManufacturerErrorCode",
                    Description = new DescriptionSetting("Manufacturer’s fault code"), 
                    Attribute = VariableAttribute.ReadOnly,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x87,
                    VariableName = "@CurrentLimitSetting",
                    Description = new DescriptionSetting("Current limit setting"),
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.UI1,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x88,
                    VariableName = "@FaultStatus",
                    Description = new DescriptionSetting("Fault status"),
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.BOOL,
                    TrueValue = 0x41,
                    FalseValue = 0x42,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x89,
                    VariableName = "@FaultDescription",
                    Description = new DescriptionSetting("Fault description"),
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI2,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x8a,
                    VariableName = "@ManufacturerCode",
                    Description = new DescriptionSetting("Manufacturer code"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.ObjectCode,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x8b,
                    VariableName = "@BusinessFacilityCode",
                    Description = new DescriptionSetting("Business facility code"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.ObjectCode,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x8c,
                    VariableName = "@ProductCode",
                    Description = new DescriptionSetting("Production number"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.String,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x8d,
                    VariableName = "@ProductionNumber",
                    Description = new DescriptionSetting("製造番号"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.String,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x8e,
                    VariableName = "@ProductionDate",
                    Description = new DescriptionSetting("Production date"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.Date,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x8f,
                    VariableName = "@PowerSavingOperationSetting",
                    Description = new DescriptionSetting("Power-saving operation setting"), 
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.BOOL,
                    TrueValue = 0x41,
                    FalseValue = 0x42,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x93,
                    VariableName = "@RemoteControlSetting",
                    Description = new DescriptionSetting("Remote control setting"),
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.UI1,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x97,
                    VariableName = "@CurrentTimeSetting",
                    Description = new DescriptionSetting("Current time setting"), 
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.Time,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x98,
                    VariableName = "@CurrentDateSetting",
                    Description = new DescriptionSetting("Current date setting"), 
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.Date,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x99,
                    VariableName = "@PowerLimitSetting",
                    Description = new DescriptionSetting("Power limit setting"), 
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.UI2,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x9a,
                    VariableName = "@CumulativeOperationTime",
                    Description = new DescriptionSetting("Cumulative operating time"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.Elapsed,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x9d,
                    VariableName = "@StatusChangeAnnouncementPropertyMap",
                    Description = new DescriptionSetting("Status change announcement property map"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.PropertyMap,
                },
new EchoPropertySetting
                {
                    PropertyCode = 0x9e,
                    VariableName = "@SetPropertyMap",
                    Description = new DescriptionSetting("Set property map"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.PropertyMap,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x9f,
                    VariableName = "@GetPropertyMap",
                    Description = new DescriptionSetting("Get property map"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.PropertyMap,
                },
            },
        };

        /// <summary>
        /// Property set with class code 0x0EF0. It repeats some superclass codes under its own
        /// variable names and adds codes from 0xBF to 0xD7.
        /// </summary>
        public static readonly EchoDeviceSetting NODE_PROFILE_SETTING = new EchoDeviceSetting
        {
            ClassCode = 0x0ef0,
            Description = new DescriptionSetting("Node profile"),
            Properties = new List<EchoPropertySetting>{
                new EchoPropertySetting
                {
                    // The 0xBF entry below sets no Attribute, so it keeps
                    // default(VariableAttribute) rather than ReadOnly like its neighbours.
                    PropertyCode = 0x80,
                    VariableName = "@OperatingState",
                    Description = new DescriptionSetting("Operation status"), 
                    Attribute = VariableAttribute.ReadWrite,
                    ValueType = EchoValueType.BOOL,
                    TrueValue = 0x30,
                    FalseValue = 0x31
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x82,
                    VariableName = "@VersionInformation",
                    Description = new DescriptionSetting("Version information"), 
                    Attribute = VariableAttribute.ReadOnly,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x83,
                    VariableName = "@IdentificationNumber",
                    Description = new DescriptionSetting("Identification number"), 
                    Attribute = VariableAttribute.ReadOnly,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0x89,
                    VariableName = "@FaultContent",
                    Description = new DescriptionSetting("Fault content"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI2,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0xbf,
                    VariableName = "@UniqueIdentifierData",
                    Description = new DescriptionSetting("Unique identifier data"), 
                    ValueType = EchoValueType.UI2,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0xd3,
                    VariableName = "@NumberOfSelfNodeInstances",
                    Description = new DescriptionSetting("Number of self-node instances"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.ObjectCode,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0xd4,
                    VariableName = "@NumberOfSelfNodeClasses",
                    Description = new DescriptionSetting("Number of self-node classes"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI2,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0xd5,
                    VariableName = "@InstanceListNotification",
                    Description = new DescriptionSetting("Instance list notification"), 
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI1,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0xd6,
                    VariableName = "@SelfNodeInstanceListS",
                    Description = new DescriptionSetting("Self-node instance list S"),
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI1,
                },
                new EchoPropertySetting
                {
                    PropertyCode = 0xd7,
                    VariableName = "@SelfNodeClassListS",
                    Description = new DescriptionSetting("Self-node class list S"),
                    Attribute = VariableAttribute.ReadOnly,
                    ValueType = EchoValueType.UI1,
                },
            }
        };
    }

    /// <summary>
    /// Text with optional per-language overrides. Only Value and Localization are data members.
    /// LocalMap is the working store and Localization converts to and from it, so the dictionary
    /// itself is never serialized.
    /// </summary>
    [DataContract]
    public class DescriptionSetting
    {
        /// <summary>
        /// Guards the one-time, process-wide lookup of _culture across threads.
        /// </summary>
        private static readonly Object _syncRoot = new Object();
        /// <summary>
        /// Null until the first GetDescription call, then fixed for the rest of the process, so
        /// later registry changes are not seen.
        /// </summary>
        private static CultureInfo _culture = null;

        /// <summary>
        /// Keys compare case-insensitively, so "ja-JP" and "JA-jp" share one entry and a
        /// CultureInfo name matches however the language was written.
        /// </summary>
        private void Init()
        {
            LocalMap = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        }

        public DescriptionSetting() { Init(); }
        public DescriptionSetting(string desc) { Init(); Value = desc; }
        /// <summary>
        /// DataContractSerializer does not run constructors, so without this hook LocalMap would be
        /// null when the Localization setter runs during deserialization.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingObject(StreamingContext sc) { Init(); }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// Only Init replaces the dictionary; callers edit its entries in place.
        /// </summary>
        public Dictionary<string, string> LocalMap { get; private set; }

        /// <summary>
        /// Returns null when no language is set, and EmitDefaultValue = false then omits the member
        /// from output. Entries with null or empty text are left out, so a map holding only empty
        /// values serializes as an empty list.
        /// </summary>
        [DataMember(Name = "localization", EmitDefaultValue = false)]
        public List<LocalizationDescription> Localization
        {
            get
            {
                if (LocalMap.Count == 0) { return null; }
                return LocalMap.Where(x => !String.IsNullOrEmpty(x.Value)).Select(x => new LocalizationDescription { Language = x.Key, Value = x.Value }).ToList();
            }
            // Replaces all entries. With duplicate languages the later item wins, and a null list
            // leaves the map empty.
            set
            {
                LocalMap.Clear();
                if (value != null)
                {
                    foreach (var item in value)
                    {
                        LocalMap[item.Language] = item.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the LocaleID value under the Option subkey of a fixed CLSID in the 32-bit view of
        /// HKEY_CLASSES_ROOT and builds a CultureInfo from it. Any failure falls back to the
        /// current culture; a missing key, for example, leaves ck null and GetValue throws. Because
        /// of the null check under the lock, only the first caller performs the lookup.
        /// </summary>
        static void InitCulture()
        {
            lock (_syncRoot)
            {
                if (_culture == null)
                {
                    try
                    {
                        using (var hk = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                        {
                            using (var ck = hk.OpenSubKey(@"CLSID\{60555f1b-e473-4250-bb43-933990fbeced}\Option"))
                            {
                                _culture = new CultureInfo(Convert.ToInt32(ck.GetValue("LocaleID")));
                            }
                        }
                    }
                    catch
                    {
                        _culture = CultureInfo.CurrentCulture;
                    }
                }
            }
        }

        /// <summary>
        /// Walks from the configured culture through its parents until the invariant culture and
        /// returns the first localized entry; for ja-JP it tries "ja-JP", then "ja". A matching
        /// entry whose text is null returns an empty string instead of falling back. With no match
        /// it returns Value, or an empty string when Value is null.
        /// </summary>
        public string GetDescription()
        {
            InitCulture();
            for (var C = _culture; C != CultureInfo.InvariantCulture; C = C.Parent)
            {
                if (LocalMap.ContainsKey(C.Name))
                {
                    if (LocalMap[C.Name] == null) { return String.Empty; }
                    return LocalMap[C.Name];
                }
            }

            return Value ?? String.Empty;
        }

        /// <summary>
        /// Clearing the map makes the new text apply in every culture, since no localized entry is
        /// left to override it.
        /// </summary>
        public void SetDescription(string description)
        {
            LocalMap.Clear();
            Value = description;
        }

        public override string ToString()
        {
            return GetDescription();
        }

    }

    /// <summary>
    /// One language and text pair in the serialized localization list. Language is matched against
    /// culture names such as "ja".
    /// </summary>
    [DataContract]
    public class LocalizationDescription
    {
        [DataMember(Name = "language")]
        public string Language { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// One device class. ClassCode is not a data member; it is serialized first as ClassCodeStr,
    /// written as "0x" with four uppercase hex digits and read back from hex or decimal text.
    /// </summary>
    [DataContract]
    public class EchoDeviceSetting
    {
        [DataMember(Name = "description", IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public DescriptionSetting Description { get; set; }

        public UInt16 ClassCode { get; set; }

		[Obsolete("Please use ClassCode property")]
        [DataMember(IsRequired = true, Name = "classCode", Order = 0)]
        public string ClassCodeStr
        {
            get { return EchonetUtil.IntegerToCodeString(ClassCode, 4); }
            // Parses through StringToInteger<UInt16>, so "0x0EF0" and "3824" give the same code;
            // hex wider than two bytes throws FormatException.
            set { ClassCode = EchonetUtil.StringToInteger<UInt16>(value); }
        }

        /// <summary>
        /// Not required, so it stays null when absent from the data, because no constructor or
        /// initializer runs during deserialization.
        /// </summary>
        [DataMember(Name="properties", IsRequired = false, Order = 2)]
        public List<EchoPropertySetting> Properties { get; set; }
    }

    /// <summary>
    /// One property of a device class. Each typed property has a string twin that does the
    /// serialization, in the sequence set by the Order values.
    /// </summary>
    [DataContract]
    public class EchoPropertySetting
    {
        /// <summary>
        /// Serialized through PropertyCodeStr as "0x" with two hex digits, e.g. "0x80".
        /// </summary>
        public Byte PropertyCode { get; set; }

        [Obsolete("Please use PropertyCode property")]
        [DataMember(IsRequired = true, Name = "propertyCode", Order = 0)]
        public string PropertyCodeStr { get { return EchonetUtil.IntegerToCodeString(PropertyCode, 2); } set { PropertyCode = EchonetUtil.StringToInteger<Byte>(value); } }

        /// <summary>
        /// Starts as an empty string for objects built in code.
        /// </summary>
        private string _variableName = "";
        [DataMember(IsRequired = true, Name = "variableName", Order = 2)]
        public string VariableName 
        {
            get { return _variableName; }
            set
            {
                // Adds a leading '@' when it is missing, so "OperationStatus" and
                // "@OperationStatus" store the same name; the value must not be null.
                _variableName = value.StartsWith("@") ? value : "@" + value;
            }
        }

        public EchoValueType ValueType { get; set; }

        [Obsolete("Please use ValueType property")]
        [DataMember(IsRequired = false, Name = "valueType",EmitDefaultValue=false, Order = 3)]
        public string ValueTypeStr
        {
            // The default enum value reads as null and is omitted from output.
            get { return (ValueType == default(EchoValueType)) ? null : ValueType.ToString(); }
            set
            {
                // Names parse case-insensitively, so "ui2" gives UI2. An unknown name throws
                // ArgumentException from Enum.Parse, and null or empty text selects UI1.
                if (!String.IsNullOrEmpty(value))
                {
                    ValueType = (EchoValueType)Enum.Parse(typeof(EchoValueType), value, true);
                }
                else
                {
                    ValueType = EchoValueType.UI1;
                }
            }
        }

        public VariableAttribute Attribute { get; set; }

        [Obsolete("Please use Attribute property")]
        [DataMember(Name="attribute",IsRequired=false,EmitDefaultValue=false, Order = 4)]
        public string AttributeStr
        {
            // As with ValueTypeStr, the default value reads as null and is omitted from output.
            get { return (Attribute == default(VariableAttribute)) ? null : Attribute.ToString(); }
            set 
            { 
                // Case-insensitive parse, e.g. "readonly" gives ReadOnly; null or empty text
                // selects ReadWrite.
                if(!String.IsNullOrEmpty(value))
                {
                    Attribute = (VariableAttribute)Enum.Parse(typeof(VariableAttribute), value, true);
                }
                else
                {
                    Attribute = VariableAttribute.ReadWrite;
                }
            }
        }

        [DataMember(Name="description",IsRequired=false,EmitDefaultValue=false, Order = 1)]
        public DescriptionSetting Description { get; set; }

        /// <summary>
        /// Byte that stands for true in the stored data, or null when not configured. The
        /// EchonetUtil boolean methods throw ArgumentException unless both TrueValue and FalseValue
        /// are set.
        /// </summary>
        public Byte? TrueValue { get; set; }
        [Obsolete("Please use TrueValue property")]
        [DataMember(Name = "trueValue", IsRequired = false, EmitDefaultValue = false, Order = 5)]
        public string TrueValueStr
        {
            // Written as "0x" plus two hex digits, e.g. "0x30". It is read from hex or decimal
            // text, and a value that does not fit in a byte throws.
            get { return TrueValue.HasValue ? EchonetUtil.IntegerToCodeString(TrueValue.Value, 2) : null; }
            set { if (value == null) TrueValue = null; else TrueValue = EchonetUtil.StringToInteger<Byte>(value); }
        }

        /// <summary>
        /// Byte that stands for false, under the same rules as TrueValue.
        /// </summary>
        public Byte? FalseValue { get; set; }

        [Obsolete("Please use FalseValue property")]
        [DataMember(Name = "falseValue", IsRequired = false, EmitDefaultValue = false, Order = 6)]
        public string FalseValueStr
        {
            // Same encoding as TrueValueStr.
            get { return FalseValue.HasValue ? EchonetUtil.IntegerToCodeString(FalseValue.Value, 2) : null; }
            set { if (value == null) FalseValue = null; else FalseValue = EchonetUtil.StringToInteger<Byte>(value); }
        }

        /// <summary>
        /// Decimal places for scaled integers, serialized as a plain number rather than hex text;
        /// null is omitted from output.
        /// </summary>
        [DataMember(Name = "digit",IsRequired=false,EmitDefaultValue=false, Order = 7)]
        public Byte? Digit { get; set; }

        /// <summary>
        /// Optional text; null is omitted from output.
        /// </summary>
        [DataMember(Name="defaultItemName",IsRequired=false,EmitDefaultValue=false, Order = 7)]
        public String DefaultItemName { get; set; }
    }
}
