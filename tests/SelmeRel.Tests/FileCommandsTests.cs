using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelmeRel.Tests
{
    /// <summary>
    /// All tests in the class share one storage folder, so each test uses its own file names.
    /// </summary>
    public sealed class FileCommandsFixture : IDisposable
    {
        public ProgramInstance Program { get; } = new ProgramInstance().Start();
        public void Dispose() => Program.Dispose();
    }

    /// <summary>The file commands on /hid, against one running program.</summary>
    public class FileCommandsTests : IClassFixture<FileCommandsFixture>
    {
        readonly ProgramInstance program;
        public FileCommandsTests(FileCommandsFixture f) { program = f.Program; }

        static JObject Ok(HidClient c, string json, string status)
        {
            JObject r = c.Request(json);
            Assert.True(status == (string)r["status"], r.ToString());
            return r;
        }

        /// <summary>
        /// Sends raw bytes to the open file or layer; the program answers with the number of bytes
        /// taken.
        /// </summary>
        static void Write(HidClient c, string data)
        {
            c.Socket.Send(Encoding.ASCII.GetBytes(data));
            JObject r = c.Next(x => x["byteCount"] != null);
            Assert.Equal(data.Length, (int)r["byteCount"]);
        }

        static void Layer(HidClient c, int offset, string mode, string data, bool finalize = true)
        {
            Ok(c, "{command:'InitializeDataLayer',offset:" + offset + ",recordingMode:'" + mode + "'}", "success");
            Write(c, data);
            if (finalize) Ok(c, "{command:'FinalizeDataLayer'}", "success");
        }

        /// <summary>Starts a read and asks for chunks until done; returns the chunks as text.</summary>
        static string[] Read(HidClient c, string start)
        {
            Ok(c, start, "ready");
            var chunks = new System.Collections.Generic.List<string>();
            while (true)
            {
                // Each request is answered with a status and one binary chunk. The last chunk
                // comes with "done".
                JObject r = c.Request("{command:'ReadingFromFile',status:'ready'}");
                Assert.True(c.Binaries.TryTake(out byte[] chunk, 10000), "no chunk");
                chunks.Add(Encoding.ASCII.GetString(chunk));
                if ((string)r["status"] == "done") return chunks.ToArray();
                Assert.Equal("ready", (string)r["status"]);
            }
        }

        [Fact]
        public void RecordsTwoSessionsOfLayersAndPlaysThemBack()
        {
            using (var c = program.Connect())
            {
                Ok(c, "{command:'StartWritingToFile',file:'rec.bin',mode:'w'}", "ready");
                Layer(c, 0, "insert", "ABCDEFGHIJ");
                Ok(c, "{command:'StopWritingToFile'}", "done");
                Ok(c, "{command:'StartWritingToFile',file:'rec.bin',mode:'a'}", "ready");
                Layer(c, 4, "insert", "xyz");
                Layer(c, 0, "overwrite", "12");
                Ok(c, "{command:'StopWritingToFile'}", "done");

                JObject r = Ok(c, "{command:'ExtractRecordingLayers',file:'rec.bin'}", "success");
                // Each layer header is 16 bytes. The first layer's header is at 0 and its data at
                // 16 (10 bytes). The second session appends: header at 26 = 16 + 10, data at 42.
                // The third: header at 45 = 42 + 3, data at 61.
                Assert.Equal("LAYR,0,0,10,16,insert|LAYR,26,4,3,42,insert|LAYR,45,0,2,61,overwrite",
                    string.Join("|", r["recordingLayers"].Select(l => string.Join(",", l["type"], l["headerStart"], l["offset"], l["size"], l["filePos"], l["recordingMode"]))));
                // Playback is "12" (61), "CD" (16 + 2), "xyz" (42), "EFGHIJ" (16 + 4): 13 bytes,
                // read below in chunks of 5.
                Assert.Equal("61+2 18+2 42+3 20+6", string.Join(" ", r["playbackLayers"].Select(l => l["offset"] + "+" + l["length"])));

                Assert.Equal(new[] { "12CDx", "yzEFG", "HIJ" }, Read(c, "{command:'StartReadingFromFile',file:'rec.bin',layers:'playback',chunkSize:5}"));
            }
        }

        [Fact]
        public void UnfinalizedLastLayerIsReportedAsTailAndRecovered()
        {
            string path = Path.Combine(program.StorageDir, "tail.bin");
            using (var c = program.Connect())
            {
                Ok(c, "{command:'StartWritingToFile',file:'tail.bin',mode:'w'}", "ready");
                Layer(c, 0, "insert", "hello");
                Layer(c, 5, "insert", "abc", finalize: false);
            }
            // The page went away mid-layer: the program closes the file with the layer tagged TAIL.
            ProgramInstance.WaitUntil(() => File.Exists(path) && new FileInfo(path).Length == 40, 10000, "the file to be closed");
            using (var c = program.Connect())
            {
                JObject r = null;
                // Retried because the program may still hold the file for a moment after the old
                // connection went away.
                ProgramInstance.WaitUntil(() => (string)(r = c.Request("{command:'ExtractRecordingLayers',file:'tail.bin',recoverFile:false}"))["status"] == "success", 10000, "the file to be free");
                Assert.Equal("LAYR:5 TAIL:3", string.Join(" ", r["recordingLayers"].Select(l => l["type"] + ":" + l["size"])));
                // recoverFile:false leaves the TAIL tag on disk.
                Assert.Equal("TAIL", Encoding.ASCII.GetString(File.ReadAllBytes(path), 21, 4));
                r = Ok(c, "{command:'ExtractRecordingLayers',file:'tail.bin',includeTail:false}", "success");
                Assert.Single(r["recordingLayers"]);

                r = Ok(c, "{command:'ExtractRecordingLayers',file:'tail.bin',recoverFile:true}", "success");
                // The reply reports the layer as it was found, TAIL, while the file is rewritten
                // to LAYR.
                Assert.Equal("TAIL", (string)r["recordingLayers"][1]["type"]);
                byte[] b = File.ReadAllBytes(path);
                Assert.Equal("LAYR", Encoding.ASCII.GetString(b, 21, 4));
                // The header's size field is at headerStart + 8: 21 + 8 = 29.
                Assert.Equal(3, BitConverter.ToInt32(b, 29));
                r = Ok(c, "{command:'ExtractRecordingLayers',file:'tail.bin'}", "success");
                Assert.Equal("LAYR:5 LAYR:3", string.Join(" ", r["recordingLayers"].Select(l => l["type"] + ":" + l["size"])));
                Assert.Equal(new[] { "helloabc" }, Read(c, "{command:'StartReadingFromFile',file:'tail.bin',layers:'playback'}"));

                // The dropped connection left nothing behind that blocks the next recording.
                Ok(c, "{command:'StartWritingToFile',file:'next.bin',mode:'w'}", "ready");
                Ok(c, "{command:'StopWritingToFile'}", "done");
            }
        }

        [Fact]
        public void StopWithLayerOpenFailedPlaybackReadAndRewriteLeaveNothingBehind()
        {
            using (var c = program.Connect())
            {
                // The layer left open at stop ends with its file; the next file takes its own layers.
                Ok(c, "{command:'StartWritingToFile',file:'open.bin',mode:'w'}", "ready");
                Layer(c, 0, "insert", "abc", finalize: false);
                // The stop is answered Inopportune, and a "done" follows once the file is closed.
                Assert.Equal("Inopportune", (string)c.Request("{command:'StopWritingToFile'}")["code"]);
                c.Next(x => (string)x["status"] == "done");
                Ok(c, "{command:'StartWritingToFile',file:'second.bin',mode:'w'}", "ready");
                Layer(c, 0, "insert", "ABCDEF");
                Ok(c, "{command:'StopWritingToFile'}", "done");
                Assert.Equal(new[] { "ABCDEF" }, Read(c, "{command:'StartReadingFromFile',file:'second.bin',layers:'playback'}"));
                Assert.Equal("TAIL", (string)Ok(c, "{command:'ExtractRecordingLayers',file:'open.bin',recoverFile:false}", "success")["recordingLayers"][0]["type"]);

                // A playback read of a file without layers closes the file again.
                Ok(c, "{command:'StartWritingToFile',file:'raw16.bin',mode:'w'}", "ready");
                Write(c, "0123456789ABCDEF");
                Ok(c, "{command:'StopWritingToFile'}", "done");
                // A file without layer headers cannot be played as layers.
                Assert.Equal("Corrupted", (string)c.Request("{command:'StartReadingFromFile',file:'raw16.bin',layers:'playback'}")["code"]);
                // A second connection can read, extract and reopen the file, which shows the
                // failed read left it closed.
                using (var other = program.Connect())
                {
                    Assert.Equal(new[] { "0123456789ABCDEF" }, Read(other, "{command:'StartReadingFromFile',file:'raw16.bin'}"));
                    Assert.Equal("Corrupted", (string)other.Request("{command:'ExtractRecordingLayers',file:'raw16.bin'}")["code"]);
                    Ok(other, "{command:'StartWritingToFile',file:'raw16.bin',mode:'a'}", "ready");
                    Ok(other, "{command:'StopWritingToFile'}", "done");
                }

                // Mode "w" writes a file anew: a 3-layer take over a 5-layer one keeps only its own.
                foreach (int layers in new[] { 5, 3 })
                {
                    Ok(c, "{command:'StartWritingToFile',file:'take.bin',mode:'w'}", "ready");
                    for (int i = 0; i < layers; i++) Layer(c, 0, "insert", "abcd");
                    Ok(c, "{command:'StopWritingToFile'}", "done");
                }
                Assert.Equal(3, Ok(c, "{command:'ExtractRecordingLayers',file:'take.bin'}", "success")["recordingLayers"].Count());
            }
        }

        [Fact]
        public void ReadsOffsetLengthInChunksAndGivenLayers()
        {
            using (var c = program.Connect())
            {
                Ok(c, "{command:'StartWritingToFile',file:'raw.bin',mode:'w'}", "ready");
                Write(c, "0123456789ABCDEF");
                Ok(c, "{command:'StopWritingToFile'}", "done");
                // Offset 3, length 10 gives "3456789ABC", split into chunks of 4.
                Assert.Equal(new[] { "3456", "789A", "BC" }, Read(c, "{command:'StartReadingFromFile',file:'raw.bin',offset:3,length:10,chunkSize:4}"));
                Assert.Equal(new[] { "01ABC" }, Read(c, "{command:'StartReadingFromFile',file:'raw.bin',layers:[{offset:0,length:2},{offset:10,length:3}]}"));
            }
        }

        [Fact]
        public void ListsGetsInfoAndDeletes()
        {
            string sub = Path.Combine(program.StorageDir, "sub");
            Directory.CreateDirectory(sub);
            File.WriteAllText(Path.Combine(sub, "inner.txt"), "x");
            using (var c = program.Connect())
            {
                Ok(c, "{command:'StartWritingToFile',file:'list.bin',mode:'w'}", "ready");
                Write(c, "12345");
                Ok(c, "{command:'StopWritingToFile'}", "done");
                DateTime modified = File.GetLastWriteTimeUtc(Path.Combine(program.StorageDir, "list.bin"));

                Assert.Contains("list.bin", Ok(c, "{command:'ListFiles'}", "done")["files"].Select(f => (string)f));
                JObject r = Ok(c, "{command:'ListFiles',info:['name','size','modifiedAt']}", "done");
                JToken e = r["files"].Single(f => (string)f["name"] == "list.bin");
                Assert.Equal(5, (int)e["size"]);
                Assert.Equal(modified, ((DateTime)e["modifiedAt"]).ToUniversalTime(), TimeSpan.FromSeconds(1));
                // An absolute path inside the storage folder is accepted, and only that folder's
                // own entries are listed.
                r = Ok(c, new JObject { ["command"] = "ListFiles", ["path"] = sub }.ToString(), "done");
                Assert.Equal(new[] { "inner.txt" }, r["files"].Select(f => (string)f));

                r = Ok(c, "{command:'GetFileInfo',file:'list.bin'}", "done");
                Assert.Equal(5, (int)r["size"]);
                Assert.Equal(modified, ((DateTime)r["modifiedAt"]).ToUniversalTime(), TimeSpan.FromSeconds(1));

                Ok(c, "{command:'DeleteFile',file:'list.bin'}", "done");
                Assert.False(File.Exists(Path.Combine(program.StorageDir, "list.bin")));
                Assert.Equal("Failed", (string)c.Request("{command:'GetFileInfo',file:'list.bin'}")["code"]);
                Assert.DoesNotContain("list.bin", Ok(c, "{command:'ListFiles'}", "done")["files"].Select(f => (string)f));
            }
        }

        [Fact]
        public void NamesOutsideTheStorageFolderAndBadFieldsAreRefused()
        {
            // A folder outside storage whose file must survive every refused request.
            string home = Path.Combine(program.Root, "home");
            File.WriteAllText(Path.Combine(home, "x"), "keep");
            string[] commands = { "StartWritingToFile", "DeleteFile", "GetFileInfo", "ExtractRecordingLayers", "StartReadingFromFile" };
            using (var c = program.Connect())
            {
                foreach (string cmd in commands)
                {
                    // "storage2" shares the storage folder's name as a prefix, so the check must
                    // compare whole folder names.
                    foreach (string name in new[] { @"..\..\x", @"C:\Windows\x", @"..\storage2\x" })
                    {
                        // mode is sent so that StartWritingToFile gets as far as the path check.
                        JObject r = c.Request(new JObject { ["command"] = cmd, ["file"] = name, ["mode"] = "w" });
                        Assert.True("Unsafe" == (string)r["code"], cmd + " " + name + " " + r);
                    }
                    Assert.Equal("Bad-request", (string)c.Request("{command:'" + cmd + "',mode:'w'}")["code"]);
                    Assert.Equal("Bad-request", (string)c.Request("{command:'" + cmd + "',file:5,mode:'w'}")["code"]);
                }
                // "..\storage\none" resolves back inside the storage folder, so it passes the
                // check and fails only because the file is missing.
                Assert.Equal("Failed", (string)c.Request(@"{command:'GetFileInfo',file:'..\\storage\\none'}")["code"]);
                Assert.Equal("Denied", (string)c.Request("{command:'ListFiles',path:'..'}")["code"]);
                Assert.Equal("Bad-request", (string)c.Request("{command:'ListFiles',path:5}")["code"]);
            }
            Assert.Equal("keep", File.ReadAllText(Path.Combine(home, "x")));
            Assert.Equal(new[] { "x" }, Directory.GetFiles(home).Select(Path.GetFileName));
        }
    }
}
