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
    /// The /remote service: the server end of a HIDRepeater link.
    /// </summary>
    public class SocketRemoteReceiver : WebSocketBehavior
    {
        public const string RemoteOrigin = "ws://SelmeRel.Remote";

        /// <summary>The receivers whose peer introduced itself; a wrong challenge answer closes the link.</summary>
        public static List<SocketRemoteReceiver> receivers = new List<SocketRemoteReceiver>();

        /// <summary>Session-ID from SetUserID when the peer sends one, else the socket's session.</summary>
        public int sessionId { get; private set; } = -1;

        readonly HashSet<string> openChannels = new HashSet<string>();
        string s1, s2;
        bool challengeAccepted = false;

        public SocketRemoteReceiver()
        {
            // Only handshakes whose Origin is exactly RemoteOrigin are accepted.
            OriginValidator = origin => origin == RemoteOrigin;
        }

        protected override void OnOpen()
        {
            // Two fresh random strings are made per link, and the peer has to answer with them.
            s1 = Guid.NewGuid().ToString("N");
            s2 = Guid.NewGuid().ToString("N");
            Send(new JObject { ["command"] = "Challenge", ["s1"] = s1, ["s2"] = s2 }.ToString());
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // A receiver that never sent SetUserID is not in the list, and Remove then does
            // nothing.
            lock (receivers)
                receivers.Remove(this);
            Trace.WriteLine("SocketRemoteReceiver: link closed " + WebSocketDiagnostics.Describe(e));
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (!e.IsText)
            {
                Trace.WriteLine("SocketRemoteReceiver: Ignoring binary package");
                return;
            }
            JObject o = JObject.Parse(e.Data);
            string command = (string)o["command"];
            // Only the first ChallengeAccepted is examined. Once the challenge is accepted, a
            // repeat falls to the default case and is logged as unrecognized.
            if (!challengeAccepted && command == "ChallengeAccepted")
            {
                // The expected answer is s2 followed by s1: s1 "ab" and s2 "cd" want "cdab". A
                // wrong answer closes the link.
                if ((string)o["response"] == s2 + s1)
                {
                    challengeAccepted = true;
                    return;
                }
                Trace.WriteLine("SocketRemoteReceiver: challenge answered wrongly, closing the link");
                Sessions.CloseSession(ID);
                return;
            }
            string id = (string)o["id"];
            HIDServerCommands service;
            switch (command)
            {
                case "SetUserID":
                    // An explicit Session-ID wins. Otherwise the session is looked up from the
                    // peer's TCP port, which gives -1 when it is not found.
                    sessionId = o.ContainsKey("Session-ID") ? (int)o["Session-ID"] : WindowsHelper.GetSessionIdFromSocketContext(Context, 0);
                    // The list is shared with the bridges of other connections, hence the lock.
                    // Contains keeps a repeated SetUserID from adding this receiver twice.
                    lock (receivers)
                        if (!receivers.Contains(this))
                            receivers.Add(this);
                    Trace.WriteLine("SocketRemoteReceiver: registered " + (string)o["Client-User"] + " on " + (string)o["Client-Machine"] + " for session " + sessionId);
                    break;
                case "OpenChannel":
                    // A channel counts as open only after the peer reports success, so a bridge
                    // cannot send on it before then.
                    if ((string)o["status"] == "success")
                        lock (openChannels)
                            openChannels.Add(id);
                    break;
                case "Packet":
                    // The id is the ID of a /hid connection, and the enclosed object goes to that
                    // connection's client.
                    service = FindService(id);
                    if (service != null)
                        service.Send((JObject)o["object"]);
                    break;
                case "CloseChannel":
                    lock (openChannels)
                        openChannels.Remove(id);
                    break;
                case "ReportConnectionError":
                    service = FindService(id);
                    if (service != null)
                        service.Send(new JObject
                        {
                            ["command"] = "ReportConnectionError",
                            ["status"] = "error",
                            ["code"] = "redirect-connection-error",
                            ["message"] = (string)o["message"]
                        });
                    break;
                default:
                    Trace.WriteLine("SocketRemoteReceiver: unrecognized command: " + command);
                    break;
            }
        }

        static HIDServerCommands FindService(string id)
        {
            // The search runs over a copy of the service list taken by ToList.
            HIDServerCommands service = SocketDesktopGateway._services.ToList().FirstOrDefault(s => s.ID == id);
            if (service == null)
                Trace.WriteLine("SocketRemoteReceiver: connection " + id + " not found");
            return service;
        }

        public bool IsChannelOpen(string id)
        {
            // A channel on a link that is no longer open never counts as open.
            lock (openChannels)
                return State == WebSocketState.Open && openChannels.Contains(id);
        }

        public void OpenChannel(string id)
        {
            Send(new JObject { ["command"] = "OpenChannel", ["id"] = id }.ToString());
        }

        public void SendPacket(string id, JObject o)
        {
            Send(new JObject { ["command"] = "Packet", ["id"] = id, ["object"] = o }.ToString());
        }

        public void CloseChannel(string id)
        {
            // The channel is dropped locally even when the link is closed; the peer is told only
            // while the link is open.
            lock (openChannels)
                openChannels.Remove(id);
            if (State == WebSocketState.Open)
                Send(new JObject { ["command"] = "CloseChannel", ["id"] = id }.ToString());
        }
    }
}
