using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;
using Xunit;

namespace SelmeRel.Tests
{
    /// <summary>One running program shared by the device tests.</summary>
    public sealed class DeviceProgram : IDisposable
    {
        /// <summary>
        /// Started in the initializer, before the constructor connects to it.
        /// </summary>
        public ProgramInstance Program { get; } = new ProgramInstance().Start();
        public HidClient Client { get; }
        public DeviceProgram() { Client = Program.Connect(); }
        public void Dispose() { Client.Dispose(); Program.Dispose(); }
    }

    /// <summary>
    /// One program serves every test in this class, so each test sets the state it checks instead
    /// of relying on earlier tests.
    /// </summary>
    public class DeviceTests : IClassFixture<DeviceProgram>
    {
        readonly DeviceProgram p;
        public DeviceTests(DeviceProgram p) { this.p = p; }

        JObject Request(string json) => p.Client.Request(json, 20000);

        [Fact]
        public void GetNumSpMikeDevicesCountsTheSimulatedDevice()
        {
            JObject r = Request("{\"command\":\"GetNumSpMikeDevices\"}");
            Assert.Equal("success", (string)r["status"]);
            Assert.Equal(1, (int)r["count"]);
        }

        [Fact]
        public void SetLEDStateForDeviceChangesTheLedState()
        {
            // Two different states, so the second proves a change rather than an echo of a
            // default.
            foreach (int state in new[] { 5, 2 })
            {
                JObject r = Request("{\"command\":\"SetLEDStateForDevice\",\"device\":0,\"state\":" + state + "}");
                Assert.Equal("success", (string)r["status"]);
                Assert.Equal(state, (int)r["state"]);
                Assert.Contains("SpeechMike device 0 LED state set to " + state, p.Program.Log());
            }
        }

        [Fact]
        public void ListDisplayStatesForDeviceListsTheStates()
        {
            JObject r = Request("{\"command\":\"ListDisplayStatesForDevice\",\"device\":0}");
            Assert.Equal("success", (string)r["status"]);
            Assert.Contains("Record", r["states"].ToObject<string[]>());
        }

        [Fact]
        public void SetDisplayStateForDeviceChangesTheDisplayState()
        {
            foreach (string state in new[] { "Record", "Play" })
            {
                JObject r = Request("{\"command\":\"SetDisplayStateForDevice\",\"device\":0,\"state\":\"" + state + "\"}");
                Assert.Equal("success", (string)r["status"]);
                Assert.Equal(state, (string)r["state"]);
            }
        }

        [Fact]
        public void SpeechMikeRequestsWithBadFieldsGetBadRequest()
        {
            // Covers a missing or non-integer device, devices 1 and -1 (only device 0 exists), a
            // missing or wrongly typed state, and an unknown display state.
            string[] bad =
            {
                "{\"command\":\"SetLEDStateForDevice\",\"state\":1}",
                "{\"command\":\"SetLEDStateForDevice\",\"device\":\"0\",\"state\":1}",
                "{\"command\":\"SetLEDStateForDevice\",\"device\":1,\"state\":1}",
                "{\"command\":\"SetLEDStateForDevice\",\"device\":-1,\"state\":1}",
                "{\"command\":\"SetLEDStateForDevice\",\"device\":0}",
                "{\"command\":\"SetLEDStateForDevice\",\"device\":0,\"state\":\"on\"}",
                "{\"command\":\"ListDisplayStatesForDevice\"}",
                "{\"command\":\"ListDisplayStatesForDevice\",\"device\":1}",
                "{\"command\":\"SetDisplayStateForDevice\",\"device\":1,\"state\":\"Play\"}",
                "{\"command\":\"SetDisplayStateForDevice\",\"device\":0}",
                "{\"command\":\"SetDisplayStateForDevice\",\"device\":0,\"state\":\"Dance\"}",
                "{\"command\":\"SetDisplayStateForDevice\",\"device\":0,\"state\":3}",
            };
            foreach (string json in bad)
            {
                JObject r = Request(json);
                Assert.True((string)r["status"] == "error" && (string)r["code"] == "Bad-request", json + " -> " + r);
                // Even a refused request echoes its command name.
                Assert.Equal((string)JObject.Parse(json)["command"], (string)r["command"]);
            }
            // Refused requests must not close the connection.
            Assert.True(p.Client.IsOpen);
        }

        [Fact]
        public void HidCommandsFailWithErrorRepliesOnAnOpenConnection()
        {
            // %H is replaced with the handle for each request.
            const string device = "{\"handle\":%H,\"VendorID\":2321,\"ProductID\":3100,\"Usage\":1,\"UsagePage\":65440,\"VersionNumber\":1}";
            JObject r = Request("{\"command\":\"ListHIDDevices\"}");
            Assert.Equal("error", (string)r["status"]);
            Assert.Equal("ListHIDDevices", (string)r["command"]);

            // A failed registration leaves no count behind: the same usage, again or for another
            // handle, is registered anew and fails again instead of answering "done".
            foreach (string handle in new[] { "77", "77", "78" })
            {
                r = Request("{\"command\":\"ConnectToHIDDevice\",\"priority\":1,\"device\":" + device.Replace("%H", handle) + "}");
                Assert.Equal("error", (string)r["status"]);
                Assert.DoesNotContain("unhandled exception", (string)r["message"]);
                Assert.Null(r["code"]);
            }

            r = Request("{\"command\":\"DisconnectFromHIDDevice\",\"device\":" + device.Replace("%H", "77") + "}");
            Assert.Equal("DisconnectFromHIDDevice", (string)r["command"]);

            // Without a device the request is Bad-request; without a priority the message names
            // the priority.
            r = Request("{\"command\":\"ConnectToHIDDevice\",\"priority\":1}");
            Assert.Equal("Bad-request", (string)r["code"]);
            r = Request("{\"command\":\"ConnectToHIDDevice\",\"device\":" + device.Replace("%H", "77") + "}");
            Assert.Equal("Bad-request", (string)r["code"]);
            Assert.Equal("Unable to get priority of this connection", (string)r["message"]);

            Assert.True(p.Client.IsOpen);
            Assert.Equal("GetInfo", (string)Request("{\"command\":\"GetInfo\"}")["command"]);
        }
    }

    /// <summary>The program's own parts that need neither Windows nor a running program.</summary>
    public class DeviceRuleTests
    {
        /// <summary>
        /// UserProfileDir is static and shared by every test in the process, so it is set only
        /// while still unset.
        /// </summary>
        static void UseTempProfile()
        {
            // HIDServerCommands makes its storage folder under the profile folder once per process.
            PropertyInfo profile = typeof(HIDServerCommands).Assembly.GetType("SelmeRel.Program").GetProperty("UserProfileDir");
            if (profile.GetValue(null) == null)
                profile.SetValue(null, Path.Combine(Path.GetTempPath(), "selmerel-device-tests"));
        }

        [Fact]
        public void SpeechMikeCommandsAnswerNotReadyBeforeTheControlIsReady()
        {
            // In this process nothing starts the background control, so it is never ready.
            UseTempProfile();
            // A fixed loopback port; the finally block stops the server so the port is freed even
            // when an assertion fails.
            var server = new WebSocketServer(IPAddress.Loopback, 18776);
            server.AddWebSocketService<HIDServerCommands>("/hid");
            server.Start();
            try
            {
                using (var client = new HidClient("ws://127.0.0.1:18776/hid", "http://localhost"))
                {
                    foreach (string command in new[] { "GetNumSpMikeDevices", "SetLEDStateForDevice", "ListDisplayStatesForDevice", "SetDisplayStateForDevice" })
                    {
                        JObject r = client.Request("{\"command\":\"" + command + "\",\"device\":0,\"state\":1}", 20000);
                        Assert.Equal("error", (string)r["status"]);
                        Assert.Contains("not ready", (string)r["message"]);
                    }
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void HighestPriorityListenerComesFirstAndRemovalKeepsTheOrder()
        {
            UseTempProfile();
            var filter = new RawInputMessageFilter();
            var info = new RawInput.Win32.DeviceInfoHID { UsagePage = 0xFFA0, Usage = 1 };
            var h = new IntPtr(77);
            var l = new HIDServerCommands[4];
            for (int i = 0; i < l.Length; i++)
                l[i] = (HIDServerCommands)FormatterServices.GetUninitializedObject(typeof(HIDServerCommands));
            // Priorities 1, 5, 3, 5 give the order l[3], l[1], l[2], l[0]. Higher priority comes
            // first, and of two equal priorities the later one comes first.
            filter.AddListener(l[0], h, info, 1);
            filter.AddListener(l[1], h, info, 5);
            filter.AddListener(l[2], h, info, 3);
            filter.AddListener(l[3], h, info, 5);
            var listeners = (Dictionary<IntPtr, List<KeyValuePair<ulong, HIDServerCommands>>>)typeof(RawInputMessageFilter)
                .GetField("listeners", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(filter);
            Assert.Equal(new[] { l[3], l[1], l[2], l[0] }, listeners[h].ConvertAll(x => x.Value));
            filter.RemoveListener(l[3], h, info);
            filter.RemoveListener(l[2], h, info);
            Assert.Equal(new[] { l[1], l[0] }, listeners[h].ConvertAll(x => x.Value));
        }
    }
}
