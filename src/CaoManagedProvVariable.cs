/*
 * Represents one readable and writable value exposed through the controller. It is either a
 * reserved variable (@MAKER_NAME or @VERSION) answered locally, a named device property, or a
 * property described by the option string. FinalInitialize decides which of these applies and
 * stores an EchoPropertySetting for the last two. Value then reads or writes that setting through
 * the parent controller, which forwards to the connected device.
 */
using System;
using ORiN2.CAO.Provider;
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;
using System.Runtime.InteropServices;
using System.Reflection;
using CaoProv.EchonetLite.Setting;

namespace CaoProv.EchonetLite
{
    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvVariable : CaoManagedProvVariableBase
    {
        /// <summary>
        /// Reserved names are compared against uppercased variable names, so these constants must
        /// stay in upper case.
        /// </summary>
        public static readonly string VAR_NAME_VERSION = "@VERSION";
        public static readonly string VAR_NAME_MAKER_NAME = "@MAKER_NAME";
        /// <summary>
        /// Stays null for the reserved names; set during initialization otherwise.
        /// </summary>
        private EchoPropertySetting _property;

        /// <summary>
        /// Null when Parent is not a CaoManagedProvController.
        /// </summary>
        private CaoManagedProvController Controller
        {
            get
            {
                return Parent as CaoManagedProvController;
            }
        }

        #region 初期化メソッド

        /// <summary>
        /// Reserved names are checked first, case-insensitively, so they work even with no device
        /// connected. Other names need a device; a name starting with @ must match a property the
        /// device knows, otherwise NotImplementedException is thrown. Any other name is a custom
        /// variable built from the option string, with the name itself as its description.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            if (bstrName.ToUpper() == VAR_NAME_VERSION || bstrName.ToUpper() == VAR_NAME_MAKER_NAME)
            {
                return;
            }
            if (Controller.Device == null)
            {
                throw new NotImplementedException();
            }
            if (bstrName.StartsWith("@"))
            {
                EchoPropertySetting ep = Controller.Device.GetProperty(bstrName);
                if (ep == null)
                {
                    throw new NotImplementedException();
                }
                _property = ep;
                return;
            }

            var option = new OptionStringParser(bstrOption);
            if (!option.ContainsKey("PropertyCode"))
            {
                throw new ArgumentException();
            }
            byte propertyCode = EchonetUtil.StringToInteger<byte>(option["PropertyCode"]);

            // ValueType defaults to UI1 and is parsed by enum name. BOOL needs both TrueValue and
            // FalseValue: e.g. ValueType BOOL with only TrueValue given throws ArgumentException
            // at the FalseValue check.
            EchoValueType valueType = EchoValueType.UI1;
            byte? trueValue = null;
            byte? falseValue = null;
            byte? digit = null;

            if (option.ContainsKey("ValueType"))
            {
                valueType = (EchoValueType)Enum.Parse(typeof(EchoValueType), option["ValueType"]);
            }
            if (option.ContainsKey("TrueValue"))
            {
                trueValue = EchonetUtil.StringToInteger<byte>(option["TrueValue"]);
            }
            else if (valueType == EchoValueType.BOOL)
            {
                throw new ArgumentException();
            }
            if (option.ContainsKey("FalseValue"))
            {
                falseValue = EchonetUtil.StringToInteger<byte>(option["FalseValue"]);
            }
            else if (valueType == EchoValueType.BOOL)
            {
                throw new ArgumentException();
            }
            // Digit is optional and stays null when absent.
            if (option.ContainsKey("Digit"))
            {
                digit = EchonetUtil.StringToInteger<byte>(option["Digit"]);
            }

            _property = new EchoPropertySetting
            {
                PropertyCode = propertyCode,
                ValueType = valueType,
                Description = new DescriptionSetting(bstrName),
                TrueValue = trueValue,
                FalseValue = falseValue,
                Digit = digit
            };
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #endregion
        #region プロパティ

        public override int Attribute
        {
            get { return 0; }
        }

        /// <summary>
        /// Returns null for reserved variables, since they have no property setting; custom
        /// variables return their own name as description.
        /// </summary>
        public override string Help
        {
            get
            {
                if (_property == null)
                {
                    return null;
                }
                if (_property.Description == null)
                {
                    return null;
                }
                return _property.Description.ToString();
            }
        }

        public override int Microsecond
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object Value
        {
            get
            {
                if (Name.ToUpper() == VAR_NAME_MAKER_NAME)
                {
                    return MakerName;
                }
                if (Name.ToUpper() == VAR_NAME_VERSION)
                {
                    return Version;
                }

                return ManagedCaoProvUtility.ConvertDecimalToCy(Controller.GetValue(_property));
            }
            // Forwards every written value to the controller together with the stored setting.
            set
            {
                Controller.SetValue(_property, value);
            }
        }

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

        static string Version
        {
            get
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }
        static string MakerName
        {
            get
            {
                return "ECHONET CONSORTIUM";
            }
        }

        #endregion
    }
}
