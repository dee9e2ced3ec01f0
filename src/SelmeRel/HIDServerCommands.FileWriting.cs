using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SelmeRel
{
    public partial class HIDServerCommands : WebSocketSharp.Server.WebSocketBehavior
    {
        protected void StartWritingToFile(JObject o)
        {
            JObject r = new JObject();
            r["command"] = "StartWriting";
            r["INSTALLATION_GUID"] = Program.InstallationGUID;

            if (isWritingToBinaryFile)
            {
                r["status"] = "error";
                r["code"] = "Inopportune";
                r["message"] = "Requested to start  writing to file, but there is already a file being written. Hint: consider sending a StopWritingToFile command.";
                Send(r, o);
                return;
            }

            if (o.ContainsKey("key"))
            {
                r["command"] = "WritingToFile";
                r["status"] = "error";
                r["code"] = "Not-Iplemented";
                r["message"] = "An unimplemented function is being request";
                Send(r, o);
                return;
            }

            if (!o.ContainsKey("file"))
            {
                r["command"] = "WritingToFile";
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "StartWritingToFile request does not specify the file path/name.";
                Send(r, o);
                return;
            }
            else
            {
                if (o["file"].Type != JTokenType.String)
                {
                    r["command"] = "WritingToFile";
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "StartWritingToFile command file field is " + o["file"].Type.ToString() + ", string was expected.";
                    Send(r, o);
                    return;
                }
            }

            string fileMode;

            if (o.ContainsKey("mode"))
            {
                if (o["mode"].Type != JTokenType.String)
                {
                    r["command"] = "WritingToFile";
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "StartWritingToFile mode is not a string, valid modes are 'w' or 'a'.";
                    Send(r, o);
                    return;
                }
                fileMode = o["mode"].ToString();
                if (fileMode != "a" && fileMode != "w")
                {
                    r["command"] = "WritingToFile";
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "StartWritingToFile valid modes are 'w' or 'a', invalid mode specified:"+ fileMode;
                    Send(r, o);
                    return;
                }
            }
            else
            {
                r["command"] = "WritingToFile";
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "StartWritingToFile request does not specify a mode, please choose one of 'w' or 'a'.";
                Send(r, o);
                return;
            }

            string realFile = null;
            try
            {
                // The requested name is resolved before the containment check, so the check
                // applies to the path actually opened.
                realFile = GetBaseFile(o["file"].ToString());

                if (!isInTheBox(realFile))
                {
                    r["command"] = "WritingToFile";
                    r["status"] = "error";
                    r["code"] = "Unsafe";
                    r["message"] = "Operation Canceled.";
                    Send(r, o);
                    return;
                }

                // In "a" mode an existing file is opened as it is; in "w" mode it is written anew.
                if (System.IO.File.Exists(realFile) && fileMode == "a")
                {
                    binaryFileWriteStream = System.IO.File.OpenWrite(realFile);
                }
                else
                {
                    binaryFileWriteStream = System.IO.File.Create(realFile);
                }

                // Appending places new layers after the existing ones, which the reader then walks
                // in sequence.
                if (fileMode == "a")
                {
                    binaryFileWriteStream.Seek(0, SeekOrigin.End);
                }
            }
            catch
            {
                r["command"] = "WritingToFile";
                r["status"] = "error";
                r["code"] = "Failed";
                r["resolved-file"] = realFile;
                r["message"] = "Failed to open file for writing while processing StartWritingToFile request.";
                Send(r, o);
                return;
            }

            // Mode was already validated above. This repeats the check and, for "a", the seek to
            // end, which has no further effect.
            if (o.ContainsKey("mode"))
            {
                if (o["mode"].Type != JTokenType.String)
                {
                    binaryFileReadStream.Close();
                    r["command"] = "WritingToFile";
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "StartWritingToFile mode is not a string, valid modes are 'w' or 'a'.";
                    Send(r, o);
                    return;
                }
                fileMode = o["mode"].ToString();
                if (fileMode == "a")
                {
                    binaryFileWriteStream.Seek(0, SeekOrigin.End);
                }
                else
                {
                    if (fileMode != "w")
                    {
                        binaryFileReadStream.Close();
                        r["command"] = "WritingToFile";
                        r["status"] = "error";
                        r["code"] = "Bad-request";
                        r["message"] = "StartWritingToFile valid modes are 'w' or 'a', invalid mode specified:" + fileMode;
                        Send(r, o);
                        return;
                    }
                }
            }
            else
            {
                r["command"] = "WritingToFile";
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "StartWritingToFile request does not specify a mode, please choose one of 'w' or 'a'.";
                Send(r, o);
                return;
            }

            binaryFileWriter = new System.IO.BinaryWriter(binaryFileWriteStream);

            isWritingToBinaryFile = true;

            r["command"] = "WritingToFile";
            r["status"] = "ready";
            Send(r, o);
        }

        protected void StopWritingToFile(JObject o)
        {
            JObject r = new JObject();

            // This error is sent but does not return, so the file is still closed, leaving the
            // current layer's header tagged TAIL; the layer ends with the file.
            if (hasLayerInProgress)
            {
                r["status"] = "error";
                r["code"] = "Inopportune";
                r["message"] = "FinalizeDataLayer supposed to be requested before StopWritingToFile";
                Send(r, o);
                hasLayerInProgress = false;
            }

            if (isWritingToBinaryFile)
            {
                // Cleared before closing, so a failed close still leaves the service ready to
                // accept a new StartWritingToFile.
                isWritingToBinaryFile = false;
            }
            else
            {
                r["command"] = "WritingToFile";
                r["status"] = "error";
                r["code"] = "Inopportune";
                r["message"] = "StopWritingToFile request while not writing to a file.";
                Send(r, o);
                return;
            }

            try
            {
                binaryFileWriteStream.Close();
            }
            catch
            {
                r["command"] = "WritingToFile";
                r["status"] = "error";
                r["code"] = "Failed";
                r["message"] = "Failed to close file while processing StopWritingToFile request.";
                Send(r, o);
                // The failure is the only reply; no "done" follows it.
                return;
            }

            r["command"] = "WritingToFile";
            r["status"] = "done";
            Send(r, o);
        }

        protected void InitializeDataLayer(JObject o)
        {
            JObject r = new JObject();

            if (!isWritingToBinaryFile)
            {
                r["status"] = "error";
                r["code"] = "Inopportune";
                r["message"] = "InitializeDataLayer request while not writing to a file.";
                Send(r, o);
                return;
            }

            // Layers cannot nest, because each header's position is held in a single field until
            // it is finalized.
            if (hasLayerInProgress)
            {
                r["status"] = "error";
                r["code"] = "Inopportune";
                r["message"] = "you should call FinalizeDataLayer, there is a chunk in progress";
                Send(r, o);
                return;
            }


            int offset = 0;
            if (!o.ContainsKey("offset"))
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Field 'offset', representing the byte position in the audio, is missing.";
                Send(r, o);
                return;
            }
            if (o["offset"].Type != JTokenType.Integer)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Field 'offset', should be an integer (number of bytes)";
                Send(r, o);
                return;
            }
            // The explicit cast throws if the integer is outside the Int32 range.
            offset = (Int32)o["offset"];

            string recordingMode = "insert";
            if (!o.ContainsKey("recordingMode"))
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Field recordingMode is missing";
                Send(r, o);
                return;
            }
            if (o["recordingMode"].Type != JTokenType.String)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Recording mode must be either 'insert' or 'overwrite'";
                Send(r, o);
                return;
            }
            recordingMode = (string)o["recordingMode"];
            if (recordingMode != "insert" && recordingMode != "overwrite")
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Recording mode must be either 'insert' or 'overwrite'";
                Send(r, o);
                return;
            }

            // The header is 16 bytes: 4-byte tag, Int32 offset, Int32 size (written as 0 here),
            // 4-byte mode. Its start is kept so FinalizeDataLayer can patch it in place.
            layerHeaderPos = binaryFileWriteStream.Position;
            // A layer starts tagged TAIL; only FinalizeDataLayer rewrites it to LAYR, so a file
            // whose last layer was never finalized still shows where that layer began.
            binaryFileWriter.Write(System.Text.Encoding.ASCII.GetBytes("TAIL"));
            binaryFileWriter.Write(offset);
            // Size placeholder, filled in by FinalizeDataLayer once the audio bytes that follow
            // are known.
            binaryFileWriter.Write(0);
            if (recordingMode == "insert")
            {
                binaryFileWriter.Write(System.Text.Encoding.ASCII.GetBytes("INS:"));
            } else
            {
                binaryFileWriter.Write(System.Text.Encoding.ASCII.GetBytes("OVR:"));
            }

            hasLayerInProgress = true;

            r["status"] = "success";

            Send(r, o);
        }

        protected void FinalizeDataLayer(JObject o)
        {
            JObject r = new JObject();

            if (!isWritingToBinaryFile)
            {
                r["status"] = "error";
                r["code"] = "Inopportune";
                r["message"] = "FinalizeDataLayer request while not writing to a file.";
                Send(r, o);
                return;
            }

            if (!hasLayerInProgress)
            {
                r["status"] = "error";
                r["code"] = "Inopportune";
                r["message"] = "you should call InitializeDataLayer before finalize layer";
                Send(r, o);
                return;
            }

            // Flush first so the stream position counts every byte the writer has buffered;
            // otherwise the computed size would be short.
            binaryFileWriter.Flush();

            long dataEndPos = binaryFileWriteStream.Position;
            // Bytes written after the 16-byte header, e.g. header at 100 and position 1116 gives
            // 1116 - 100 - 16 = 1000. The cast assumes a layer stays under 2 GiB.
            int rawChunkDataSize = (Int32) (dataEndPos - layerHeaderPos - LAYER_HEADER_SIZE);
            binaryFileWriteStream.Position = layerHeaderPos;
            binaryFileWriter.Write(System.Text.Encoding.ASCII.GetBytes("LAYR"));
            // Skip the tag and the Int32 offset (4 + 4 bytes) to reach the size field.
            binaryFileWriteStream.Position = layerHeaderPos + 8;
            binaryFileWriter.Write(rawChunkDataSize);
            binaryFileWriter.Flush();

            // Return to the end of the data so later layers are appended after this one rather
            // than over the header.
            binaryFileWriteStream.Position = dataEndPos;

            hasLayerInProgress = false;

            r["status"] = "success";
            Send(r, o);
        }

        protected void ExtractRecordingLayers(JObject o)
        {
            Stream fs;
            JObject r = new JObject();

            if (!o.ContainsKey("file"))
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "request does not specify the file path/name.";
                Send(r, o);
                return;
            }
            else
            {
                if (o["file"].Type != JTokenType.String)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "command with file field as " + o["file"].Type.ToString() + ", string was expected.";
                    Send(r, o);
                    return;
                }
            }

            string realFile = null;
            
            JArray layers;
            try
            {
                realFile = GetBaseFile(o["file"].ToString());
                if (!isInTheBox(realFile))
                {
                    r["status"] = "error";
                    r["code"] = "Unsafe";
                    r["message"] = "Operation Canceled.";
                    Send(r, o);
                    return;
                }
                // The file is opened read-write because the parser may patch an unfinished TAIL
                // header in place when recoverFile is set.
                fs = new FileStream(realFile, FileMode.Open, FileAccess.ReadWrite);
            } catch (Exception e)
            {
                r["status"] = "error";
                r["code"] = "Failed";
                r["resolved-file"] = realFile;
                r["message"] = "Failed to open file for reading while processing StartReadingFromFile request.";
                r["exception"] = e.ToString();
                Send(r, o);
                return;
            }

            // When parsing fails, null is returned after the error reply has already been sent, so
            // no success reply follows.
            layers = ParseStreamRecordingLayers(o, fs);
            fs.Close();

            if (layers != null)
            {
                r["status"] = "success";
                r["recordingLayers"] = layers;
                r["playbackLayers"] = WavLayers.FromRecordingLayers(layers);
                Send(r, o);
            }
        }

        private JArray ParseStreamRecordingLayers(JObject o, Stream fs)
        {
            JObject r = new JObject();
            BinaryReader reader = new BinaryReader(fs);

            JArray layers = new JArray();

            long totalFileSize = fs.Length;
            long rawAudioSize = 0;
            // includeTail is true by default. recoverFile is also true by default, though its
            // error message calls the default false.
            bool includeTail = true;
            bool recoverFile = true;
            long recoverFileLayerPos = -1;

            if (o.ContainsKey("includeTail"))
            {
                if (o["includeTail"].Type != JTokenType.Boolean)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "field includeTail must be boolean or omitted (default true)";
                    Send(r, o);
                    return null;
                }
                includeTail = (Boolean)o["includeTail"];
            }

            if (o.ContainsKey("recoverFile")) {
                if (o["recoverFile"].Type != JTokenType.Boolean)
                {
                    r["status"] = "error";
                    r["code"] = "Bad-request";
                    r["message"] = "field recoverFile must be boolean or omitted (default false)";
                    Send(r, o);
                    return null;
                }
                recoverFile = (Boolean)o["recoverFile"];
            }

            // Loop only while a whole 16-byte header fits; fewer trailing bytes end the walk and
            // are handled after the loop.
            while (fs.Position <= totalFileSize - LAYER_HEADER_SIZE)
            {
                JObject layer = new JObject();
                // ReadBytes at end of stream returns fewer bytes; that cannot happen here because
                // the loop guard keeps 16 bytes available.
                string header = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                if (header != "LAYR" && header != "TAIL")
                {
                    r["status"] = "error";
                    r["code"] = "Corrupted";
                    r["message"] = "Expected LAYR or TAIL bytes at position " + (fs.Position - 4);
                    r["partial"] = layers;
                    Send(r, o);
                    return null;
                }

                int offset = reader.ReadInt32();
                int size = reader.ReadInt32();
                string modeStr = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));

                // A layer's offset addresses audio already present in earlier layers, so it may
                // not exceed the total of the sizes read so far. The first layer must therefore
                // have offset 0.
                if (offset > rawAudioSize)
                {
                    r["status"] = "error";
                    r["code"] = "Corrupted";
                    r["message"] = "Expected offset (" + offset + ") to be less or equal than the (" + rawAudioSize + ") number previously read bytes";
                    r["partial"] = layers;
                    Send(r, o);
                    return null;
                }

                if (offset < 0 || size < 0)
                {
                    r["status"] = "error";
                    r["code"] = "Corrupted";
                    r["message"] = "Expected both size and offset to be non negative";
                    r["partial"] = layers;
                    Send(r, o);
                    return null;
                }

                if (modeStr == "INS:")
                {
                    layer["recordingMode"] = "insert";
                } else
                {
                    if (modeStr == "OVR:")
                    {
                        layer["recordingMode"] = "overwrite";
                    } else
                    {
                        r["status"] = "error";
                        r["code"] = "Corrupted";
                        r["message"] = "Expected mode indication to be 'INS:' or 'OVR:' at position " + (fs.Position - 4) + ", found '" + modeStr + "'";
                        r["partial"] = layers;
                        Send(r, o);
                        return null;
                    }
                }

                // Checked against the stored size; for a TAIL that is still 0, so the real length
                // is taken from the file end below.
                if (fs.Position + size > totalFileSize)
                {
                    r["status"] = "error";
                    r["code"] = "Corrupted";
                    r["message"] = "Layer size goes over file end";
                    r["partial"] = layers;
                    Send(r, o);
                    return null;
                }

                if (header == "TAIL")
                {
                    if (!includeTail)
                    {
                        // Rewind to the header start so the position after the loop marks where
                        // the unfinished layer begins.
                        fs.Position = fs.Position - LAYER_HEADER_SIZE;
                        break;
                    } else
                    {
                        // An unfinalized layer holds everything up to end of file, which the zero
                        // size in its header does not record.
                        size = (int) (fs.Length - fs.Position);
                        if (recoverFile)
                        {
                            // This writer is not disposed, because disposing it would also close
                            // the stream the caller closes afterwards.
                            BinaryWriter writer = new BinaryWriter(fs);
                            // Rewrite the header as a finalized layer with its true size, the same
                            // patch FinalizeDataLayer applies. The mode field is skipped and left
                            // unchanged.
                            fs.Position = fs.Position - LAYER_HEADER_SIZE;
                            writer.Write(System.Text.Encoding.ASCII.GetBytes("LAYR"));
                            fs.Position = fs.Position + 4;
                            writer.Write(size);
                            // Leaves the position at the data start, just as after a normal header
                            // read, so headerStart and filePos come out right.
                            fs.Position = fs.Position + 4;
                        }
                        layer["type"] = "TAIL";
                    }
                } else
                {
                    if (header == "LAYR")
                    {
                        layer["type"] = "LAYR";
                    }
                    
                }

                // Position is just past the 16-byte header here, so subtracting 16 gives the
                // header's start and filePos is the first audio byte.
                layer["headerStart"] = fs.Position - LAYER_HEADER_SIZE;
                layer["offset"] = offset;
                layer["size"] = size;
                layer["filePos"] = fs.Position;
                layers.Add(layer);
                // Jump over the audio data to the next header. rawAudioSize accumulates for the
                // offset check of later layers.
                fs.Position = fs.Position + size;
                rawAudioSize += size;
            }

            // Reached when the walk stops early, either at an excluded TAIL or with fewer than 16
            // bytes left.
            if (fs.Position != fs.Length)
            {
                // recoverFileLayerPos is never changed from -1 and rawAudioSize is never negative,
                // so this truncation never runs.
                if (recoverFile && recoverFileLayerPos == rawAudioSize)
                {
                    fs.SetLength(fs.Position);
                }
            }

            return layers;
        }
    }
}
