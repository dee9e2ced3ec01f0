/*
 * Runs the repeater protocol over a Unicorn virtual channel in client mode instead of over a
 * socket. The constructor registers this instance's callbacks with UnicornModule and initialises
 * it, returning early when client mode is unlicensed. A Connected callback opens the channel, and
 * a new channel connection sends the SetUserID introduction. Received bytes are gathered by
 * ReceivedDataPacker into packets and passed as UTF-8 text to HIDRepeater, and the close callback
 * tears down local listeners. isOpen gates every write.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;
using Access4u;

namespace SelmeRel
{
    public class UnicornRepeater : HIDRepeater
    {
        private bool isOpen = false;
        /// <summary>
        /// Fixed to client here, so the licence check in the constructor always runs.
        /// </summary>
        private UnicornModule.ConnectionType mode = UnicornModule.ConnectionType.client;
        ReceivedDataPacker packer = new ReceivedDataPacker();
        public UnicornRepeater()
        {
            /// this mode should be determined depending whether we are in Broadcaster (Server) or VC Plugin (Client) session mode
            /// practically we will setup both two channel providers in each peer. Either broadcaster or CyteRaVC plugin peer can
            /// initiate the connection. 

            Trace.WriteLine("UnicornRepeater constructor");

            if (mode == UnicornModule.ConnectionType.client)
            {
                if (UnicornModule.IsLicensed())
                {
                    Trace.WriteLine("UnicornRepeater: Unicorn is licensed");
                }
                else
                {
                    // An unlicensed client returns before callbacks are registered, so this
                    // repeater never receives channel events.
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
            UnicornModule.SetCallbacks(mode, onConnected, onDisconnected, onTerminated, onNewChannelConnection, onDataReceived, onReadError, onClose);
            int rc = UnicornModule.Initialize(mode);

            if (rc != 0)
            {
                Trace.WriteLine("UnicornRepeater initialization failed: (" + rc + "): " + new Win32Exception(rc).Message);
            }
            else
            {
                Trace.WriteLine("UnicornRepeater: Unicorn initialized");
            }

            // This opens the channel at once only when client is the enum's default value;
            // otherwise opening waits for the Connected callback.
            if (mode == default(UnicornModule.ConnectionType))
            {
                OpenConnection();
            }
        }

        public override void OpenConnection() 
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

        public override void SendOverChannel(string s)
        {
            // Messages sent before Connected opens the channel, or after OnClose, are dropped with
            // a trace.
            if (!isOpen)
            {
                Trace.WriteLine("Trying to send by the virtual channel is not open.");
                return;
            }
            Trace.WriteLine("SocketRepeater: sending " + s);
            // Encrypted data is written as produced by EncryptString; plain text is written as
            // ASCII bytes.
            if (encryptionEnabled) {
                UnicornModule.Write(mode, EncryptString(s));
                return;
            }
            UnicornModule.Write(mode, Encoding.ASCII.GetBytes(s));
        }
        /*
         * UnicornModule Callbacks
         */
        static object _unicornLock = new object();
        private int Connected()
        {
            Trace.WriteLine(GetType().Name + ".Connected");
            OpenConnection();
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
            // Each new channel connection sends SetUserID, with a key when encryption is on.
            IntroducingClient();
            return 0;
        }
        private int OnDataReceived(int cbSize, IntPtr pBuffer)
        {
            Trace.Write("UnicornRepeater received " + cbSize + " bytes");
            // Copies exactly cbSize bytes out of the native buffer before any packing.
            byte[] dataBuffer = new byte[cbSize];
            Marshal.Copy(pBuffer, dataBuffer, 0, cbSize);

            // By some mistake HID client sends the xresponse to the scope 'ON' command partially. 
            // So we are going to stick parts of the message untill we get the message delimiter symbol,
            // which is \n (0x0D) accoring to UART configuration.
            try
            {
                // Each complete packet becomes one text message for HIDRepeater, which ignores
                // text while encryption is on.
                foreach (byte[] packet in packer.PackMoreData(dataBuffer))
                {
                    string msg = Encoding.UTF8.GetString(packet);
                    Trace.WriteLine(msg);
                    OnMessageFromChannel(msg);
                }
            }
            catch (Exception ex)
            {
                // Errors from the packer or decoding are traced as a stack trace only; the
                // callback still returns 0.
                Trace.Write(ex.StackTrace);
            }
            return 0;
        }
        private int OnReadError(int dwErrorCode)
        {
            Trace.WriteLine(this.GetType().Name + "OnReadError (" + dwErrorCode + "): " + new Win32Exception(dwErrorCode).Message);
            return 0;
        }
        private int OnClose()
        {
            // Local listeners are closed and the repeater leaves the shared list before isOpen is
            // cleared.
            OnCloseChannel();
            isOpen = false;
            return 0;
        }
    }
}
