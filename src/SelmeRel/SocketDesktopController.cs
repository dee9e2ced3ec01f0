using System.Diagnostics;
using System;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace SelmeRel
{
    public class SocketDesktopController
    {
        // ==== private static readonly servers maintained for the entire lifetime of the machine ==== 
        private static readonly ExposedServerCommands _localHidServerCommands = new ExposedServerCommands();
        private static WebSocket _controllerClient;
        private static int sessionId = -1;

        // ==== controller client ==== 
        public static void StartControllerClient()
        {
            try
            {
                // This is captured once per start and stamped on every response, so the service
                // can route replies to the right user session.
                sessionId = Process.GetCurrentProcess().SessionId;
                // Any earlier client is dropped and closed before a new one is created, so only
                // one connection exists at a time; its close handler no longer reconnects.
                if (_controllerClient != null || _controllerClient?.ReadyState == WebSocketState.Open)
                {
                    WebSocket earlier = _controllerClient;
                    _controllerClient = null;
                    earlier.Close();
                }
                _controllerClient = new WebSocket("ws://127.0.0.1:8776/desktop");
                _controllerClient.Origin = "ws://SelmeRel.DesktopController";
                WebSocketDiagnostics.AttachTraceLogger(_controllerClient.Log, "websocket-sharp/desktop");
                // The service receives the user and machine names as cookies during the handshake.
                _controllerClient.SetCookie(new WebSocketSharp.Net.Cookie("Client-User", Environment.UserName));
                _controllerClient.SetCookie(new WebSocketSharp.Net.Cookie("Client-Machine", Environment.MachineName));
                _controllerClient.OnMessage += (sender, e) =>
                {
                    // Binary frames are ignored; only text is handed on as a command.
                    if (!e.IsBinary)
                    {
                        Trace.WriteLine($"{DateTime.Now} Invoking command {e.Data} locally");
                        ControllerClient_OnMessage(sender, e);
                    }
                };

                _controllerClient.OnClose += (sender, e) =>
                {
                    Trace.WriteLine(
                        WebSocketDiagnostics.Timestamp() +
                        " StartControllerClient: WatchDog Client closed" +
                        $" session={sessionId} {WebSocketDiagnostics.Describe(e)}");
                    if (sender != _controllerClient)
                        return;
                    // The pause keeps reconnect attempts from spinning while the local service is
                    // down.
                    System.Threading.Thread.Sleep(1000);
                    // The reconnect replaces the static client, and each failed attempt closes
                    // again, so retries repeat about once a second for as long as the service is
                    // unreachable. A failed connect closes inside Connect, so the reconnect runs
                    // on a pool thread rather than nesting on this one.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => StartControllerClient());
                };

                _controllerClient.Connect();
                Trace.WriteLine($"Connected to {_controllerClient.Url}");
            }
            catch (Exception ex)
            {
                // Failures are only traced. No retry is scheduled from here unless a close event
                // fires.
                Trace.WriteLine("startServerOnDemand: Failed to start client - " + ex.Message);
            }
        }

        public static void CloseControllerClient()
        {
            _controllerClient.Close();
        }

        public static void SendResponse(JObject response)
        {
            // This adds to or overwrites the caller's object in place before it is serialized.
            response["sessionId"] = sessionId;
            _controllerClient.Send($"{response}");
        }

        static void ControllerClient_OnMessage(object sender, MessageEventArgs e)
        {
            if (!e.IsText)
            {
                Trace.WriteLine($"{DateTime.Now} ControllerClient.OnMessage error, message is not a text, message:" + e.Data);
                return;
            }

            var message = JObject.Parse(e.Data);
            if (!message.ContainsKey("command"))
            {
                Trace.WriteLine(
                    $"{DateTime.Now} ControllerClient.OnMessage error, message is not contains command, message:" + e.Data);
                return;
            }
            _localHidServerCommands.InvokeCommand(message, message["command"]?.Value<string>());
        }
    }
}
