using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SelmeRel
{
    public partial class HIDServerCommands : WebSocketBehavior
    {
        /// <summary>
        /// Links this connection to the /hid service of the client terminal at "host" (an IPv4
        /// address or a name that resolves to one).
        /// </summary>
        protected void RedirectCommands(JObject o)
        {
            JObject r = new JObject { ["command"] = "RedirectCommands" };
            // A missing field and a non-string value (number, object or JSON null) are both
            // answered with Bad-request.
            if (!o.ContainsKey("host") || o["host"].Type != JTokenType.String)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "RedirectCommands request must have a string field 'host'.";
                Send(r, o);
                return;
            }
            string host = (string)o["host"];
            string address = host;
            // A host that already matches ipv4Regex is used as given, without a look-up.
            if (!ipv4Regex.IsMatch(host))
            {
                try
                {
                    // Only the first IPv4 entry counts. A name that resolves only to other kinds
                    // of address gives null, and so the Bad-host reply.
                    address = NameToIPList(host).Select(a => (string)a).FirstOrDefault(a => ipv4Regex.IsMatch(a));
                }
                catch (Exception e)
                {
                    Trace.WriteLine("RedirectCommands: " + host + " does not resolve. " + e.Message);
                    // A failed look-up ends in the same Bad-host reply as a name without IPv4
                    // addresses.
                    address = null;
                }
                if (address == null)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-host";
                    r["message"] = "Host '" + host + "' does not resolve to an IPv4 address.";
                    Send(r, o);
                    return;
                }
            }
            // A true return alone is not enough. The link must also be set and open, otherwise the
            // client gets the connection error.
            if (!ConnectionToClientTerminal(address) || connectionToClientTerminal == null || connectionToClientTerminal.ReadyState != WebSocketState.Open)
            {
                r["status"] = "error";
                r["code"] = "redirect-connection-error";
                r["message"] = "Could not connect to the client terminal at " + address + ".";
                Send(r, o);
                return;
            }
            r["status"] = "success";
            r["address"] = address;
            Send(r, o);
        }

        void OnOpenClientConnection(object sender, EventArgs e)
        {
            Trace.WriteLine("Connection " + connectionID + ": client terminal link opened");
        }

        void OnClientConnectionError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            Trace.WriteLine("Connection " + connectionID + ": client terminal link error: " + e.Message);
        }

        /// <summary>
        /// Drops the link, so Redirect runs commands locally again. A link that was already
        /// replaced by a newer one leaves the newer one in place.
        /// </summary>
        void OnClientConnectionClose(object sender, CloseEventArgs e)
        {
            Trace.WriteLine("Connection " + connectionID + ": client terminal link closed " + WebSocketDiagnostics.Describe(e));
            if (sender == connectionToClientTerminal)
                connectionToClientTerminal = null;
        }

        /// <summary>
        /// The terminal's replies go back to this connection's client unchanged.
        /// </summary>
        void OnMessageFromClientConnection(object sender, MessageEventArgs e)
        {
            // The frame type is kept: text goes out as text and binary as binary.
            if (e.IsText)
                Send(e.Data);
            else
                base.Send(e.RawData);
        }

        void CloseRedirection()
        {
            // The field is cleared before closing, so it is null at once. The close handler then
            // sees a different sender and leaves the field alone.
            WebSocket terminal = connectionToClientTerminal;
            connectionToClientTerminal = null;
            if (terminal != null && terminal.ReadyState == WebSocketState.Open)
                terminal.CloseAsync();
            // The remote receiver channel is closed too, so neither redirection path stays in use.
            m_bridge?.Close();
            m_bridge = null;
        }
    }
}
