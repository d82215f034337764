// Stand-in for the CAO engine's managed provider base library (ORiN2.ManagedCaoProvBase): the base
// classes that the provider's objects derive from, with the members they override or call, and the
// host's side that the CAO engine would call (Connect, Disconnect, Execute, AddVariable, OnMessage).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ORiN2.ManagedCaoProvBase
{
    /// <summary>
    /// Log levels, most important first.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        System,
        Detail
    }

    /// <summary>
    /// Writes each event to standard error, with the logger's name and the level.
    /// </summary>
    public class Logger
    {
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }

        public void LogEvent(LogLevel level, string format, params object[] args)
        {
            Console.Error.WriteLine("{0} {1}: {2}", _name, level, string.Format(format, args));
        }

        public void LogEvent(LogLevel level, int hresult, string format, params object[] args)
        {
            Console.Error.WriteLine("{0} {1} 0x{2:X8}: {3}", _name, level, hresult, string.Format(format, args));
        }
    }

    public static class ManagedCaoProvUtility
    {
        /// <summary>
        /// A decimal becomes COM currency; any other value is returned as it is.
        /// </summary>
        public static object ConvertDecimalToCy(object value)
        {
            return value is decimal ? new CurrencyWrapper((decimal)value) : value;
        }
    }

    /// <summary>
    /// Common base of every provider object.
    /// </summary>
    public abstract class CaoManagedProvBase
    {
        public string Name { get; private set; }
        public CaoManagedProvBase Parent { get; private set; }

        protected virtual void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
        }

        protected abstract void DisposeManagedObjects();
        protected abstract void DisposeUnmanagedObjects();

        /// <summary>
        /// Names the object and attaches it to its parent, then lets it initialize itself.
        /// </summary>
        internal void Initialize(string name, string option, CaoManagedProvBase parent)
        {
            Name = name;
            Parent = parent;
            FinalInitialize(name, option, parent);
        }
    }

    public abstract class CaoManagedProvControllerBase : CaoManagedProvBase
    {
        private readonly Dictionary<string, Func<string, object, object>> _executeFunctions = new Dictionary<string, Func<string, object, object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised by FireOnMessage; the host listens to it.
        /// </summary>
        public event Action<CaoManagedProvMessageBase> OnMessage;

        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        protected abstract bool ProviderCancelEnabled { get; }
        protected abstract void FinalConnect(string bstrName, string bstrOption);
        protected abstract void FinalDisconnect();
        protected abstract object FinalExecute(string command, object data);
        public abstract object get_CommandNames(string bstrOption);
        public abstract object get_ExtensionNames(string bstrOption);
        public abstract object get_FileNames(string bstrOption);
        public abstract object get_RobotNames(string bstrOption);
        public abstract object get_TaskNames(string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvCommandBase CreateCommand(string name, string option);
        protected abstract CaoManagedProvExtensionBase CreateExtension(string name, string option);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
        protected abstract CaoManagedProvRobotBase CreateRobot(string name, string option);
        protected abstract CaoManagedProvTaskBase CreateTask(string name, string option);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);

        /// <summary>
        /// Execute runs the function registered under the command's name, before FinalExecute.
        /// </summary>
        protected void RegistExecuteFunction(string name, Func<string, object, object> function)
        {
            _executeFunctions[name] = function;
        }

        protected void FireOnMessage(CaoManagedProvMessageBase message, int option)
        {
            var handler = OnMessage;
            if (handler != null)
            {
                handler(message);
            }
        }

        public void Connect(string name, string option)
        {
            FinalConnect(name, option);
        }

        public void Disconnect()
        {
            FinalDisconnect();
        }

        public object Execute(string command, object parameter)
        {
            Func<string, object, object> function;
            if (_executeFunctions.TryGetValue(command, out function))
            {
                return function(command, parameter);
            }
            return FinalExecute(command, parameter);
        }

        public CaoManagedProvVariableBase AddVariable(string name, string option)
        {
            var variable = CreateVariable(name, option);
            variable.Initialize(name, option, this);
            return variable;
        }

        /// <summary>
        /// Stands in for COM registration: writes the ProgId key (its default value the
        /// description, a CLSID subkey holding the type's GUID) and CLSID\{guid}\ProgId.
        /// </summary>
        public static void RegasmRegisterLocalServer(Type type, string progId, string description)
        {
            string clsid = type.GUID.ToString("B");
            using (var key = Registry.ClassesRoot.CreateSubKey(progId))
            {
                key.SetValue("", description);
                using (var clsidKey = key.CreateSubKey("CLSID"))
                {
                    clsidKey.SetValue("", clsid);
                }
            }
            using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\ProgId"))
            {
                key.SetValue("", progId);
            }
        }

        /// <summary>
        /// Removes what RegasmRegisterLocalServer wrote for the type.
        /// </summary>
        public static void RegasmUnregisterLocalServer(Type type)
        {
            string clsid = @"CLSID\" + type.GUID.ToString("B");
            using (var key = Registry.ClassesRoot.OpenSubKey(clsid + @"\ProgId"))
            {
                string progId = key == null ? null : key.GetValue("") as string;
                if (!string.IsNullOrEmpty(progId))
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(progId, false);
                }
            }
            Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
        }
    }

    public abstract class CaoManagedProvVariableBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract int Microsecond { get; }
        public abstract object Value { get; set; }
    }

    public abstract class CaoManagedProvMessageBase : CaoManagedProvBase
    {
        public abstract void Clear();
        public abstract void Reply(object vntData);
        public abstract object DateTime { get; }
        public abstract string Description { get; }
        public abstract string Destination { get; }
        public abstract int Number { get; }
        public abstract string Source { get; }
        public abstract object Value { get; }
    }

    public abstract class CaoManagedProvCommandBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Cancel();
        public abstract object Execute(int lOption);
        public abstract object Parameters { get; set; }
        public abstract int State { get; }
        public abstract int Timeout { get; set; }
    }

    public abstract class CaoManagedProvExtensionBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        protected abstract object FinalExecute(string bstrCommand, object vntParam);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }

    public abstract class CaoManagedProvFileBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Copy(string bstrName, string bstrOption);
        public abstract object DateCreated { get; }
        public abstract object DateLastAccessed { get; }
        public abstract object DateLastModified { get; }
        public abstract void Delete(string bstrOption);
        protected abstract object FinalExecute(string bstrCommand, object vntParam);
        public abstract void Move(string bstrName, string bstrOption);
        public abstract string Path { get; }
        public abstract string Run(string bstrOption);
        public abstract int Size { get; }
        public abstract string Type { get; }
        public abstract object Value { get; set; }
        public abstract object get_FileNames(string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }

    public abstract class CaoManagedProvRobotBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Accelerate(int lAxis, float fAccel, float fDecel);
        public abstract void Change(string bstrName);
        public abstract void Chuck(string bstrOption);
        public abstract void Drive(int lNo, float fMov, string bstrOpt);
        protected abstract object FinalExecute(string bstrCommand, object vntParam);
        public abstract void GoHome();
        public abstract void Halt(string bstrOption);
        public abstract void Hold(string bstrOption);
        public abstract void Move(int lComp, object vntPose, string bstrOpt);
        public abstract void Rotate(object vntRotSuf, float fDeg, object vntPivot, string bstrOpt);
        public abstract void Speed(int lAxis, float fSpeed);
        public abstract void Unchuck(string bstrOption);
        public abstract void Unhold(string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }

    public abstract class CaoManagedProvTaskBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Delete(string bstrOption);
        protected abstract object FinalExecute(string bstrCommand, object vntParam);
        public abstract string FileName { get; }
        public abstract void Start(int lMode, string bstrOption);
        public abstract void Stop(int lMode, string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }
}
