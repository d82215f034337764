/*
 * Tests GetDefinedClassList, whose rows pair a class code in decimal with its description, such as
 * 0x0130 giving "304". A shared settings folder named by IOTDSSHARE takes precedence over the
 * files beside the DLL, and files whose names don't match their class code are left out.
 */
using System;
using System.IO;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    public class DefinedClassListTests : NetworkTest
    {
        [Fact]
        public void GetDefinedClassListListsTheSettingsBesideTheDll()
        {
            Assert.Contains("304|Home air conditioner", Rows(Connect("").Execute("GetDefinedClassList", "")));
        }

        [Fact]
        public void SharedSettingsComeFirstAndMisnamedFilesAreSkipped()
        {
            var share = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var dir = Directory.CreateDirectory(Path.Combine(share, "ECHONETLite")).FullName;
            File.WriteAllText(Path.Combine(dir, "0130.json"), @"{ ""classCode"": ""0x0130"", ""description"": { ""value"": ""Shared"" } }");
            // The name 0288 doesn't match the class code 0x0289, and "28A" isn't written with four
            // digits, so both files should be skipped.
            File.WriteAllText(Path.Combine(dir, "0288.json"), @"{ ""classCode"": ""0x0289"", ""properties"": [ { ""propertyCode"": ""0xF0"", ""variableName"": ""@Misnamed"", ""description"": { ""value"": ""Misnamed"" } } ] }");
            File.WriteAllText(Path.Combine(dir, "28A.json"), @"{ ""classCode"": ""0x028A"" }");
            Environment.SetEnvironmentVariable("IOTDSSHARE", share);
            try
            {
                var controller = Connect("");
                var rows = Rows(controller.Execute("GetDefinedClassList", ""));

                Assert.Equal(new[] { "304|Shared" }, rows);
                Assert.DoesNotContain(Rows(controller.Execute("GetVariableList", "0x028801")), x => x.StartsWith("@Misnamed"));
            }
            finally
            {
                // The variable is cleared and the folder deleted in finally, so later tests don't
                // pick up this share.
                Environment.SetEnvironmentVariable("IOTDSSHARE", null);
                Directory.Delete(share, true);
            }
        }
    }
}
