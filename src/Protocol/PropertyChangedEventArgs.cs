/*
 * Holds one property change: the device, its one-byte property code and the new value, all fixed
 * at construction.
 */
namespace CaoProv.EchonetLite.Protocol
{
    class PropertyChangedEventArgs
    {
        public Device Device { get; private set; }
        public byte PropertyCode { get; private set; }
        public object Value { get; private set; }

        public PropertyChangedEventArgs(Device dev, byte propertyCode, object value)
        {
            Device = dev;
            PropertyCode = propertyCode;
            Value = value;
        }
    }
}
