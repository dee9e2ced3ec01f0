/*
 * Accepts a WebSocket from the plugin side only to learn which repeater server to reach, then
 * hands the work to a SocketRepeater. The handshake is checked first: the origin must equal one
 * fixed string, and CheckCookies must find both HOST and PORT cookies, which it stores in this
 * instance's fields. OnOpen then uses those fields to open the repeater and registers it in the
 * shared HIDRepeaterManager list. It also sends a notification for the active console session, or
 * shows an info message on failure.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SelmeRel
{
    public class CyteRaVCPluginRepeaterManager : WebSocketBehavior
    {
        private string server = null;
        private string serverPort = null;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        public CyteRaVCPluginRepeaterManager()
        {
            // Any other origin value, including a missing one, makes the handshake fail.
            OriginValidator = (string origin) =>
            {
                if (origin != "ws://CyteRaVC-Plugin")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            };
            CookiesValidator = CheckCookies;
        }

        protected override void OnOpen()
        {
            SocketRepeater repeater = new SocketRepeater();           
            try
            {
                repeater.OpenConnection(this.server, this.serverPort);
                lock (HIDRepeaterManager.repeaters)
                    HIDRepeaterManager.repeaters.Add(repeater);
                // The uint session id is cast unchecked, so a value above int.MaxValue, such as
                // 0xFFFFFFFF, becomes -1 instead of throwing.
                SocketDesktopGateway.SendNotification(unchecked((int)WTSGetActiveConsoleSessionId()), "Virtual channel setup");

            } catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Program.frm.showInfo("Failed to setup socket connection to CyteRaVC-Plugin");
            }
            // Runs after success and failure alike; this socket only carries the cookies, while
            // the traffic goes through the repeater just opened.
            Sessions.CloseSession(ID);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }

        protected bool CheckCookies(WebSocketSharp.Net.CookieCollection cHTTP, WebSocketSharp.Net.CookieCollection cWS)
        {
            // Cookies from the WebSocket collection are read after these, so a HOST or PORT there
            // overrides the HTTP one; other names are ignored.
            foreach (WebSocketSharp.Net.Cookie c in cHTTP)
            {
                Trace.WriteLine("HIDRepeater: " + c.ToString());
                switch(c.Name)
                {
                    case "PORT":
                        serverPort = c.Value;
                        break;
                    case "HOST":
                        server = c.Value;
                        break;
                }
            }
            foreach (WebSocketSharp.Net.Cookie c in cWS)
            {
                Trace.WriteLine("HIDRepeater: " + c.ToString());
                switch (c.Name)
                {
                    case "PORT":
                        serverPort = c.Value;
                        break;
                    case "HOST":
                        server = c.Value;
                        break;
                }
            }

            if (server != null && serverPort != null)
            {
                return true;
            } else
            {
                return false;
            }

        }
    }
}
