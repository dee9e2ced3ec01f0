using System;
using System.Collections.Generic;
using System.Diagnostics;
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

        public SocketDesktopGateway()
        {
            OriginValidator = origin => origin == ControllerOrigin;
        }

        public static void Send(HIDServerCommands service, JObject o)
        {
            throw new NotImplementedException("issue 6: SocketDesktopGateway.Send");
        }

        public static void SendNotification(int sessionId, string text)
        {
            throw new NotImplementedException("issue 6: SocketDesktopGateway.SendNotification");
        }
    }
}
