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
            File.WriteAllText(Path.Combine(dir, "0288.json"), @"{ ""classCode"": ""0x0289"" }");
            File.WriteAllText(Path.Combine(dir, "28A.json"), @"{ ""classCode"": ""0x028A"" }");
            Environment.SetEnvironmentVariable("IOTDSSHARE", share);
            try
            {
                var rows = Rows(Connect("").Execute("GetDefinedClassList", ""));

                Assert.Equal(new[] { "304|Shared" }, rows);
            }
            finally
            {
                Environment.SetEnvironmentVariable("IOTDSSHARE", null);
                Directory.Delete(share, true);
            }
        }
    }
}
