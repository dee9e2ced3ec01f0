using System;
using System.IO;
using System.Linq;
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
                // Only the channel is written before start; the program is expected to add
                // currentVersion on start and keep the channel, as the checks after the connection
                // show.
                File.WriteAllText(Path.Combine(program.AppDir, "version.json"), "{\"channel\":\"test\"}");
                program.Start();
                using (var client = program.Connect())
                {
                    JObject r = client.Request("{\"command\":\"GetInfo\"}");
                    Assert.Equal("GetInfo", (string)r["command"]);
                    Assert.StartsWith("SelmeRel-", (string)r["version"]);
                    Assert.True((bool)r["canListFiles"]);
                    // The GetInfo reply must not carry canGetInstallationInfo at all, not even as
                    // false.
                    Assert.Null(r["canGetInstallationInfo"]);
                }
                Assert.True(File.Exists(Path.Combine(program.ProfileDir, "GUID")));
                Assert.True(Directory.Exists(program.StorageDir));
                ProgramInstance.WaitUntil(() => program.Log().Contains("Connected to ws://127.0.0.1:8776/desktop"), 10000, "the controller link");
                JObject version = JObject.Parse(File.ReadAllText(Path.Combine(program.AppDir, "version.json")));
                Assert.StartsWith("SelmeRel-", (string)version["currentVersion"]);
                Assert.Equal("test", (string)version["channel"]);
            }
        }

        [Fact]
        public void ConfigDefaultsFillOnlyAbsentKeysAndGuidIsKept()
        {
            // A fresh directory per run means the first readConfigs finds no GUID file and has to
            // create one.
            string dir = Path.Combine(Path.GetTempPath(), "selmerel-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Both properties are static with non-public setters, so reflection fetches the
            // non-public setter and invokes it with a null target.
            typeof(Program).GetProperty("InstallationDir").GetSetMethod(true).Invoke(null, new object[] { dir });
            typeof(Program).GetProperty("UserProfileDir").GetSetMethod(true).Invoke(null, new object[] { dir });
            // The program joins its paths with a backslash; the test writes the same path.
            File.WriteAllText(dir + "\\" + "config.json", "{\"multiSession\": true, \"webSocketLogLevel\": \"Debug\", \"useLoopbackIP\": false}");

            Program.readConfigs();
            string guid = Program.InstallationGUID;
            Assert.True((bool)Program.configs["multiSession"]);
            Assert.False((bool)Program.configs["useLoopbackIP"]);
            Assert.Equal("Debug", (string)Program.configs["webSocketLogLevel"]);
            Assert.False((bool)Program.configs["startVCServer"]);
            Assert.False((bool)Program.configs["UseSessionIdForRedirection"]);
            Assert.False((bool)Program.configs["AllowNullOrigin"]);
            Assert.True(Guid.TryParse(guid, out _));

            // With config.json gone, every key falls back to its default, while the GUID written
            // by the first read is kept.
            File.Delete(dir + "\\" + "config.json");
            Program.readConfigs();
            Assert.Equal(guid, Program.InstallationGUID);
            Assert.True((bool)Program.configs["useLoopbackIP"]);
            Assert.False((bool)Program.configs["multiSession"]);
            Assert.Equal("Warn", (string)Program.configs["webSocketLogLevel"]);
        }

        [Fact]
        public void SecondCopyWatchesTheFirstAndTakesThePortOver()
        {
            using (var first = new ProgramInstance().Start())
            using (var second = new ProgramInstance())
            {
                // The first copy holds the port, so this copy is not waited on: it fails to start
                // its server and links to the first as a watchdog.
                second.Start(waitForPort: false);
                ProgramInstance.WaitUntil(() => second.Log().Contains("WatchDog Client OnOpen"), 30000, "the watchdog link");
                Assert.Contains("Failed to start server", second.Log());

                first.Stop();
                // Stopping the first copy should make the watchdog start its own server on the
                // freed port.
                ProgramInstance.WaitUntil(() => second.Log().Contains("--- Server started ---"), 30000, "the take-over");
                ProgramInstance.WaitUntil(ProgramInstance.PortOpen, 10000, "the port");
                using (var client = second.Connect())
                    Assert.Equal("GetInfo", (string)client.Request("{\"command\":\"GetInfo\"}")["command"]);
            }
        }

        [Fact]
        public void VirtualChannelServerRunsWhenConfigured()
        {
            using (var program = new ProgramInstance(new JObject { ["startVCServer"] = true }).Start())
            {
                string exe = Path.Combine(program.AppDir, "CyteRaVCServer.exe");
                // Processes are found by scanning /proc for the exe path in each command line, so
                // this check works only where /proc exists. A process that exits during the scan
                // gives an IOException and is skipped.
                Func<int[]> running = () => Directory.GetDirectories("/proc")
                    .Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                    .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(exe); } catch (IOException) { return false; } })
                    .Select(int.Parse).ToArray();
                ProgramInstance.WaitUntil(() => running().Length == 1, 20000, "the virtual-channel server");
                Assert.Contains("Started CyteRaVCServer.exe", program.Log());
                // The virtual-channel server is killed here so it does not outlive the test.
                foreach (int pid in running())
                    System.Diagnostics.Process.GetProcessById(pid).Kill();
            }
        }
    }
}
