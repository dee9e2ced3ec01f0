using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace SelmeRel.Tests
{
    public class RedirectionTests
    {
        /// <summary>A peer end written by the test: sends OpenText, hands each text it gets to Got, answers with Reply.</summary>
        public class Peer : WebSocketBehavior
        {
            /// <summary>
            /// These are static because websocket-sharp makes a new Peer for each connection. Only
            /// one test sets them at a time, since tests in the assembly run one after another.
            /// </summary>
            public static BlockingCollection<JObject> Got;
            public static string OpenText;
            public static Func<JObject, JObject> Reply;
            protected override void OnOpen() { if (OpenText != null) Send(OpenText); }
            protected override void OnMessage(MessageEventArgs e)
            {
                JObject o = JObject.Parse(e.Data);
                Got.Add(o);
                JObject r = Reply(o);
                // A null reply keeps the peer silent.
                if (r == null) return;
                Send(r.ToString());
                // Each reply is followed by a binary frame, so tests can see binaries pass back
                // through the program.
                Send(new byte[] { 1, 2, 3 });
            }
            public static WebSocketServer Start(string ip, int port, string path)
            {
                // Got is fresh for each server, dropping messages left over from an earlier test.
                Got = new BlockingCollection<JObject>();
                // The listener made here is replaced before Start, so only ip decides the bind
                // address.
                var server = new WebSocketServer(IPAddress.Loopback, port);
                // websocket-sharp takes only 127.0.0.1 of 127.0.0.0/8 as local: its listener is set here.
                typeof(WebSocketServer).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, new TcpListener(IPAddress.Parse(ip), port));
                server.AddWebSocketService<Peer>(path);
                server.Start();
                return server;
            }
            public static JObject Next(Func<JObject, bool> match)
            {
                while (true)
                {
                    // Messages that don't match are dropped. Each wait for a message is up to 10
                    // s, and running out fails the test.
                    Assert.True(Got.TryTake(out JObject o, 10000), "no message at the peer");
                    if (match(o)) return o;
                }
            }
        }

        class LinkRepeater : HIDRepeater
        {
            public ConcurrentQueue<string> Sent = new ConcurrentQueue<string>();
            /// <summary>
            /// No link is opened; whatever the repeater sends goes to Sent for the test to read.
            /// </summary>
            public override void OpenConnection() { }
            public override void SendOverChannel(string s) => Sent.Enqueue(s);
            public void Feed(string s) => ProcessMessage(s);
            /// <summary>
            /// Feed passes a message straight to ProcessMessage. FeedText goes through the channel
            /// receive path, where the encryption flag is checked.
            /// </summary>
            public void FeedText(string s) => OnMessageFromChannel(s);
            public void Encrypt() => encryptionEnabled = true;
            public void LinkClosed() => OnCloseChannel();
        }

        /// <summary>
        /// The text is escaped, so it is counted literally across all log files.
        /// </summary>
        static int Count(ProgramInstance p, string s) => Regex.Matches(p.Log(), Regex.Escape(s)).Count;

        [Fact]
        public void RedirectCommandsSendsMarkedCommandsToOwnHid()
        {
            using (var program = new ProgramInstance().Start())
            using (var client = program.Connect())
            {
                JObject r = client.Request("{\"command\":\"RedirectCommands\",\"host\":\"127.0.0.1\"}");
                Assert.Equal("success", (string)r["status"]);
                Assert.Equal("127.0.0.1", (string)r["address"]);
                Assert.Contains("from SelmeRel.Redirect", program.Log());

                // Sent raw with contextData 5, below the values Request hands out, so this reply
                // can't match another request.
                client.Socket.Send("{\"command\":\"GetInfo\",\"forceRedirection\":true,\"contextData\":5}");
                r = client.Next(x => (int?)x["contextData"] == 5);
                Assert.Equal("GetInfo", (string)r["command"]);
                // Both ends are this program writing one log, so one redirected GetInfo adds two
                // "executing command GetInfo" lines.
                ProgramInstance.WaitUntil(() => Count(program, "executing command GetInfo") == 2, 10000, "the terminal to run GetInfo");

                // SetRedirectionDefaults: GetInfo goes to the terminal by default from now on.
                r = client.Request("{\"command\":\"SetRedirectionDefaults\",\"changes\":{\"GetInfo\":true}}");
                Assert.Equal("success", (string)r["status"]);
                // before and after list every command's default, not only the changed ones;
                // ListHIDDevices is on without being named.
                Assert.False((bool)r["before"]["GetInfo"]);
                Assert.True((bool)r["after"]["GetInfo"]);
                Assert.True((bool)r["after"]["ListHIDDevices"]);
                client.Request("{\"command\":\"GetInfo\"}");
                // A plain GetInfo now redirects too, bringing the count to 4.
                ProgramInstance.WaitUntil(() => Count(program, "executing command GetInfo") == 4, 10000, "the terminal to run GetInfo");

                // An unknown command or a non-boolean refuses the whole request.
                foreach (string bad in new[] { "{\"GetInfo\":false,\"NoSuchCommand\":true}", "{\"GetInfo\":false,\"ListFiles\":1}" })
                {
                    r = client.Request("{\"command\":\"SetRedirectionDefaults\",\"changes\":" + bad + "}");
                    Assert.Equal("error", (string)r["status"]);
                }
                // Empty changes are accepted. GetInfo still being on shows that the refused
                // requests didn't apply even their valid GetInfo false.
                r = client.Request("{\"command\":\"SetRedirectionDefaults\",\"changes\":{}}");
                Assert.True((bool)r["after"]["GetInfo"]);
            }
        }

        [Fact]
        public void RedirectionErrorsTerminalRepliesAndClose()
        {
            // The test plays the client terminal on 127.0.0.2:8776 (the program listens on 127.0.0.1).
            Peer.OpenText = null;
            // The fake terminal echoes command and contextData and marks its replies with
            // fromTerminal.
            Peer.Reply = o => new JObject { ["command"] = o["command"], ["contextData"] = o["contextData"], ["fromTerminal"] = true };
            WebSocketServer terminal = Peer.Start("127.0.0.2", 8776, "/hid");
            using (var program = new ProgramInstance().Start())
            using (var client = program.Connect())
            {
                // No host gives Bad-request, an unresolvable name gives Bad-host, and an address
                // with no listener gives redirect-connection-error.
                Assert.Equal("Bad-request", (string)client.Request("{\"command\":\"RedirectCommands\"}")["code"]);
                Assert.Equal("Bad-host", (string)client.Request("{\"command\":\"RedirectCommands\",\"host\":\"no-such-host.invalid\"}")["code"]);
                Assert.Equal("redirect-connection-error", (string)client.Request("{\"command\":\"RedirectCommands\",\"host\":\"127.0.0.3\"}")["code"]);
                // After a failed redirect, forceRedirection still runs GetInfo locally.
                Assert.StartsWith("SelmeRel-", (string)client.Request("{\"command\":\"GetInfo\",\"forceRedirection\":true}")["version"]);

                Assert.Equal("127.0.0.2", (string)client.Request("{\"command\":\"RedirectCommands\",\"host\":\"127.0.0.2\"}")["address"]);
                JObject r = client.Request("{\"command\":\"GetInfo\",\"forceRedirection\":true}");
                Assert.True((bool)r["fromTerminal"]);
                JObject got = Peer.Next(x => (string)x["command"] == "GetInfo");
                // The terminal sees the command marked redirected and without forceRedirection.
                Assert.True((bool)got["redirected"]);
                Assert.Null(got["forceRedirection"]);
                // The peer's binary frame after its reply reaches the /hid client unchanged.
                Assert.True(client.Binaries.TryTake(out byte[] bin, 10000));
                Assert.Equal(new byte[] { 1, 2, 3 }, bin);

                // The terminal goes away: commands run locally again.
                terminal.Stop();
                ProgramInstance.WaitUntil(() => Count(program, "client terminal link closed") == 2, 10000, "the link to close");
                r = client.Request("{\"command\":\"GetInfo\",\"forceRedirection\":true}");
                // Without the link the reply is the program's own, with no fromTerminal.
                Assert.Null(r["fromTerminal"]);
                Assert.StartsWith("SelmeRel-", (string)r["version"]);
            }
        }

        [Fact]
        public void RepeaterLinksPeerRemoteToLocalHid()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the peer can
            // bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The peer challenges on open, and the expected answer is s2 then s1: "cdab".
            Peer.OpenText = "{\"command\":\"Challenge\",\"s1\":\"ab\",\"s2\":\"cd\"}";
            // The peer stays silent and only collects what the program sends.
            Peer.Reply = o => null;
            WebSocketServer peer = Peer.Start("127.0.0.1", port, "/remote");
            try
            {
                using (var program = new ProgramInstance().Start())
                {
                    var ws = new WebSocket("ws://127.0.0.1:8776/repeater") { Origin = "ws://CyteRaVC-Plugin" };
                    ws.SetCookie(new WebSocketSharp.Net.Cookie("HOST", "127.0.0.1"));
                    ws.SetCookie(new WebSocketSharp.Net.Cookie("PORT", port.ToString()));
                    ws.Connect();

                    Assert.Equal("cdab", (string)Peer.Next(x => (string)x["command"] == "ChallengeAccepted")["response"]);
                    JObject user = Peer.Next(x => (string)x["command"] == "SetUserID");
                    // SetUserID carries the program's user and machine names, which match the
                    // test's because both run here as the same user.
                    Assert.Equal(Environment.UserName, (string)user["Client-User"]);
                    Assert.Equal(Environment.MachineName, (string)user["Client-Machine"]);

                    // Broadcast reaches the one link connected to the peer.
                    Action<string> send = s => peer.WebSocketServices.Broadcast(s);
                    send("{\"command\":\"OpenChannel\",\"id\":\"c1\"}");
                    Assert.Equal("success", (string)Peer.Next(x => (string)x["command"] == "OpenChannel" && (string)x["id"] == "c1")["status"]);
                    // A GetInfo wrapped in a Packet for c1 comes back wrapped with the same id and
                    // its contextData.
                    send("{\"command\":\"Packet\",\"id\":\"c1\",\"object\":{\"command\":\"GetInfo\",\"contextData\":7}}");
                    JObject p = Peer.Next(x => (string)x["command"] == "Packet");
                    Assert.Equal("c1", (string)p["id"]);
                    Assert.Equal(7, (int)p["object"]["contextData"]);
                    Assert.StartsWith("SelmeRel-", (string)p["object"]["version"]);

                    // An unknown channel id is only logged.
                    send("{\"command\":\"Packet\",\"id\":\"zz\",\"object\":{\"command\":\"GetInfo\"}}");
                    ProgramInstance.WaitUntil(() => program.Log().Contains("Key zz not found"), 10000, "the unknown id");
                    send("{\"command\":\"CloseChannel\",\"id\":\"c1\"}");
                    Peer.Next(x => (string)x["command"] == "CloseChannel" && (string)x["id"] == "c1");
                    // The c1 close gives the first "closing connection" line.
                    ProgramInstance.WaitUntil(() => Count(program, "closing connection") == 1, 10000, "the channel to close");

                    // The link closes: its open local channels close with it. SocketRepeater's close
                    // handler first asks kernel32 for the console session (absent here), so a
                    // repeater of the test's own closes its link instead.
                    var rep = new LinkRepeater();
                    // Channel c2 is opened by this in-process repeater; its close shows as the
                    // program's second "closing connection" line.
                    rep.Feed("{\"command\":\"OpenChannel\",\"id\":\"c2\"}");
                    ProgramInstance.WaitUntil(() => rep.Sent.Any(t => t.Contains("success")), 10000, "the channel to open");
                    rep.LinkClosed();
                    ProgramInstance.WaitUntil(() => Count(program, "closing connection") == 2, 10000, "the local channels to close");
                }
            }
            finally
            {
                // The peer is stopped even when the test fails.
                if (peer.IsListening) peer.Stop();
            }
        }

        [Fact]
        public void RemoteReceiverChallengesRegistersAndRelays()
        {
            using (var program = new ProgramInstance().Start())
            using (var hid = program.Connect())
            {
                Assert.Equal("GetInfo", (string)hid.Request("{\"command\":\"GetInfo\"}")["command"]);
                // The /hid connection's session id, read from the log, is the id that Packets
                // address it by.
                string id = Regex.Match(program.Log(), @"sessionGuid=(\w+)").Groups[1].Value;

                // A wrong answer closes the link.
                using (var wrong = program.Connect("ws://SelmeRel.Remote", "/remote"))
                {
                    JObject c = wrong.Next(x => (string)x["command"] == "Challenge");
                    // s1 then s2 is the wrong order, so the program closes the link.
                    wrong.Socket.Send(new JObject { ["command"] = "ChallengeAccepted", ["response"] = (string)c["s1"] + (string)c["s2"] }.ToString());
                    ProgramInstance.WaitUntil(() => wrong.Closed != null, 10000, "the link to close");
                }
                // An origin other than SelmeRel.Remote is refused at the handshake, so Closed is
                // already set.
                Assert.NotNull(program.Connect("ws://Other.Remote", "/remote").Closed);

                var remote = program.Connect("ws://SelmeRel.Remote", "/remote");
                JObject ch = remote.Next(x => (string)x["command"] == "Challenge");
                Action<JObject> send = o => remote.Socket.Send(o.ToString());
                // The right order is s2 then s1.
                send(new JObject { ["command"] = "ChallengeAccepted", ["response"] = (string)ch["s2"] + (string)ch["s1"] });
                send(new JObject { ["command"] = "SetUserID", ["user"] = "u", ["Client-User"] = "alice", ["Client-Machine"] = "pc1", ["Session-ID"] = 3 });
                ProgramInstance.WaitUntil(() => program.Log().Contains("registered alice on pc1 for session 3"), 10000, "the registration");
                Assert.True(remote.IsOpen);

                // Replies for a /hid connection reach it; an unknown id is only traced.
                send(new JObject { ["command"] = "Packet", ["id"] = "nobody", ["object"] = new JObject { ["x"] = 1 } });
                // The object is handed to the /hid connection as is, so the client sees it as a
                // reply with contextData 9.
                send(new JObject { ["command"] = "Packet", ["id"] = id, ["object"] = new JObject { ["command"] = "ListHIDDevices", ["contextData"] = 9 } });
                Assert.Equal("ListHIDDevices", (string)hid.Next(x => (int?)x["contextData"] == 9)["command"]);
                // The "nobody" packet was only traced, and the link stayed usable for the packet
                // after it.
                Assert.Contains("connection nobody not found", program.Log());

                // The relay's SetUserID may come before any challenge answer.
                using (var relay = program.Connect("ws://SelmeRel.Remote", "/remote"))
                {
                    relay.Next(x => (string)x["command"] == "Challenge");
                    // Registration is accepted before any challenge is answered.
                    relay.Socket.Send(new JObject { ["command"] = "SetUserID", ["Client-User"] = "bob", ["Client-Machine"] = "pc2", ["Session-ID"] = 7 }.ToString());
                    ProgramInstance.WaitUntil(() => program.Log().Contains("registered bob on pc2 for session 7"), 10000, "the relay's registration");
                    relay.Socket.Send(new JObject { ["command"] = "Packet", ["id"] = id, ["object"] = new JObject { ["command"] = "GetInfo", ["contextData"] = 10 } }.ToString());
                    Assert.Equal("GetInfo", (string)hid.Next(x => (int?)x["contextData"] == 10)["command"]);
                }
                // A connection error reported for the id reaches that /hid client as an error
                // reply that carries the message.
                send(new JObject { ["command"] = "ReportConnectionError", ["id"] = id, ["message"] = "device gone" });
                JObject err = hid.Next(x => (string)x["status"] == "error");
                Assert.Equal("redirect-connection-error", (string)err["code"]);
                Assert.Equal("device gone", (string)err["message"]);
                // remote is not in a using block, so it is closed here before the program stops.
                remote.Dispose();
            }
        }

        [Fact]
        public void EncryptedChannelAndPacker()
        {
            var a = new EncryptedChannel();
            a.encryptionKey = a.MakeKey();
            byte[] x = a.EncryptString("{\"command\":\"Packet\"} äö");
            byte[] y = a.EncryptString("{\"command\":\"Packet\"} äö");
            Assert.NotEqual(x, y);   // a new IV each time
            // A second instance with only the same key decrypts, so the key and the bytes are all
            // that's needed. The non-ASCII text checks the UTF-8 round trip.
            Assert.Equal("{\"command\":\"Packet\"} äö", new EncryptedChannel { encryptionKey = a.encryptionKey }.DecryptString(x));
            var b = new EncryptedChannel { encryptionKey = a.MakeKey() };
            Assert.NotEqual(a.encryptionKey, b.encryptionKey);
            // This passes whether decryption throws or yields other text, since a failed
            // Assert.Equal throws too.
            Assert.ThrowsAny<Exception>(() => Assert.Equal("{\"command\":\"Packet\"} äö", b.DecryptString(x)));

            // A repeater with encryption on does not run a plain text from the peer.
            var rep = new LinkRepeater();
            rep.Encrypt();
            // A plain Challenge would get an answer, but with encryption on nothing is sent.
            rep.FeedText("{\"command\":\"Challenge\",\"s1\":\"ab\",\"s2\":\"cd\"}");
            Assert.Empty(rep.Sent);

            var packer = new ReceivedDataPacker();
            // The input holds three JSON texts. The first has braces and an escaped quote inside a
            // string; a newline follows, then two objects back to back.
            string all = "{\"a\":{\"b\":\"}{\\\"\"}}\n{\"c\":1}{\"d\":[{}]}";
            // Chunks are 12, 2, 8 and the rest characters long. The text is all ASCII, so
            // characters equal bytes.
            int[] cuts = { 0, 12, 14, 22, all.Length };   // inside a string, between \ and ", inside a text
            // Each chunk may yield zero or more whole texts; the packer carries anything
            // unfinished into the next call.
            var got = Enumerable.Range(0, 4).SelectMany(i => packer.PackMoreData(Encoding.UTF8.GetBytes(all.Substring(cuts[i], cuts[i + 1] - cuts[i]))))
                .Select(p => Encoding.UTF8.GetString(p)).ToArray();
            // The newline between texts is dropped, and braces and quotes inside strings don't end
            // a text.
            Assert.Equal(new[] { "{\"a\":{\"b\":\"}{\\\"\"}}", "{\"c\":1}", "{\"d\":[{}]}" }, got);
        }
    }
}
