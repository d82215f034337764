using System;
using System.Text.RegularExpressions;
using System.Threading;
using ORiN2.ManagedCaoProvBase;
using Xunit;
using EchonetDevice;

namespace CaoProv.EchonetLite.Tests
{
    public class VariableTests : NetworkTest
    {
        [Fact]
        public void VariableNamesAreTheBuiltInsAndTheDevicesProperties()
        {
            StartNode("127.0.0.2");

            var names = (string[])Connect(AIR_CONDITIONER_2).get_VariableNames("");

            // The two built-in names come first, ahead of the device properties.
            Assert.Equal(new[] { "@MAKER_NAME", "@VERSION" }, new[] { names[0], names[1] });
            Assert.Contains("@SetTemperatureValue", names);
            Assert.Contains("@MeasuredRoomTemperature", names);
            // StandardVersion has the InformationOnly attribute for this device, as the
            // GetVariableList test shows, and is left out of the names.
            Assert.DoesNotContain("@StandardVersion", names);
            // The total pins the exact list: the two built-ins plus the device properties that
            // qualify.
            Assert.Equal(11, names.Length);
        }

        [Fact]
        public void ReadDecodesByValueType()
        {
            StartNode("127.0.0.2");
            var controller = Connect(AIR_CONDITIONER_2);

            // Names are matched case-insensitively, as "@maker_name" and "@settemperaturevalue"
            // show.
            Assert.Equal("ECHONET CONSORTIUM", Read(controller, "@maker_name"));
            Assert.Matches(new Regex(@"^\d+\.\d+\.\d+$"), (string)Read(controller, "@VERSION"));
            Assert.Equal(false, Read(controller, "@OperationStatus"));
            Assert.Equal((byte)25, Read(controller, "@settemperaturevalue"));
            Assert.Equal((sbyte)22, Read(controller, "@MeasuredRoomTemperature"));
            // A 3-byte value comes back as a uint.
            Assert.Equal(0xFFFFFFu, Read(controller, "@ManufacturerCode"));
            // A property map comes back as the decoded list of codes, not the raw bytes.
            Assert.Equal(new byte[] { 0x80, 0x81, 0xB0, 0xB3 }, Read(controller, "@SetPropertyMap"));
        }

        [Fact]
        public void AdHocVariableIsDefinedByItsOption()
        {
            StartNode("127.0.0.2");
            var controller = Connect(AIR_CONDITIONER_2);

            // With only a PropertyCode the type defaults to UI1, so the raw byte 0x41 is returned.
            Assert.Equal((byte)0x41, Read(controller, "Mode", "PropertyCode=0xB0"));
            // The raw byte at 0xB3 is 25, which a digit of 1 turns into 2.5.
            Assert.Equal(2.5, Read(controller, "Temperature", "PropertyCode=0xB3,ValueType=UI1,Digit=1"));
            // The same byte equals TrueValue, so read as BOOL it gives true.
            Assert.Equal(true, Read(controller, "Mode", "PropertyCode=0xB0,ValueType=BOOL,TrueValue=0x41,FalseValue=0x42"));
        }

        [Fact]
        public void UnknownOrIncompleteVariablesAreRefused()
        {
            StartNode("127.0.0.2");
            var controller = Connect(AIR_CONDITIONER_2);

            // An unknown "@" name fails as soon as it is added, while StandardVersion is accepted
            // by AddVariable and fails only when read.
            Assert.Throws<NotImplementedException>(() => controller.AddVariable("@NoSuchProperty", ""));
            Assert.Throws<NotImplementedException>(() => controller.AddVariable("@StandardVersion", "").Value);
            // An ad hoc BOOL needs both true and false bytes, and any ad hoc variable needs a
            // PropertyCode.
            Assert.Throws<ArgumentException>(() => controller.AddVariable("Status", "PropertyCode=0x80,ValueType=BOOL,FalseValue=0x31"));
            Assert.Throws<ArgumentException>(() => controller.AddVariable("Status", "ValueType=UI1"));
            // A property code the device does not hold is refused when the value is read.
            Assert.Throws<ArgumentException>(() => Read(controller, "Unknown", "PropertyCode=0x88"));
            // Without an ObjectCode option there is no device, so no "@" property variables exist.
            Assert.Throws<NotImplementedException>(() => Connect("").AddVariable("@OperationStatus", ""));
        }

        [Fact]
        public void WriteEncodesAndSendsTheValue()
        {
            var node = StartNode("127.0.0.2");
            var controller = Connect(AIR_CONDITIONER_2);

            // The string "27" is parsed and sent as one byte, and true is sent as the true byte
            // 0x30.
            Write(controller, "@SetTemperatureValue", "27");
            Write(controller, "@OperationStatus", true);

            Assert.Equal(new byte[] { 27 }, node.GetValue(DeviceNode.AIR_CONDITIONER, 0xB3));
            Assert.Equal(new byte[] { 0x30 }, node.GetValue(DeviceNode.AIR_CONDITIONER, 0x80));
            Assert.Equal((byte)27, Read(controller, "@SetTemperatureValue"));
        }

        [Fact]
        public void WritesThatTheDeviceOrTheSettingsRefuseFail()
        {
            var node = StartNode("127.0.0.2");
            var controller = Connect(AIR_CONDITIONER_2);

            // A read-only property is refused by the controller, while an ad hoc write is refused
            // by the device with ArgumentException. Either way the stored 22 is unchanged.
            Assert.Throws<NotImplementedException>(() => Write(controller, "@MeasuredRoomTemperature", 30));
            Assert.Throws<ArgumentException>(() => Write(controller, "Room", 30, "PropertyCode=0xBB"));
            Assert.Equal(new byte[] { 22 }, node.GetValue(DeviceNode.AIR_CONDITIONER, 0xBB));
        }

        [Fact]
        public void AnnouncedChangeReachesTheHostAsAMessage()
        {
            StartNode("127.0.0.2");
            var controller = Connect(AIR_CONDITIONER_2);
            CaoManagedProvMessageBase message = null;
            var received = new ManualResetEvent(false);
            // The handler keeps the message and signals the wait below; it runs on whatever thread
            // delivers the message.
            controller.OnMessage += m =>
            {
                message = m;
                received.Set();
            };

            // Changing the operation status makes the device announce the new value, which the
            // controller forwards as a message.
            Write(controller, "@OperationStatus", true);

            Assert.True(received.WaitOne(2000));
            // The message Number carries the EPC of the announced property, and Value carries its
            // decoded value.
            Assert.Equal(0x80, message.Number);
            Assert.Equal(true, message.Value);
        }
    }
}
