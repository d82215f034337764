using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    public class ExecuteTests : NetworkTest
    {
        [Fact]
        public void GetDeviceListListsEveryDiscoveredObject()
        {
            StartNode("127.0.0.2");
            StartNode("127.0.0.3");
            // An empty option connects without a target device, which is enough for node-wide
            // commands.
            var controller = Connect("");

            // The string argument to GetDeviceList is numeric, and a negative value is refused
            // below.
            var rows = Rows(controller.Execute("GetDeviceList", "500"));

            // Each node contributes two rows (the one-node case below has 2), so two nodes give 4.
            // A row holds object code, identification, address and class name.
            Assert.Equal(4, rows.Length);
            Assert.Contains("0x0EF001|" + ID_2 + "|127.0.0.2|Node profile", rows);
            Assert.Contains("0x013001|" + ID_3 + "|127.0.0.3|Home air conditioner", rows);
            Assert.Throws<ArgumentException>(() => controller.Execute("GetDeviceList", "-1"));
        }

        [Fact]
        public void RefreshDeviceListFindsANodeThatCameUpLater()
        {
            StartNode("127.0.0.2");
            var controller = Connect("");
            Assert.Equal(2, Rows(controller.Execute("GetDeviceList", "300")).Length);

            StartNode("127.0.0.3");
            // The second node is not listed yet even though it is running: the list changes only
            // after RefreshDeviceList.
            Assert.Equal(2, Rows(controller.Execute("GetDeviceList", "300")).Length);
            controller.Execute("RefreshDeviceList", "");

            Assert.Contains("0x013001|" + ID_3 + "|127.0.0.3|Home air conditioner", Rows(controller.Execute("GetDeviceList", "500")));
        }

        [Fact]
        public void GetVariableListTakesAttributesFromTheDeviceMaps()
        {
            StartNode("127.0.0.2");
            var rows = Rows(Connect(AIR_CONDITIONER_2).Execute("GetVariableList", ""));

            // Fields are name, description, property code, attribute, type, true byte, false byte,
            // an empty field here, and the name without "@". Attributes come from the device's
            // property maps, which is why StandardVersion shows InformationOnly here.
            Assert.Contains("@SetTemperatureValue|Set temperature value|0xB3|ReadWrite|UI1||||SetTemperatureValue", rows);
            Assert.Contains("@MeasuredRoomTemperature|Measured value of room temperature|0xBB|ReadOnly|I1||||MeasuredRoomTemperature", rows);
            Assert.Contains("@OperationStatus|Operation status|0x80|ReadWrite|BOOL|0x30|0x31||OperationStatus", rows);
            Assert.Contains("@StandardVersion|Standard version information|0x82|InformationOnly|UI1||||StandardVersion", rows);
        }

        [Fact]
        public void GetVariableListWithAnObjectCodeGivesTheClassDefinition()
        {
            var controller = Connect("");

            var rows = Rows(controller.Execute("GetVariableList", "0x013001"));

            // Taken from the class definition rather than a device, StandardVersion shows ReadOnly
            // instead of InformationOnly.
            Assert.Contains("@SetTemperatureValue|Set temperature value|0xB3|ReadWrite|UI1||||SetTemperatureValue", rows);
            Assert.Contains("@StandardVersion|Standard version information|0x82|ReadOnly|UI1||||StandardVersion", rows);
            // With no ObjectCode connection option and an empty argument there is no class to
            // describe.
            Assert.Throws<NotImplementedException>(() => controller.Execute("GetVariableList", ""));
        }

        [Fact]
        public void ProviderCancelRefusesRequestsUntilCleared()
        {
            var node = StartNode("127.0.0.2");
            var controller = Connect(AIR_CONDITIONER_2 + ",Timeout=5000");
            // Disposing the node leaves the read with nobody to answer, so it waits under the 5000
            // ms timeout.
            node.Dispose();

            var waiting = Task.Run(() => Read(controller, "@SetTemperatureValue"));
            // The pause lets the read start waiting before the cancel is issued.
            Thread.Sleep(300);
            controller.Execute("ProviderCancel", "");
            // Task.Wait wraps the read's exception in an AggregateException; the cancellation is
            // its inner exception.
            var ex = Assert.Throws<AggregateException>(() => waiting.Wait(2000));
            Assert.IsType<OperationCanceledException>(ex.InnerException);
            StartNode("127.0.0.2");
            // Even with the node back, requests stay refused until ProviderClear resets the
            // cancelled state.
            Assert.Throws<OperationCanceledException>(() => Read(controller, "@SetTemperatureValue"));

            controller.Execute("ProviderClear", "");
            Assert.Equal((byte)25, Read(controller, "@SetTemperatureValue"));
        }
    }
}
