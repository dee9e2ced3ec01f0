using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SelmeRel;

namespace CyteRaVirtualChannels
{
    /// <summary>
    /// Carries a /hid connection's commands over the remote receiver link of its session.
    /// </summary>
    public class VirtualChannelBridge
    {
        readonly HIDServerCommands service;
        SocketRemoteReceiver receiver = null;

        public VirtualChannelBridge(HIDServerCommands service)
        {
            this.service = service;
        }

        public int countMatchingReceivers()
        {
            lock (SocketRemoteReceiver.receivers)
                return SocketRemoteReceiver.receivers.Count(r => r.sessionId == service.clientSessionId);
        }

        public void ConnectToReceiver()
        {
            // The first receiver for this connection's client session is used. With none, receiver
            // stays null and CanSend is false.
            lock (SocketRemoteReceiver.receivers)
                receiver = SocketRemoteReceiver.receivers.FirstOrDefault(r => r.sessionId == service.clientSessionId);
            // Sending has to wait until the peer confirms the channel.
            receiver?.OpenChannel(service.ID);
        }

        public bool CanSend()
        {
            return receiver != null && receiver.IsChannelOpen(service.ID);
        }

        public bool SendCommand(JObject o)
        {
            // False means the command was not sent.
            if (!CanSend())
                return false;
            receiver.SendPacket(service.ID, o);
            return true;
        }

        public void Close()
        {
            receiver?.CloseChannel(service.ID);
            receiver = null;
        }
    }
}
