using System;
using System.IO;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SelmeRel
{
    // Skeleton of the members that the first commit calls and does not hold; each open issue
    // moves its members out of here into their own file.
    public partial class HIDServerCommands : WebSocketBehavior
    {
        // issue 4
        private class StartParams
        {
            public int SampleRate;
            public int Channels;
            public string Format;
            public string Destination;
            public float LoopbackGain;
            public float MicGain;
            public string FileFormat;
            public string FileName;
            public string FilePath;
            public bool Overwrite;
        }

        private sealed partial class WebSocketBinaryStream : Stream
        {
            public override void Write(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue 4");
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        // issue 6
        protected bool RedirectHidCommands(JObject o, string command) => false;
        protected void SendKeys(JObject o) => throw new NotImplementedException("issue 6: SendKeys");
        protected void ListStorageDevices(JObject o) => throw new NotImplementedException("issue 6: ListStorageDevices");

        // issue 7
        protected void RedirectCommands(JObject o) => throw new NotImplementedException("issue 7: RedirectCommands");
        void OnOpenClientConnection(object sender, EventArgs e) { }
        void OnClientConnectionError(object sender, WebSocketSharp.ErrorEventArgs e) { }
        void OnClientConnectionClose(object sender, CloseEventArgs e) { }
        void OnMessageFromClientConnection(object sender, MessageEventArgs e) { }
        void CloseRedirection() { }

        // issue 8
        protected void GetNumSpMikeDevices(JObject o) => throw new NotImplementedException("issue 8");
        protected void SetLEDStateForDevice(JObject o) => throw new NotImplementedException("issue 8");
        protected void ListDisplayStatesForDevice(JObject o) => throw new NotImplementedException("issue 8");
        protected void SetDisplayStateForDevice(JObject o) => throw new NotImplementedException("issue 8");
    }
}
