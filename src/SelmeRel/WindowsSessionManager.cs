using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SelmeRel
{
    /// <summary>
    /// Process-wide cache of client addresses keyed by session id.
    /// </summary>
    public static class WindowsSessionManager
    {
        /// <summary>
        /// This dictionary to store clients session addresses.
        /// </summary>
        public static Dictionary<int, SessionAddressesModel> SessionIpAddresses = new Dictionary<int, SessionAddressesModel>();

        /// <summary>
        /// Gets client machine session address from in memory if not it adds.
        /// </summary>
        /// <param name="clientSessionId"></param>
        /// <returns></returns>
        public static SessionAddressesModel GetAddressFromClientSession(int clientSessionId)
        {
            // Misses are resolved once and cached, including failures. A null address is stored
            // and returned later without retry.
            if(SessionIpAddresses.TryGetValue(clientSessionId, out var value))
            {
                return value;
            }
            Trace.TraceInformation($"Invoke in {nameof(GetAddressFromClientSession)}. {clientSessionId} Session ip is not is store.");
            AddAddressFromClientSession(clientSessionId);
            return SessionIpAddresses[clientSessionId];
        }

        /// <summary>
        /// Adds client machine session address to in memory.
        /// </summary>
        /// <param name="clientSessionId"></param>
        public static void AddAddressFromClientSession(int clientSessionId)
        {
            string ipV4Addresses = null;

            ClientTerminal clientTerminal = NativeMethods.findClient(Environment.MachineName, clientSessionId);
            if (clientTerminal != null && clientTerminal.address != null)
            {
                // An IPv4 address is used as-is. Otherwise DNS gives the first IPv4 address, or
                // null. IpV6Address keeps the raw address text of either family.
                ipV4Addresses = clientTerminal.address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ?
                                                                            clientTerminal.address.ToString() :
                                                                            GetInterNetworkAddress(clientTerminal.address.ToString().Trim());
            }

            // Dictionary.Add throws if this session id is already cached.
            SessionIpAddresses.Add(clientSessionId, new SessionAddressesModel(ipV4Addresses, clientTerminal?.address?.ToString()));

            Trace.TraceInformation($"Invoke in {nameof(GetAddressFromClientSession)}. Added {clientSessionId} Session ip address {SessionIpAddresses[clientSessionId].IpV4Address}");
        }

        /// <summary>
        /// Removes client machine session address from in memory.
        /// </summary>
        /// <param name="logonId"></param>
        public static void RemoveAddressForClientSession(int logonId)
        {
            if(!SessionIpAddresses.ContainsKey(logonId))
            {
                return;
            }

            Trace.WriteLine($"Invoke in {nameof(RemoveAddressForClientSession)}. Removed {logonId} Session ip address {SessionIpAddresses[logonId].IpV4Address}");

            SessionIpAddresses.Remove(logonId);
        }

        /// <summary>
        /// This API only returns IPV4 IP, it will avoid Link-Local IP.
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        private static string GetInterNetworkAddress(string host)
        {
            // Returns the first IPv4 address in DNS order. Returns null when there is none or the
            // lookup throws.
            try
            {
                var ipList = Dns.GetHostEntry(host).AddressList;
                foreach (IPAddress ip in ipList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Trace.WriteLine("GetInterNetworkAddress " + host + " -> " + ip.ToString());
                        return ip.ToString();
                    }
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("GetInterNetworkAddress " + host);
                Trace.WriteLine(e.ToString());
            }
            return null;
        }

    }

    /// <summary>
    /// Modle to hold windows client session Ips, IPAddress of NativeMethods.ClientTerminal is TERMINAL_ADDRESS schema type for Multi Byte(MB).
    /// For ASCII Characters this Model can be used to hold Ips.
    /// </summary>
    public class SessionAddressesModel
    {
        /// <summary>
        /// Either value may be null when the session has no address or no IPv4 address could be
        /// found.
        /// </summary>
        public string IpV4Address { get; set; }
        public string IpV6Address { get; set; }
        public SessionAddressesModel(string ipV4Address, string ipV6Address)
        {
            IpV4Address = ipV4Address;
            IpV6Address = ipV6Address;
        }
    }
}
