/*
 * Holds the channel logic shared by the repeaters. A subclass supplies OpenConnection and
 * SendOverChannel and feeds received data into OnMessageFromChannel, which passes plain text to
 * ProcessMessage. ProcessMessage reads the JSON "command" field and does one of three things: it
 * forwards a payload to a local WebSocket listener, opens or closes such a listener, or answers a
 * challenge and then sends the SetUserID introduction. localConnections maps channel ids to those
 * listeners and is locked on each change. Closing the channel closes the listeners and drops this
 * repeater from the static HIDRepeaterManager list. With encryption on, only binary frames are
 * accepted and decrypted; with it off, only text frames are.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SelmeRel
{
    public abstract class HIDRepeater
    {
        protected HIDRepeater() { }     // can't be instantiated
        private EncryptedChannel cryptography = null;

        /// <summary>
        /// sugar-coating for the crypted link activation
        /// </summary>
        public bool encryptionEnabled
        {
            // Encryption counts as on exactly when an EncryptedChannel instance exists.
            get
            {
                return cryptography != null;
            }
            protected set
            {
                // Setting true keeps an existing EncryptedChannel rather than replacing it;
                // setting false discards it.
                if (value)
                {
                    if (cryptography == null)
                    {
                        cryptography = new EncryptedChannel();
                    }
                }
                else
                {
                    cryptography = null;
                }
            }
        }

        /// <summary>
        /// Keyed by the channel id from the peer's packets; entries are added by OpenChannel and
        /// removed by CloseChannel, both under a lock on this dictionary.
        /// </summary>
        public Dictionary<string, SelmeRelWebSocketListener> localConnections { get; internal set; } = new Dictionary<string, SelmeRelWebSocketListener>();


        /// <summary>
        /// The unique identifier used as cookie and in many other context of the subclasses
        /// </summary>
        protected string userID;
        public abstract void OpenConnection();
        public abstract void SendOverChannel(string s);

        /// <summary>
        /// Closes every local listener but leaves the entries in localConnections; the argument is
        /// not read.
        /// </summary>
        private void OnClose(CloseEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("Closing Repeater");
            foreach (SelmeRelWebSocketListener l in localConnections.Values)
            {
                l.CloseAsync();
            }
        }
        /// <summary>
        /// You HAVE to call it when you got the OnChannelOpen event
        /// This is called also by derived classes after they fully opened their virtual channel
        /// </summary>
        protected void OnOpenChannel()
        {
            if (!encryptionEnabled)
            {
                return;
            }
        }

        protected virtual void OnCloseChannel()
        {
            OnClose(null);
            // The shared list is locked just as where repeaters are added to it, and removing a
            // repeater that is not listed is skipped.
            lock (HIDRepeaterManager.repeaters)
                if (HIDRepeaterManager.repeaters.Contains(this)) {
                    HIDRepeaterManager.repeaters.Remove(this);
                }
        }

        // send the user ID over the channel as we need to have the same unique session name
        // no matter if it is remote or local
        //
        protected virtual void IntroducingClient()
        {
            byte[] key;
            JObject initPacket = new JObject
            {
                ["command"] = "SetUserID",
                ["user"] = userID,
                ["Client-User"] = Environment.UserName,
                ["Client-Machine"] = Environment.MachineName
            };
            // Order matters: the new key travels inside the packet and is stored as encryptionKey
            // only after the packet has been handed to SendOverChannel.
            if (encryptionEnabled)
            {
                key = this.cryptography.MakeKey();
                initPacket["key"] = Convert.ToBase64String(key);
                SendOverChannel(initPacket.ToString());

                // it is produced for the use other than transferring over channel
                cryptography.encryptionKey = key;
            }
            else
            {
                SendOverChannel(initPacket.ToString());
            }
        }
        protected byte[] EncryptString(String s)
        {
            return cryptography.EncryptString(s);
        }
        /// <summary>
        /// Parse and dispatch errors from ProcessMessage are caught and traced here, so a bad text
        /// frame does not reach the transport's handler.
        /// </summary>
        protected void OnMessageFromChannel(String plainMessage)
        {
            try
            {
                if (encryptionEnabled)
                {
                    System.Diagnostics.Trace.WriteLine("HIDRepeater: Received text message but there is an encryption configured");
                    return;
                }
                System.Diagnostics.Trace.WriteLine("Repeater OnMessage>>>>" + plainMessage);
                ProcessMessage(plainMessage);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("HIDRepeater.OnMessage: " + e.ToString());
            }
        }
        /// <summary>
        /// Unlike the text overload, this path has no catch, so decrypt or JSON errors propagate to
        /// the caller.
        /// </summary>
        protected void OnMessageFromChannel(byte[] rawData)
        {
            if (!encryptionEnabled || cryptography == null)
            {
                System.Diagnostics.Trace.WriteLine("HIDRepeater: Ignoring binary package");
                return;
            }
            String msg = cryptography.DecryptString(rawData);
            ProcessMessage(msg);
        }

        protected void ProcessMessage(String plainMessage)
        {
            // Parsing sits outside the try, so malformed JSON throws to the caller; only errors
            // from the handlers below are traced here.
            JObject packet = JObject.Parse(plainMessage);
            try
            {
                // A missing command casts to null and falls to the default case.
                switch ((string)(packet["command"]))
                {
                    case "Packet":
                        HandlePacket(packet);
                        break;
                    case "OpenChannel":
                        OpenChannel(packet);
                        break;
                    case "CloseChannel":
                        CloseChannel(packet);
                        break;
                    case "Challenge":
                        RespondChallenge(packet);
                        break;
                    default:
                        System.Diagnostics.Trace.WriteLine("unrecognized command: " + (String)packet["command"]);
                        break;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("HIDRepeater.OnMessage: " + e.ToString());
            }
        }

        /// <summary>
        /// Response to the challenge from the remote peer. Encrypted distinct from the session key which is initial encrypted.
        /// </summary>
        /// <param name="o"></param>
        private void RespondChallenge(JObject o)
        {
            System.Diagnostics.Trace.WriteLine(GetType().Name + " RespondChallenge");
            // The answer puts s2 before s1: with s1 = "ab" and s2 = "cd" it is "cdab"; a missing
            // field counts as empty.
            JObject response = new JObject
            {
                ["command"] = "ChallengeAccepted",
                ["response"] = (String)o["s2"] + (String)o["s1"]
            };
            SendOverChannel(response.ToString());
            // The introduction goes out only after the challenge answer has been sent.
            IntroducingClient();
        }

        private void HandlePacket(JObject o)
        {
            string key = (string)(o["id"]);
            lock (localConnections)
            {
                if (localConnections.ContainsKey(key))
                {
                    // Only the nested "object" value is forwarded, re-serialised as text; a
                    // missing one throws and is traced by ProcessMessage.
                    localConnections[key].Send(o["object"].ToString());
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("HIDRepeater.PacketHandler: Key " + key + " not found");
                }
            }
        }

        private void OpenChannel(JObject o)
        {
            string key = (string)(o["id"]);
            lock (localConnections)
            {
                // A duplicate OpenChannel for a live id is ignored; a new listener connects from
                // its constructor while the lock is held.
                if (!localConnections.ContainsKey(key))
                {
                    localConnections[key] = new SelmeRelWebSocketListener(this, key);
                }
            }
        }

        private void CloseChannel(JObject o)
        {
            string key = (string)(o["id"]);
            lock (localConnections)
            {
                if (localConnections.ContainsKey(key))
                {
                    // The listener's own close handler reports CloseChannel back over the
                    // repeater's channel.
                    localConnections[key].CloseAsync();
                    localConnections.Remove(key);
                    return;
                }
                System.Diagnostics.Trace.WriteLine(GetType().Name + ".CloseChannel: session " + key + " not in use");
            }
        }
    }
}
