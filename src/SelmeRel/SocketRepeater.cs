using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using WebSocketSharp;

namespace SelmeRel
{
    public class SocketRepeater : HIDRepeater
    {

        /// <summary>
        /// Delay and interval, in milliseconds, between reconnection attempts once the remote
        /// connection has closed.
        /// </summary>
        private int RECONNECTING_PERIOD = 5000; // ms
        private Timer reconnectionTimer = null;
        private WebSocket remoteConnection = null;

        private string server = null;
        private string serverPort = null;

        private byte[] serverKey = null;

        /// <summary>
        /// Setup the pool to conenct automatically to default CyteRa HID server
        /// </summary>
        public void PoolDefaultServer()
        {
            // Timer(callback) starts with infinite due time and period, so it fires only after
            // OnCloseRemoteConnection arms it.
            reconnectionTimer = new Timer((o) => 
            {
                OpenConnection();
            });

            if (Setup())
            {
                OpenConnection();
            }
        }

        /*
         * Read the one-off config data
         */
        public bool Setup()
        {
            serverPort = "8776";
            userID = Environment.UserName;
            server = "127.0.0.1";
            return false;
        }

        public void OpenConnection(String _srv, String _port)
        {
            server = _srv;
            serverPort = _port;
            OpenConnection();
        }

        public override void OpenConnection()
        {
            // Each call replaces remoteConnection with a new socket; handlers are attached before
            // Connect so the open event is not missed.
            remoteConnection = new WebSocket("ws://" + server + ":" + serverPort + "/remote");
            remoteConnection.OnMessage += OnMessageFromRemoteConnection;
            remoteConnection.OnError += OnRemoteConnectionError;
            remoteConnection.OnClose += OnCloseRemoteConnection;
            remoteConnection.OnOpen += OnOpenRemoteConnection;
            remoteConnection.Origin = "ws://SelmeRel.Remote";
            remoteConnection.SetCookie(new WebSocketSharp.Net.Cookie("Client-User", Environment.UserName));
            remoteConnection.SetCookie(new WebSocketSharp.Net.Cookie("Client-Machine", Environment.MachineName));
            remoteConnection.Connect();
            Trace.WriteLine(String.Format("Connected to {0}", remoteConnection.Url));
        }

        public override void SendOverChannel(string s)
        {
            Trace.WriteLine("SocketRepeater: sending " + s);
            // Encrypted output goes as a binary frame and plain output as a text frame, matching
            // the frame types HIDRepeater accepts in each mode.
            if (encryptionEnabled)
            {
                remoteConnection.Send(EncryptString(s));
                return;
            }
            remoteConnection.Send(s);
        }

        /*
         * WebServerSocket event processing
         * for the CyteRaVC local server connection 
         */
        private void OnOpenRemoteConnection(object sender, EventArgs e)
        {
            int sessionId = unchecked((int)WindowsHelper.WTSGetActiveConsoleSessionId());
            // An old entry is removed first because Dictionary.Add throws on a duplicate key.
            if (SocketDesktopGateway.LocalToRemoteHostSessionMap.ContainsKey(sessionId))
            {
                SocketDesktopGateway.LocalToRemoteHostSessionMap.Remove(unchecked((int)WindowsHelper.WTSGetActiveConsoleSessionId()));
            }

            Trace.WriteLine($"Invoke in {nameof(OnOpenRemoteConnection)}. Add LocalToRemoteHostSessionMap local {sessionId}, remote host {Process.GetCurrentProcess().SessionId}");
            SocketDesktopGateway.LocalToRemoteHostSessionMap.Add(sessionId, Process.GetCurrentProcess().SessionId);

            Trace.WriteLine("Opened repeater connection");
            if (reconnectionTimer != null)
            {
                // A successful open stops further reconnection attempts.
                reconnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            // open a virtual channel to the server first
            OnOpenChannel();
        }

        private void OnRemoteConnectionError(object sender, ErrorEventArgs e)
        {
            int sessionId = unchecked((int)WindowsHelper.WTSGetActiveConsoleSessionId());
            if (SocketDesktopGateway.LocalToRemoteHostSessionMap.ContainsKey(sessionId))
            {
                Trace.WriteLine($"Invoke in {nameof(OnRemoteConnectionError)}. Remove LocalToRemoteHostSessionMap local {sessionId}, remote host {SocketDesktopGateway.LocalToRemoteHostSessionMap[sessionId]}");
                SocketDesktopGateway.LocalToRemoteHostSessionMap.Remove(unchecked((int)WindowsHelper.WTSGetActiveConsoleSessionId()));
            }

            Trace.WriteLine("SocketRepeater  error >>>> " + e.ToString());
        }

        private void OnCloseRemoteConnection(object sender, CloseEventArgs e)
        {
            int sessionId = unchecked((int)WindowsHelper.WTSGetActiveConsoleSessionId());
            if (SocketDesktopGateway.LocalToRemoteHostSessionMap.ContainsKey(sessionId))
            {
                Trace.WriteLine($"Invoke in {nameof(OnCloseRemoteConnection)}. Remove LocalToRemoteHostSessionMap local {sessionId}, remote host {SocketDesktopGateway.LocalToRemoteHostSessionMap[sessionId]}");
                SocketDesktopGateway.LocalToRemoteHostSessionMap.Remove(unchecked((int)WindowsHelper.WTSGetActiveConsoleSessionId()));
            }

            // Reconnection is tried every 5000 ms until an open stops the timer; without
            // PoolDefaultServer there is no timer and no retry.
            if (reconnectionTimer != null)
            {
                reconnectionTimer.Change(RECONNECTING_PERIOD, RECONNECTING_PERIOD);
            }

            // Closes all local listeners and removes this repeater from the shared list.
            OnCloseChannel();
        }

        protected void OnMessageFromRemoteConnection(object sender, MessageEventArgs e)
        {
            try
            {
                // Binary frames take the decrypting path and text frames the plain one; this catch
                // covers the binary path, which traces nothing itself.
                if (e.IsBinary) {
                    OnMessageFromChannel(e.RawData);
                    return;
                }
                OnMessageFromChannel(e.Data);

            } catch (Exception ex)
            {
                Trace.WriteLine("SocketRepeater.OnMessage: " + ex.ToString());
            }
        }
    }
}
