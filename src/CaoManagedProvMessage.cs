/*
 * Holds one immutable CAO message: a number, a value, a timestamp and three strings, all fixed at
 * construction. The shorter constructors chain to the six-argument one, filling the time with
 * DateTime.Now at creation and each omitted string with an empty string. The controller builds
 * messages this way from a property code and its new value.
 */
using System;
using ORiN2.CAO.Provider;
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;
using System.Runtime.InteropServices;

namespace CaoProv.EchonetLite
{
    [Serializable]
    [ComVisible(true)]
    [Guid("db497cd0-d8a2-4ecf-9b3c-dbd41bdb928d")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CaoManagedProvMessage : CaoManagedProvMessageBase
    {
        private readonly int _number;
        private readonly object _value;
        private readonly DateTime _datetime;
        private readonly string _description;
        private readonly string _source;
        private readonly string _destination;

        /// <summary>
        /// Uses DateTime.Now captured when the message is built, not when it is read.
        /// </summary>
        public CaoManagedProvMessage(int number, object value)
            : this(number, value, System.DateTime.Now, string.Empty, string.Empty, string.Empty)
        {
        }

        public CaoManagedProvMessage(int number, object value, DateTime datetime)
            : this(number, value, datetime, string.Empty, string.Empty, string.Empty)
        {
        }

        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description)
            : this(number, value, datetime, description, string.Empty, string.Empty)
        {
        }

        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description, string source)
            : this(number, value, datetime, description, source, string.Empty)
        {
        }

        /// <summary>
        /// Stores the values as given, with no null checks, so a null description, source or
        /// destination is returned as null.
        /// </summary>
        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description, string source, string destination)
        {
            this._number = number;
            this._value = value;
            this._datetime = datetime;
            this._description = description;
            this._source = source;
            this._destination = destination;
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        /// <summary>
        /// Does nothing because every field is readonly and there is nothing to reset.
        /// </summary>
        public override void Clear()
        {
        }

        /// <summary>
        /// Replying throws NotImplementedException for any data.
        /// </summary>
        public override void Reply(object vntData)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns the stored DateTime boxed as an object.
        /// </summary>
        public override object DateTime
        {
            get { return _datetime; }
        }

        public override string Description
        {
            get { return _description; }
        }

        public override string Destination
        {
            get { return _destination; }
        }

        public override int Number
        {
            get
            {
                return this._number;
            }
        }

        public override string Source
        {
            get { return _source; }
        }

        /// <summary>
        /// Returns the value object passed to the constructor, e.g. a property's new value when
        /// built by the controller.
        /// </summary>
        public override object Value
        {
            get
            {
                return this._value;
            }
        }
    }
}
