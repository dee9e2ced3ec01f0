using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelmeRel.Tests
{
    public class StartupTests
    {
        [Fact]
        public void ProgramStartsAndAnswersGetInfo()
        {
            using (var program = new ProgramInstance())
            {
                File.WriteAllText(Path.Combine(program.AppDir, "version.json"), "{\"channel\":\"test\"}");
                program.Start();
                using (var client = program.Connect())
                {
                    JObject r = client.Request("{\"command\":\"GetInfo\"}");
                    Assert.Equal("GetInfo", (string)r["command"]);
                    Assert.StartsWith("SelmeRel-", (string)r["version"]);
                    Assert.True((bool)r["canListFiles"]);
                    Assert.Null(r["canGetInstallationInfo"]);
                }
                Assert.True(File.Exists(Path.Combine(program.ProfileDir, "GUID")));
                Assert.True(Directory.Exists(program.StorageDir));
                ProgramInstance.WaitUntil(() => program.Log().Contains("Connected to ws://127.0.0.1:8776/desktop"), 10000, "the controller link");
                JObject version = JObject.Parse(File.ReadAllText(Path.Combine(program.AppDir, "version.json")));
                Assert.StartsWith("SelmeRel-", (string)version["currentVersion"]);
            }
        }
    }
}
