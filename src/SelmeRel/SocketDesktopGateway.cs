using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SelmeRel
{
    /// <summary>
    /// The /desktop service: the controller client of each Windows session links here, and the
    /// process that owns the port runs desktop commands in their session through those links.
    /// </summary>
    public class SocketDesktopGateway : WebSocketBehavior
    {
        public const string ControllerOrigin = "ws://SelmeRel.DesktopController";

        /// <summary>The open /hid connections.</summary>
        public static List<HIDServerCommands> _services = new List<HIDServerCommands>();

        /// <summary>Console session -> session of the process that holds the link to a remote host.</summary>
        public static Dictionary<int, int> LocalToRemoteHostSessionMap = new Dictionary<int, int>();

        /// <summary>The open controller links, by their Windows session.</summary>
        private static readonly Dictionary<int, SocketDesktopGateway> _controllers = new Dictionary<int, SocketDesktopGateway>();

        private int sessionId = -1;

        public SocketDesktopGateway()
        {
            OriginValidator = origin => origin == ControllerOrigin;
        }

        protected override void OnOpen()
        {
            sessionId = WindowsHelper.GetSessionIdFromSocketContext(Context, -1);
            lock (_controllers)
                _controllers[sessionId] = this;
            Trace.WriteLine($"{WebSocketDiagnostics.Timestamp()} desktop controller of session {sessionId} linked");
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (_controllers)
            {
                if (_controllers.TryGetValue(sessionId, out SocketDesktopGateway kept) && kept == this)
                    _controllers.Remove(sessionId);
            }
            Trace.WriteLine($"{WebSocketDiagnostics.Timestamp()} desktop controller of session {sessionId} closed {WebSocketDiagnostics.Describe(e)}");
        }

        /// <summary>
        /// Messages from a controller are replies. One with a connectionID goes to that /hid
        /// connection; a HIDInputMessage goes to the /hid connections of the remote-host session
        /// mapped to the controller's session; any other is only traced.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            if (!e.IsText)
            {
                Trace.WriteLine($"Desktop controller of session {sessionId} sent a binary message, ignored");
                return;
            }
            JObject o = JObject.Parse(e.Data);
            if (o.ContainsKey("connectionID"))
            {
                int connectionID = (int)o["connectionID"];
                HIDServerCommands service = _services.FirstOrDefault(x => x.connectionID == connectionID);
                if (service != null)
                    service.Send(o);
                else
                    Trace.WriteLine($"Reply for connection {connectionID}, which is closed: " + WebSocketDiagnostics.Collapse(e.Data));
                return;
            }
            // The controller stamps its own session on every reply.
            int controllerSession = o.Value<int?>("sessionId") ?? sessionId;
            if ((string)o["command"] == "HIDInputMessage" && LocalToRemoteHostSessionMap.TryGetValue(controllerSession, out int hidSession))
            {
                foreach (HIDServerCommands service in _services.Where(x => x.clientSessionId == hidSession).ToList())
                    service.Send(o);
                return;
            }
            Trace.WriteLine($"Desktop controller of session {controllerSession}: " + WebSocketDiagnostics.Collapse(e.Data));
        }

        public static void Send(HIDServerCommands service, JObject o)
        {
            Send(service, o, service.clientSessionId);
        }

        /// <summary>
        /// Sends o, stamped with the connection's ID, to the controller of sessionId; without one
        /// the connection gets an error reply.
        /// </summary>
        public static void Send(HIDServerCommands service, JObject o, int sessionId)
        {
            SocketDesktopGateway controller = Find(sessionId);
            if (controller == null)
            {
                service.Send(new JObject
                {
                    ["command"] = o["command"],
                    ["status"] = "error",
                    ["code"] = "desktop-controller-error",
                    ["message"] = $"No desktop controller available for session id {sessionId}"
                }, o);
                return;
            }
            o["connectionID"] = service.connectionID;
            controller.Send(o.ToString());
        }

        public static void SendNotification(int sessionId, string text)
        {
            int target = LocalToRemoteHostSessionMap.TryGetValue(sessionId, out int remote) ? remote : sessionId;
            SocketDesktopGateway controller = Find(target);
            if (controller == null)
            {
                Trace.WriteLine($"No desktop controller for session {target}, notification not shown: {text}");
                return;
            }
            controller.Send(new JObject { ["command"] = "ShowNotification", ["text"] = text }.ToString());
        }

        private static SocketDesktopGateway Find(int sessionId)
        {
            lock (_controllers)
                return _controllers.TryGetValue(sessionId, out SocketDesktopGateway controller) ? controller : null;
        }
    }
}
