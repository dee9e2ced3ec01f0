using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelmeRel.Tests
{
    /// <summary>
    /// The built program started as a user would start it: a copy of its build folder with its own
    /// config.json, run by mono with its own profile folder (HOME).
    /// </summary>
    public sealed class ProgramInstance : IDisposable
    {
        /// <summary>
        /// Every instance listens on this one fixed port. That is why tests in the assembly don't
        /// run in parallel and why Stop waits for the port to free.
        /// </summary>
        public const int Port = 8776;
        public string Root { get; }
        public string AppDir { get; }
        /// <summary>The profile folder that the program makes in its HOME (its one folder there not hidden).</summary>
        public string ProfileDir => Directory.GetDirectories(Path.Combine(Root, "home")).SingleOrDefault(d => !Path.GetFileName(d).StartsWith("."));
        public string StorageDir => Path.Combine(ProfileDir, "storage");
        public Process Process { get; private set; }

        public static string BuildDir
        {
            get
            {
                // The test assembly runs from bin/<config>/net48. Its parent folder names the
                // build configuration, and five levels up is the folder that holds src.
                string testDir = Path.GetDirectoryName(new Uri(typeof(ProgramInstance).Assembly.CodeBase).LocalPath);
                string config = new DirectoryInfo(testDir).Parent.Name;
                return Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", "..", "src", "SelmeRel", "bin", config, "net48"));
            }
        }

        public ProgramInstance(JObject config = null, string root = null)
        {
            Root = root ?? Path.Combine(Path.GetTempPath(), "selmerel-test-" + Guid.NewGuid().ToString("N"));
            AppDir = Path.Combine(Root, "app");
            // If the given root already has an app folder, its files are kept, so a second
            // instance can reuse an earlier app and home.
            if (!Directory.Exists(AppDir))
            {
                Directory.CreateDirectory(AppDir);
                foreach (string f in Directory.GetFiles(BuildDir))
                    File.Copy(f, Path.Combine(AppDir, Path.GetFileName(f)));
            }
            Directory.CreateDirectory(Path.Combine(Root, "home"));
            // Without config, any config.json copied from the build folder stays in place.
            if (config != null)
                File.WriteAllText(Path.Combine(AppDir, "config.json"), config.ToString());
        }

        /// <summary>Starts the program; with waitForPort, returns once 127.0.0.1:8776 accepts connections.</summary>
        public ProgramInstance Start(bool waitForPort = true)
        {
            var psi = new ProcessStartInfo("mono", "SelmeRel.exe")
            {
                WorkingDirectory = AppDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // A HOME of its own puts the program's profile under Root, where ProfileDir and Log
            // look for it.
            psi.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            // MONO_IOMAP=all makes mono ignore case and separator differences in file paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = Process.Start(psi);
            // Redirected output must be drained. The empty handlers and the Begin...ReadLine calls
            // keep the pipes from filling and blocking the program.
            Process.OutputDataReceived += (s, e) => { };
            Process.ErrorDataReceived += (s, e) => { };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            if (waitForPort)
                WaitUntil(() => PortOpen(), 60000, "the program to listen on " + Port);
            return this;
        }

        public static bool PortOpen()
        {
            // Only a SocketException counts as a closed port; any other exception reaches the
            // caller.
            try
            {
                using (var c = new TcpClient())
                {
                    c.Connect("127.0.0.1", Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public string Log()
        {
            // ProfileDir is null until the program makes its profile. It throws if HOME holds more
            // than one unhidden folder.
            string dir = ProfileDir == null ? null : Path.Combine(ProfileDir, "Debug");
            if (dir == null || !Directory.Exists(dir))
                return "";
            return string.Join("\n", Directory.GetFiles(dir, "*.log").Select(f =>
            {
                // The running program still holds its logs open, so they are opened with write and
                // delete sharing. All *.log texts are joined, so log counts span every file.
                using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return new StreamReader(s).ReadToEnd();
            }));
        }

        public HidClient Connect(string origin = "http://localhost", string path = "/hid")
        {
            return new HidClient("ws://127.0.0.1:" + Port + path, origin);
        }

        public void Stop()
        {
            if (Process != null && !Process.HasExited)
            {
                Process.Kill();
                // Waits at most 10 s for the exit; the port check below runs either way.
                Process.WaitForExit(10000);
            }
            // The next test binds the same port, so Stop returns only once nothing accepts on it.
            // This also runs when no process was started.
            WaitUntil(() => !PortOpen(), 10000, "the port to be released");
        }

        public void Dispose()
        {
            Stop();
            // Deleting is best effort; files still held just after the kill leave the folder
            // behind.
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs, string what)
        {
            var sw = Stopwatch.StartNew();
            // The condition is checked at least once, even with a zero timeout, and then every 100
            // ms.
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>A /hid client: sends JSON commands and collects the texts and binary frames that come back.</summary>
    public sealed class HidClient : IDisposable
    {
        /// <summary>
        /// Shared by all clients, so each Request gets a context from 1001 up that no other client
        /// in the process uses. Tests pick lower numbers for their own.
        /// </summary>
        static int nextContext = 1000;
        public WebSocket Socket { get; }
        public BlockingCollection<JObject> Texts { get; } = new BlockingCollection<JObject>();
        public BlockingCollection<byte[]> Binaries { get; } = new BlockingCollection<byte[]>();
        public CloseEventArgs Closed { get; private set; }

        public HidClient(string url, string origin)
        {
            Socket = new WebSocket(url) { Origin = origin };
            Socket.OnMessage += (s, e) =>
            {
                // Every text frame must parse as JSON; binary frames are kept as raw bytes.
                if (e.IsText)
                    Texts.Add(JObject.Parse(e.Data));
                else
                    Binaries.Add(e.RawData);
            };
            Socket.OnClose += (s, e) => Closed = e;
            // Connect is synchronous, so a refused handshake has already set Closed when the
            // constructor returns.
            Socket.Connect();
        }

        public bool IsOpen => Socket.ReadyState == WebSocketState.Open;

        /// <summary>Sends o with a fresh contextData and returns the first text reply that carries it.</summary>
        public JObject Request(JObject o, int timeoutMs = 10000)
        {
            int context = Interlocked.Increment(ref nextContext);
            o["contextData"] = context;
            Socket.Send(o.ToString());
            // Replies without this context are consumed and lost, not put back.
            return Next(r => (int?)r["contextData"] == context, timeoutMs);
        }

        public JObject Request(string json, int timeoutMs = 10000) => Request(JObject.Parse(json), timeoutMs);

        /// <summary>The next text message that matches, skipping others.</summary>
        public JObject Next(Func<JObject, bool> match, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // Time left is recomputed on each pass, so skipped messages don't extend the total
                // wait.
                int left = timeoutMs - (int)sw.ElapsedMilliseconds;
                if (left <= 0 || !Texts.TryTake(out JObject r, left))
                    throw new TimeoutException("No matching reply");
                if (match(r))
                    return r;
            }
        }

        public void Dispose()
        {
            if (Socket.ReadyState == WebSocketState.Open)
                Socket.Close();
        }
    }
}
