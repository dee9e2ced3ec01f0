using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Concentus;
using Newtonsoft.Json.Linq;
using NVorbis;
using Xunit;

namespace SelmeRel.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// Builds interleaved 16-bit mono or stereo PCM: a 440 Hz tone of amplitude 10000, with the
        /// phase step computed for a 16000 Hz rate. Its length is samples * channels * 2 bytes.
        /// </summary>
        static byte[] Sine(int samples, int channels = 1)
        {
            var b = new byte[samples * channels * 2];
            for (int i = 0; i < samples * channels; i++)
            {
                // i / channels is the frame index, so every channel of a frame gets the same
                // sample.
                short s = (short)(10000 * Math.Sin(2 * Math.PI * 440 * (i / channels) / 16000.0));
                // Little-endian: low byte first, then high byte.
                b[2 * i] = (byte)s;
                b[2 * i + 1] = (byte)(s >> 8);
            }
            return b;
        }

        static JObject Req(HidClient c, string command, object fields)
        {
            JObject o = JObject.FromObject(fields);
            // Set after FromObject, so this value wins over any "command" field in fields.
            o["command"] = command;
            return c.Request(o);
        }

        static void AssertError(JObject r, string code, string messagePart = "")
        {
            Assert.True((string)r["status"] == "error", r.ToString());
            Assert.Equal(code, (string)r["code"]);
            Assert.Contains(messagePart, (string)r["message"]);
        }

        /// <summary>The program's open file descriptors, as ls -l lists them.</summary>
        static string OpenFiles(ProgramInstance p)
        {
            // Lists /proc/<pid>/fd, where each open descriptor shows as a link with "->" to its
            // target, so this only works where /proc exists.
            var ls = Process.Start(new ProcessStartInfo("ls", "-l /proc/" + p.Process.Id + "/fd") { UseShellExecute = false, RedirectStandardOutput = true });
            string fds = ls.StandardOutput.ReadToEnd();
            // Proves the listing has entries, so the DoesNotContain checks on its result cannot
            // pass on empty output.
            Assert.Contains("->", fds);
            return fds;
        }

        [Fact]
        public void MergeWavLayersWritesWavAndOggAndRefusesBadRequests()
        {
            using (var program = new ProgramInstance().Start())
            using (var c = program.Connect())
            {
                // 16000 mono samples make 32000 bytes. The layers take bytes 0..8000 and
                // 20000..26000, 14000 bytes in all. A bufferSize of 3000 makes each layer take
                // several reads.
                byte[] src = Sine(16000);
                File.WriteAllBytes(Path.Combine(program.StorageDir, "src.raw"), src);
                var layers = new[] { new { offset = 0, length = 8000 }, new { offset = 20000, length = 6000 } };

                JObject r = Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "out.wav", layers, bufferSize = 3000 });
                Assert.Equal("ready", (string)r["status"]);
                byte[] wav = File.ReadAllBytes(Path.Combine(program.StorageDir, "out.wav"));
                // 44-byte header plus 14000 data bytes.
                Assert.Equal(44 + 14000, wav.Length);
                // The RIFF size is the file length minus 8: 36 + 14000.
                Assert.Equal(36 + 14000, BitConverter.ToInt32(wav, 4));
                Assert.Equal(14000, BitConverter.ToInt32(wav, 40));
                Assert.Equal(src.Take(8000).Concat(src.Skip(20000).Take(6000)), wav.Skip(44));

                // No overwrite is given, yet this succeeds because the reply names out.ogg, not
                // out.wav.
                r = Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "out.wav", layers, format = new[] { "mp3", "ogg" } });
                Assert.Equal("ready", (string)r["status"]);
                Assert.Equal("out.ogg", (string)r["dstFile"]);
                using (var vorbis = new VorbisReader(Path.Combine(program.StorageDir, "out.ogg")))
                {
                    Assert.Equal(16000, vorbis.SampleRate);
                    var buf = new float[4096];
                    int n, total = 0;
                    while ((n = vorbis.ReadSamples(buf, 0, buf.Length)) > 0) total += n;
                    // OggVorbisEncoder 1.2.2 ends the stream a quarter long block (512 samples at
                    // 16 kHz) short of the samples it was given.
                    Assert.InRange(total, 7000 - 512, 7000);
                }

                // 30000 + 4000 = 34000 is past the 32000-byte source.
                AssertError(Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "x.wav", layers = new[] { new { offset = 30000, length = 4000 } } }),
                    "Bad-request", "(offset + length) exceeds file length");
                // A zero-length layer still needs its offset inside the file: 32000 + 1 > 32000.
                AssertError(Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "x.wav", layers = new[] { new { offset = 32000, length = 0 } } }),
                    "Bad-request", "offset+1 exceeds file length");
                Assert.False(File.Exists(Path.Combine(program.StorageDir, "x.wav")));
                // out.wav exists from the first merge, and overwrite was not given.
                AssertError(Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "out.wav", layers }), "IO", "already exists");
                Assert.Equal("ready", (string)Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "out.wav", layers, overwrite = true })["status"]);
                // format must be an array even when it names a single format.
                AssertError(Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "y.wav", layers, format = "ogg" }), "Bad-request", "must be an array");
                AssertError(Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "y.wav", layers, format = new[] { 3 } }), "Bad-request", "array of strings");
                AssertError(Req(c, "MergeWavLayers", new { srcFile = "src.raw", dstFile = "y.wav", layers, bufferSize = 0 }), "Bad-request", "greater than 0");
                // The refused merges left the source file closed.
                Assert.DoesNotContain("src.raw", OpenFiles(program));
            }
        }

        [Fact]
        public void FailedCaptureStartLeavesNoStateAndClosesItsFile()
        {
            using (var program = new ProgramInstance().Start())
            using (var c = program.Connect())
            {
                // In the test environment every loopback start fails. The file starts create their
                // file before failing, and cap.wav is created with overwrite so a rerun does not
                // trip on it.
                var starts = new object[]
                {
                    new { },
                    new { format = "opus", sampleRate = 48000 },
                    new { destination = "file", file = "cap.wav", overwrite = true },
                    new { destination = "file", file = "cap.opus", fileFormat = "opus" },
                    new { destination = "file", file = "cap.pcm", fileFormat = "pcm", format = "f32le", channels = 2 },
                };
                foreach (object start in starts)
                {
                    AssertError(Req(c, "StartSystemAudioCapture", start), "System-error", "Failed to start WASAPI loopback");
                    JObject s = Req(c, "GetSystemAudioCaptureStatus", new { });
                    Assert.Equal("success", (string)s["status"]);
                    Assert.False((bool)s["active"]);
                    // Stop and SetGains both answer Not-started, so a failed start leaves no
                    // half-open capture.
                    AssertError(Req(c, "StopSystemAudioCapture", new { }), "Not-started");
                    AssertError(Req(c, "SetSystemAudioGains", new { micGain = 2 }), "Not-started");
                }
                byte[] wav = File.ReadAllBytes(Path.Combine(program.StorageDir, "cap.wav"));
                // Only the 44-byte header; RIFF size 36 means zero data bytes.
                Assert.Equal(44, wav.Length);
                Assert.Equal(36, BitConverter.ToInt32(wav, 4));
                byte[] opus = File.ReadAllBytes(Path.Combine(program.StorageDir, "cap.opus"));
                Assert.Equal("OpusHead", Encoding.ASCII.GetString(OggPackets(opus)[0].Data, 0, 8));
                Assert.Empty(File.ReadAllBytes(Path.Combine(program.StorageDir, "cap.pcm")));
                Assert.DoesNotContain("cap.", OpenFiles(program));
                // The kept file is not replaced without overwrite.
                AssertError(Req(c, "StartSystemAudioCapture", new { destination = "file", file = "cap.opus", fileFormat = "opus" }), "IO", "already exists");
            }
        }

        [Fact]
        public void CaptureStartParametersAreValidated()
        {
            using (var program = new ProgramInstance().Start())
            using (var c = program.Connect())
            {
                // Every case must be refused before anything is written, which the empty storage
                // folder checks below.
                var cases = new (object Start, string Code, string Message)[]
                {
                    (new { sampleRate = 4000 }, "Bad-request", "sampleRate out of range (8000..192000)"),
                    (new { channels = 3 }, "Bad-request", "channels must be 1 or 2"),
                    (new { format = "u8" }, "Bad-request", "format must be"),
                    (new { destination = "disk" }, "Bad-request", "destination must be"),
                    (new { format = "opus", destination = "file", file = "a.ogg" }, "Bad-request", "only valid for destination='stream'"),
                    (new { format = "opus", sampleRate = 44100 }, "Bad-request", "format='opus' requires sampleRate 8000, 12000, 16000, 24000, 48000"),
                    (new { destination = "file", file = 5 }, "Bad-request", "requires a 'file' string field"),
                    (new { destination = "file", file = "a", fileFormat = "flac" }, "Bad-request", "fileFormat must be"),
                    (new { destination = "file", file = "a", format = "f32le" }, "Bad-request", "fileFormat 'wav' requires format='s16le'"),
                    (new { destination = "file", file = "a", fileFormat = "ogg", format = "f32le" }, "Bad-request", "fileFormat 'ogg' requires"),
                    (new { destination = "file", file = "a", fileFormat = "opus", sampleRate = 44100 }, "Bad-request", "fileFormat 'opus' requires sampleRate"),
                    (new { destination = "file", file = "a", fileFormat = "opus", format = "f32le" }, "Bad-request", "fileFormat 'opus' requires format='s16le'"),
                    (new { destination = "file", file = "../a.wav" }, "Unsafe", "outside the sandbox"),
                };
                foreach (var t in cases)
                    AssertError(Req(c, "StartSystemAudioCapture", t.Start), t.Code, t.Message);
                Assert.Empty(Directory.GetFiles(program.StorageDir));
            }
        }

        [Fact]
        public void FileWriterFollowsFileFormat()
        {
            // Reaches private members by name, so renaming StartParams, its fields or
            // CreateFileWriter breaks this test.
            Type paramsType = typeof(HIDServerCommands).GetNestedType("StartParams", BindingFlags.NonPublic);
            MethodInfo create = typeof(HIDServerCommands).GetMethod("CreateFileWriter", BindingFlags.NonPublic | BindingFlags.Static);
            var expected = new Dictionary<string, string> { { "wav", "S16LE_WaveWriter" }, { "ogg", "OggWriter" }, { "opus", "OpusOggWriter" }, { "pcm", null } };
            foreach (var e in expected)
            {
                object p = Activator.CreateInstance(paramsType);
                paramsType.GetField("FileFormat").SetValue(p, e.Key);
                paramsType.GetField("SampleRate").SetValue(p, 16000);
                paramsType.GetField("Channels").SetValue(p, 2);
                object writer = create.Invoke(null, new[] { p, new MemoryStream() });
                // "pcm" gets no writer; writer?. turns that into a null name to compare.
                Assert.Equal(e.Value, writer?.GetType().Name);
            }
        }

        [Fact]
        public void WavHeaderSizesMatchTheData()
        {
            // Runs with the exact data size (1000) and with 0 as the estimate. The header must
            // come out the same, so Finish writes the real sizes.
            foreach (uint estimate in new uint[] { 1000, 0 })
            {
                var ms = new MemoryStream();
                var w = new S16LE_WaveWriter(ms, 16000, 2, estimate);
                // Only 600 of the 700 bytes are written, so sizes must follow the count argument,
                // not the array length.
                w.Write(new byte[700], 0, 600);
                w.Write(new byte[400], 0, 400);
                w.Finish();
                byte[] b = ms.ToArray();
                Assert.Equal(1044, b.Length);
                Assert.Equal(1036, BitConverter.ToInt32(b, 4));
                // Byte rate at offset 28: 16000 Hz * 2 channels * 2 bytes = 64000. Block align at
                // offset 32 is 4.
                Assert.Equal(64000, BitConverter.ToInt32(b, 28));
                Assert.Equal(4, BitConverter.ToInt16(b, 32));
                Assert.Equal(1000, BitConverter.ToInt32(b, 40));
            }
        }

        [Fact]
        public void OpusRates()
        {
            foreach (int rate in new[] { 8000, 12000, 16000, 24000, 48000 })
                Assert.True(OpusOggWriter.IsSupportedRate(rate));
            foreach (int rate in new[] { 11025, 22050, 32000, 44100, 96000 })
                Assert.False(OpusOggWriter.IsSupportedRate(rate));
            Assert.Throws<ArgumentOutOfRangeException>(() => new OpusOggWriter(new MemoryStream(), 44100, 1, 64000));
        }

        [Fact]
        public void OpusOggWriterRoundTrip()
        {
            // One second at each rate: the end granule covers every sample and the pre-skip.
            foreach (int rate in new[] { 16000, 48000 })
            {
                var ms = new MemoryStream();
                var w = new OpusOggWriter(ms, rate, 2, 64000);
                byte[] pcm = Sine(rate, 2);
                // 1000-byte pieces are 250 stereo frames, not a multiple of a 20 ms Opus frame, so
                // the writer must carry partial frames across Write calls.
                for (int i = 0; i < pcm.Length; i += 1000)
                    w.Write(pcm, i, Math.Min(1000, pcm.Length - i));
                w.Finish();

                var packets = OggPackets(ms.ToArray());
                byte[] head = packets[0].Data;
                Assert.Equal("OpusHead", Encoding.ASCII.GetString(head, 0, 8));
                // OpusHead layout: channel count at byte 9, pre-skip as UInt16 at 10, input sample
                // rate at 12.
                Assert.Equal(2, head[9]);
                int preSkip = BitConverter.ToUInt16(head, 10);
                Assert.Equal(rate, BitConverter.ToInt32(head, 12));
                // Page flag 2 marks the beginning of the stream.
                Assert.Equal(2, packets[0].Flags & 2);
                Assert.Equal("OpusTags", Encoding.ASCII.GetString(packets[1].Data, 0, 8));
                Assert.Equal(0, packets[1].Granule);

                // The decoder runs at 48 kHz whatever the input rate, because Opus granule
                // positions count 48 kHz samples. 5760 (120 ms) is the largest frame it may
                // return.
                IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(48000, 2, null);
                var outPcm = new short[5760 * 2];
                long decoded = 0;
                double energy = 0;
                for (int k = 2; k < packets.Count; k++)
                {
                    var p = packets[k];
                    int n = decoder.Decode(p.Data, outPcm, 5760, false);
                    // Every packet is one 20 ms frame: 960 samples at 48 kHz.
                    Assert.Equal(960, n);
                    decoded += n;
                    for (int i = 0; i < n * 2; i++) energy += Math.Abs(outPcm[i]);
                    // A page's granule must equal the samples decoded through its last packet. The
                    // last page is skipped because its granule is trimmed to the true end.
                    if (p.Granule >= 0 && k < packets.Count - 1)
                        Assert.Equal(decoded, p.Granule);
                }
                // One second is 50 packets of 960 samples. The pre-skip pushes the audio into a
                // 51st, padded packet: 48960 decoded samples.
                Assert.Equal(51 * 960, decoded);
                Assert.Equal(4, packets.Last().Flags & 4);
                // The end granule minus the pre-skip is exactly the 48000 samples written, cutting
                // off the padding.
                Assert.Equal(48000, packets.Last().Granule - preSkip);
                // A mean absolute level above 1000 (the tone's amplitude is 10000) shows real
                // audio, not silence.
                Assert.True(energy / decoded > 1000);
            }
        }

        // Splits an Ogg stream into packets; Granule is the page's granule position for the packet
        // that completes last on its page, -1 for the others.
        static List<(byte[] Data, long Granule, int Flags)> OggPackets(byte[] ogg)
        {
            var list = new List<(byte[], long, int)>();
            var cur = new MemoryStream();
            for (int p = 0; p < ogg.Length;)
            {
                // An Ogg page header is 27 bytes: the flags at 5, the Int64 granule at 6 and the
                // segment count at 26. The lacing values follow.
                Assert.Equal("OggS", Encoding.ASCII.GetString(ogg, p, 4));
                int segs = ogg[p + 26], body = p + 27 + segs, lastDone = -1;
                for (int i = 0; i < segs; i++)
                {
                    int len = ogg[p + 27 + i];
                    cur.Write(ogg, body, len);
                    body += len;
                    // A lacing value of 255 means the packet goes on in the next segment, possibly
                    // on the next page. cur is kept across pages for that reason.
                    if (len < 255)
                    {
                        list.Add((cur.ToArray(), -1, ogg[p + 5]));
                        lastDone = list.Count - 1;
                        cur = new MemoryStream();
                    }
                }
                // Only the packet that ends last on a page carries the page's granule.
                if (lastDone >= 0) list[lastDone] = (list[lastDone].Item1, BitConverter.ToInt64(ogg, p + 6), ogg[p + 5]);
                p = body;
            }
            return list;
        }
    }
}
