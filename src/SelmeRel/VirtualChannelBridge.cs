using System;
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

        public VirtualChannelBridge(HIDServerCommands service)
        {
            this.service = service;
        }

        public int countMatchingReceivers()
        {
            throw new NotImplementedException("issue 7: VirtualChannelBridge");
        }

        public void ConnectToReceiver()
        {
            throw new NotImplementedException("issue 7: VirtualChannelBridge");
        }

        public bool CanSend()
        {
            throw new NotImplementedException("issue 7: VirtualChannelBridge");
        }

        public bool SendCommand(JObject o)
        {
            throw new NotImplementedException("issue 7: VirtualChannelBridge");
        }
    }
}
