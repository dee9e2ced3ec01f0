using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelmeRel.Tests
{
    public class UploadTests
    {
        /// <summary>An HTTP server on a free loopback port; it reads each body only while Gate is set.</summary>
        sealed class UploadServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            public int StatusCode = 201;
            public string ResponseText = "stored";
            public long Received;
            public HttpListenerRequest Last;
            public byte[] Body;

            public UploadServer()
            {
                // Binding port 0 lets the OS pick a free port; the probe is stopped so the
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        Last = ctx.Request;
                        // Received is reset for every request, so it counts only the body now
                        // being read.
                        Interlocked.Exchange(ref Received, 0);
                        var ms = new MemoryStream();
                        var buf = new byte[8192];
                        int r;
                        try
                        {
                            // Gate.Wait(-1) blocks with no timeout. While the gate is reset,
                            // nothing more is read and the client's upload stalls inside a chunk.
                            // If the request fails mid-read, the catch keeps the partial body so
                            // an aborted upload shows up as a short Body.
                            while (Gate.Wait(-1) && (r = ctx.Request.InputStream.Read(buf, 0, buf.Length)) > 0)
                            {
                                ms.Write(buf, 0, r);
                                Interlocked.Add(ref Received, r);
                            }
                            Body = ms.ToArray();
                            ctx.Response.StatusCode = StatusCode;
                            byte[] text = System.Text.Encoding.UTF8.GetBytes(ResponseText);
                            ctx.Response.OutputStream.Write(text, 0, text.Length);
                            ctx.Response.Close();
                        }
                        catch (Exception) { Body = ms.ToArray(); ctx.Response.Abort(); }
                    }
                }
                catch (Exception) { }
            }

            /// <summary>
            /// The gate is set first so a reader blocked on it is released; closing the listener
            /// then makes GetContext throw, which ends the serve thread.
            /// </summary>
            public void Dispose() { Gate.Set(); try { listener.Close(); } catch (Exception) { } }
        }

        static byte[] MakeFile(ProgramInstance p, string name, int size)
        {
            var data = new byte[size];
            // The generator is seeded with the size, so the same size always gives the same bytes.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(Path.Combine(p.StorageDir, name), data);
            return data;
        }

        /// <summary>
        /// "active" reports go to the connection that started the upload; other connections get
        /// "passive" ones.
        /// </summary>
        static JObject Report(HidClient c, string status, string mode = "active", int timeoutMs = 30000)
            => c.Next(r => (string)r["command"] == "UploadFile" && (string)r["status"] == status && (string)r["mode"] == mode, timeoutMs);

        // The worker's reports may come before or after the command's reply: all are taken in whatever
        // order they come, and replied runs once the reply is in. Returns the reports in their order.
        static JObject[] Control(HidClient c, string command, Action replied, params string[] reports)
        {
            c.Socket.Send("{\"command\":\"" + command + "\",\"file\":\"big.bin\"}");
            var seen = new List<JObject>();
            // Expected reports are matched strictly in the given order: only the next one in the
            // list is accepted. The loop ends only when the reply and every listed report have
            // arrived.
            for (bool reply = false; !reply || seen.Count < reports.Length;)
            {
                JObject r = c.Next(m => (string)m["command"] == command
                    || (seen.Count < reports.Length && (string)m["status"] == reports[seen.Count] && (string)m["mode"] == "active"), 30000);
                if ((string)r["command"] != command)
                    seen.Add(r);
                else
                {
                    Assert.Equal("success", (string)r["status"]);
                    reply = true;
                    // This runs straight after the reply. Passing Gate.Set here releases the
                    // stalled chunk only once the pause is acknowledged, so the worker pauses
                    // after that chunk.
                    replied?.Invoke();
                }
            }
            return seen.ToArray();
        }

        // A running worker first replays its last report under the request's contextData.
        static JObject CheckStatus(HidClient c, string file)
        {
            c.Socket.Send("{\"command\":\"CheckUploadStatus\",\"file\":\"" + file + "\"}");
            // Any replayed report is skipped here; only the reply itself is returned.
            return c.Next(r => (string)r["command"] == "CheckUploadStatus");
        }

        [Fact]
        public void UploadSendsTheFileAndLeavesMarkers()
        {
            using (var server = new UploadServer())
            using (var program = new ProgramInstance().Start())
            using (var client = program.Connect())
            {
                byte[] data = MakeFile(program, "up.bin", 100000);
                string marker = Path.Combine(program.StorageDir, "up.bin.#");
                JObject r = client.Request(new JObject
                {
                    ["command"] = "UploadFile", ["file"] = "up.bin", ["uploadUrl"] = server.Url + "in/up.bin",
                    ["chunkSize"] = 40000, ["headers"] = new JObject { ["X-Token"] = "abc", ["Content-Type"] = "application/octet-stream" }
                });
                Assert.Equal("starting", (string)r["status"]);
                // 100000 bytes in 40000-byte chunks leave 60000, 20000 and then 0 bytes after each
                // chunk.
                var remaining = Enumerable.Range(0, 3).Select(n => (long)Report(client, "progress")["remainingBytes"]).ToArray();
                Assert.Equal(new[] { 60000L, 20000L, 0L }, remaining);
                Report(client, "uploaded");
                JObject done = Report(client, "done");
                Assert.Contains("Created", (string)done["message"]);
                Assert.Equal("PUT", server.Last.HttpMethod);
                Assert.Equal("/in/up.bin", server.Last.Url.AbsolutePath);
                Assert.Equal("abc", server.Last.Headers["X-Token"]);
                Assert.Equal("application/octet-stream", server.Last.ContentType);
                Assert.Equal(data, server.Body);
                Assert.True(File.Exists(marker + "STARTED") && File.Exists(marker + "FINISHED"));
                // The report file may appear after "done" and can be unreadable while it is being
                // written, so the read is retried on IOException.
                ProgramInstance.WaitUntil(() => { try { return File.ReadAllText(marker + "REPORT.txt").Contains("stored"); } catch (IOException) { return false; } }, 10000, "the report log");

                JObject status = null;
                // The worker can still count as active briefly after "done", so the status is
                // polled.
                ProgramInstance.WaitUntil(() => !(bool)(status = CheckStatus(client, "up.bin"))["hasActiveWorker"], 10000, "the worker to end");
                Assert.Equal(DateTimeKind.Utc, ((DateTime)status["finished"]).Kind);
                Assert.True(Math.Abs((DateTime.UtcNow - (DateTime)status["started"]).TotalMinutes) < 5);

                // The method is honoured.
                client.Request("{\"command\":\"UploadFile\",\"file\":\"up.bin\",\"method\":\"POST\",\"uploadUrl\":\"" + server.Url + "\"}");
                Report(client, "done");
                Assert.Equal("POST", server.Last.HttpMethod);

                r = client.Request("{\"command\":\"DeleteFile\",\"file\":\"up.bin\"}");
                Assert.Equal("done", (string)r["status"]);
                Assert.False(File.Exists(marker + "STARTED") || File.Exists(marker + "FINISHED"));
            }
        }

        [Fact]
        public void PauseResumeAbortAndPassiveReports()
        {
            using (var server = new UploadServer())
            using (var program = new ProgramInstance().Start())
            using (var client = program.Connect())
            using (var watcher = program.Connect())
            {
                // 32 MiB at 65536 bytes per chunk is 512 chunks, enough that the upload is still
                // running when the control commands arrive.
                const int size = 32 * 1048576;
                MakeFile(program, "big.bin", size);
                string req = "{\"command\":\"UploadFile\",\"file\":\"big.bin\",\"chunkSize\":65536,\"uploadUrl\":\"" + server.Url + "\"}";

                // The server holds the body back, so the upload is blocked in a chunk.
                server.Gate.Reset();
                Assert.Equal("starting", (string)client.Request(req)["status"]);
                Report(client, "progress");
                // A second UploadFile for a file whose worker is running is refused with the code
                // Inopportune.
                Assert.Equal("Inopportune", (string)client.Request(req)["code"]);
                long left = (long)Control(client, "PauseUpload", server.Gate.Set, "paused")[0]["remainingBytes"];
                Assert.True(left > 0);
                // Once paused, the server must have exactly the bytes not reported as remaining.
                // The sleep then checks that no more bytes arrive during the pause.
                ProgramInstance.WaitUntil(() => Interlocked.Read(ref server.Received) == size - left, 10000, "the sent chunks");
                Thread.Sleep(500);
                Assert.Equal(size - left, Interlocked.Read(ref server.Received));

                // A second connection sees the running upload and gets its reports.
                watcher.Socket.Send("{\"command\":\"CheckUploadStatus\",\"file\":\"big.bin\"}");
                // The status request makes the running worker replay its last report to the
                // watcher as a passive report, before the reply.
                Assert.Equal(left, (long)Report(watcher, "paused", "passive")["remainingBytes"]);
                JObject status = watcher.Next(r => (string)r["command"] == "CheckUploadStatus");
                Assert.True((bool)status["hasActiveWorker"]);
                Assert.NotNull(status["started"]);
                Assert.Null(status["finished"]);

                Control(client, "ResumeUpload", null, "resumed");
                // Each page's reports carry its own contextData: the watcher sent none.
                Assert.Null(Report(watcher, "resumed", "passive")["contextData"]);
                Report(client, "done");
                Report(watcher, "done", "passive");
                Assert.Equal(size, server.Body.Length);

                // Abort once the upload is blocked in a chunk: its progress reports have stopped.
                ProgramInstance.WaitUntil(() => !(bool)CheckStatus(client, "big.bin")["hasActiveWorker"], 10000, "the worker to end");
                server.Gate.Reset();
                Assert.Equal("starting", (string)client.Request(req)["status"]);
                Report(client, "progress");
                // Progress reports are drained until a second passes with none, which shows the
                // worker is stuck in the gated chunk.
                try { while (true) Report(client, "progress", timeoutMs: 1000); } catch (TimeoutException) { }
                Control(client, "AbortUpload", null, "aborted");
                // An aborted upload leaves the #INTERRUPTED marker.
                Assert.True(File.Exists(Path.Combine(program.StorageDir, "big.bin.#INTERRUPTED")));
                server.Gate.Set();
                // Releasing the gate lets the server finish reading the aborted request, which
                // ends shorter than the file.
                ProgramInstance.WaitUntil(() => server.Body.Length < size, 10000, "the aborted request to end");
                ProgramInstance.WaitUntil(() => !(bool)CheckStatus(client, "big.bin")["hasActiveWorker"], 10000, "the worker to end");

                // The file is cut short while the upload is paused: the upload ends with an error.
                server.Gate.Reset();
                Assert.Equal("starting", (string)client.Request(req)["status"]);
                Report(client, "progress");
                Control(client, "PauseUpload", server.Gate.Set, "paused");
                // The file is emptied while paused, so on resume the worker reports "resumed" and
                // then "error".
                File.WriteAllBytes(Path.Combine(program.StorageDir, "big.bin"), new byte[0]);
                Control(client, "ResumeUpload", null, "resumed", "error");
                ProgramInstance.WaitUntil(() => !(bool)CheckStatus(client, "big.bin")["hasActiveWorker"], 10000, "the worker to end");

                // With no worker left, every control command is rejected with the same message.
                foreach (string cmd in new[] { "PauseUpload", "ResumeUpload", "AbortUpload" })
                {
                    JObject r = client.Request("{\"command\":\"" + cmd + "\",\"file\":\"big.bin\"}");
                    Assert.Equal("error", (string)r["status"]);
                    Assert.Equal("The specified worker is not active", (string)r["message"]);
                }
            }
        }

        [Fact]
        public void UploadErrorsAreReported()
        {
            using (var server = new UploadServer { StatusCode = 500, ResponseText = "disk full on the far side" })
            using (var program = new ProgramInstance().Start())
            using (var client = program.Connect())
            {
                MakeFile(program, "e.bin", 1000);
                string start = "{\"command\":\"UploadFile\",\"file\":\"e.bin\",\"uploadUrl\":\"" + server.Url + "\"";
                client.Request(start + "}");
                JObject err = Report(client, "error");
                // On a failing status code, the error report carries the server's response body in
                // serverResponse.
                Assert.StartsWith("disk full", (string)err["serverResponse"]);
                Assert.True(File.Exists(Path.Combine(program.StorageDir, "e.bin.#INTERRUPTED")));
                ProgramInstance.WaitUntil(() => !(bool)CheckStatus(client, "e.bin")["hasActiveWorker"], 10000, "the worker to end");

                // Each request is rejected in its reply. 209715200 bytes is 200 MiB, above the
                // 100MB limit. The error message names Content-Length in lower case, and a path
                // that climbs out of storage is cancelled.
                var cases = new[]
                {
                    ("{\"command\":\"UploadFile\",\"file\":\"e.bin\",\"uploadUrl\":\"not a url\"}", "The upload URL could not be parsed."),
                    (start + ",\"headers\":[]}", "headers, if provided, must be an object."),
                    (start + ",\"headers\":{\"Host\":\"x\"}}", "The header Host is not supported."),
                    (start + ",\"headers\":{\"Content-Length\":\"5\"}}", "The header content-length cannot be set."),
                    (start + ",\"chunkSize\":0}", "Please select a chunk size greater than 0"),
                    (start + ",\"chunkSize\":209715200}", "Please select a chunk size smaller than 100MB"),
                    ("{\"command\":\"UploadFile\",\"file\":\"..\\\\..\\\\GUID\",\"uploadUrl\":\"" + server.Url + "\"}", "Operation Canceled."),
                };
                foreach (var (json, message) in cases)
                {
                    JObject r = client.Request(json);
                    Assert.Equal("error", (string)r["status"]);
                    Assert.Equal(message, (string)r["message"]);
                }
            }
        }
    }
}
