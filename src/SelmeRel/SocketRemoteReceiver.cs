using System;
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

        public SocketRemoteReceiver()
        {
            OriginValidator = origin => origin == RemoteOrigin;
        }
    }
}
