/*
 * Serves two WebSocket command families for one connection: pulling a file to the client in
 * chunks, and pushing a file to an HTTP endpoint through an UploadWorker. A read session begins
 * with StartReadingFromFile, which validates the request, opens and optionally wraps the file, and
 * stores the stream, reader, chunk size and remaining byte count in instance fields.
 * FileReadingHelper and StopReadingFromFile then work from those fields. The client pulls each
 * chunk by sending ReadingFromFile with status "ready" and gets the bytes as a binary frame
 * followed by a JSON reply; the session ends by itself after the last chunk, or on
 * StopReadingFromFile. Upload commands build an HttpWebRequest and give it to a worker keyed by
 * the client's file string, then relay its reports; status, pause, resume and abort look the
 * worker up by that same string.
 */
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Media;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Linq.Expressions;

namespace SelmeRel
{
    public partial class HIDServerCommands : WebSocketBehavior
    {
        /// <summary>
        /// Stream the specified file through the requesting websocket, in
        /// chunks requested by the client.
        /// </summary>
        /// <param name="o"></param>
        protected void StartReadingFromFile(JObject o)
        {
            // Validates a read request and opens the session that FileReadingHelper serves. The
            // reply object is reused on every path, with command and installation GUID set once
            // here, and each reply goes back through Send together with the request o.
            JObject response = new JObject();
            response["command"] = "ReadingFromFile";
            response["INSTALLATION_GUID"] = Program.InstallationGUID;
            // offset and length are assigned on every path that reaches the Seek at the end.
            // layers stays null unless the request asks for layered reading.
            long offset;
            long length;
            WavLayers layers = null;

            // Only one read session per connection is allowed. A second Start would overwrite the
            // stream and reader fields that the open session is still using.
            if (isReadingFromBinaryFile)
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Inopportune";
                response["message"] = "Requested to start reading from file, but there is already a file being read. Hint: consider sending a StopReadingFromFile command.";
                Send(response, o);
                return;
            }

            // Checked before any file is opened, so a refusal here leaves no stream to close.
            if (IsSystemAudioStreamingToWebSocket)
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Inopportune";
                response["message"] = "Cannot start reading from file on this connection while system audio is streaming over the WebSocket. Send StopSystemAudioCapture first.";
                Send(response, o);
                return;
            }

            // A "key" field is refused whatever its value, so requests that carry it never reach
            // the file.
            if (o.ContainsKey("key"))
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Not-Iplemented";
                response["message"] = "An unimplemented function is being request";
                Send(response, o);
                return;
            }

            // The file field must be present and be a JSON string. Any other token type is
            // reported back with its JTokenType name.
            if (!o.ContainsKey("file"))
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = "StartReadingFromFile request does not specify the file path/name.";
                Send(response, o);
                return;
            }

            if (o["file"].Type != JTokenType.String)
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = $"StartReadingFromFile command with file field as {o["file"].Type.ToString()}, string was expected.";
                Send(response, o);
                return;
            }

            string FilePath = null;

            try
            {
                // The client path is resolved through GetBaseFile and must pass isInTheBox before
                // anything is opened. Exceptions from either call land in the catch below, the
                // same as a failed open.
                FilePath = GetBaseFile(o["file"].ToString());

                if (!isInTheBox(FilePath))
                {
                    response["command"] = "ReadingFromFile";
                    response["status"] = "error";
                    response["code"] = "Unsafe";
                    response["message"] = "Operation Canceled.";
                    Send(response, o);
                    return;
                }

                // The stream goes into the field at once, before the session flag is set. From
                // here on, each error branch closes it itself, because StopReadingFromFile would
                // refuse while isReadingFromBinaryFile is still false.
                binaryFileReadStream = new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite);
            }
            catch (Exception e)
            {
                // resolved-file is null here when GetBaseFile itself threw. The full exception
                // text goes back to the client.
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Failed";
                response["resolved-file"] = FilePath;
                response["message"] = "Failed to open file for reading while processing StartReadingFromFile request.";
                response["exception"] = e.ToString();
                Send(response, o);
                return;
            }

            // layers may be an array of layer descriptions, checked by ValidateLayers, or the
            // string "playback". Any other string or token type is ignored, and the file is then
            // read as raw bytes.
            if (o.ContainsKey("layers"))
            {
                if (o["layers"].Type == JTokenType.Array)
                {
                    // ValidateLayers is given the whole request, not just the array. A null result
                    // means invalid and an empty one means nothing to play; either ends the
                    // request with the stream closed.
                    layers = ValidateLayers(o);

                    if (layers == null)
                    {
                        // Fail.
                        binaryFileReadStream.Close();
                        response["status"] = "error";
                        response["message"] = "Invalid layers";
                        Send(response, o);
                        return;
                    }

                    if (layers.Count == 0)
                    {
                        binaryFileReadStream.Close();
                        response["status"] = "error";
                        response["message"] = "No playback layers available";
                        Send(response, o);
                        return;
                    }
                }
                else if (o["layers"].Type == JTokenType.String)
                {
                    if ((string)o["layers"] == "recording")
                    {
                        binaryFileReadStream.Close();
                        throw new NotImplementedException("reading recording view not implemented (yet?)");
                    }
                    else if ((string)o["layers"] == "playback") // Immediate full extract from file.
                    {
                        // Playback layers are extracted at once from the recorded layer data
                        // inside the file, read through the stream just opened, and then converted
                        // to WavLayers.
                        JArray recLayers = ParseStreamRecordingLayers(o, binaryFileReadStream);

                        // On null, the stream is closed and the method returns without sending a
                        // reply of its own.
                        if (recLayers == null)
                        {
                            binaryFileReadStream.Close();
                            return;
                        }
                        if (recLayers.Count == 0)
                        {
                            binaryFileReadStream.Close();
                            response["status"] = "error";
                            response["message"] = "The file has no layer";
                            Send(response, o);
                            return;
                        }

                        // The conversion can come out empty even when the file listed layers,
                        // which is why the count is checked a second time.
                        layers = WavLayers.FromRecordingLayers(recLayers);

                        if (layers.Count == 0)
                        {
                            binaryFileReadStream.Close();
                            response["status"] = "error";
                            response["message"] = "The extracted recording layers produced no playback layers";
                            Send(response, o);
                            return;
                        }
                    }
                }
            }

            if (layers != null)
            {
                // The FileStream is replaced by a LayeredStream over it. Length, Seek and every
                // later read then work on the layered view, and that includes the offset and
                // length checks below, not on the raw file bytes.
                binaryFileReadStream = new LayeredStream(binaryFileReadStream, layers);
            }

            // offset counts bytes into the possibly layered stream and must satisfy 0 <= offset <
            // Length. With Length 10000, an offset of 9999 is accepted and 10000 is refused, since
            // no byte would be left to read.
            if (o.ContainsKey("offset"))
            {
                if (o["offset"].Type == JTokenType.Integer)
                {
                    offset = (long)o["offset"];
                    if (offset < 0)
                    {
                        binaryFileReadStream.Close();
                        response["command"] = "ReadingFromFile";
                        response["status"] = "error";
                        response["code"] = "Bad-request";
                        response["message"] = $"The offset for reading (set to {offset.ToString()} in the current StartReadingFromFile request)must be an non-negative integer, the number of bytes to skip from be beginnig of the file";
                        Send(response, o);
                        return;
                    }
                    else
                    {
                        if (offset >= binaryFileReadStream.Length)
                        {
                            binaryFileReadStream.Close();
                            response["command"] = "ReadingFromFile";
                            response["status"] = "error";
                            response["code"] = "Bad-request";
                            response["message"] = "The offset is greater (or equal) the number of bytes in the file, no data can be read";
                            Send(response, o);
                            return;
                        }
                    }
                }
                else
                {
                    binaryFileReadStream.Close();
                    response["command"] = "ReadingFromFile";
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "The offset for reading must be an integer, the number of bytes to skip from be beginnig of the file";
                    Send(response, o);
                    return;
                }
            }
            else
            {
                offset = 0;
            }


            // length must be positive, and offset + length must not exceed Length. With Length
            // 10000 and offset 1000, a length of 9000 passes and 9001 is refused.
            if (o.ContainsKey("length"))
            {
                if (o["length"].Type == JTokenType.Integer)
                {
                    length = (int)o["length"];

                    if (length <= 0)
                    {
                        binaryFileReadStream.Close();
                        response["command"] = "ReadingFromFile";
                        response["status"] = "error";
                        response["code"] = "Bad-request";
                        response["message"] = $"The length (currently set to {length.ToString()}) for reading must be an positive integer, the number of bytes to read after the skipped bytes.";
                        Send(response, o);
                        return;
                    }

                    if (offset + length > binaryFileReadStream.Length)
                    {
                        binaryFileReadStream.Close();
                        response["command"] = "ReadingFromFile";
                        response["status"] = "error";
                        response["code"] = "Bad-request";
                        response["message"] = "The requested (length + offset) exceed the length of the file.";
                        Send(response, o);
                        return;
                    }
                }
                else
                {
                    binaryFileReadStream.Close();
                    response["command"] = "ReadingFromFile";
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "The offset for reading must be an integer, the number of bytes to skip from be beginnig of the file";
                    Send(response, o);
                    return;
                }
            }
            else
            {
                // Without length, the rest of the stream is read: Length 10000 with offset 1000
                // gives 9000.
                length = binaryFileReadStream.Length - offset;
            }


            // chunkSize fixes how many bytes each ReadingFromFile reply carries; only the last
            // chunk may be smaller.
            if (o.ContainsKey("chunkSize"))
            {
                if (o["chunkSize"].Type == JTokenType.Integer)
                {
                    int chunkSize = (int)o["chunkSize"];
                    if (chunkSize <= 0)
                    {
                        binaryFileReadStream.Close();
                        response["command"] = "ReadingFromFile";
                        response["status"] = "error";
                        response["code"] = "Bad-request";
                        response["message"] = $"The chunk-size (set to {chunkSize.ToString()} in the current StartReadingFromFile request) must be a POSITIVE integer";
                        Send(response, o);
                        return;
                    }
                    binaryFileReadChunkSize = chunkSize;
                }
                else
                {
                    binaryFileReadStream.Close();
                    response["command"] = "ReadingFromFile";
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "The chunk-size must be an integer, the number of bytes send by in response to a read request";
                    Send(response, o);
                    return;
                }
            }
            else
            {
                // Without chunkSize, the whole range goes out as one chunk, so it is capped at
                // 1073741824 bytes (1 GiB). The cap also keeps the cast to int below within range.
                if (length > 1073741824) // 1GB
                {
                    binaryFileReadStream.Close();
                    response["command"] = "ReadingFromFile";
                    response["status"] = "error";
                    response["code"] = "Aborted";
                    response["message"] = "The chunk-size was omited and the specified file is too large";
                    Send(response, o);
                    return;
                }
                // With one chunk covering the whole range, the first ReadingFromFile returns
                // everything and ends the session.
                binaryFileReadChunkSize = (int)length;
            }

            // Only now does the session become visible to the other methods. The reader wraps the
            // positioned stream, the flag lets ReadingFromFile and StopReadingFromFile act, and
            // binaryFileReadLength counts the bytes still owed to the client.
            binaryFileReadStream.Seek(offset, SeekOrigin.Begin);
            binaryFileReader = new BinaryReader(binaryFileReadStream);
            isReadingFromBinaryFile = true;
            binaryFileReadLength = length;
            response["command"] = "ReadingFromFile";
            response["status"] = "ready";
            // streamLength is the length of the possibly layered stream, and streamPosition is
            // where that stream stands after the seek.
            response["streamLength"] = binaryFileReadStream.Length;
            response["streamPosition"] = binaryFileReadStream.Position;
            Send(response, o);
        }

        /// <summary>
        /// Sends the next chunk of the open session as one binary frame, sized as the smaller of
        /// the chunk size and the bytes still owed. It then sends either a JSON ready reply with
        /// the remaining count or, after the last chunk, the done reply from StopReadingFromFile.
        /// Example: 9000 bytes owed with chunkSize 4096 give chunks of 4096, 4096 and 808, with
        /// ready replies carrying 4904 and 808, then done.
        /// </summary>
        protected void FileReadingHelper(JObject o)
        {
            JObject response = new JObject();
            // With no open session there is no reader to use, so an error goes back and nothing
            // else changes.
            if (!isReadingFromBinaryFile)
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Inoportune";
                response["message"] = "ReadingFromFile issued, but no file is open.";
                Send(response, o);
                return;
            }

            byte[] buffer;
            int actualChunkSize;


            // Taking the minimum keeps the last read inside the requested range. The int cast in
            // the else branch stays in range because the remaining count is then no greater than
            // the chunk size, which is an int.
            if (binaryFileReadChunkSize < binaryFileReadLength)
            {
                actualChunkSize = binaryFileReadChunkSize;
            }
            else
            {
                actualChunkSize = (int)binaryFileReadLength;
            }

            try
            {
                // BinaryReader.ReadBytes returns at most actualChunkSize bytes, and the buffer is
                // sent as it comes back.
                buffer = binaryFileReader.ReadBytes(actualChunkSize);
            }
            catch
            {
                // A failed read leaves the flag, reader and remaining count as they were. The
                // client can send another ready request or end the session with
                // StopReadingFromFile.
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Failed";
                response["message"] = "Error while reading from file";
                Send(response, o);
                return;
            }

            // The remaining count drops by the chunk just read. When it reaches zero, the session
            // is closed through StopReadingFromFile, so after the final bytes the client gets a
            // done reply instead of a ready one.
            binaryFileReadLength -= actualChunkSize;
            Send(buffer);

            if (binaryFileReadLength <= 0)
            {
                StopReadingFromFile(o);
                return;
            }
            else
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "ready";
                response["length"] = binaryFileReadLength;
                Send(response, o);
            }
        }

        /// <summary>
        /// Entry point for the client's pull requests. Only a message whose status is the string
        /// "ready" asks for the next chunk; anything else gets a Bad-request reply and leaves the
        /// session untouched.
        /// </summary>
        protected void ReadingFromFile(JObject o)
        {
            if (o.ContainsKey("status") && o["status"].Type == JTokenType.String && o["status"].ToString() == "ready")
            {
                FileReadingHelper(o);
            }
            else
            {
                JObject response = new JObject()
                {
                    { "command", "ReadingFromFile" },
                    { "status", "error" },
                    { "code", "Bad-request" },
                    { "message", "ReadingFromFile command not understood, check if you set status properly." }
                };
                Send(response, o);
            }

        }

        /// <summary>
        /// Ends the read session, either on the client's request or from FileReadingHelper after
        /// the last chunk. The flag is cleared before the reader is closed, so a new
        /// StartReadingFromFile is accepted even if closing throws.
        /// </summary>
        protected void StopReadingFromFile(JObject o)
        {
            JObject response = new JObject();
            if (isReadingFromBinaryFile)
            {
                isReadingFromBinaryFile = false;
            }
            else
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Inopportune";
                response["message"] = "StopReadingFromFile command received while not reading from file";
                Send(response, o);
                return;
            }

            try
            {
                // Closing the BinaryReader also closes the stream it wraps, by default, so
                // binaryFileReadStream is not closed separately.
                binaryFileReader.Close();
            }
            catch
            {
                response["command"] = "ReadingFromFile";
                response["status"] = "error";
                response["code"] = "Failed";
                response["message"] = "Error closing file while processing StopReadingFromFile command";
                Send(response, o);
                return;
            }
            response["command"] = "ReadingFromFile";
            response["status"] = "done";
            Send(response, o);
        }

        /// <summary>
        /// Starts an upload of a local file to uploadUrl. It validates the request, resolves the
        /// path, builds an HttpWebRequest with the requested method and headers, and hands it to a
        /// new UploadWorker whose reports go to this connection with mode active. The client's file
        /// string serves as the worker's key: it is checked against active workers before anything
        /// else and stored as the worker's Alias.
        /// </summary>
        private void UploadFile(JObject o)
        {


            JObject response = new JObject();
            string filePath = null;
            // Default of 32768 bytes (32 KiB), passed to worker.Start when the request names no
            // chunkSize.
            int chunkSize = 32768;

            response["command"] = "UploadFile";
            response["INSTALLATION_GUID"] = Program.InstallationGUID;

            if (!o.ContainsKey("file"))
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = "UploadFile request does not specify the file path/name.";
                Send(response, o);
                return;
            }


            // The file field is copied into the reply before its type is checked, so even a type
            // error reports back what was sent.
            response["file"] = o["file"];
            if (o["file"].Type != JTokenType.String)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = $"UploadFile command with file field as {o["file"].Type.ToString()}, string was expected.";
                Send(response, o);
                return;
            }

            if (o.ContainsKey("chunkSize"))
            {
                if (o["chunkSize"].Type != JTokenType.Integer)
                {
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "chunkSize, if provided, must be an integer";
                    Send(response, o);
                    return;
                }

                // The cast is wrapped because an integer outside the int range throws here. That
                // case is answered as Bad-request instead of escaping the handler.
                try
                {
                    chunkSize = (int)o["chunkSize"];
                }
                catch
                {
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = $"Invalid chunkSize: {o["chunkSize"].ToString()}";
                    Send(response, o);
                    return;
                }

                // The accepted range is 1 to 104857600 bytes (100 * 1048576, or 100 MiB). For
                // example, 65536 passes, while 0 and 200000000 are refused.
                if (chunkSize > 100 * 1048576)
                {
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "Please select a chunk size smaller than 100MB";
                    Send(response, o);
                    return;
                }
                else if(chunkSize <= 0)
                {
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "Please select a chunk size greater than 0";
                    Send(response, o);
                    return;
                }
            }

            string clientFilePath = o["file"].ToString();
            HttpWebRequest request;
            string uploadUrl;

            try
            {
                // One worker per client file string: a second UploadFile for a string whose worker
                // is still active is refused before the path is resolved.
                if(UploadWorker.HasActiveWorker(clientFilePath))
                {
                    response["status"] = "error";
                    response["code"] = "Inopportune";
                    response["file"] = clientFilePath;
                    response["message"] = $"There is an active worker uploading the given file.";
                    Send(response, o);
                    return;
                }

                // Resolution and the isInTheBox check follow the same steps as
                // StartReadingFromFile. Exceptions from the worker lookup, the resolution or the
                // check all land in the catch below.
                filePath = GetBaseFile((string)o["file"]);

                if (!isInTheBox(filePath))
                {
                    response["status"] = "error";
                    response["code"] = "Unsafe";
                    response["message"] = "Operation Canceled.";
                    Send(response, o);
                    return;
                }
            }
            catch (Exception e)
            {
                response["status"] = "error";
                response["code"] = "Failed";
                response["resolved-file"] = filePath;
                response["message"] = "Failed to open file for reading while processing StartReadingFromFile request.";
                response["exception"] = e.ToString();
                Send(response, o);
                return;
            }


            if (!o.ContainsKey("uploadUrl"))
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = "The field uploadUrl is required.";
                Send(response, o);
                return;
            }

            if (o["uploadUrl"].Type != JTokenType.String)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = "The field uploadUrl must ba a string.";
                Send(response, o);
                return;
            }

            uploadUrl = (string)o["uploadUrl"];

            try
            {
                // WebRequest.Create picks the request class from the URL scheme. A scheme whose
                // class is not HttpWebRequest makes the cast throw, and the general catch reports
                // that as Failed; the other catches turn each known failure of Create into a
                // Bad-request reply.
                request = (HttpWebRequest)WebRequest.Create(uploadUrl);
            }
            catch (UriFormatException)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["uploadUrl"] = uploadUrl;
                response["message"] = "The upload URL could not be parsed.";
                Send(response, o);
                return;
            }
            catch (NotSupportedException)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["uploadUrl"] = uploadUrl;
                response["message"] = "The request scheme specified in uploadUrl has not been registered.";
                Send(response, o);
                return;
            }
            catch (System.Security.SecurityException)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["uploadUrl"] = uploadUrl;
                response["message"] = "The caller does not have permission access to the requested URI or a URI that the request is redirected to";
                Send(response, o);
                return;
            }
            catch (ArgumentNullException)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = "The field uploadUrl is null.";
                Send(response, o);
                return;
            }
            catch (Exception e)
            {
                response["status"] = "error";
                response["code"] = "Failed";
                response["message"] = $"Unexpected failuare: {e.Message}";
                Send(response, o);
                return;
            }

            // PUT is used when the request names no method; a given method string is set on the
            // request as it stands.
            if (o.ContainsKey("method"))
            {
                if (o["method"].Type != JTokenType.String)
                {
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "method, if provided, must be a string.";
                    Send(response, o);
                    return;
                }

                request.Method = (string)o["method"];
            }
            else
            {
                request.Method = "PUT";
            }

            // Headers are applied one at a time, in the order given. Those that HttpWebRequest
            // exposes as properties (Accept, Referer, Content-Type, Expect) are set through them,
            // a fixed set is refused, and every other name goes through the Headers collection.
            if (o.ContainsKey("headers"))
            {
                if (o["headers"].Type != JTokenType.Object)
                {
                    response["status"] = "error";
                    response["code"] = "Bad-request";
                    response["message"] = "headers, if provided, must be an object.";
                    Send(response, o);
                    return;
                }

                // A failure part way through leaves earlier headers set on the request, but the
                // method then returns, so that request is never started.
                foreach (KeyValuePair<string, JToken> kvp in (JObject)o["headers"])
                {
                    if (kvp.Value.Type != JTokenType.String)
                    {
                        response["status"] = "error";
                        response["code"] = "Bad-request";
                        response["message"] = "The header values must be strings.";
                        Send(response, o);
                        return;
                    }

                    string hvalue = (string)kvp.Value;

                    // Names are matched after ToLower, so any casing works, while error messages
                    // quote the name as the client spelled it.
                    switch (kvp.Key.ToLower())
                    {
                        case "accept":
                            request.Accept = hvalue;
                            break;
                        case "connection":
                            response["status"] = "error";
                            response["code"] = "Bad-request";
                            response["message"] = $"The header {kvp.Key} is not supported.";
                            Send(response, o);
                            return;
                        // Date, Host, If-Modified-Since and Range are refused here, like
                        // Connection above and Content-Length below, so none of these names ever
                        // reach the request.
                        case "date":
                        case "host":
                        case "if-modified-since":
                        case "range":
                            response["status"] = "error";
                            response["code"] = "Bad-request";
                            response["message"] = $"The header {kvp.Key} is not supported.";
                            Send(response, o);
                            return;
                        case "referer":
                            request.Referer = hvalue;
                            break;
                        case "content-type":
                            request.ContentType = hvalue;
                            break;
                        case "content-length":
                            response["status"] = "error";
                            response["code"] = "Bad-request";
                            response["message"] = $"The header content-length cannot be set.";
                            Send(response, o);
                            return;
                        case "expect":
                            request.Expect = hvalue;
                            break;
                        default:
                            try
                            {
                                // The Headers indexer throws ArgumentException for restricted
                                // names or malformed values, which is answered as Bad-request. Any
                                // other exception is answered as Failed.
                                request.Headers[kvp.Key] = hvalue;
                            }
                            catch(ArgumentException)
                            {
                                response["status"] = "error";
                                response["code"] = "Bad-request";
                                response["message"] = $"Unable to set header {kvp.Key}: {hvalue}";
                                Send(response, o);
                                return;
                            }
                            catch (Exception e)
                            {
                                response["status"] = "error";
                                response["code"] = "Failed";
                                response["message"] = $"Unexpected error while setting '{kvp.Key}: {hvalue}' - {e.Message}";
                                Send(response, o);
                                return;
                            }

                            break;
                    }
                }
            }

            // The worker is built from the resolved path but tagged with the client's string as
            // Alias. That is the string HasActiveWorker checked above, and the one later passed to
            // Subscribe and to Pause, Resume and Abort.
            UploadWorker worker = new UploadWorker(filePath);

            worker.Alias = clientFilePath;

            // Each report is deep-cloned before command and mode are added, so those fields land
            // on this connection's copy and not on the object the worker raised. mode active marks
            // the connection that started the upload.
            worker.OnReport += (report) =>
            {
                report = (JObject)report.DeepClone();
                report["command"] = "UploadFile";
                report["mode"] = "active";
                Send(report, o);
            };

            // starting is sent before worker.Start, so it comes ahead of any report raised from
            // inside Start.
            response["status"] = "starting";
            Send(response, o);
            worker.Start(request, chunkSize);
        }

        /// <summary>
        /// Reports what is known about an upload of the named file and attaches this connection to
        /// its progress. Saved upload info from UploadWorker.RecoverUploadInfo is merged into the
        /// reply, and a subscription forwards later reports with mode passive.
        /// </summary>
        private void CheckUploadStatus(JObject o)
        {
            JObject response = new JObject()
            {
                { "command", "CheckUploadStatus" },
                { "INSTALLATION_GUID", Program.InstallationGUID }
            };


            if (!o.ContainsKey("file"))
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = "UploadFile request does not specify the file path/name.";
                Send(response, o);
                return;
            }


            response["file"] = o["file"];
            if (o["file"].Type != JTokenType.String)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = $"UploadFile command with file field as {o["file"].Type.ToString()}, string was expected.";
                Send(response, o);
                return;
            }


            string clientFilePath = (string)o["file"];
            // The resolved path is used for the isInTheBox and existence checks and for
            // RecoverUploadInfo. The client string is what goes back as file and what Subscribe is
            // keyed on.
            string filePath = GetBaseFile(clientFilePath);
            response["file"] = clientFilePath;

            // Both conditions must hold. Otherwise the reply carries only command, GUID, file and
            // hasActiveWorker false, with no upload info.
            if (isInTheBox(filePath) && File.Exists(filePath))
            {
                // Merge copies the recovered properties onto the reply, so they arrive in the same
                // message as the fields already set.
                response.Merge(UploadWorker.RecoverUploadInfo(filePath));

                // Subscribe is given the client string and a callback that deep-clones each report
                // before tagging it, as in UploadFile. Its boolean result becomes hasActiveWorker.
                bool hasActiveWorker = UploadWorker.Subscribe(clientFilePath, (report) =>
                {
                    report = (JObject)report.DeepClone();
                    report["command"] = "UploadFile";
                    report["mode"] = "passive";
                    Send(report, o);
                });

                if (hasActiveWorker)
                {
                    response["hasActiveWorker"] = true;
                }
                else
                {
                    // The upload is active in another controller instace. Do nothing.
                    response["hasActiveWorker"] = false;
                }
            }
            else
            {
                // The host does not have such a file in the upload buffer.
                response["hasActiveWorker"] = false;
            }


            Send(response, o);
        }

        private void PauseUpload(JObject o)
        {
            // Pause, Resume and Abort differ only in the command name echoed back and the
            // UploadWorker operation passed to ControlUpload.
            ControlUpload(o, "PauseUpload", UploadWorker.Pause);
        }

        private void ResumeUpload(JObject o)
        {
            ControlUpload(o, "ResumeUpload", UploadWorker.Resume);
        }

        private void AbortUpload(JObject o)
        {
            ControlUpload(o, "AbortUpload", UploadWorker.Abort);
        }

        /// <summary>
        /// Pause, Resume and Abort of the upload worker of the file named in the request.
        /// </summary>
        private void ControlUpload(JObject o, string command, Func<string, bool> control)
        {
            // Runs the given UploadWorker operation on the worker for the file named in the
            // request. The operation gets the file string exactly as the client sent it, matching
            // the Alias set in UploadFile, so there is no GetBaseFile or isInTheBox step here. A
            // false result is answered as an inactive worker.
            JObject response = new JObject()
            {
                { "command", command },
                { "INSTALLATION_GUID", Program.InstallationGUID }
            };


            if (!o.ContainsKey("file"))
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = "UploadFile request does not specify the file path/name.";
                Send(response, o);
                return;
            }


            response["file"] = o["file"];
            if (o["file"].Type != JTokenType.String)
            {
                response["status"] = "error";
                response["code"] = "Bad-request";
                response["message"] = $"UploadFile command with file field as {o["file"].Type.ToString()}, string was expected.";
                Send(response, o);
                return;
            }

            if (control((string)o["file"]))
            {
                response["status"] = "success";
            }
            else
            {
                response["status"] = "error";
                response["message"] = "The specified worker is not active";
            }

            Send(response, o);
        }
    }
}
