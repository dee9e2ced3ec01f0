/*
 * Starts a single-instance Windows Forms application: the first process to create the named mutex
 * keeps running, while any later launch signals a named event and exits at once. After that check,
 * Main resolves the install and user-profile folders and then runs readConfigs, SetupDebugging and
 * dumpVersion in that order. It builds the main form, hooks session-switch events and starts the
 * socket and server components before entering the message loop. The static configs object filled
 * by readConfigs is shared state; SessionSwitchEventHandler reads its multiSession flag on every
 * lock, unlock or remote connect.
 */
using Access4u;
using Tordadex;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WebSocketSharp;

namespace SelmeRel
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays open for the whole process lifetime; its
        /// existence is what later launches detect.
        /// </summary>
        static private Mutex _applicationMutex = null;
        /// <summary>
        /// Later launches Set this event, and the first instance's background thread waits on it.
        /// </summary>
        static private EventWaitHandle _applicationInstancesWaitHandle = null;
        /// <summary>
        /// Both names must be identical in every copy of the program, because all processes use
        /// them to find the same kernel objects.
        /// </summary>
        const string UniqueEventName = @"{E0C952BF-DDFD-471A-BF59-5012D9F69025}";
        const string UniqueMutexName = @"{5E383E7E-A603-4FC7-A148-F0C3A795DC05}";
        /// <summary>
        /// Set while the already-running dialog is open, so repeated signals during that time don't
        /// stack up more dialogs.
        /// </summary>
        static private bool _messageShown = false;

        /// <summary>
        /// Created by readConfigs; every key it defaults is present afterwards, so the casts in
        /// SessionSwitchEventHandler find a value.
        /// </summary>
        public  static JObject configs;
        public  static SelmeRelForm frm;
        /// <summary>
        /// Text of the hidden read-only GUID file in the user-profile folder, created once and
        /// reused on every later start.
        /// </summary>
        public static string InstallationGUID
        {
            get;
            private set;
        }
        public static string InstallationDir
        {
            get;
            private set;
        }
        /// <summary>
        /// A fixed subfolder of the current user's profile, used for the GUID file and the Debug
        /// log folder.
        /// </summary>
        public static string UserProfileDir
        {
            get;
            private set;
        }

        /// <summary>
        /// Written as its name string into configs when config.json has no webSocketLogLevel entry.
        /// </summary>
        public const LogLevel DefaultWebSocketLogLevel = LogLevel.Warn;

        [STAThread]
        static void Main()
        {
            // AutoReset means each Set releases exactly one WaitOne and resets the event, so every
            // extra launch produces one loop pass; if the event already exists it is opened and
            // the initial state is ignored.
            _applicationInstancesWaitHandle = new EventWaitHandle(false, 
                EventResetMode.AutoReset, UniqueEventName);

            // instanceCountOne is true only when this call created the mutex, and in that case
            // initial ownership is granted; false means another process already holds it.
            _applicationMutex = new Mutex(true, UniqueMutexName, out bool instanceCountOne);

            if (instanceCountOne)
            {
                // Background thread, so this endless wait loop does not keep the process alive
                // after the form closes.
                new Thread(() =>
                {
                    while (_applicationInstancesWaitHandle.WaitOne())
                    {
                        if (!_messageShown)
                        {
                            _messageShown = true;
                            // The dialog runs on its own thread so the waiter can go back to
                            // WaitOne at once; DefaultDesktopOnly shows it without an owner
                            // window.
                            new Thread(() =>
                            {
                                MessageBox.Show(
                                    "T-Pro Device Controller is already running.",
                                    "T-Pro Device Controller",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information,
                                    MessageBoxDefaultButton.Button1,
                                    MessageBoxOptions.DefaultDesktopOnly);

                                _messageShown = false;
                            }).Start();
                        }
                    }
                })
                { IsBackground = true }.Start();
            }
            else
            {
                // Wakes the first instance so it can tell the user, then this process quits before
                // touching configs, logs or servers.
                _applicationInstancesWaitHandle.Set();
                return;
            }





            // Limits connections made through ServicePointManager to TLS 1.2 and 1.3.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                 SecurityProtocolType.Tls13;
            InstallationDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            UserProfileDir = Path.Combine(
                     Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "T-Pro Device Controller");
            // Must exist before readConfigs writes the GUID file and SetupDebugging creates the
            // Debug folder beneath it.
            Program.CreateDirectoryIfNotExists(UserProfileDir);
            // Runs before SetupDebugging, so its Trace lines never reach the log file.
            readConfigs();
            SetupDebugging();
            dumpVersion();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            frm = new SelmeRelForm();
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler
                (SessionSwitchEventHandler);

            
            HIDServerCommands.BackgroundInitSpeechMikeControlClass();

         
            frm.startServerOnDemand();

            // Create Websocket Client for remoteCmd support here
            SocketDesktopController.StartControllerClient();

            // Create Websocket Client for handle signal from cytera connect
            SocketRepeater sendSignalSocket = new SocketRepeater();
            // The connection is opened only when Setup reports success.
            if (sendSignalSocket.Setup())
            {
                sendSignalSocket.OpenConnection();
            }

            // The branch runs only when the library preload returns a non-zero handle, and
            // IsLicensed then picks which object is constructed.
            if (UnicornModule.PreloadUnicornAppLib() != IntPtr.Zero)
            {
                if (UnicornModule.IsLicensed())
                {
                    var unicornRepeater = new UnicornRepeater();
                }        
                else
                {
                    var unicornReceiver = new UnicornReceiver();
                }
            }

            // Can show a modal message and wait for regedit, so startup pauses here before the VC
            // server starts and the form appears.
            ManageRegistryValues();
            CyteRaVCServerProgram.start();
            // Blocks until the main form closes.
            Application.Run(frm);
       }

        public static void dumpVersion()
        {
            // readJSON returns null on a missing or invalid file, and then the whole update is
            // skipped.
            JObject versionObj = readJSON(InstallationDir + "\\" + "version.json");
            if (versionObj != null)
            {
                // Stored as product name, a hyphen and product version; for example, version 1.2.3
                // gives "<name>-1.2.3".
                versionObj["currentVersion"] = Application.ProductName + "-" + Application.ProductVersion;
                try
                {
                    // FileMode.Create truncates the old file. BinaryWriter.Write(char[]) writes
                    // the encoded characters with no length prefix, so the result is plain JSON
                    // text. Any failure, such as no write access to the install folder, is
                    // silently ignored.
                    var fs = File.Open(Program.InstallationDir + "\\" + "version.json", FileMode.Create, FileAccess.Write);
                    BinaryWriter writer = new BinaryWriter(fs);
                    writer.Write(versionObj.ToString().ToCharArray());
                    fs.Close();
                }
                catch
                {
                }
            }
        }

        private static void ManageRegistryValues()
        {
            try
            {
                // The .reg file is looked for next to the executable; without it nothing is
                // imported, even if values are missing.
                bool regFileExists = File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\CyteRaVC-Plugin-registry-values.reg");
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Terminal Server Client\Default\AddIns\CyteRaVC-Plugin");
                // An import happens when the key is absent or any of Name, ip, enabled or port is
                // missing.
                if ((key == null || key.GetValue("Name") == null || key.GetValue("ip") == null ||  key.GetValue("enabled") == null || key.GetValue("port") == null) && regFileExists)
                {
                    MessageBox.Show("Registry values for the Virtual Channel Plugin do not exist. Device Controller will add them now.", "Device Controller", MessageBoxButtons.OK);
                    var regFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\CyteRaVC-Plugin-registry-values.reg";
                    // /s imports without a regedit prompt; Process.Start can return null, hence
                    // the null-conditional wait.
                    var process = Process.Start("regedit.exe", $"/s \"{regFilePath}\"");
                    process?.WaitForExit();
                }
                key?.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Invoke in MangeRegistryValues. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Called by SystemEvents on every session change; the multiSession config flag decides
        /// whether the server follows lock and unlock.
        /// </summary>
        public static void SessionSwitchEventHandler(Object sender, SessionSwitchEventArgs args)
        {
            Trace.WriteLine(string.Format("Session Switch [{0:dd/MM/yyyy, HH:mm:ss}] {1}", DateTime.Now, args.Reason));
            switch (args.Reason)
            {
            // Invoke in:
                // Remote desktop is disconnected or the session is locked
            case SessionSwitchReason.RemoteDisconnect:
            case SessionSwitchReason.SessionLock:
                try
                {
                    // Audio captures are stopped on both disconnect and lock, whatever
                    // multiSession says.
                    HIDServerCommands.StopAllActiveSystemAudioCapturesAcrossAllServices();
                }
                catch
                {
                    // ignore errors while stopping audio captures during session switch
                }
                if ((bool)configs["multiSession"])
                {
                    Trace.WriteLine("Switching session stops server (multiSession is enabled)");
                    frm.stopServer();
                }
                else
                {
                    Trace.WriteLine("Session switch: active audio captures stopped, server left running (multiSession is disabled)");
                }
                break;

            // Invoke in:
                  //  Session is connected from a remote desktop
            case SessionSwitchReason.RemoteConnect:
                // On remote connect the VC server is restarted and the controller client is
                // closed, but the form's server restarts only in multi-session mode.
                CyteRaVCServerProgram.restart();
                SocketDesktopController.CloseControllerClient();
                if ((bool)configs["multiSession"])
                {
                    frm.startServerOnDemand();
                }
                break;

            // Invoke in:
                // User unlocks his desktop: SessionUnlock Event
            case SessionSwitchReason.SessionUnlock:
                // If multi-session is enabled,
                // start the server if it was stopped
                if ((bool)configs["multiSession"])
                {
                    frm.startServerOnDemand();
                }
                break;

            // Invoke in:
                // A UserID successfully logs on to a session 
                // user logs on locally
                case SessionSwitchReason.SessionLogon:
                    // Logon and logoff are only written to the trace by the line above the switch.
                    break;

            // This Event is occurs when a user logs off rDP session
                case SessionSwitchReason.SessionLogoff:
                    break;
                
                default:
                    break;
            }
        }

        /// <summary>
        /// Never throws: a read failure leaves jsonString null so parsing is skipped, and a parse
        /// failure (bad syntax, or a top-level array) leaves jobject null. Either way the caller
        /// gets null and one trace line.
        /// </summary>
        public static JObject readJSON(string fname)
        {
            JObject jobject = null;
            string jsonString = null;

            // read jsonString from file
            try
            {
                jsonString = File.ReadAllText(fname);
            }
            catch
            {
                Trace.WriteLine("Unable to read config file from " + fname);
            }

            // parse jsonString into JObject
            try
            {
                if (jsonString != null)
                    jobject = JObject.Parse(jsonString);
            }
            catch
            {
                Trace.WriteLine("Error while parsing " + fname);
            }
            return jobject;
        }

        #region Configuration
        public static void readConfigs()
        {
            // The GUID and config come from different places: the user profile and the install
            // folder.
            string guidfilepath = UserProfileDir + "\\" + "GUID";
            // create GUID if missing
            if (!File.Exists(guidfilepath))
            {
                Trace.WriteLine("GUID file is missing, create new guid");
                // WriteAllText adds no newline, so the read below returns exactly the GUID string.
                File.WriteAllText(guidfilepath, Guid.NewGuid().ToString());
                File.SetAttributes(guidfilepath, FileAttributes.ReadOnly);
                // SetAttributes replaces all attributes, so this second call is the one that
                // leaves the file both read-only and hidden.
                File.SetAttributes(guidfilepath, FileAttributes.ReadOnly | FileAttributes.Hidden);
            }
            InstallationGUID = File.ReadAllText(guidfilepath);

            // read additional information
            configs = readJSON(InstallationDir + "\\" + "config.json");

            // create new conifg object if missing
            if (configs == null)
                configs = new JObject();

            // Defaults are added only for absent keys: useLoopbackIP becomes true and the other
            // flags false; values present in the file are kept as they are.
            if (!configs.ContainsKey("useLoopbackIP"))
                configs["useLoopbackIP"] = true;

            if (!configs.ContainsKey("multiSession"))
                configs["multiSession"] = false;

            if (!configs.ContainsKey("startVCServer"))
                configs["startVCServer"] = false;

            if (!configs.ContainsKey("UseSessionIdForRedirection"))
                configs["UseSessionIdForRedirection"] = false;
            
            if (!configs.ContainsKey("AllowNullOrigin"))
                configs["AllowNullOrigin"] = false;

            // suppress or enable Websocket logging
            if (!configs.ContainsKey("webSocketLogLevel"))
                configs["webSocketLogLevel"] = DefaultWebSocketLogLevel.ToString();
        }
        #endregion

        #region Debugging
        public static string DateTimeToFileName(DateTime d)
        {
            // Fields are not zero-padded; for example, month 3, day 7 at 09:05:02.045 gives the
            // year followed by -3-7.9h5m2s.45. Because of this, names don't sort in time order as
            // text.
            return String.Format("{0}-{1}-{2}.{3}h{4}m{5}s.{6}",
                d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond);
        }

        private static void SetupDebugging()
        {
            String LogFile;

            String LogFolder = UserProfileDir + "\\Debug\\";
            
            Program.CreateDirectoryIfNotExists(LogFolder);
            
            LogFile = LogFolder + DateTimeToFileName(DateTime.Now) + ".log";


            // Hooked before the file listener exists; ExceptionTrap checks for that case.
            AppDomain.CurrentDomain.UnhandledException += ExceptionTrap;
            // Following line starts the debugging output
            Trace.AutoFlush = true;

            // One new log file per start, named from the start time.
            Trace.Listeners.Add(new TextWriterTraceListener(LogFile)
            { TraceOutputOptions = TraceOptions.DateTime });

            Trace.WriteLine("T-Pro Connect starting a server session ");
            Trace.WriteLine(" ++++ " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString());
          
            
            if (!Directory.Exists(LogFolder))
            {
                try
                {
                    Directory.CreateDirectory(LogFolder);
                }
                catch
                {
                    MessageBox.Show("Unable to create the debugging information directory");
                    return;
                }
            }

            // Delete old debug log files 
            DirectoryInfo debugDirInfo = new DirectoryInfo(LogFolder);
            foreach (FileInfo file in debugDirInfo.GetFiles())
            {
                FileInfo fileInfo = new FileInfo(file.FullName);
                // Age is measured from the last write time, and Duration makes it absolute, so a
                // file dated more than 28 days in the future is also removed; the log just created
                // is too new to qualify.
                if ((DateTime.Now - fileInfo.LastWriteTime).Duration() > TimeSpan.FromDays(28)) // if file is older than 28 days then delete
                {
                    try
                    {
                        System.IO.File.Delete(file.FullName);
                    }
                    catch { } // Just ignore any exception, as it doesn't matter much if the file was not deleted as it wasn't accessed for quite some time (28 days)
                }
            }


        }

        /// <summary>
        /// Saves the written metadata to a file.
        /// </summary>
        /// <param name="jsonFileName">Filename of the file to be saved to</param>
        internal static void SaveJSON(JObject metadata, String jsonFileName)
        {
            //Write transcription metadata file for the recording
            FileStream jsonfs = System.IO.File.Create(jsonFileName);

            // Closing the StreamWriter also closes jsonfs, and the later Close on the stream has
            // no further effect. Exceptions from Create or Write reach the caller.
            StreamWriter json = new StreamWriter(jsonfs);
            json.Write(metadata.ToString());
            json.Flush();
            json.Close();
            jsonfs.Close();
        }
        #endregion


        /// <summary>
        /// Returns null until Main has set the property.
        /// </summary>
        public static string getInstallationDir()
        {
            return InstallationDir;
        }

        public static string GetUserProfileDir()
        {
            return UserProfileDir;
        }
        
        public static void CreateDirectoryIfNotExists(string directoryPath)
        {
            if ( !Directory.Exists(directoryPath) )
            {
                // CreateDirectory also creates any missing parent folders; errors from bad paths
                // or permissions propagate.
                Directory.CreateDirectory(directoryPath);
            }
        }

        static void ExceptionTrap(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;

            // The message box appears only when Trace has no listeners at all; the Trace lines
            // below run in either case.
            if (Trace.Listeners.Count == 0)
            {
                MessageBox.Show(e.Message);
            };

            Trace.WriteLine("Unhandled exception caught : " + e.Message);
            Trace.WriteLine(e.StackTrace);
            Trace.WriteLine("        Runtime terminating: " + args.IsTerminating.ToString());
            // Flushes so the report reaches the log file before the runtime may terminate.
            Trace.Flush();
        }
    }


}
