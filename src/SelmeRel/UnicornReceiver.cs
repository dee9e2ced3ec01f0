using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Access4u;
using WebSocketSharp;

namespace SelmeRel
{
    public class UnicornReceiver
    {
        /// <summary>
        /// Never assigned in this class, so it always holds default(UnicornModule.ConnectionType).
        /// </summary>
        private UnicornModule.ConnectionType mode;
        private bool isOpen = false;
        private WebSocket remoteConnection = null;
        /// <summary>
        /// Becomes true at the first SetUserID packet; from then on packets pass through without
        /// being parsed.
        /// </summary>
        private bool identified = false;

        ReceivedDataPacker packer = new ReceivedDataPacker();
        public UnicornReceiver()
        {
            Trace.WriteLine("UnicornReceiver constructor");

            // this is the actual connection making the same way other repeaters make
            remoteConnection = new WebSocket("ws://127.0.0.1:8776/remote");
            remoteConnection.Origin = "ws://SelmeRel.Remote";
            remoteConnection.OnMessage += OnMessageFromRemoteConnection;
            remoteConnection.OnError += OnRemoteConnectionError;
            remoteConnection.OnClose += OnCloseRemoteConnection;
            remoteConnection.OnOpen += OnOpenRemoteConnection;
            // The socket is connected before the Unicorn library is loaded, so it stays up even if
            // a later step returns early.
            remoteConnection.Connect();

            IntPtr hDll = UnicornModule.PreloadUnicornAppLib();
            // When the library handle is zero nothing below runs, and the channel is never opened.
            if (hDll != IntPtr.Zero)
            {
                Trace.WriteLine(String.Format("UnicornAppLib (0x{0:X}) loaded", hDll.ToInt64()));

                if (mode == UnicornModule.ConnectionType.client)
                {
                    if (UnicornModule.IsLicensed())
                    {
                        Trace.WriteLine("UnicornReceiver is licensed");
                    } else
                    {
                        // Leaving here skips callback registration, so no channel data will be
                        // received.
                        return;
                    }
                }

                UnicornModule.D_Connected onConnected = new UnicornModule.D_Connected(Connected);
                UnicornModule.D_Disconnected onDisconnected = new UnicornModule.D_Disconnected(Disconnected);
                UnicornModule.D_Terminated onTerminated = new UnicornModule.D_Terminated(Terminated);
                UnicornModule.D_OnNewChannelConnection onNewChannelConnection = new UnicornModule.D_OnNewChannelConnection(OnNewChannelConnection);
                UnicornModule.D_OnDataReceived onDataReceived = new UnicornModule.D_OnDataReceived(OnDataReceived);
                UnicornModule.D_OnReadError onReadError = new UnicornModule.D_OnReadError(OnReadError);
                UnicornModule.D_OnClose onClose = new UnicornModule.D_OnClose(OnClose);
                // Registers this instance's handlers for the mode before Initialize, so events
                // raised during or after initialisation reach them.
                UnicornModule.SetCallbacks(mode, onConnected, onDisconnected, onTerminated, onNewChannelConnection, onDataReceived, onReadError, onClose);
                int rc = UnicornModule.Initialize(mode);

                if (rc != 0)
                {
                    Trace.WriteLine("UnicornReceiver initialization failed: (" + rc + "): " + new Win32Exception(rc).Message);
                }
                else
                {
                    Trace.WriteLine("UnicornReceiver initialized");
                }

                // Because mode holds the default value, this always opens the channel once the
                // steps above did not return early; a failed Initialize does not prevent it.
                if (mode == default(UnicornModule.ConnectionType))
                {
                    OpenUnicornConnection();
                }
            }
        }

        private void OnOpenRemoteConnection(object sender, EventArgs e)
        {

        }

        private void OnCloseRemoteConnection(object sender, CloseEventArgs e)
        {
            Trace.Write("UnicornReceiver: WebSocket connection closed");
        }

        private void OnRemoteConnectionError(object sender, ErrorEventArgs e)
        {
            Trace.Write("UnicornReceiver: Error in the receiver WebSocket connection");
        }

        private void OnMessageFromRemoteConnection(object sender, MessageEventArgs e)
        {

            if (e.IsBinary)
            {
                Trace.WriteLine("UnicornReceiver: Binary Data packet with " + e.RawData.Length + " bytes");
                SendOverChannel(e.RawData);
            }
            else
            {
                Trace.WriteLine("UnicornReceiver, Text Data: " + e.Data);
                // Text frames are sent as their UTF-8 bytes, so the channel sees the same byte
                // form either way.
                SendOverChannel(Encoding.UTF8.GetBytes(e.Data));
            }
        }

        public void OpenUnicornConnection()
        {
            int rc = UnicornModule.Open(mode);
            if (rc != 0)
            {
                Trace.WriteLine("Unicorn opening failed: (" + rc + "): " + new Win32Exception(rc).Message);
                return;
            }
            isOpen = true;
            Trace.WriteLine("Unicorn virtual channel is open");
        }

        public void SendOverChannel(byte[] data)
        {
            // Writes before the Unicorn channel opens, or after OnClose, are dropped with a trace.
            if (!isOpen)
            {
                Trace.WriteLine("Trying to send by the virtual channel is not open.");
                return;
            }
            UnicornModule.Write(mode, data);
        }

        private int Connected()
        {
            Trace.WriteLine(GetType().Name + ".Connected");
            OpenUnicornConnection();
            return 0;
        }
        private static int Disconnected(int dwDisconnectCode)
        {
            Trace.WriteLine("UnicornRepeater" + String.Format("Disconnected  {0}", dwDisconnectCode));
            return 0;
        }
        private static int Terminated()
        {
            Trace.WriteLine("UnicornRepeater.Terminated");
            return 0;
        }
        private int OnNewChannelConnection()
        {
            Trace.WriteLine("UnicornRepeater.OnNewChannelConnection");
            return 0;
        }
        private int OnDataReceived(int cbSize, IntPtr pBuffer)
        {
            byte[] dataBuffer = new byte[cbSize];
            // Copies exactly cbSize bytes out of the native buffer; a zero size gives an empty
            // array.
            Marshal.Copy(pBuffer, dataBuffer, 0, cbSize);
            
            Trace.WriteLine("UnicornReceiver: Received " + cbSize + " bytes");
            // PackMoreData may yield any number of complete packets, and each is handled in order.
            foreach (byte[] packet in packer.PackMoreData(dataBuffer))
            {
                string serverResponse = Encoding.UTF8.GetString(packet);

                Trace.WriteLine("Packet of length " + serverResponse.Length);
                Trace.WriteLine(serverResponse);

                if (!identified)
                {
                    JObject o = JObject.Parse(serverResponse);
                    // Example: {"command":"SetUserID","user":"u"} gains Session-User and
                    // Session-ID fields before it is forwarded; other packets before it are parsed
                    // but left unchanged.
                    if (o.ContainsKey("command") && o["command"].Type == JTokenType.String && (string)o["command"] == "SetUserID")
                    {
                        o["Session-User"] = Environment.UserName;
                        o["Session-ID"] = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                        serverResponse = o.ToString();
                        identified = true;
                    }
                }
                OnMessageFromChannel(serverResponse);
            }
            return 0;
        }

        private void OnMessageFromChannel(String buffer)
        {
            remoteConnection?.Send(buffer);
        }
        private int OnReadError(int dwErrorCode)
        {
            Trace.WriteLine(this.GetType().Name + "OnReadError (" + dwErrorCode + "): " + new Win32Exception(dwErrorCode).Message);
            return 0;
        }
        private int OnClose()
        {
            // Later SendOverChannel calls are dropped until Connected reopens the channel.
            isOpen = false;
            return 0;
        }
    }
}
