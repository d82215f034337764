/*
 * Checks that an EchoDeviceSetting deserialized from JSON with DataContractJsonSerializer converts
 * its string fields. Hex and decimal codes become numbers, names gain an "@" prefix,
 * case-insensitive type and attribute names become enums, and missing property fields take
 * defaults.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using CaoProv.EchonetLite.Setting;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    public class SettingTests
    {
        [Fact]
        public void DeviceSettingReadsFromJson()
        {
            // The first property sets every optional field; the second gives only a decimal code
            // and a name already starting with "@".
            const string json = @"{
                ""classCode"": ""0x0130"",
                ""description"": { ""value"": ""Air conditioner"" },
                ""properties"": [
                    { ""propertyCode"": ""0xB3"", ""variableName"": ""SetTemperature"", ""valueType"": ""ui2"", ""attribute"": ""readonly"",
                      ""trueValue"": ""0x41"", ""digit"": 1 },
                    { ""propertyCode"": ""128"", ""variableName"": ""@Status"" }
                ]
            }";
            var reader = new DataContractJsonSerializer(typeof(EchoDeviceSetting));
            EchoDeviceSetting setting;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                setting = (EchoDeviceSetting)reader.ReadObject(stream);
            }

            // The hex string "0x0130" becomes the number 0x0130.
            Assert.Equal(0x0130, setting.ClassCode);
            Assert.Equal("Air conditioner", setting.Description.ToString());
            var first = setting.Properties[0];
            Assert.Equal(0xB3, first.PropertyCode);
            // The "@" prefix is added to a name that lacks it; the second property's name already
            // has one.
            Assert.Equal("@SetTemperature", first.VariableName);
            // Lower-case "ui2" and "readonly" still map to their enum values.
            Assert.Equal(EchoValueType.UI2, first.ValueType);
            Assert.Equal(VariableAttribute.ReadOnly, first.Attribute);
            Assert.Equal((byte)0x41, first.TrueValue);
            Assert.Equal((byte)1, first.Digit);
            var second = setting.Properties[1];
            // "128" has no "0x" prefix, so it is read as decimal, 0x80.
            Assert.Equal(0x80, second.PropertyCode);
            // Without valueType and attribute the defaults are UI1 and ReadWrite, and TrueValue
            // stays null.
            Assert.Equal(EchoValueType.UI1, second.ValueType);
            Assert.Equal(VariableAttribute.ReadWrite, second.Attribute);
            Assert.Null(second.TrueValue);
        }
    }
}
