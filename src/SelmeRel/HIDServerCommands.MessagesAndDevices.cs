using System;
using System.Collections.Generic;
using System.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using RawInput;
using Concentus;
using Concentus.Enums;
using Concentus.Oggfile;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;
using System.Runtime.InteropServices;

namespace SelmeRel
{
    public partial class HIDServerCommands : WebSocketBehavior
    {
        bool isWritingToBinaryFile = false;

        public static List<Thread> pendingThreads = new List<Thread>();

        /// <summary>
        /// The pattern is not anchored, so it matches a drive letter followed by a backslash
        /// anywhere in the string.
        /// </summary>
        static Regex absolutePath = new Regex(@"[A-Z]:\\.*");

        private static PIA.SpMikeCtrl.SpeechMikeControlClass
            _SpMikeCtrl = null;
        /// <summary>
        /// Both redirect origins are pseudo-URLs that identify forwarded traffic, not hosts that
        /// are ever contacted.
        /// </summary>
        public static readonly string redirectOrigin = "ws://SelmeRel.Redirect";
        public static readonly string legacyRedirectOrigin = "ws://CyteRaConnect.Redirect";

        static Regex knownOrigins = new Regex(
            @"^((https://((\w|[-.])*\.)?dictation-service\.example|https://((\w|[-.])*\.)?dictation-staging\.example|https://((\w|[-.])*\.)?dictation-au\.example|https://((\w|[-.])*\.)?dictation-sg\.example|https://((\w|[-.])*\.)?transcribe-app\.example|http(s)?://(127\.0\.0\.1|localhost)(:\d+)?)/?)$");
        static Regex ipv4Regex = new Regex(@"^\d+\.\d+\.\d+\.\d+$");
        private static readonly string StorageDir = CreateStorageDir();
        /// <summary>
        /// This dictionary is concurrent because it is static and shared by every connection's
        /// thread.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
            acceptedRedirectOrigins = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        private sealed partial class WebSocketBinaryStream : Stream
        {
            private readonly HIDServerCommands _service;
            public WebSocketBinaryStream(HIDServerCommands service) { _service = service; }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count)
                => throw new NotSupportedException();
        }

        /// <summary>
        /// Only the service entry with this connection's clientSessionId and connectionID is
        /// removed, so other connections of the same session stay registered.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            HIDServerCommands service = SocketDesktopGateway._services.FirstOrDefault(x => x.clientSessionId == clientSessionId && x.connectionID == connectionID);
            if (service != null)
                SocketDesktopGateway._services.Remove(service);
            DateTime closeAt = DateTime.Now;
            Trace.WriteLine(closeAt.ToString("dd/MM/yyyy HH:mm:ss.fff") + string.Format(" closing connection {0}", connectionID)
                + string.Format(" sessionGuid={0} clientSessionId={1}", ID, clientSessionId)
                + " " + WebSocketDiagnostics.Describe(e)
                + string.Format(" lifetime={0:F1}s", (closeAt - connectionTime).TotalSeconds)
                + string.Format(" sent={0} sendFailures={1}", Interlocked.Read(ref _sentFrames), Interlocked.Read(ref _sendFailures))
                + " lastSend=" + FormatInstant(Interlocked.Read(ref _lastSendTicks))
                + " lastReceive=" + FormatInstant(Interlocked.Read(ref _lastReceiveTicks))
                + " origin=" + origin);
            // System audio capture and redirection are released before the file handles and device
            // links.
            CleanupSystemAudioCapture();
            CloseRedirection();

            if (isWritingToBinaryFile)
            {
                Trace.WriteLine("Connection " + connectionID.ToString() + " closed with a file open for writting.");
                binaryFileWriter.Close();
                binaryFileWriteStream.Close();
            }
            if (isReadingFromBinaryFile)
            {
                Trace.WriteLine("Connection " + connectionID.ToString() + " closed with a file open for reading.");
                binaryFileReader.Close();
                binaryFileReadStream.Close();
            }
            // Each device link is released separately, so one failing disconnect does not stop the
            // others.
            foreach (KeyValuePair<IntPtr, RawInput.Win32.DeviceInfoHID> kvp in connectionsToHID)
            {
                Trace.WriteLine("Connection " + connectionID.ToString()
                    + " closed while listening to device with VID:" + kvp.Value.VendorID.ToString()
                    + " PID:" + kvp.Value.ProductID.ToString());
                try
                {
                    Program.frm.DisconnectFromDevice(this, kvp.Key, kvp.Value);
                }
                catch (Exception exc)
                {
                    Trace.WriteLine(exc.Message);
                }
            }
            base.OnClose(e);
            Trace.WriteLine("Connection " + connectionID.ToString() + " returning from OnClose");
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Trace.WriteLine(string.Format("{0} connection {1} error: {2}", WebSocketDiagnostics.Timestamp(), connectionID, e.Message)
                + (e.Exception != null ? Environment.NewLine + e.Exception?.ToString() : string.Empty));
            base.OnError(e);
        }

        /// <summary>
        /// A tick value of 0 means the event has not happened yet and is shown as "never".
        /// </summary>
        private static string FormatInstant(long ticks)
        {
            return ticks == 0 ? "never" : WebSocketDiagnostics.FormatInstant(new DateTime(ticks));
        }

        /// <summary>
        /// Interlocked.Exchange returns the previous receive time, so a result of 0 marks the first
        /// frame on this connection; later frames only refresh the timestamp.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            // First inbound frame on this connection doubles as the handshake
            // latency signal.
            if (Interlocked.Exchange(ref _lastReceiveTicks, DateTime.Now.Ticks) == 0)
            {
                long openedTicks = Interlocked.Read(ref _openCompletedTicks);
                // The open time is 0 until the accept has completed, so no latency line is written
                // in that case.
                if (openedTicks != 0)
                {
                    TimeSpan toFirstMessage = DateTime.Now - new DateTime(openedTicks);
                    Trace.WriteLine(string.Format("{0} connection {1}", WebSocketDiagnostics.Timestamp(), connectionID)
                        + string.Format(" first message {0} ms after accept completed", (long)toFirstMessage.TotalMilliseconds));
                }
            }
            try
            {
                if (e.IsText)
                    HandleText(e.Data);
                else
                    HandleBinaryData(e.RawData);
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Unhandled exception in connection " + connectionID + ": " + exc);
                Sessions.CloseSession(ID);
            }
        }

        public void HandleText(string data)
        {
            JObject o;
            try
            {
                // Text that is not valid JSON is answered with an error that echoes the raw text,
                // because no command or contextData can be read from it.
                o = JObject.Parse(data);
            }
            catch
            {
                JObject ero = new JObject
                {
                    ["command"] = null,
                    ["status"] = "error",
                    ["message"] = "Error while parsing JSON message",
                    ["eventData"] = data
                };
                Send(ero.ToString());
                return;
            }
            // An object without a "command" key gets no reply at all.
            if (o.ContainsKey("command"))
            {
                // The command is present here but not a string, so the reply carries a null
                // command.
                if (o["command"].Type != JTokenType.String)
                {
                    JObject ero = new JObject
                    {
                        ["command"] = null,
                        ["status"] = "error",
                        ["message"] = "The received object must have a field \"command\""
                    };
                    Trace.WriteLine("Connection " + ID + " sent a request without defining \"command\" field");
                    Send(ero, o);
                    return;
                }
                string command = (string)o["command"];
                try
                {
                    DispatchCommand(o, command);
                }
                catch (Exception e)
                {
                    JObject ero = new JObject
                    {
                        ["command"] = command,
                        ["status"] = "error",
                        ["message"] = "unhandled exception " + e.ToString()
                    };
                    Send(ero, o);
                }
            }
        }

        protected virtual void InitCommandHandlers()
        {

            CommandHandlerDict = new Dictionary<string, CommandHandler>
            {
                { "StartWritingToFile", new CommandHandler(StartWritingToFile) },
                { "StopWritingToFile", new CommandHandler(StopWritingToFile) },
                { "ReadingFromFile", new CommandHandler(ReadingFromFile) },
                { "StartReadingFromFile", new CommandHandler(StartReadingFromFile) },
                { "StopReadingFromFile", new CommandHandler(StopReadingFromFile) },
                { "ListFiles", new CommandHandler(ListFiles) },
                { "GetFileInfo", new CommandHandler(GetFileInfo) },
                { "DeleteFile", new CommandHandler(DeleteFile) },
                { "ListHIDDevices", new CommandHandler(ListHIDDevices) },
                { "ConnectToHIDDevice", new CommandHandler(ConnectToHIDDevice) },
                { "DisconnectFromHIDDevice", new CommandHandler(DisconnectFromHIDDevice) },
                { "AlwaysOnTop", new CommandHandler(AlwaysOnTop) },
                { "GetInfo", new CommandHandler(GetInfo) },
                { "GetNumSpMikeDevices", new CommandHandler(GetNumSpMikeDevices) },
                { "SetLEDStateForDevice", new CommandHandler(SetLEDStateForDevice) },
                { "ListDisplayStatesForDevice", new CommandHandler(ListDisplayStatesForDevice) },
                { "SetDisplayStateForDevice", new CommandHandler(SetDisplayStateForDevice) },
                { "SendKeys", new CommandHandler(SendKeys) },
                { "MergeWavLayers", new CommandHandler(MergeWavLayers) },
                { "RedirectCommands", new CommandHandler(RedirectCommands) },
                { "GetOSVersionInfo", new CommandHandler(GetOSVersionInfo) },
                { "ListStorageDevices", new CommandHandler(ListStorageDevices) },
                { "UploadFile", new CommandHandler(UploadFile) },
                { "CheckUploadStatus", new CommandHandler(CheckUploadStatus) },
                { "PauseUpload", new CommandHandler(PauseUpload) },
                { "ResumeUpload", new CommandHandler(ResumeUpload) },
                { "AbortUpload", new CommandHandler(AbortUpload) },
                { "SetWindowShape", new CommandHandler(SetWindowShape) },
                { "SwitchToWindow", new CommandHandler(SwitchToWindow) },
                { "InitializeDataLayer", new CommandHandler(InitializeDataLayer) },
                { "FinalizeDataLayer", new CommandHandler(FinalizeDataLayer) },
                { "ExtractRecordingLayers", new CommandHandler(ExtractRecordingLayers) },
                { "GetInstallationInfo", new CommandHandler(GetInstallationInfo) },
                { "SetRedirectionDefaults", new CommandHandler(SetRedirectionDefaults) },
                { "ShowNotification", new CommandHandler(ShowNotification) },
                { "StartSystemAudioCapture", new CommandHandler(StartSystemAudioCapture) },
                { "StopSystemAudioCapture", new CommandHandler(StopSystemAudioCapture) },
                { "GetSystemAudioCaptureStatus", new CommandHandler(GetSystemAudioCaptureStatus) },
                { "SetSystemAudioGains", new CommandHandler(SetSystemAudioGains) }
             };


            // Every registered command gets an explicit false first, so later lookups by command
            // name always find a key. Only the listed HID commands are forwarded by default.
            RedirectedByDefault = new Dictionary<string, bool>();
            foreach (string key in CommandHandlerDict.Keys)
                RedirectedByDefault[key] = false;

            RedirectedByDefault["ListHIDDevices"] = true;
            RedirectedByDefault["ConnectToHIDDevice"] = true;
            RedirectedByDefault["DisconnectFromHIDDevice"] = true;
            RedirectedByDefault["GetNumSpMikeDevices"] = true;
            RedirectedByDefault["SetLEDStateForDevice"] = true;
            RedirectedByDefault["ListDisplayStatesForDevice"] = true;
            RedirectedByDefault["SetDisplayStateForDevice"] = true;


            // Only these window commands are marked as needing the desktop session.
            isDesktopSessionCommand = new Dictionary<string, bool>();
            foreach (string key in CommandHandlerDict.Keys)
                isDesktopSessionCommand[key] = false;

            isDesktopSessionCommand["AlwaysOnTop"] = true;
            isDesktopSessionCommand["SwitchToWindow"] = true;
            isDesktopSessionCommand["SetWindowShape"] = true;


            // This HID set matches the default redirection set, plus the same seven device
            // commands.
            isHidSessionCommand = new Dictionary<string, bool>();
            foreach (string key in CommandHandlerDict.Keys)
                isHidSessionCommand[key] = false;

            isHidSessionCommand["ConnectToHIDDevice"] = true;
            isHidSessionCommand["ListHIDDevices"] = true;
            isHidSessionCommand["SetLEDStateForDevice"] = true;
            isHidSessionCommand["ListDisplayStatesForDevice"] = true;
            isHidSessionCommand["SetDisplayStateForDevice"] = true;
            isHidSessionCommand["DisconnectFromHIDDevice"] = true;
            isHidSessionCommand["GetNumSpMikeDevices"] = true;

            // Entries in redirection.json in the installation folder override the defaults.
            // Unknown command names and non-boolean values are logged and ignored, and a missing
            // file (null) leaves the defaults as they are.
            JObject redir = Program.readJSON(Program.getInstallationDir() + "\\" + "redirection.json");
            if (redir != null)
            {
                Trace.WriteLine("Overriding default redirection behavior.");
                foreach (var kvp in redir)
                {
                    if (RedirectedByDefault.ContainsKey(kvp.Key))
                    {
                        if (kvp.Value.Type == JTokenType.Boolean)
                            RedirectedByDefault[kvp.Key] = (bool)kvp.Value;
                        else
                            Trace.WriteLine("The value of '" + kvp.Key + "' is not boolean");
                    }
                    else
                    {
                        Trace.WriteLine("'" + kvp.Key + "' is not a supported command");
                    }
                   
                }
            }
        }

        /// <summary>
        /// The order matters. A command that is forwarded to another session, first by the general
        /// redirection and then by the HID redirection, is not also run locally.
        /// </summary>
        protected void DispatchCommand(JObject o, String command)
        {
            Trace.WriteLine(DateTime.Now.ToString() + " executing command " + command);
            if (!CommandHandlerDict.ContainsKey(command))
            {
                InvokeCommand(o, command);
                return;
            }
            if (Redirect(o, command))
                return;
            if (RedirectHidCommands(o, command))
                return;
            InvokeCommand(o, command);
        }

        /// <summary>
        /// Unknown command names get an error reply instead of an exception, so a client can probe
        /// for commands.
        /// </summary>
        protected void InvokeCommand(JObject o, string command)
        {
            CommandHandler ch;
            if (CommandHandlerDict.TryGetValue(command, out ch))
            {
                ch(o);
                return;
            }
            JObject ero = new JObject
            {
                ["command"] = command,
                ["status"] = "error",
                ["message"] = "Command \"" + command + "\", unrecognized"
            };
            Send(ero, o);
        }

        private void SetRedirectionDefaults(JObject o)
        {
            JObject r = new JObject { ["command"] = "SetRedirectionDefaults" };
            JObject before = new JObject();
            JObject after = new JObject();
            if (!o.ContainsKey("changes") || o["changes"].Type != JTokenType.Object)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Field 'changes' must be an object";
                Send(r, o);
                return;
            }

            // Every entry is checked before anything is changed. One bad key or value rejects the
            // whole request and leaves RedirectedByDefault untouched.
            JObject changes = (JObject)o["changes"];
            foreach (KeyValuePair<string, JToken> entry in changes)
            {
                if (entry.Value.Type != JTokenType.Boolean)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "Field 'changes." + entry.Key + "' must be a boolean value";
                    Send(r, o);
                    return;
                }
                if (!RedirectedByDefault.ContainsKey(entry.Key))
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "Command '" + entry.Key + "' not supported";
                    Send(r, o);
                    return;
                }
            }
            // The snapshots taken before and after the change let the client see the full
            // resulting map, not only the keys it sent.
            foreach (KeyValuePair<string, bool> entry in RedirectedByDefault)
                before[entry.Key] = entry.Value;
            foreach (KeyValuePair<string, JToken> entry in changes)
            {
                if (RedirectedByDefault.ContainsKey(entry.Key))
                    RedirectedByDefault[entry.Key] = (bool)entry.Value;
            }
            foreach (KeyValuePair<string, bool> entry in RedirectedByDefault)
                after[entry.Key] = entry.Value;

            r["status"] = "success";
            r["before"] = before;
            r["after"] = after;
            Send(r, o);
        }
        

        protected void GetInfo(JObject o)
        {
            JObject ero = new JObject();
            String version = Application.ProductVersion;
            ero["command"] = "GetInfo";
            ero["version"] = Application.ProductName + "-" + version;
            ero["platform"] = "Windows";
            // These two flags are always reported as false, whatever handlers exist.
            ero["canListLEDStatesForDevices"] = false;
            ero["canGetLEDStateForDevice"] = false;
            // Every handler is advertised as a capability flag named "can" plus the command, for
            // example "canListFiles": true. GetInstallationInfo is the one command left out of
            // this list.
            foreach(string key in CommandHandlerDict.Keys)
            {
                if (key != "GetInstallationInfo")
                    ero["can" + key] = true;
            }
            Send(ero, o);
        }

        public void HIDInputMessage(IntPtr hDevice, RawInput.Win32.DeviceInfoHID deviceInfo, byte[] report)
        {   
            // Reports from the device with VendorID 0x911 and ProductID 0xC1C are forwarded only
            // when byte 0 is 0x00 and byte 1 is 0x80; every other report from it is logged and
            // dropped. The indexing assumes the report is at least two bytes long.
            if ((deviceInfo.VendorID == 0x911) && (deviceInfo.ProductID == 0xC1C))
            {
                if ((report[0] != 0x00) || (report[1] != 0x80))
                {
                    Trace.WriteLine(DateTime.Now.ToString() + " - Filtering SpMike message 0x" + BitConverter.ToString(report));
                    return;
                }
            }
            JObject inputMessage = new JObject {
                ["command"] = "HIDInputMessage"
            };
            try {
                JObject device = new JObject
                {
                    ["VendorID"] = deviceInfo.VendorID,
                    ["ProductID"] = deviceInfo.ProductID,
                    ["handle"] = (uint)(int)hDevice,
                    ["Usage"] = deviceInfo.Usage,
                    ["UsagePage"] = deviceInfo.UsagePage,
                    ["VersionNumber"] = deviceInfo.VersionNumber,
                    
                };
                inputMessage["device"] = device;                
                // Data is written as one hex string with no separators, so bytes 00 80 1F become
                // "0x00801F".
                inputMessage["data"] = "0x" + BitConverter.ToString(report).Replace("-", "");
                inputMessage["status"] = "success";

                Send(inputMessage);
            }
            catch (Exception e)
            {
                inputMessage["status"] = "error";
                inputMessage["message"] = e.ToString();
                Send(inputMessage.ToString());
            }
        }

        /// <summary>
        /// Send a text frame, logging whether it succeeded.
        /// </summary>
        public void Send(string data)
        {
            // The state is read once before sending, so both log lines report the state the send
            // was attempted in.
            WebSocketState stateBefore = State;   // read once, used in both log lines
            try
            {
                base.Send(data);
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref _sendFailures);
                Trace.WriteLine(string.Format("{0} conn {1} Send FAILED", WebSocketDiagnostics.Timestamp(), connectionID)
                    + string.Format(" state={0} ({1}: {2}) ", stateBefore, e.GetType().Name, e.Message)
                    + WebSocketDiagnostics.Collapse(data));
                // After counting and logging the failure, the exception is rethrown so callers
                // still see it.
                throw;
            }
            // The counters and last-send time are updated only after a successful send; OnClose
            // reports them.
            Interlocked.Increment(ref _sentFrames);
            Interlocked.Exchange(ref _lastSendTicks, DateTime.Now.Ticks);
            Trace.WriteLine(string.Format("{0} conn {1} Send", WebSocketDiagnostics.Timestamp(), connectionID)
                + string.Format(" state={0} ", stateBefore)
                + WebSocketDiagnostics.Collapse(data));
        }

        /// <summary>
        /// The command, contextData and connectionID are copied from the request so the client can
        /// match the reply to its request. A command the response already has is not overwritten.
        /// </summary>
        public void Send(JObject response, JObject req)
        {
            if(!response.ContainsKey("command") && req.ContainsKey("command"))
                response["command"] = req["command"];
            if (req.ContainsKey("contextData"))
                response["contextData"] = req["contextData"];
            if (req.ContainsKey("connectionID"))
                response["connectionID"] = req["connectionID"];
            Send(response);
        }

        /// <summary>
        /// When the socket is no longer open, the response goes to the host controller and the log
        /// instead of being lost.
        /// </summary>
        public void Send(JObject response)
        {
            if (State == WebSocketState.Open)
            {
                string data = response.ToString();
                Send(data);
            }
            else
            {
                Trace.WriteLine(string.Format("{0} conn {1} WebSocket state is {2},", WebSocketDiagnostics.Timestamp(), connectionID, State)
                    + " forwarding response to logs and host controller: " + WebSocketDiagnostics.Collapse(response.ToString()));
                SocketDesktopController.SendResponse(response);
            }
        }

        protected void ConnectToHIDDevice(JObject o)
        {
            RawInput.Win32.DeviceInfoHID deviceInfo = new RawInput.Win32.DeviceInfoHID();
            ulong priority;
            IntPtr deviceHandle;
            JToken device;
            KeyValuePair<IntPtr, RawInput.Win32.DeviceInfoHID> kvp;

            // The device fields, the handle and the priority are read in separate blocks so each
            // failure gets its own error message. A missing or non-numeric field throws during the
            // cast.
            try
            {
                device = o["device"];
                deviceInfo.Usage = (ushort)device["Usage"];
                deviceInfo.UsagePage = (ushort)device["UsagePage"];
                deviceInfo.VersionNumber = (uint)device["VersionNumber"];
                deviceInfo.VendorID = (uint)device["VendorID"];
                deviceInfo.ProductID = (uint)device["ProductID"];
            }
            catch
            {
                JObject ero = new JObject
                {
                    ["command"] = "ConnectToHIDDevice",
                    ["status"] = "error",
                    ["code"] = "Bad-request",
                    ["message"] = "Unable to get the device information from the received request"
                };
                Send(ero, o);
                return;
            }

            try
            {
                deviceHandle = (IntPtr)(long)((uint)device["handle"]);
            }
            catch
            {
                JObject ero = new JObject
                {
                    ["command"] = "ConnectToHIDDevice",
                    ["status"] = "error",
                    ["code"] = "Bad-request",
                    ["message"] = "Unable to get the device handle from the received request"
                };
                Send(ero, o);
                return;
            }

            try
            {
                // Priority must be a non-negative integer that fits in ulong; anything else is
                // rejected as a bad request.
                priority = (ulong)o["priority"];
            }
            catch
            {
                JObject ero = new JObject
                {
                    ["command"] = "ConnectToHIDDevice",
                    ["status"] = "error",
                    ["code"] = "Bad-request",
                    ["message"] = "Unable to get priority of this connection"
                };
                Send(ero, o);
                return;
            }

            kvp = new KeyValuePair<IntPtr, RawInput.Win32.DeviceInfoHID>(deviceHandle, deviceInfo);
            // The key is the handle together with the full device info, so the same handle with
            // different usage values counts as a separate registration.
            if (connectionsToHID.Contains(kvp))
            {
                // Already connected to this device/interface: replace the registration.
                Program.frm.DisconnectFromDevice(this, deviceHandle, deviceInfo);
            }
            else
            {
                connectionsToHID.Add(kvp);
            }

            try
            {
                Program.frm.ConnectToDevice(this, deviceHandle, deviceInfo, priority);
            }
            catch (Exception e)
            {
                connectionsToHID.Remove(kvp);
                JObject ero = new JObject
                {
                    ["command"] = "ConnectToHIDDevice",
                    ["status"] = "error",
                    ["device"] = device,
                    ["priority"] = priority,
                    ["message"] = e.Message
                };
                Send(ero, o);
                return;
            }

            JObject rsp = new JObject
            {
                ["command"] = "ConnectToHIDDevice",
                ["status"] = "done",
                ["device"] = device,
                ["priority"] = priority
            };
            Send(rsp, o);
        }

        protected void DisconnectFromHIDDevice(JObject o)
        {
            JObject rsp = new JObject();
            try
            {
                JToken device;
                IntPtr handle;
                RawInput.Win32.DeviceInfoHID deviceInfo =
                    new RawInput.Win32.DeviceInfoHID();

                device = o["device"];
                // The handle is rebuilt the same way as in ConnectToHIDDevice, so the value must
                // match what ListHIDDevices or HIDInputMessage reported.
                handle = (IntPtr)(long)((uint)device["handle"]);
                deviceInfo.Usage = (ushort)device["Usage"];
                deviceInfo.UsagePage = (ushort)device["UsagePage"];
                deviceInfo.VendorID = (ushort)device["VendorID"];
                deviceInfo.ProductID = (ushort)device["ProductID"];
                deviceInfo.VersionNumber = (uint)device["VersionNumber"];
                Program.frm.DisconnectFromDevice(this, handle, deviceInfo);
                connectionsToHID.Remove(new KeyValuePair<IntPtr, RawInput.Win32.DeviceInfoHID>(handle, deviceInfo));

                rsp["command"] = "DisconnectFromHIDDevice";
                rsp["device"] = device;
                rsp["status"] = "done";
            }
            catch (Exception e)
            {
                rsp["command"] = "DisconnectFromHIDDevice";
                rsp["status"] = "error";
                rsp["message"] = e.Message;
            }
            Send(rsp, o);
        }


        protected void ListHIDDevices(JObject o)
        {
            RawInputDeviceEnumerator rde = new RawInputDeviceEnumerator();

            JObject ero = new JObject();
            JArray arr = new JArray();
            foreach (RawInput.RawInputDevice d in rde.Devices)
            {
                JObject device = new JObject
                {
                    ["VendorID"] = d.DeviceInfo.HIDInfo.VendorID,
                    ["ProductID"] = d.DeviceInfo.HIDInfo.ProductID,
                    ["handle"] = (uint)(int)d.DeviceHandle,
                    ["Usage"] = d.DeviceInfo.HIDInfo.Usage,
                    ["UsagePage"] = d.DeviceInfo.HIDInfo.UsagePage,
                    ["VersionNumber"] = d.DeviceInfo.HIDInfo.VersionNumber
                };
                arr.Add(device);
            }
            ero["command"] = "ListHIDDevices";
            ero["devices"] = arr;
            Send(ero, o); 
        }

        protected void ShowNotification(JObject o)
        {
            JObject ero = new JObject();

            // Only the presence of "text" is checked. Its token is shown through ToString, so a
            // non-string value appears in its JSON form.
            if (!o.ContainsKey("text"))
            {
                ero["status"] = "error";
                ero["message"] = "Notification text is absent";
                Send(ero, o);
                return;
            }

            Program.frm.showInfo(o["text"].ToString());

            ero["command"] = "ShowNotification";
            ero["status"] = "done";
            Send(ero, o);
        }

        /// <summary>
        /// WTSClientProtocolType reads 0 for the console session, so any non-zero value counts as
        /// remote. A failed query or an empty result returns false.
        /// </summary>
        private static bool IsRemoteSession(int sessionId)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                if (Win32.WTSQuerySessionInformation(IntPtr.Zero, sessionId,
                        Win32.WTSInfoClass.WTSClientProtocolType, out buffer, out int bytes)
                    && bytes > 0)
                {
                    return Marshal.ReadInt16(buffer) != 0;
                }
            }
            finally
            {
                // The buffer is allocated by WTSQuerySessionInformation and must be freed with
                // WTSFreeMemory on every path, including the early return.
                if (buffer != IntPtr.Zero) Win32.WTSFreeMemory(buffer);
            }
            return false;
        }


    }

}
