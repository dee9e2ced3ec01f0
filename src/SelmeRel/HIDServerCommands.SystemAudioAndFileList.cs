using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;

using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Security.Cryptography;

using WebSocketSharp;
using WebSocketSharp.Server;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace SelmeRel
{
	public partial class HIDServerCommands : WebSocketBehavior
    {
		// System audio capture commands. The capture is scoped to the connection that
		// started it; CleanupSystemAudioCapture() tears it down when the connection closes.

		// Lightweight status query so the browser UI can refresh its active-capture panel after a
		// reconnect without blindly firing a redundant Stop. Response is always status:success;
		// "active" tells whether a capture is running on this connection.
		private void GetSystemAudioCaptureStatus(JObject o)
		{
			JObject resp = new JObject { { "command", "GetSystemAudioCaptureStatus" } };
			lock (_systemAudioLock)
			{
				// A capture object that exists but is no longer active counts as inactive, so no
				// format fields are reported for it.
				bool active = (_systemAudioCapture != null && _systemAudioCapture.IsActive);
				resp["status"] = "success";
				resp["active"] = active;
				if (active)
				{
					resp["destination"]    = _systemAudioDestination;
					resp["sampleRate"]     = _systemAudioCapture.OutputSampleRate;
					resp["channels"]       = _systemAudioCapture.OutputChannels;
					resp["bitsPerSample"]  = _systemAudioCapture.OutputBitsPerSample;
					resp["bytesDelivered"] = _systemAudioCapture.BytesDelivered;
					resp["loopbackGain"]   = _systemAudioCapture.LoopbackGain;
					resp["micGain"]        = _systemAudioCapture.MicGain;
					// _systemAudioFile is set only for file destinations, so stream captures omit
					// file and fileFormat.
					if (_systemAudioFile != null)
					{
						resp["file"]       = _systemAudioFile;
						resp["fileFormat"] = _systemAudioFileFormat;
					}
				}
			}
			Send(resp, o);
		}

		// Hot-adjusts the per-stream gain multipliers on an already-running capture. Either field is
		// optional, supplying only `loopbackGain` adjusts only the loopback; supplying only
		// `micGain` adjusts only the mic. Values are clamped to [0, 8] by ReadGainOrDefault.
		// The response echoes back the applied values so the browser can resync its UI.
		private void SetSystemAudioGains(JObject o)
		{
			JObject resp = new JObject { { "command", "SetSystemAudioGains" } };
			float echoedLoopbackGain;
			float echoedMicGain;
			lock (_systemAudioLock)
			{
				SystemAudioCapture cap = _systemAudioCapture;
				if (cap == null || !cap.IsActive)
				{
					RespondError(resp, "Not-started", "No active system audio capture to adjust");
					Send(resp, o);
					return;
				}
				// ContainsKey decides whether a gain is touched. A present but wrong-typed value
				// falls back to the current gain, so {"micGain":"x"} leaves micGain unchanged and
				// is still answered with success.
				if (o.ContainsKey("loopbackGain")) cap.LoopbackGain = ReadGainOrDefault(o, "loopbackGain", cap.LoopbackGain);
				if (o.ContainsKey("micGain")) cap.MicGain = ReadGainOrDefault(o, "micGain", cap.MicGain);
				// The applied values are read back under the same lock, so the echo reflects the
				// clamping. For example, micGain 12 is echoed as 8.
				echoedLoopbackGain = cap.LoopbackGain;
				echoedMicGain = cap.MicGain;
			}
			resp["status"] = "success";
			resp["loopbackGain"] = echoedLoopbackGain;
			resp["micGain"] = echoedMicGain;
			Send(resp, o);
		}

		// Per-PCM-frame callback from SystemAudioCapture. Fires on the capture's background thread,
		// so the state is snapshotted under the lock and the frame is delivered outside of it.
		private void OnSystemAudioFrame(SystemAudioCapture.Frame frame)
		{
			if (frame == null || frame.Length <= 0) return;
			string serverDestination;
			IMonoAudioWriter serverFileWriter;
			Stream serverFileStream;
			lock (_systemAudioLock)
			{
				if (_systemAudioCapture == null) return;
				serverDestination = _systemAudioDestination;
				serverFileWriter = _systemAudioFileWriter;
				serverFileStream = _systemAudioFileStream;
			}
			// Writing happens outside the lock so a slow disk or socket never holds up the control
			// commands that take _systemAudioLock.
			try
			{
				// The writer must be checked before the raw stream. In stream+opus mode
				// _systemAudioFileStream holds the WebSocket stream under the Opus writer, so
				// testing the stream first would send unencoded s16le bytes to the client.
				if (serverFileWriter != null)
				{
					// Routed through a mono writer (container or encoder)
					serverFileWriter.Write(frame.Data, 0, frame.Length);
				}
				else if (serverFileStream != null)
				{
					// Raw PCM file: no writer, bytes go straight to the stream.
					serverFileStream.Write(frame.Data, 0, frame.Length);
				}
				else if (serverDestination == DestinationStream)
				{
					// The frame buffer is already owned, so send it without a second copy.
					SendStreamBinaryOwned(frame.Data);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("OnSystemAudioFrame delivery failed: " + ex.Message);
			}
		}

		// Native-detected stop. ex==null = clean stop; ex!=null = capture exception, which is traced.
		private void OnSystemAudioStopped(Exception ex)
		{
			if (ex != null)
				Trace.WriteLine("SystemAudioCapture stopped unexpectedly: " + ex.ToString());
		}

		// Tears down any active system audio capture on this instance: stops the capture session and
		// closes the writer + file stream. Intended for the connection-closed cleanup when the browser
		// disconnects without sending StopSystemAudioCapture.
		internal void CleanupSystemAudioCapture()
		{
			SystemAudioCapture staleCap;
			IMonoAudioWriter writer;
			Stream fileStream;
			lock (_systemAudioLock)
			{
				// The handles are taken and the fields cleared in one locked step. Any frame
				// callback that follows sees a null capture and returns. Stop, Dispose and the
				// closing run after the lock is released.
				staleCap = _systemAudioCapture;
				writer = _systemAudioFileWriter;
				fileStream = _systemAudioFileStream;
				ClearCaptureState();
			}
			if (staleCap != null)
			{
				// Each teardown step is wrapped separately, so a throwing Stop still lets Dispose
				// and the writer/stream close run.
				try { staleCap.Stop(); } catch { }
				try { staleCap.Dispose(); } catch { }
			}
			CloseWriterAndStream(writer, fileStream);
		}

		// Force-stops the system audio capture of every connected service.
		internal static void StopAllActiveSystemAudioCapturesAcrossAllServices()
		{
			// A failure in one connection's cleanup is swallowed so the loop still reaches the
			// remaining services.
			foreach (HIDServerCommands other in SocketDesktopGateway._services)
			{
				try { other.CleanupSystemAudioCapture(); } catch { }
			}
		}

		// Copies a slice of the buffer and sends it as a binary frame.
		private void SendStreamBinary(byte[] buffer, int offset, int count)
		{
			if (State != WebSocketState.Open || count <= 0) return;
			// The slice is copied because the caller may reuse its buffer after this returns,
			// while the sent array must stay untouched.
			byte[] sliceCopy = new byte[count];
			Buffer.BlockCopy(buffer, offset, sliceCopy, 0, count);
			SendStreamBinaryOwned(sliceCopy);
		}

		// Owned-buffer overload: caller hands us a uniquely owned array that is sent as is.
		// The first frame and every 100th are traced with their size and first bytes.
		private void SendStreamBinaryOwned(byte[] payload)
		{
			if (State != WebSocketState.Open || payload == null || payload.Length == 0) return;

			long n = System.Threading.Interlocked.Increment(ref _streamFrameCount);
			// Traces frame 1, then frames 100, 200, 300 and so on, which keeps the log small on a
			// stream of many frames per second.
			if (n == 1 || n % LogTraceSampleEvery == 0)
			{
				int preview = Math.Min(BinaryPreviewBytes, payload.Length);
				string head = BitConverter.ToString(payload, 0, preview);
				Trace.WriteLine(DateTime.Now.ToString() + " System audio: stream binary #" + n + " " + payload.Length + "B head=" + head);
			}
			// A send failure is only traced. The capture keeps running, and later frames are
			// dropped by the State check once the socket is no longer open.
			try { base.Send(payload); }
			catch (Exception ex) { Trace.WriteLine("System audio: Send failed: " + ex.Message); }
		}
		// Validates the optional sampleRate/channels/format/destination/file[/overwrite] fields on
		// StartSystemAudioCapture and assembles the StartParams snapshot. Returns false (and
		// populates `resp` with an error) when any field is out of range, when opus is requested
		// for a file destination, or when a file path would escape the sandbox.
		private bool TryParseStartParams(JObject o, JObject resp, out StartParams p)
		{
			p = new StartParams
			{
				SampleRate = ReadIntOrDefault(o, "sampleRate", DefaultSampleRate),
				Channels = ReadIntOrDefault(o, "channels", DefaultChannels),
				// s16le, 16-bit signed PCM LE, is the default;
				// f32le is the extended path for max-precision workflows; opus is
				// the stream-only bandwidth-optimised path.
				Format = ReadStringOrDefault(o, "format", DefaultFormat).ToLowerInvariant(),
				Destination = ReadStringOrDefault(o, "destination", DefaultDestination).ToLowerInvariant(),
				// 0.7 / 1.5 are the defaults for callers that don't ship the fields.
				LoopbackGain = ReadGainOrDefault(o, "loopbackGain", SystemAudioCapture.DefaultLoopbackGain),
				MicGain = ReadGainOrDefault(o, "micGain", SystemAudioCapture.DefaultMicGain),
				FileFormat = DefaultFileFormat
			};
			// Range checks run only after defaults are filled in, so an absent field always passes
			// as its default.
			if (p.SampleRate < MinSampleRate || p.SampleRate > MaxSampleRate)
				return Fail(resp, "Bad-request", "sampleRate out of range (" + MinSampleRate + ".." + MaxSampleRate + ")");
			if (p.Channels != 1 && p.Channels != 2)
				return Fail(resp, "Bad-request", "channels must be 1 or 2");
			if (p.Format != FormatS16le && p.Format != FormatF32le && p.Format != FormatOpus)
				return Fail(resp, "Bad-request", "format must be 's16le', 'f32le', or 'opus'");
			if (p.Destination != DestinationStream && p.Destination != DestinationFile)
				return Fail(resp, "Bad-request", "destination must be 'stream' or 'file'");
			if (p.Format == FormatOpus)
			{
				// Opus as capture format is meaningful only for streaming;
				// files select Opus through fileFormat instead.
				if (p.Destination != DestinationStream)
					return Fail(resp, "Bad-request", "format='opus' is only valid for destination='stream'; for files use destination='file' with fileFormat='opus'");
				if (!OpusOggWriter.IsSupportedRate(p.SampleRate))
					return Fail(resp, "Bad-request", "format='opus' " + OpusOggWriter.SupportedRateMessage);
			}
			if (p.Destination == DestinationFile)
			{
				// The file name is required as a string. A numeric or null file field is rejected
				// rather than defaulted, unlike the optional fields.
				if (!o.ContainsKey("file") || o["file"].Type != JTokenType.String)
					return Fail(resp, "Bad-request", "destination='file' requires a 'file' string field");
				// Container for the captured bytes
				//   wav  → RIFF/WAVE via S16LE_WaveWriter (only when format == s16le)
				//   ogg  → OGG/Vorbis via OggWriter (only when format == s16le)
				//   opus → Ogg/Opus via OpusOggWriter (only when format == s16le, at supported Opus rates)
				//   pcm  → raw samples, no container
				p.FileName = (string)o["file"];
				p.FileFormat = ReadStringOrDefault(o, "fileFormat", DefaultFileFormat).ToLowerInvariant();
				p.Overwrite = ReadBoolOrDefault(o, "overwrite", false);
				if (p.FileFormat != FileFormatWav && p.FileFormat != FileFormatOgg && p.FileFormat != FileFormatOpus && p.FileFormat != FileFormatPcm)
					return Fail(resp, "Bad-request", "fileFormat must be 'wav', 'ogg', 'opus', or 'pcm'");
				// wav and ogg can only take 16-bit input, so f32le captures are limited to the pcm
				// file format.
				if (p.FileFormat == FileFormatWav || p.FileFormat == FileFormatOgg)
				{
					if (p.Format != FormatS16le) return Fail(resp, "Bad-request", "fileFormat '" + p.FileFormat + "' requires format='s16le'");
				}
				if (p.FileFormat == FileFormatOpus)
				{
					if (!OpusOggWriter.IsSupportedRate(p.SampleRate))
						return Fail(resp, "Bad-request", "fileFormat 'opus' " + OpusOggWriter.SupportedRateMessage);
					if (p.Format != FormatS16le)
						return Fail(resp, "Bad-request", "fileFormat 'opus' requires format='s16le'");
				}
				// Resolves the name against the base directory and checks that
				// the result stays inside the sandbox.
				p.FilePath = GetBaseFile(p.FileName);
				if (!isInTheBox(p.FilePath)) return Fail(resp, "Unsafe", "File path is outside the sandbox");
			}
			return true;
		}

		// Opens the destination file + encoder writer when destination == "file".
		// Honors the Overwrite flag, creates the parent directory, opens a
		// FileStream, and wraps it in the encoder writer (Wave/Ogg/Opus). Side
		// effect: leaves _systemAudioFileStream + _systemAudioFileWriter populated.
		// Returns false (with `resp` set to an IO error) on any failure.
		private bool TryOpenFileWriterIfNeeded(StartParams p, JObject resp)
		{
			if (p.Destination != DestinationFile) return true;
			// With overwrite=true, the existing file is deleted before the new one is created.
			if (File.Exists(p.FilePath))
			{
				if (!p.Overwrite) return Fail(resp, "IO", "File already exists. Pass overwrite=true to replace it.");
				try { File.Delete(p.FilePath); }
				catch (Exception ex) { return Fail(resp, "IO", "Failed to delete existing file: " + ex.Message); }
			}
			try
			{
				string parentDir = Path.GetDirectoryName(p.FilePath);
				// A bare file name may resolve to a path with no directory part. The empty check
				// avoids creating a directory from an empty string.
				if (!string.IsNullOrEmpty(parentDir)) Program.CreateDirectoryIfNotExists(parentDir);
				_systemAudioFileStream = File.Create(p.FilePath);
			}
			catch (Exception ex) { return Fail(resp, "IO", "Failed to open output file: " + ex.Message); }
			try { _systemAudioFileWriter = CreateFileWriter(p, _systemAudioFileStream); }
			catch (Exception ex)
			{
				// Roll back the IO handle so it doesn't leak.
				try { _systemAudioFileStream.Close(); } catch { }
				_systemAudioFileStream = null;
				return Fail(resp, "IO", "Failed to init audio writer: " + ex.Message);
			}
			return true;
		}

		// Per-FileFormat writer factory. Returns null for raw PCM, which is written
		// straight to the stream.
		private static IMonoAudioWriter CreateFileWriter(StartParams p, Stream output)
		{
			switch (p.FileFormat)
			{
				case FileFormatWav:  return new S16LE_WaveWriter(output, p.SampleRate, p.Channels);
				case FileFormatOgg:  return new OggWriter(output, p.SampleRate, p.Channels);
				// The Opus file writer uses 64000 bit/s, the same rate as the stream path.
				case FileFormatOpus: return new OpusOggWriter(output, p.SampleRate, p.Channels, 64000);
				case FileFormatPcm:  return null;
				// TryParseStartParams rejects every other fileFormat, so this branch runs only if
				// the two lists drift apart.
				default:     throw new System.InvalidOperationException("unreachable: fileFormat already validated");
			}
		}

		// Starts the WASAPI loopback + mic capture at the requested output format and, when the
		// stream+opus path is selected, wraps the WebSocket in an Opus Ogg writer. Returns false
		// (with `resp` set to an error) when a file is being read on this connection in stream
		// mode or when the capture or encoder fails to start.
		private bool TryStartCapture(StartParams p, JObject resp)
		{
			if (p.Destination == DestinationStream && isReadingFromBinaryFile)
				return Fail(resp, "Inopportune", "Cannot start stream-mode system audio capture on this connection while a file is being read over the WebSocket. Send StopReadingFromFile first.");

			// The Opus stream encoder is fed s16le samples.
			string captureFormat = (p.Destination == DestinationStream && p.Format == FormatOpus) ? FormatS16le : p.Format;
			SystemAudioCapture newCap = new SystemAudioCapture
			{
				LoopbackGain = p.LoopbackGain,
				MicGain = p.MicGain,
			};
			newCap.FrameAvailable += OnSystemAudioFrame;
			newCap.Stopped += OnSystemAudioStopped;
			try
			{
				newCap.Start(p.SampleRate, p.Channels, captureFormat);
			}
			catch (Exception ex)
			{
				// Roll back encoder/file output so it doesn't keep an orphaned handle.
				ReleaseFileWriter();
				try { newCap.Dispose(); } catch { }
				return Fail(resp, "System-error", "Failed to start WASAPI loopback: " + ex.Message);
			}

			// State is published only after Start succeeds. A failed start therefore leaves
			// _systemAudioCapture null, and status and gain commands keep reporting no active
			// capture.
			_systemAudioCapture = newCap;
			_systemAudioDestination = p.Destination;
			_systemAudioFile = p.FileName;
			_systemAudioFileFormat = p.FileFormat;
			// Resets the trace counter so that each capture logs its own frame #1.
			System.Threading.Interlocked.Exchange(ref _streamFrameCount, 0);

			if (p.Destination == DestinationStream && p.Format == FormatOpus)
			{
				try
				{
					// Opus stream at 64 kbps.
					WebSocketBinaryStream wsOut = new WebSocketBinaryStream(this);
					_systemAudioFileWriter = new OpusOggWriter(wsOut, p.SampleRate, p.Channels, 64000);
					// Kept so the cleanup closes the inner stream after the writer.
					_systemAudioFileStream = wsOut;
				}
				catch (Exception ex)
				{
					try { newCap.Stop(); } catch { }
					try { newCap.Dispose(); } catch { }
					_systemAudioCapture = null;
					return Fail(resp, "System-error", "Failed to init Opus stream encoder: " + ex.Message);
				}
			}

			Trace.WriteLine(DateTime.Now.ToString() + " SystemAudioCapture started: destination=" + p.Destination
				+ " out=" + newCap.OutputSampleRate + "Hz " + newCap.OutputChannels + "ch " + newCap.OutputBitsPerSample + "bit (default playback loopback + default mic, "
				+ (p.Channels == 2 ? "L=loopback / R=mic" : "mixed") + ")");
			return true;
		}

		// Populates the `status="started"` success envelope with the resolved output shape and
		// per-destination metadata.
		private void BuildStartedResponse(StartParams p, JObject resp)
		{
			resp["status"] = "started";
			resp["destination"] = p.Destination;
			resp["sampleRate"] = _systemAudioCapture.OutputSampleRate;
			resp["channels"] = _systemAudioCapture.OutputChannels;
			resp["format"] = p.Format;
			resp["loopbackGain"] = _systemAudioCapture.LoopbackGain;
			resp["micGain"] = _systemAudioCapture.MicGain;
			// Opus replies carry container/codec instead of bitsPerSample, since the client
			// receives Ogg pages and not raw samples.
			if (p.Format == FormatOpus)
			{
				resp["container"] = FileFormatOgg;
				resp["codec"] = "opus";
			}
			else
			{
				resp["bitsPerSample"] = _systemAudioCapture.OutputBitsPerSample;
			}
			if (p.Destination == DestinationFile)
			{
				resp["file"] = p.FileName;
				resp["fileFormat"] = p.FileFormat;
			}
		}

		// Clears the capture state so the next start begins cleanly.
		private void ClearCaptureState()
		{
			_systemAudioCapture = null;
			_systemAudioFileWriter = null;
			_systemAudioFileStream = null;
			_systemAudioDestination = null;
			_systemAudioFile = null;
			_systemAudioFileFormat = null;
		}

		// Releases the writer/stream pair without going through the full ClearCaptureState
		// (used by the start-fail rollback). Closes both handles in writer-first order.
		private void ReleaseFileWriter()
		{
			IMonoAudioWriter w = _systemAudioFileWriter;
			Stream fs = _systemAudioFileStream;
			_systemAudioFileWriter = null;
			_systemAudioFileStream = null;
			CloseWriterAndStream(w, fs);
		}

		// Finishes the mono writer (if any), then flushes and closes the underlying byte stream.
		// Finish-before-Close matters: a writer must not touch a byte stream after it has been closed.
		// Exceptions are swallowed so a partial shutdown can't take down the enclosing cleanup.
		private static void CloseWriterAndStream(IMonoAudioWriter writer, Stream stream)
		{
			// Finish runs first because containers such as WAV write header or trailer data into
			// the stream. Flush then pushes that data out before Close.
			if (writer != null) { try { writer.Finish(); } catch { } }
			if (stream != null) { try { stream.Flush(); } catch { } }
			if (stream != null) { try { stream.Close(); } catch { } }
		}

		private static void RespondError(JObject resp, string code, string message)
		{
			resp["status"] = "error";
			resp["code"] = code;
			resp["message"] = message;
		}

		// Convenience for early-return error paths in TryParseStartParams/TryOpenFileWriterIfNeeded/TryStartCapture. Sets the envelope and returns false so the call
		// site can short-circuit with a single statement.
		private static bool Fail(JObject resp, string code, string message)
		{
			RespondError(resp, code, message);
			return false;
		}

		// Reads an optional int parameter; defaults when absent or wrong-typed, so a
		// missing field never errors out a legitimate start.
		private static int ReadIntOrDefault(JObject o, string key, int defaultValue)
		{
			if (!o.ContainsKey(key)) return defaultValue;
			// Only a JSON Integer is accepted. A sampleRate sent as 48000.0 is a Float token, so
			// the default is silently used instead.
			if (o[key].Type != JTokenType.Integer) return defaultValue;
			return (int)o[key];
		}

		// Reads an optional string parameter; defaults when absent or wrong-typed.
		private static string ReadStringOrDefault(JObject o, string key, string defaultValue)
		{
			if (!o.ContainsKey(key)) return defaultValue;
			if (o[key].Type != JTokenType.String) return defaultValue;
			return (string)o[key];
		}

		// Reads an optional bool parameter. Same guard pattern as the string/int
		// readers, missing field or wrong type → defaultValue, no error.
		private static bool ReadBoolOrDefault(JObject o, string key, bool defaultValue)
		{
			if (!o.ContainsKey(key)) return defaultValue;
			if (o[key].Type != JTokenType.Boolean) return defaultValue;
			return (bool)o[key];
		}

		// Reads an optional float gain parameter; defaults when absent or wrong-typed. Accepts
		// either a JSON Float or a JSON Int. Out-of-range values are clamped to [0, 8].
		private static float ReadGainOrDefault(JObject o, string key, float defaultValue)
		{
			if (!o.ContainsKey(key)) return defaultValue;
			JToken v = o[key];
			if (v.Type != JTokenType.Float && v.Type != JTokenType.Integer) return defaultValue;
			// Integer tokens convert as well. 2 becomes 2.0f, 9.5 clamps to 8, -1 clamps to 0, and
			// a string such as "2" yields the default.
			float f = (float)v;
			if (f < SystemAudioCapture.MinGain) f = SystemAudioCapture.MinGain;
			if (f > SystemAudioCapture.MaxGain) f = SystemAudioCapture.MaxGain;
			return f;
		}
		

		//  Used for data files. The length of data is fixed and must correspond to the full input length sent by the CS. The overall transfer cannot be interrupted.
		protected void HandleBinaryData(Byte[] rawData)
		{
			JObject resp = new JObject { };
			if (isWritingToBinaryFile)
			{
				// Every binary chunk is acknowledged with its byte count and status "ready", and
				// the client relies on that acknowledgement before sending the next chunk.
				binaryFileWriter.Write(rawData);
				resp["command"] = "WritingToFile";
				resp["byteCount"] = rawData.Length;
				resp["status"] = "ready";
				Send(resp);
			}
			else
			{
				resp["command"] = "WritingToFile";
				resp["status"] = "Inopportune";
				resp["message"] = "Received binary data but there is no file open for writing.";
				Send(resp);
			}
		}

		
		//  Delete File
		protected void DeleteFile(JObject o)
		{
			JObject resp = new JObject { };

			if (!o.ContainsKey("file"))
			{
				resp["command"] = "DeleteFile";
				resp["file"] = "< missing file >";
				resp["status"] = "error";
				resp["code"] = "Bad-request";
				resp["message"] = "File name not specified";
				Send(resp, o);
				return;
			}

			string fileName;
			if (o["file"].Type == JTokenType.String)
			{
				fileName = o["file"].ToString();
				fileName = GetBaseFile(fileName);
				if (!isInTheBox(fileName))
				{
					resp["command"] = "DeleteFile";
					resp["status"] = "error";
					resp["code"] = "Unsafe";
					resp["message"] = "Operation Canceled.";
					Send(resp, o);
					return;
				}
			}
			else
			{
				resp["command"] = "DeleteFile";
				resp["file"] = o["file"];
				resp["status"] = "error";
				resp["code"] = "Bad-request";
				resp["message"] = "The file field must be a string (file name)";
				Send(resp, o);
				return;
			}


			if (!File.Exists(fileName))
			{
				resp["command"] = "DeleteFile";
				resp["file"] = o["file"];
				resp["status"] = "error";
				resp["code"] = "Failed";
				resp["message"] = "File does not exist";
				Send(resp, o);
				return;
			}

			try
			{
				File.Delete(fileName);
			}
			catch
			{
				resp["command"] = "DeleteFile";
				resp["file"] = o["file"];
				resp["status"] = "error";
				resp["message"] = "Failed to delete file";
				Send(resp, o);
				return;
			}

			// Clear the upload info kept for this file. Best-effort, swallow on failure.
			try { UploadWorker.ClearUploadInfo(fileName); } catch { }

			// The existence check runs again because File.Delete can return without removing the
			// file.
			if (File.Exists(fileName))
			{
				resp["command"] = "DeleteFile";
				resp["file"] = o["file"];
				resp["status"] = "error";
				resp["message"] = "The File.Delete method was not effective, but did not raised any exception.";
				Send(resp, o);
				return;
			}

			resp["command"] = "DeleteFile";
			resp["file"] = o["file"];
			resp["status"] = "done";
			Send(resp, o);
		}


		//  List Files
		protected void ListFiles(JObject o)
		{
			JObject resp = new JObject { };
			JArray files = new JArray { };
			resp["command"] = "ListFiles";
			resp["INSTALLATION_GUID"] = Program.InstallationGUID;

			try
			{
				string path = baseDir;
				if (o.ContainsKey("path"))
				{
					if (o["path"].Type != JTokenType.String)
					{
						resp["command"] = "ListFiles";
						resp["code"] = "Bad-request";
						resp["status"] = "error";
						resp["message"] = "Path should be a string";
						Send(resp, o);
						return;
					}
					path = o["path"].ToString();

					// The trailing backslash is added before the existence and sandbox checks, so
					// both see the directory form of the path.
					if (!path.EndsWith("\\")) path += "\\";

					if (!Directory.Exists(path))
					{
						resp["command"] = "ListFiles";
						resp["code"] = "Bad-request";
						resp["path"] = path;
						resp["status"] = "error";
						resp["message"] = "Missing directory";
						Send(resp, o);
						return;
					}

					// A sandbox violation returns the same "Missing directory" message as a
					// nonexistent path, differing only in code "Denied".
					if (!isInTheBox(path))
					{
						resp["command"] = "ListFiles";
						resp["code"] = "Denied";
						resp["path"] = path;
						resp["status"] = "error";
						resp["message"] = "Missing directory";
						Send(resp, o);
						return;
					}
				}

				DirectoryInfo d = new DirectoryInfo(path);

				if (o.ContainsKey("info"))
				{
					// Extended info requested. Builds JSON structs with fields based on the requested ones.
					// Each field is requested by a string in an array property ("info" property in the o JObject).
					bool needName = false;
					bool needSize = false;
					bool needCreatedAt = false;
					bool needModifiedAt = false;
					bool needAccessedAt = false;

					if (o["info"].Type != JTokenType.Array)
					{
						resp["status"] = "error";
						resp["message"] = "'info' should be an array of strings: name|size|createdAt|modifiedAt|accessedAt";
						Send(resp, o);
						return;
					}

					// Elements of an array are stored as value tokens
					foreach (var infoToken in (JArray)o["info"])
					{
						if (infoToken.Type != JTokenType.String)
						{
							resp["status"] = "error";
							resp["code"] = "Bad-request";
							resp["message"] = "extendedInfo should be an array of strings";
							Send(resp, o);
							return;
						}
						string info = (string)infoToken;
						switch (info)
						{
							case "name":
								needName = true;
								break;
							case "size":
								needSize = true;
								break;
							case "createdAt":
								needCreatedAt = true;
								break;
							case "modifiedAt":
								needModifiedAt = true;
								break;
							case "accessedAt":
								needAccessedAt = true;
								break;
							default:
								resp["status"] = "error";
								resp["code"] = "Not-supported";
								resp["message"] = "Unknown field '" + info+ "' should be one of name|size|createdAt|modifiedAt|accessedAt";
								Send(resp, o);
								return;
						}
					}

					// usedSpace is summed only when "size" is requested. It is omitted when the
					// total is 0, whether because of an empty folder or only empty files.
					long usedSpace = 0;

					foreach (var fi in d.GetFiles())
					{
						JObject fileEntry = new JObject { };

						if (needName) fileEntry["name"] = fi.Name;
						if (needSize)
						{
							var fileLength = fi.Length;
							fileEntry["size"] = fileLength;
							usedSpace += fileLength;
						}
						// Times are converted to UTC so clients in other time zones compare them
						// consistently.
						if (needCreatedAt) fileEntry["createdAt"] = fi.CreationTime.ToUniversalTime();
						if (needModifiedAt) fileEntry["modifiedAt"] = fi.LastWriteTime.ToUniversalTime();
						if (needAccessedAt) fileEntry["accessedAt"] = fi.LastAccessTime.ToUniversalTime();

						files.Add(fileEntry);
					}

					if (usedSpace != 0) resp["usedSpace"] = usedSpace;
				}
				else
				{
					// Simple file name list
					foreach (var fi in d.GetFiles())
					{
						files.Add(fi.Name);
					}
				}
			}
			catch
			{
				resp["command"] = "ListFiles";
				resp["files"] = files;
				resp["status"] = "error";
				resp["message"] = "Some error occurred while listing files from the base directory";
				Send(resp, o);
				return;
			}

			resp["command"] = "ListFiles";
			resp["files"] = files;
			resp["status"] = "done";
			Send(resp, o);
		}


		// Retrieves information about a given file
		protected void GetFileInfo(JObject o)
		{
			JObject resp = new JObject { };
			resp["command"] = "GetFileInfo";
			resp["INSTALLATION_GUID"] = Program.InstallationGUID;

			if (!o.ContainsKey("file"))
			{
				resp["file"] = "< missing file >";
				resp["status"] = "error";
				resp["code"] = "Bad-request";
				resp["message"] = "File name not specified";
				Send(resp, o);
				return;
			}

			string fileName;
			if (o["file"].Type == JTokenType.String)
			{
				fileName = o["file"].ToString();
				fileName = GetBaseFile(fileName);
				if (!isInTheBox(fileName))
				{
					resp["command"] = "GetFileInfo";
					resp["status"] = "error";
					resp["code"] = "Unsafe";
					resp["message"] = "Operation Canceled.";
					Send(resp, o);
					return;
				}
			}
			else
			{
				resp["command"] = "GetFileInfo";
				resp["file"] = o["file"];
				resp["status"] = "error";
				resp["code"] = "Bad-request";
				resp["message"] = "The file field must be a string (file name)";
				Send(resp, o);
				return;
			}

			if (!File.Exists(fileName))
			{
				resp["command"] = "GetFileInfo";
				resp["file"] = o["file"];
				resp["status"] = "error";
				resp["code"] = "Failed";
				resp["message"] = "File does not exist";
				Send(resp, o);
				return;
			}

			try
			{
				// Length is read inside the try because FileInfo throws if the file vanished after
				// the Exists check.
				FileInfo fileInfo = new FileInfo(fileName);
				DateTime creaTime = fileInfo.CreationTime;
				DateTime modiTime = fileInfo.LastWriteTime;
				long fileLength = fileInfo.Length;

				resp["command"] = "GetFileInfo";
				resp["file"] = o["file"];
				resp["size"] = fileLength;
				resp["status"] = "done";
				resp["createdAt"] = creaTime.ToUniversalTime();
				resp["modifiedAt"] = modiTime.ToUniversalTime();
				Send(resp, o);
			}
			catch
			{
				resp["command"] = "GetFileInfo";
				resp["file"] = o["file"];
				resp["status"] = "error";
				resp["message"] = "Failed to retrieve information from the file, it is possible that the file is open";
				Send(resp, o);
				return;
			}
		}

	}
}
