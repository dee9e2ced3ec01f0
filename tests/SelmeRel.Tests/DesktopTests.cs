using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace SelmeRel.Tests
{
    public class DesktopTests
    {
        const string Url = "ws://127.0.0.1:8776";

        [Fact]
        public void NotificationStorageKeysAndSystemCommandsAnswer()
        {
            using (var program = new ProgramInstance().Start())
            using (var client = program.Connect())
            {
                JObject r = client.Request("{\"command\":\"ShowNotification\",\"text\":\"hello\"}");
                Assert.Equal("done", (string)r["status"]);
                Assert.Contains("showInfo: hello", program.Log());
                r = client.Request("{\"command\":\"ShowNotification\"}");
                Assert.Equal("error", (string)r["status"]);
                Assert.Equal("Notification text is absent", (string)r["message"]);

                r = client.Request("{\"command\":\"ListStorageDevices\"}");
                Assert.Equal("success", (string)r["status"]);
                JObject root = r["devices"].Children<JObject>().Single(d => (string)d["name"] == "/");
                Assert.True((bool)root["ready"]);
                Assert.True((long)root["total"] > 0 && (long)root["free"] >= 0);
                Assert.NotNull((string)root["format"]);
                Assert.NotNull((string)root["type"]);

                r = client.Request("{\"command\":\"SendKeys\"}");
                Assert.Equal("Missing keys field", (string)r["message"]);
                r = client.Request("{\"command\":\"SendKeys\",\"keys\":5}");
                Assert.Equal("The keys must be a string", (string)r["message"]);
                r = client.Request("{\"command\":\"SendKeys\",\"keys\":\"abc\"}", 30000);
                Assert.Equal("done", (string)r["status"]);

                // Windows-only calls end in the code's own error replies here.
                r = client.Request("{\"command\":\"GetOSVersionInfo\"}");
                Assert.Equal("error", (string)r["status"]);
                Assert.StartsWith("unhandled exception", (string)r["message"]);
                r = client.Request("{\"command\":\"AlwaysOnTop\",\"title\":\"x\",\"enable\":true}");
                Assert.Equal("desktop-controller-error", (string)r["code"]);

                // An unknown name gets InvokeCommand's reply, not an exception.
                r = client.Request("{\"command\":\"NoSuchCommand\"}");
                Assert.Equal("Command \"NoSuchCommand\", unrecognized", (string)r["message"]);
                Assert.True(client.IsOpen);
            }
        }

        /// <summary>Plays the gateway that the program's controller links to.</summary>
        public class FakeGateway : WebSocketBehavior
        {
            public static volatile FakeGateway Link;
            public static readonly BlockingCollection<JObject> Replies = new BlockingCollection<JObject>();
            protected override void OnOpen() => Link = this;
            protected override void OnMessage(MessageEventArgs e) => Replies.Add(JObject.Parse(e.Data));
            public void SendText(string s) => Send(s);
        }

        /// <summary>Accepts the watchdog link of the program that finds the port taken.</summary>
        public class Watchdog : WebSocketBehavior
        {
        }

        [Fact]
        public void ControllerRunsForwardedCommandAndAnswersWithItsConnectionID()
        {
            // The port is held by a /hid alone at first, so the controller finds no /desktop. A
            // useLoopbackIP that is not a boolean stops startServer before it makes a server.
            var server = new WebSocketServer(Url);
            server.AddWebSocketService<Watchdog>("/hid");
            server.Start();
            var program = new ProgramInstance(new JObject { ["useLoopbackIP"] = "yes", ["startVCServer"] = true });
            try
            {
                program.Start(waitForPort: false);
                {
                    // The start goes on while the controller retries, and the controller links once
                    // the gateway is there.
                    ProgramInstance.WaitUntil(() => program.Log().Contains("Started CyteRaVCServer.exe"), 60000, "the start to go past the controller");
                    Process.GetProcessById(int.Parse(System.Text.RegularExpressions.Regex.Match(program.Log(), @"Started CyteRaVCServer.exe pid (\d+)").Groups[1].Value)).Kill();
                    Assert.Contains("StartControllerClient: WatchDog Client closed", program.Log());
                    server.AddWebSocketService<FakeGateway>("/desktop");
                    ProgramInstance.WaitUntil(() => FakeGateway.Link != null, 60000, "the controller link");
                    Assert.Contains("startServerOnDemand: WatchDog Client OnOpen", program.Log());
                    FakeGateway.Link.SendText("{\"command\":\"ShowNotification\",\"text\":\"hi\",\"connectionID\":42,\"contextData\":\"ctx\"}");
                    Assert.True(FakeGateway.Replies.TryTake(out JObject r, 20000), "no reply on the controller link");
                    Assert.Equal("ShowNotification", (string)r["command"]);
                    Assert.Equal("done", (string)r["status"]);
                    Assert.Equal(42, (int)r["connectionID"]);
                    Assert.Equal("ctx", (string)r["contextData"]);
                    Assert.Equal(Process.GetCurrentProcess().SessionId, (int)r["sessionId"]);
                    // A forwarded desktop command runs here instead of being redirected again.
                    FakeGateway.Link.SendText("{\"command\":\"SwitchToWindow\",\"connectionID\":43}");
                    Assert.True(FakeGateway.Replies.TryTake(out r, 20000), "no reply on the controller link");
                    Assert.Equal(43, (int)r["connectionID"]);
                    Assert.Equal("Missing title field", (string)r["message"]);
                    FakeGateway.Link.SendText("{\"command\":\"SetWindowShape\",\"connectionID\":44}");
                    Assert.True(FakeGateway.Replies.TryTake(out r, 20000), "no reply on the controller link");
                    Assert.Equal("SetWindowShape", (string)r["command"]);
                    Assert.Equal("Missing title field", (string)r["message"]);
                }
            }
            finally
            {
                // The program is ended before the port it waits for is given up.
                program.Process?.Kill();
                program.Process?.WaitForExit(10000);
                server.Stop();
                program.Dispose();
            }
        }

        [Fact]
        public void WindowTitleLikenessEndsForUnrelatedTitles()
        {
            MethodInfo lcs = typeof(HIDServerCommands).GetMethod("LCS_len", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string), typeof(string) }, null);
            var unrelated = System.Threading.Tasks.Task.Run(() => (int)lcs.Invoke(null, new object[] { "Untitled-Notepad.txt", "WQZ 0123456789 BCFGHJK" }));
            Assert.True(unrelated.Wait(10000), "no result for titles with no letter in common");
            Assert.Equal(0, unrelated.Result);
            Assert.Equal(7, (int)lcs.Invoke(null, new object[] { "Notepad", "Untitled - Notepad" }));
        }

        [Fact]
        public void GatewayRoutesRepliesInputMessagesAndCommands()
        {
            string profile = Path.Combine(Path.GetTempPath(), "selmerel-gateway-" + Guid.NewGuid().ToString("N"));
            PropertyInfo profileDir = typeof(HIDServerCommands).Assembly.GetType("SelmeRel.Program").GetProperty("UserProfileDir");
            if (profileDir.GetValue(null) == null)
                profileDir.SetValue(null, profile);
            PropertyInfo sessionOf = typeof(HIDServerCommands).GetProperty("clientSessionId");
            var server = new WebSocketServer(Url);
            server.AddWebSocketService<HIDServerCommands>("/hid");
            server.AddWebSocketService<SocketDesktopGateway>("/desktop");
            server.Start();
            try
            {
                using (var hid = new HidClient(Url + "/hid", "http://localhost"))
                using (var controller = new HidClient(Url + "/desktop", SocketDesktopGateway.ControllerOrigin))
                {
                    // The connection's service is taken from this server: the gateway's list may still
                    // be losing a /hid connection of an earlier test while this one joins it.
                    HIDServerCommands service = null;
                    ProgramInstance.WaitUntil(() => (service = (HIDServerCommands)server.WebSocketServices["/hid"].Sessions.Sessions.SingleOrDefault()) != null
                        && SocketDesktopGateway._services.Contains(service), 10000, "the /hid connection");
                    int id = service.connectionID;

                    // A reply without connectionID is only traced; so is a HIDInputMessage from a
                    // session the map does not hold. The reply with connectionID reaches /hid.
                    controller.Socket.Send("{\"command\":\"GetInfo\",\"status\":\"success\",\"sessionId\":3}");
                    controller.Socket.Send("{\"command\":\"HIDInputMessage\",\"data\":\"0x01\",\"sessionId\":3}");
                    controller.Socket.Send(new JObject { ["command"] = "SwitchToWindow", ["status"] = "done", ["connectionID"] = id, ["contextData"] = 77, ["sessionId"] = 3 }.ToString());
                    Assert.True(hid.Texts.TryTake(out JObject r, 10000));
                    Assert.Equal("SwitchToWindow", (string)r["command"]);
                    Assert.Equal(77, (int)r["contextData"]);

                    // A HIDInputMessage goes to the /hid connections of the mapped session.
                    sessionOf.SetValue(service, 7);
                    SocketDesktopGateway.LocalToRemoteHostSessionMap[3] = 7;
                    controller.Socket.Send("{\"command\":\"HIDInputMessage\",\"data\":\"0x02\",\"sessionId\":3}");
                    r = hid.Next(x => true);
                    Assert.Equal("0x02", (string)r["data"]);

                    // Send: no controller in session 7 gives an error reply; the controller of the
                    // connection's session (-1 here, the controller's too) gets the stamped command.
                    SocketDesktopGateway.Send(service, new JObject { ["command"] = "AlwaysOnTop", ["contextData"] = 5 });
                    r = hid.Next(x => true);
                    Assert.Equal("desktop-controller-error", (string)r["code"]);
                    Assert.Equal(5, (int)r["contextData"]);
                    sessionOf.SetValue(service, -1);
                    SocketDesktopGateway.Send(service, new JObject { ["command"] = "AlwaysOnTop", ["contextData"] = 6 });
                    r = controller.Next(x => true);
                    Assert.Equal(id, (int)r["connectionID"]);
                    Assert.Equal(6, (int)r["contextData"]);

                    // A HID command from the remote-host session of a console session goes to the
                    // console session's controller.
                    sessionOf.SetValue(service, 7);
                    SocketDesktopGateway.LocalToRemoteHostSessionMap.Remove(3);
                    SocketDesktopGateway.LocalToRemoteHostSessionMap[-1] = 7;
                    hid.Socket.Send("{\"command\":\"ListHIDDevices\",\"contextData\":8}");
                    r = controller.Next(x => true);
                    Assert.Equal("ListHIDDevices", (string)r["command"]);
                    Assert.Equal(id, (int)r["connectionID"]);

                    // A notification for a mapped session goes to the controller of the session
                    // the map gives.
                    SocketDesktopGateway.LocalToRemoteHostSessionMap[9] = -1;
                    SocketDesktopGateway.SendNotification(9, "hello");
                    r = controller.Next(x => true);
                    Assert.Equal("ShowNotification", (string)r["command"]);
                    Assert.Equal("hello", (string)r["text"]);
                }
            }
            finally
            {
                SocketDesktopGateway.LocalToRemoteHostSessionMap.Clear();
                server.Stop();
                if (Directory.Exists(profile + "\\storage\\"))
                    Directory.Delete(profile + "\\storage\\");
            }
        }
    }
}
