/*
 * Handles part of a WebSocket command connection: routing commands to another session or terminal,
 * building an OS version reply, resolving host names, merging byte ranges of a stored file into a
 * new wave or Ogg file, and setting the connection up. Redirect runs before a command executes
 * locally; it forwards the JSON through the desktop gateway, the virtual channel bridge or a
 * client-terminal WebSocket, which OnOpenCore chooses when the connection opens. MergeWavLayers
 * validates the request, uses ValidateLayers and CheckFileLength to check the layer list against
 * the source file, and streams the result into a writer. The constructor gives each connection an
 * id from a shared counter and sets the origin check that runs during the handshake.
 */
#define TRACE
using System;
using System.IO;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;
using WebSocketSharp.Net;
using static RawInput.Win32;
using System.Security.Principal;
using System.Threading;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using PIA.SpMikeCtrl;
using CyteRaVirtualChannels;

namespace SelmeRel
{
	public partial class HIDServerCommands : WebSocketBehavior
	{
        readonly object _systemAudioLock = new object();

        /// <summary>
        /// Returns true when the command has been dealt with here, either forwarded or answered
        /// with an error, and false when the caller should run it locally. Desktop-session commands
        /// are settled first, then the bridge, loop and opt-out flags are checked before any
        /// forwarding.
        /// </summary>
        protected bool Redirect(JObject o, string command)
        {
            // Desktop-session commands go to the gateway whatever the redirect flags say, so the
            // checks below never apply to them.
            if (isDesktopSessionCommand[command])
            {
                Trace.WriteLine($"Call from user session: {this.clientSessionId}");
                // clientSessionId stays -1 until OnOpenCore reads it from the socket context, so a
                // negative value means no desktop session was found for this client.
                if (this.clientSessionId >= 0)
                {
                    SocketDesktopGateway.Send(this, o);
                }
                else
                {
                    Send(new JObject
                    {
                        ["command"] = command,
                        ["status"] = "error",
                        ["code"] = "desktop-controller-error",
                        ["message"] = $"No desktop controller available for session id {this.clientSessionId}"
                    }, o);
                }
                // Returns true on the error path too, so the caller does not also run the command
                // locally.
                return true;
            }
            bool forceRedirection = false;
            // With no bridge able to send and no client-terminal socket there is nowhere to
            // forward to, so the command runs here.
            if ((m_bridge == null || !m_bridge.CanSend()) && connectionToClientTerminal == null) return false;
            if (o.ContainsKey("redirected") && o["redirected"].Type == JTokenType.Boolean && (bool)o["redirected"]) return false;
            if(o.ContainsKey("preventRedirection") && o["preventRedirection"].Type == JTokenType.Boolean && (bool)o["preventRedirection"]) return false;
            // forceRedirection is taken out of the message so that the copy sent onward does not
            // carry it.
            if (o.ContainsKey("forceRedirection"))
            {
                forceRedirection = (bool)o["forceRedirection"];
                o.Remove("forceRedirection");
            }
            // Example: a command whose RedirectedByDefault entry is false is still forwarded when
            // the request had forceRedirection true.
            if (RedirectedByDefault[command] || forceRedirection)
            {
                o["redirected"] = true;
                try
                {
                    // The virtual channel bridge is tried first; if SendCommand returns false, the
                    // WebSocket to the client terminal is the fallback.
                    if (m_bridge != null && m_bridge.SendCommand(o))
                    {
                        return true;
                    }
                    if (connectionToClientTerminal != null && connectionToClientTerminal.ReadyState == WebSocketState.Open)
                    {
                        connectionToClientTerminal.Send(o.ToString());
                        return true;
                    }
                    JObject r = new JObject()
                    {
                        {"command", command },
                        {"status", "error" },
                        {"code", "redirect-connection-error" },
                        { "message", "The connection to the client terminal is closed." }
                    };
                    // The error reply goes back to the original requester through Send(r, o); the
                    // method still returns true so the command is not run locally.
                    Send(r, o);
                    return true;
                }
                catch
                {
                    // An exception from either send path ends in the same error code with a
                    // different message, and the method still returns true.
                    JObject r = new JObject()
                    {
                        {"command", command },
                        {"status", "error" },
                        {"code", "redirect-connection-error" },
                        { "message", "Failed to send command." }
                    };
                    Send(r, o);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies each field of the native version structure into the reply; the service-pack
        /// string and the product type are sent as strings.
        /// </summary>
        protected void GetOSVersionInfo(JObject o)
        {
            JObject r = new JObject();
            var versionInfo = NativeMethods.GetVersionInfo();

            r["command"] = "GetOSVersionInfo";
            r["dwOSVersionInfoSize"] = versionInfo.dwOSVersionInfoSize;
            r["dwMajorVersion"] = versionInfo.dwMajorVersion;
            r["dwMinorVersion"] = versionInfo.dwMinorVersion;
            r["dwBuildNumber"] = versionInfo.dwBuildNumber;
            r["dwPlatformId"] = versionInfo.dwPlatformId;
            r["scCSDversion"] = versionInfo.szCSDVersion.ToString();
            r["wServicePackMajor"] = versionInfo.wServicePackMajor;
            r["wServicePackMinor"] = versionInfo.wServicePackMinor;
            r["wSuiteMask"] = versionInfo.wSuiteMask;
            r["wProductType"] = versionInfo.wProductType.ToString();
            r["status"] = "success";

            Send(r, o); 
        }

        /// <summary>
        /// Resolves the name with Dns.GetHostEntry and returns every address in its list as a
        /// string; a failed lookup throws to the caller rather than returning an empty array.
        /// </summary>
        private JArray NameToIPList(string name)
        {
            JArray r = new JArray();
            var hostInfo = Dns.GetHostEntry(name);
            foreach(var address in hostInfo.AddressList)
            {
                r.Add(address.ToString());
            }
            return r;
        }


        /// <summary>
        /// Checks run in a fixed order and each failure replies and returns: srcFile, dstFile,
        /// overwrite, bufferSize, layers, format, source path, layer bounds, then the output path.
        /// Only after all of them pass is data copied, and the reply ends with status "ready".
        /// </summary>
        protected void MergeWavLayers(JObject o)
        {
            // The output format is chosen by looking up each requested entry in this set.
            var supportedFileTypes = new HashSet<String>(new String[]{ FileFormatWav, FileFormatOgg });
            // Default chunk size for the copy loop; a request may set it anywhere from 1 to
            // 1048576 bytes.
            uint bufferSize = 4096;
            FileStream srcReadStream, dstWriteStream;
            bool overwrite = false;

            // One reply object is reused for every outcome, so it always carries the command name
            // and the installation GUID.
            JObject r = new JObject()
            {
                {"command", "MergeWavLayers" },
                {"INSTALLATION_GUID", Program.InstallationGUID }
            };


            // check input
            if(!o.ContainsKey("srcFile"))
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "MergeWavLayers request does not specify the srcFile field.";
                Send(r, o);
                return; 
            }
            // srcFile must be a JSON string; dstFile is only checked for presence and is later
            // read through ToString.
            if(o["srcFile"].Type != JTokenType.String)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "MergeWavLayers command with file srcFile as " + o["srcFile"].Type.ToString() + ", string was expected."; 
                Send(r, o); 
                return;
            }

            if (!o.ContainsKey("dstFile"))
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "MergeWavLayers request does not specify the dstFile field.";
                Send(r, o);
                return;
            }
            // check overwrite arg in case we have one..
            if(o.ContainsKey("overwrite"))
            {
                if(o["overwrite"].Type != JTokenType.Boolean)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "overwrite must be boolean true/false";
                    Send(r, o);
                    return;
                }
                overwrite = (bool)o["overwrite"];
            }
            // check the buffeSize in case we have one..
            if(o.ContainsKey("bufferSize"))
            {
                if (o["bufferSize"].Type != JTokenType.Integer)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "MergeWavLayers bufferSize must be an integer.";
                    Send(r, o);
                    return;
                }
                bufferSize = (uint)o["bufferSize"];
                // A zero buffer reads nothing, which the copy loop below would repeat forever.
                if (bufferSize == 0)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "MergeWavLayers bufferSize must be greater than 0.";
                    Send(r, o);
                    return;
                }
                // 1048576 bytes is 1 MiB, which caps the buffer allocated further down.
                if (bufferSize > 1048576)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "MergeWavLayers bufferSize exceeds the internal limit";
                    Send(r, o);
                    return;
                }
            }

            // ValidateLayers sends its own error reply, so a null here means the requester has
            // already been answered.
            WavLayers layers = ValidateLayers(o);
            if(null == layers) return; 

            // if present get output type, if not the default output is wav
            string outputFormat = "wav";
            if (o.ContainsKey("format"))
            {
                // The first entry found in supportedFileTypes wins. Example: ["MP3", "OGG"]
                // becomes "mp3", which is not in the set, then "ogg", which is checked next. If no
                // entry matches, the last lowercased entry stays in outputFormat; an empty array
                // keeps "wav".
                if(o["format"].Type == JTokenType.Array)
                {
                    outputFormat = "wav";
                    foreach(JToken entry in (JArray)o["format"])
                    {
                        if(entry.Type != JTokenType.String)
                        {
                            r["status"] = "error";
                            r["code"] = "Bad-request";
                            r["message"] = "Format must be an array of strings indicating the preferred formats";
                            Send(r, o);
                            return;
                        }
                        // Entries are lowercased before the lookup, so "WAV" and "wav" are treated
                        // the same.
                        outputFormat = ((string)entry).ToLower();
                        if (supportedFileTypes.Contains(outputFormat)) break;
                    }
                }
                else
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "Format must be an array";
                    Send(r, o);
                    return; 
                }
            }


            // open all files
            
            try
            {
                // Client paths are relative to baseDir; the joined path must pass isInTheBox
                // before any file is opened, or the reply is "Unsafe".
                String inFileName = this.baseDir + o["srcFile"].ToString();
                if (!isInTheBox(inFileName))
                {
                    r["status"] = "error";
                    r["code"] = "Unsafe";
                    r["message"] = "Operation Canceled.";
                    Send(r, o);
                    return; 
                }
                // FileShare.Read lets other readers open the source while the merge runs.
                srcReadStream = new FileStream(inFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch
            {
                r["status"] = "error";
                r["code"] = "Failed";
                r["message"] = "Failed to open file for reading while processing MergeLayers request.";
                Send(r, o);
                return;
            }

            // Every layer must lie inside the source file before any output is created.
            // CheckFileLength replies on failure. Each failure from here until the output is
            // created closes the source file before it returns.
            if (!CheckFileLength(o, layers, srcReadStream.Length))
            {
                // CheckFileLength has already replied, so only the source stream is left to close.
                srcReadStream.Close();
                return;
            }

            // create output file
            try
            {
                // The extension after the last dot is replaced with the chosen format, or one is
                // appended. Example: "take.1.wav" with "ogg" becomes "take.1.ogg", and "clip"
                // becomes "clip.ogg".
                String fileName = o["dstFile"].ToString();
                if (outputFormat != null)
                {
                    // replace the extension
                    int extensionPos = fileName.LastIndexOf(".");
                    if (extensionPos == -1) fileName += "." + outputFormat;
                    else fileName = fileName.Substring(0, extensionPos + 1) + outputFormat;
                }
                // The reply reports the relative name with its new extension, before baseDir is
                // added.
                r["dstFile"] = fileName;
                fileName = this.baseDir + fileName;
                if (!isInTheBox(fileName))
                {
                    r["status"] = "error";
                    r["code"] = "Unsafe";
                    r["message"] = "Operation Canceled.";
                    Send(r, o);
                    srcReadStream.Close();
                    return;
                }
                // An existing output file is deleted only when the request set overwrite to true;
                // otherwise the request fails and nothing is written.
                if (File.Exists(fileName))
                {
                    if (overwrite)
                    {
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch
                        {
                            r["status"] = "error";
                            r["code"] = "IO";
                            r["message"] = "Error when trying to overwrite file";
                        }
                    }
                    else
                    {
                        r["status"] = "error";
                        r["code"] = "IO";
                        r["message"] = "The output file already exists.";
                        Send(r, o);
                        srcReadStream.Close();
                        return;
                    }
                }
                try
                {
                    // From here until the end of the copy, the method owns both streams.
                    dstWriteStream = File.Create(fileName);
                }
                catch
                {
                    r["status"] = "error";
                    r["code"] = "IO";
                    r["message"] = "Error when trying to createt file";
                    Send(r, o);
                    srcReadStream.Close();
                    return;
                }
            }
            catch
            {
                // Exceptions from building the name or checking the path reach this handler, which
                // closes the source before replying.
                r["status"] = "error";
                r["code"] = "Failed";
                r["message"] = "Failed to open file for writing while processing MergeLayers request.";
                Send(r, o);
                srcReadStream.Close();
                return;
            }

            // The source stream and the validated layers go to LayeredStream; its Length sizes the
            // wave header and its Read feeds the copy loop.
            LayeredStream layeredStream = new LayeredStream(srcReadStream, layers);

            IMonoAudioWriter wavWriter;

            // The writer depends on whether outputFormat equals FileFormatOgg; any other value,
            // including an unsupported one, gets the wave writer.
            if(outputFormat == FileFormatOgg)
            {
                wavWriter = new OggWriter(dstWriteStream, DefaultSampleRate, 1);
            }
            else
            {
                // The wave writer gets the total byte count up front as a uint, while the Ogg
                // writer takes no length.
                wavWriter = new S16LE_WaveWriter(dstWriteStream, DefaultSampleRate, 1, (uint)layeredStream.Length);
            }
            // The loop stops at the first read shorter than the buffer. Example: 10000 bytes with
            // a 4096-byte buffer reads 4096, 4096, then 1808 and stops; 8192 bytes reads 4096,
            // 4096, then 0, writing zero bytes last.
            byte[] buffer = new byte[bufferSize];
            int read;
            do
            {
                read = layeredStream.Read(buffer, 0, buffer.Length);
                wavWriter.Write(buffer, 0, read);
            } while (read == bufferSize);
            // Finish runs after the last Write, before either stream is closed.
            wavWriter.Finish();

            // If closing either stream fails, an IO-Error reply is sent and execution still
            // continues to the final reply.
            try
            {
                srcReadStream.Close();
            }
            catch
            {
                r["status"] = "error";
                r["code"] = "IO-Error";
                r["message"] = "Error while closing the source file.";
                Send(r, o);
            }

            try
            {
                dstWriteStream.Close();
            }
            catch
            {
                r["status"] = "error";
                r["code"] = "IO-Error";
                r["message"] = "Error while closing the destination file.";
                Send(r, o);
            }

            r["status"] = "ready";
            r["code"] = "success";
            r["message"] = "Finished merging layers in to a new file.";
            Send(r, o);
        }

        /// <summary>
        /// Turns the "layers" array into a WavLayers list in request order. Each element must be an
        /// object with integer offset and length fields, both nonnegative. At the first bad element
        /// it replies with that element's index and returns null; an empty array yields an empty
        /// list.
        /// </summary>
        private WavLayers ValidateLayers(JObject o)
        {
            JObject r = new JObject();
            WavLayers layers = new WavLayers();

            if (!o.ContainsKey("layers"))
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "MergeWavLayers request does not specify the layers field.";
                Send(r, o);
                return null; 
            }
            // The type is checked before the cast so a non-array gets a clear message; the cast
            // below is still guarded.
            if(o["layers"].Type != JTokenType.Array)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "MergeWavLayers the layers field must be ana array.";
                Send(r, o);
                return null; 
            }
            JArray array;
            try
            {
                array = (JArray)o["layers"];
            }
            catch
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Failed to cast field layers to an array.";
                Send(r, o);
                return null; 
            }

            for(int index = 0; index < array.Count; ++index)
            {
                if(array[index].Type != JTokenType.Object)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "] must be an object.";
                    Send(r,o);
                    return null;
                }
                JObject layer;
                try
                {
                    layer = (JObject)array[index];
                }
                catch
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "failed to cast layers[" + index.ToString() + "] to an object.";
                    Send(r, o);
                    return null; 
                }
                if(!layer.ContainsKey("offset"))
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "] does not contain field offset.";
                    Send(r,o);
                    return null; 
                }
                if (!layer.ContainsKey("length"))
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "] does not contain field length.";
                    Send(r,o);
                    return null;
                }
                if (layer["offset"].Type != JTokenType.Integer)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "].offset must be an integer.";
                    Send(r, o);
                    return null; 
                }
                if(layer["length"].Type != JTokenType.Integer)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "].length must be an integer.";
                    Send(r,o);
                    return null; 
                }

                // An integer token too large for a long makes the cast throw, which is reported as
                // a bad request.
                long offset;
                try
                {
                    offset = (long)layer["offset"];
                }
                catch
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "].offset could not be casted to a long.";
                    Send(r, o);
                    return null; 
                }
                long length;
                try
                {
                    length = (long)layer["length"];
                }
                catch
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "].length could not be casted to a long."; 
                    Send(r, o);
                    return null; 
                }
                // A length of zero passes; only negative values are rejected.
                if(length < 0)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "].length must be nonnegative.";  
                    Send(r,o);
                    return null; 
                }
                if (offset < 0)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layers[" + index.ToString() + "].offset must be nonnegative.";
                    Send(r,o);
                    return null; 
                }

                // Offsets are checked only for sign here; CheckFileLength checks them against the
                // source size once the file is open.
                layers.Add(new WavLayer(offset, length));
            }
            return layers; 
        }

        /// <summary>
        /// Checks every layer against the source length and replies for the first one that does not
        /// fit. Example: with a 1000-byte file, offset 900 and length 100 end at 1000 and pass,
        /// length 101 fails, and any layer at offset 1000 fails, even one of length zero.
        /// </summary>
        private bool CheckFileLength(JObject o, WavLayers layers, long fileLength)
        {
            // The reply copies the command name from the request so the client can match it.
            JObject r = new JObject
            {
                { "command", o["command"] }
            };
            for (int i = 0; i < layers.Count; ++i)
            {
                if (layers[i].offset >= fileLength) {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layer[" + i.ToString() + "].offset+1 exceeds file length";
                    r["layer"] = layers[i];
                    Send(r, o);
                    return false;
                }
                if(layers[i].offset + layers[i].length > fileLength)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "layer[" + i.ToString() + "].(offset + length) exceeds file length";
                    r["layer"] = layers[i];
                    Send(r, o);
                    return false;
                }
            }
            return true; 
        }

        /// <summary>
        /// Copies each layer's byte range from the stream to the writer, one after another, in
        /// chunks of bufferSize, and adds each chunk to dwDataCounted. Layers of length zero are
        /// skipped, and a length running past the end of the stream is cut back to it.
        /// </summary>
        private void ReadAudioLayersLoop(JObject o, IMonoAudioWriter wavWriter, WavLayers layers, Stream binaryFileLayersReadStream, uint bufferSize)
        {
            // Read all the layers, copy the layer audio content to the wavWriter linearized and sequenced
            byte[] buffer = new byte[bufferSize];
            JObject r = new JObject
            {
                { "command", o["command"] }
            };
            for (int index = 0; index < layers.Count; ++index)
            {
                // ValidateLayers only lets nonnegative values through, so the casts to uint start
                // from values of zero or more.
                uint offset = (uint)layers[index].offset;
                uint nbytesToCopy = (uint)layers[index].length;
                if (nbytesToCopy == 0) continue;
                // Example: a 5000-byte stream, offset 4000 and length 2000 end past the stream, so
                // 1000 bytes are copied.
                if ((offset + nbytesToCopy) > binaryFileLayersReadStream.Length)
                    nbytesToCopy = (uint)(binaryFileLayersReadStream.Length - offset);
                // Copy the layer audio content to the wavWriter, keeping track of how many bytes were written
                try
                {
                    // Each layer seeks from the start of the stream, so the order of the layers
                    // sets the output order, not their positions in the file.
                    binaryFileLayersReadStream.Seek(offset, SeekOrigin.Begin);
                    // The sequence is read - write - read 
                    while (nbytesToCopy > bufferSize)
                    {
                        binaryFileLayersReadStream.Read(buffer, 0, (int)bufferSize);
                        wavWriter.Write(buffer, 0, (int)bufferSize);
                        nbytesToCopy -= bufferSize;
                        dwDataCounted += bufferSize;
                    }
                    if (nbytesToCopy > 0)
                    {
                        binaryFileLayersReadStream.Read(buffer, 0, (int)nbytesToCopy);
                        wavWriter.Write(buffer, 0, (int)nbytesToCopy);
                        dwDataCounted += nbytesToCopy;
                    }
                }
                catch (Exception e)
                {
                    // An exception sends an error naming the layer, with the exception message and
                    // stack trace, and the loop stops, so later layers are not copied.
                    r["status"] = "error";
                    r["code"] = "IO-Error";
                    r["message"] = "Error while copying layer[" + index.ToString() + "] " + e.Message + e.StackTrace;
                    r["layer"] = layers[index];
                    Send(r, o);
                    break;
                }
            }
        }

        /// <summary>
        /// Assigned once in the constructor from the shared counter, and used with clientSessionId
        /// to find this connection in the gateway's service list.
        /// </summary>
        public int connectionID { get; private set; }
		/// <summary>
		/// Builds the storage path under the user profile directory and creates the directory if it
		/// does not exist yet.
		/// </summary>
		private static string CreateStorageDir()
		{
			string r = Program.GetUserProfileDir() + "\\storage\\";
			Program.CreateDirectoryIfNotExists(r);
			return r;
		}

		/// <summary>
		/// Replaced with StorageDir in the constructor; client-supplied paths in MergeWavLayers are
		/// joined onto it.
		/// </summary>
		private string baseDir = ".\\storage\\";
        public int clientSessionId { get; private set; } = -1;
		/// <summary>
		/// Sets up per-connection state before the handshake, including the set of HID connections,
		/// the origin check, the connection time and id, and the command handlers, and traces how
		/// long this took.
		/// </summary>
		public HIDServerCommands()
		{
			var constructSw = Stopwatch.StartNew();
			connectionsToHID = new HashSet<KeyValuePair<IntPtr, DeviceInfoHID>>();
			baseDir = StorageDir;
			// websocket-sharp calls OriginValidator during the handshake with the request's Origin
			// value; returning false refuses the connection.
			OriginValidator = CyteRaOriginValidator;

			connectionTime = DateTime.Now;
			// The increment is atomic, so connections constructed at the same time get distinct ids.
			connectionID = Interlocked.Increment(ref connectionCounter);
			InitCommandHandlers();
			Trace.WriteLine($"{WebSocketDiagnostics.Timestamp()} constructed connection {connectionID}" + $" in {constructSw.ElapsedMilliseconds} ms");
		}
		bool CyteRaOriginValidator(string origin)
		{
			// The origin is kept so that OnOpenCore can include it in its trace line.
			this.origin = origin;
			Trace.WriteLine(connectionTime.ToShortDateString()+", "+connectionTime.ToLongTimeString()+ 
				" validating connection "+connectionID.ToString()+" from "+origin);
			if(origin == redirectOrigin)
			{
				Trace.Write("Connection "+connectionID.ToString()+" from SelmeRel.Redirect");
				Trace.WriteLine("Some remote session just connected to this terminal.");
				return true;
			}
			if(origin == "file://")
			{
				// MessageBox.Show is modal, so the handshake waits until the user presses OK or
				// Cancel.
				if(MessageBox.Show("Some client from "+origin+" is trying to connect.", "CyteRa-Connect", MessageBoxButtons.OKCancel) == DialogResult.OK)
				{
					Trace.WriteLine("Connection "+connectionID.ToString()+" accepted by the user");
					return true;
				}
				Trace.WriteLine("Connection "+connectionID.ToString()+" rejected by user");
			}
			else if (knownOrigins.IsMatch(origin) || (origin == "null" && (bool)Program.configs["AllowNullOrigin"]))
			{
				Trace.WriteLine("Connection "+connectionID.ToString()+" automatically accepted");
				return true;
			}
			else
			{
				Trace.WriteLine("Connection "+connectionID.ToString()+" automatically refused.");
			}
			Program.frm.showInfo("For security reasons the connection from "+origin+" was refused.");
			return false;
		}
		~HIDServerCommands()
		{
			Trace.WriteLine("Connection "+ID+" destructor called.");
		}
		/// <summary>
		/// Wraps OnOpenCore so the completion time is stored and the timing traced even if the
		/// setup throws.
		/// </summary>
		protected override void OnOpen()
		{
			var openSw = Stopwatch.StartNew();
			try
			{
				OnOpenCore();
			}
			finally
			{
				// Interlocked.Exchange writes the 64-bit tick count in one step, so another thread
				// never reads a half-written value.
				Interlocked.Exchange(ref _openCompletedTicks, DateTime.Now.Ticks);
				Trace.WriteLine($"{WebSocketDiagnostics.Timestamp()} completed connection {connectionID}" + $" accept in {openSw.ElapsedMilliseconds} ms");
			}
		}
		void OnOpenCore()
		{
			base.OnOpen();
			var openedAt = DateTime.Now;
			clientSessionId = WindowsHelper.GetSessionIdFromSocketContext(Context, connectionID);
			Trace.WriteLine($"{openedAt.ToString("dd/MM/yyyy HH:mm:ss.fff")} opened connection {connectionID}" + $" sessionGuid={ID} clientSessionId={clientSessionId}" + " origin=" + origin + " remotePort=" + (Context?.UserEndPoint?.Port.ToString() ?? "?"));
			// An entry with the same session and connection id is replaced, so the service list
			// holds one entry per such pair.
			var oldServiceInSession = SocketDesktopGateway._services.FirstOrDefault(x => x.clientSessionId == this.clientSessionId && x.connectionID == this.connectionID);
			if (oldServiceInSession == null)
			{
				SocketDesktopGateway._services.Add(this);
			}
			else
			{
				// Same back-end object may recconect, so remove before add
				SocketDesktopGateway._services.Remove(oldServiceInSession);
				SocketDesktopGateway._services.Add(this);
			}

			// For a remote session a channel back to the client is set up: the virtual channel
			// bridge when exactly one matching receiver exists, otherwise a WebSocket to the
			// client's IPv4 address.
			if (IsRemoteSession(clientSessionId))
			{
				var localSessionId = Process.GetCurrentProcess().SessionId;
				Trace.WriteLine($"HidServerCommand Open Connection between desktop sessions {clientSessionId} (client) and {localSessionId} (server)");
				m_bridge = new VirtualChannelBridge(this);
				if (m_bridge.countMatchingReceivers() == 1)
				{
					m_bridge.ConnectToReceiver();
					return;
				}
				m_bridge = null;
				var clientAddress = WindowsSessionManager.GetAddressFromClientSession(clientSessionId).IpV4Address;
				// With no IPv4 address for the client session, no WebSocket to the client terminal
				// is opened here.
				if (null == clientAddress)
				{
					return;
				}
				this.ConnectionToClientTerminal(clientAddress);
			}
		}
		/// <summary>
		/// Connects to the client terminal's endpoint on port 8776, starting with the origin that
		/// worked before for this URL. If the server closes with code 1002, the other origin is
		/// tried. Example: with no cached entry the current origin goes first; if that is refused
		/// with 1002 and the legacy origin connects, the legacy one is cached and tried first next
		/// time.
		/// </summary>
		protected bool ConnectionToClientTerminal(string addressString)
		{
			try
			{
				var channelUrl = "ws://" + addressString + ":8776/hid";
				string acceptedOrigin;
				acceptedRedirectOrigins.TryGetValue(channelUrl, out acceptedOrigin);
				var legacyOriginFirst = acceptedOrigin == legacyRedirectOrigin;
				// A null result means no close was seen during Connect, so its code is null and
				// does not trigger a retry.
				var code = ConnectToClientTerminalAs(channelUrl, legacyOriginFirst ? legacyRedirectOrigin : redirectOrigin)?.Code;
				if (code == 1002)
				{
					var next = legacyOriginFirst ? redirectOrigin : legacyRedirectOrigin;
					ConnectToClientTerminalAs(channelUrl, next);
				}
				// Returns true whenever no exception was thrown, even if both attempts were
				// closed.
				return true;
			}
			catch (Exception e)
			{
				Trace.WriteLine("Invoke in OnOpen. Error: " + e.StackTrace);
			}
			return false;
		}
		/// <summary>
		/// Each attempt replaces connectionToClientTerminal with a new WebSocket. It returns the
		/// close arguments when the connection was closed during Connect, or null when it stayed
		/// open.
		/// </summary>
		WebSocketSharp.CloseEventArgs ConnectToClientTerminalAs(string url, string origin)
		{
			WebSocketSharp.CloseEventArgs closed = null;
			connectionToClientTerminal = new WebSocket(url);
			Trace.WriteLine("Connecting to " + connectionToClientTerminal.Url?.ToString() + " for command redirection as " + origin);
			// The origin must be set before Connect because it is sent in the handshake.
			connectionToClientTerminal.Origin = origin;
			// This handler is added before Connect so that a close during the handshake is
			// recorded for the check below.
			connectionToClientTerminal.OnClose += (object sender, WebSocketSharp.CloseEventArgs e) => { closed = e; };
			connectionToClientTerminal.OnMessage += OnMessageFromClientConnection;
			connectionToClientTerminal.OnError += OnClientConnectionError;
			connectionToClientTerminal.OnClose += OnClientConnectionClose;
			connectionToClientTerminal.OnOpen += OnOpenClientConnection;
			// websocket-sharp's Connect blocks until the handshake finishes or fails, so closed
			// already reflects the outcome when it returns.
			connectionToClientTerminal.Connect();
			if (closed == null)
			{
				// Stores the origin that worked, so the next call to ConnectionToClientTerminal
				// for this URL tries it first.
				acceptedRedirectOrigins[url] = origin;
				Trace.WriteLine($"Connected to {connectionToClientTerminal.Url}");
				Trace.WriteLine("Connected to " + connectionToClientTerminal.Url?.ToString() + " for command redirection");
			}
			else
			{
				Trace.WriteLine($"{WebSocketDiagnostics.Timestamp()} Could not connect to {url}" + " for command redirection as " + origin + " " + WebSocketDiagnostics.Describe(closed));
			}
			return closed;
		}
	}
}
