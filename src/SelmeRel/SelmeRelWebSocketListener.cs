using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace SelmeRel
{
    public class SelmeRelWebSocketListener : WebSocket
    {

        /// <summary>
        /// Constructor specifies the repeater and the identifier to use for local channels
        /// </summary>
        /// <param name="_repeater"></param>
        /// <param name="_id"></param>
        public SelmeRelWebSocketListener(HIDRepeater _repeater, string _id) : base("ws://127.0.0.1:8776/hid")
        {
            channelID = _id;
            repeater = _repeater;
            Origin = HIDServerCommands.redirectOrigin;
            System.Diagnostics.Trace.WriteLine("SelmeRelWebSocketListener: Connecting to " + Url?.ToString());
            // Handlers are attached before Connect so the open event and early messages reach the
            // repeater.
            OnMessage += OnMessageFromLocalConnection;
            OnError += OnLocalConnectionError;
            OnClose += OnCloseLocalConnection;
            OnOpen += OnOpenLocalConnection;
            Connect();
        }
        private void OnOpenLocalConnection(object sender, System.EventArgs e)
        {
            JObject packet = new JObject
            {
                ["command"] = "OpenChannel",
                ["id"] = channelID,
                ["status"] = "success"
            };
            repeater.SendOverChannel(packet.ToString());
        }
        private void OnLocalConnectionError(object sender, ErrorEventArgs e)
        {
            JObject packet = new JObject
            {
                ["command"] = "ReportConnectionError",
                ["id"] = channelID,
                ["message"] = e.Exception.Message
            };
            repeater.SendOverChannel(packet.ToString());

            System.Diagnostics.Trace.WriteLine(e.Exception.ToString());
        }
        private void OnMessageFromLocalConnection(object sender, MessageEventArgs e)
        {
            JObject packet = new JObject();
            if (e.IsText)
            {
                packet["command"] = "Packet";
                packet["id"] = channelID;
                // The text must be a single JSON object; JObject.Parse throws on anything else,
                // such as an array.
                packet["object"] = JObject.Parse(e.Data);
                repeater.SendOverChannel(packet.ToString());
                return;
            }
            throw new System.NotSupportedException("Binary messages not supported");
        }

        private void OnCloseLocalConnection(object sender, CloseEventArgs e)
        {
            JObject packet = new JObject
            {
                ["command"] = "CloseChannel",
                ["id"] = channelID
            };
            // This also fires after HIDRepeater calls CloseAsync on the peer's CloseChannel, so a
            // close is echoed back with the same id.
            repeater.SendOverChannel(packet.ToString());
        }

        /// <summary>
        /// Equals the key under which HIDRepeater stores this listener in localConnections.
        /// </summary>
        public string channelID;
        private HIDRepeater repeater;
    }
}
