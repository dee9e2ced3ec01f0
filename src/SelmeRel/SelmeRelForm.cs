/*
 * Runs a tray-only form that hosts a local WebSocket server and ties HID raw input to the
 * websocket listeners that ask for it. startServerOnDemand tries to start the server itself; if
 * that fails, it connects a watchdog client to whatever already listens on port 8776, and when
 * that connection closes it tries the take-over again. ConnectToDevice and DisconnectFromDevice
 * keep a per-(usage page, usage) count in registrations, so Windows raw input registration happens
 * only for the first listener and is removed with the last. The message filter added in the
 * constructor receives the listeners. Menu handlers start and stop the servers, and exit or
 * restart first asks before aborting active uploads.
 */
using RawInput;
using Tordadex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SelmeRel {

    public partial class SelmeRelForm : Form
    {

        /// <summary>
        /// Replaced by each startServer call; callers test IsListening rather than null to decide
        /// whether a server is running.
        /// </summary>
        private WebSocketServer wssv;
        /// <summary>
        /// Released in the finalizer only when it is nonzero.
        /// </summary>
        private IntPtr usbNotifyHandle = IntPtr.Zero;
        /// <summary>
        /// Window handle used as the raw input target, so WM_INPUT messages reach this hidden form.
        /// </summary>
        private IntPtr gHandle = IntPtr.Zero;
        private RawInputMessageFilter msgFilter;
        /// <summary>
        /// Because this is false, RegisterForInput takes the INPUTSINK branch.
        /// </summary>
        private const bool captureOnlyInForeground = false;
        /// <summary>
        /// Key is (UsagePage, Usage) and value is the number of listeners sharing that
        /// registration; two devices with the same pair share one entry.
        /// </summary>
        private Dictionary<KeyValuePair<ushort, ushort>, int> registrations;
        /// <summary>
        /// Only a default; startServer overwrites it from the useLoopbackIP setting.
        /// </summary>
        private string hostport = "ws://127.0.0.1:8776";

        /// <summary>
        /// Watchdog connection to a server owned by another process, used when this form cannot
        /// bind the port itself.
        /// </summary>
        private WebSocket wsClient;
        /// <summary>
        /// Incremented each time building or connecting the watchdog client throws.
        /// </summary>
        private int failedAttempts = 0;

        private readonly SocketDesktopController _sessionControllerClientHandler;

        public SelmeRelForm()
        {
            InitializeComponent();

            // The tray icon comes from the executable file itself, and the tooltip is the product
            // name plus a three-part version, such as "Name-1.2.3".
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            notifyIcon.Text = Application.ProductName + "-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            this.Icon = notifyIcon.Icon;

            // Reading Handle forces the window handle to be created, so gHandle is valid before
            // any raw input registration uses it.
            gHandle = this.Handle;

            msgFilter = new RawInputMessageFilter();
            registrations = new Dictionary<KeyValuePair<ushort, ushort>, int>();
            // The filter sees messages on this thread before they are dispatched; the finalizer
            // removes it.
            Application.AddMessageFilter(msgFilter);

            _sessionControllerClientHandler = new SocketDesktopController();
}

        /* Attempt to make device controller to be always running bg process. 
         * If it is not running start it. */
        public void startServerOnDemand()
        {
            // A running server makes repeated calls do nothing.
            if( wssv!=null && wssv.IsListening )
                return;
                   
            try
            {
                // A failure here, such as the port already being bound, is only logged so the
                // watchdog path below can run.
                startServer();
            } catch (Exception ex)
            {
                Trace.WriteLine("startServerOnDemand: Failed to start server - " + ex.Message);
            }

            // Reached after a failed start as well, with wssv still null if startServer threw before
            // assigning it.
            if (wssv != null && wssv.IsListening)
                return;

            /* If we are not able to start locally, then developer mode */

            try
            {
                // The watchdog always targets the loopback /hid path, whatever hostport is set to.
                string url = "ws://127.0.0.1:8776/hid";
                wsClient = new WebSocket(url);
                wsClient.Origin = "https://127.0.0.1/";
                // When the other server drops this connection, the port may be free again, so the
                // form tries to start its own server.
                wsClient.OnClose += (sender, e) =>
                {
                    Trace.WriteLine("startServerOnDemand: WatchDog Client closed");
                    // The one-second pause spaces out successive take-over attempts.
                    System.Threading.Thread.Sleep(1000);
                    // Each failed take-over builds a new watchdog client with its own OnClose
                    // handler, so this keeps retrying for as long as the other server holds the
                    // port. The retry runs on the form's thread, which owns the menu items.
                    BeginInvoke((Action)(() =>
                    {
                        startServerOnDemand();
                        // Restarts the virtual channel program whether or not the take-over
                        // succeeded.
                        CyteRaVCServerProgram.restart();
                    }));
                 };
                wsClient.OnOpen += (sender, e) =>
                {
                    Trace.WriteLine("startServerOnDemand: WatchDog Client OnOpen");                    
                };
                wsClient.OnError += (sender, e) =>
                {
                    Trace.WriteLine("startServerOnDemand: WatchDog Client OnError: " + e.Message);
                };
                wsClient.Connect();

                Trace.WriteLine(String.Format("Connected to {0}", wsClient.Url));
            } catch (Exception ex)
            {
                // Only exceptions thrown while building or connecting reach here.
                failedAttempts++;
                Trace.WriteLine("startServerOnDemand: Failed to start client - " + ex.Message);
            }
        }

        /// <summary>
        /// Stops any earlier server, builds a new one from the configuration, maps four service
        /// paths, starts it and updates the menus. A failing Start throws to the caller and leaves
        /// wssv holding an unstarted server.
        /// </summary>
        public void startServer()
        {
            // Stop and remove existing
            stopServer();

            if ((bool)Program.configs["useLoopbackIP"])
            {
                hostport = "ws://127.0.0.1:8776";
            } else
            {
                hostport = "ws://0.0.0.0:8776";
            }

            wssv = new WebSocketServer(hostport);

            WebSocketDiagnostics.AttachTraceLogger(wssv.Log, "websocket-sharp");

            // Each path is bound to a behavior type, and websocket-sharp creates a new instance of
            // that type for each session on the path.
            wssv.AddWebSocketService<HIDServerCommands>("/hid");
            wssv.AllowForwardedRequest = true;    // Let WebSocketServer to identify from X-Forwarded headers when SelmeRel is behind reverse proxy

            // Session controller related
            wssv.AddWebSocketService<SocketRemoteReceiver>("/remote");
            wssv.AddWebSocketService<CyteRaVCPluginRepeaterManager>("/repeater");

            wssv.AddWebSocketService<SocketDesktopGateway>("/desktop");

            Trace.WriteLine("Listenig for connections to " + wssv.Address.ToString() + ":" + wssv.Port.ToString());
            Trace.WriteLine("Providing the following services:");
            Trace.Indent();
            foreach (string service in wssv.WebSocketServices.Paths)
                Trace.WriteLine(service);
            Trace.Unindent();
            // If Start throws, the menu updates below are skipped, so the menu keeps the state
            // stopServer set.
            wssv.Start();

            Trace.WriteLine(" --- Server started ---");
            // Start is disabled while running and Stop enabled; stopServer reverses this.
            ServerStartToolStripMenuItem.Enabled = false;
            ServerStopToolStripMenuItem.Enabled = true;

            // Refreshed after every successful start so the Virtual Channel submenu matches the
            // program's current state.
            setVCMenuState();
        }

        /// <summary>
        /// Does not clear wssv; startServer replaces it. The menu items are reset even when no
        /// server existed, and an exception from Stop is only logged.
        /// </summary>
        public void stopServer()
        {

            if( wssv!=null )
            {
                if (wssv.IsListening)
                {
                    try
                    {
                        wssv.Stop();
                        Trace.WriteLine(" --- Server Stopped ---");
                    }
                    catch
                    {
                        Trace.Write("--- Failed to stop server ---");
                    }
                }
            }

            ServerStartToolStripMenuItem.Enabled = true;
            ServerStopToolStripMenuItem.Enabled = false;
        }

        /// <summary>
        /// Runs on the finalizer thread and releases the OS-level hooks held by the form.
        /// </summary>
        ~SelmeRelForm()
        {
            if (usbNotifyHandle != IntPtr.Zero)
            {
                Win32.UnregisterDeviceNotification(usbNotifyHandle);
            }

            if (msgFilter != null)
            {
                Application.RemoveMessageFilter(msgFilter);
            }
        }

        public void showInfo(string s)
        {
            notifyIcon.BalloonTipText = s;
            // The argument is a timeout in milliseconds.
            notifyIcon.ShowBalloonTip(3);

            Trace.WriteLine("showInfo: " + s);
        }

        /// <summary>
        /// The lock keeps the count check, the Windows registration and the listener list changing
        /// together, so concurrent connect and disconnect requests cannot interleave.
        /// </summary>
        public void ConnectToDevice(HIDServerCommands listener, IntPtr hDevice, Win32.DeviceInfoHID deviceInfo, ulong priority)
        {
            // If user double clicks a device link we would try to connect to the same device multiple times.
            // Need to ignore such requests.
            lock (this)
            {
                RegisterForInputOnDemand(deviceInfo);
                msgFilter.AddListener(listener, hDevice, deviceInfo, priority);
            }
        }

        public void DisconnectFromDevice(HIDServerCommands listener, IntPtr hDevice, Win32.DeviceInfoHID deviceInfo)
        {
            lock (this)
            {
                UnregisterForInputOnDemand(deviceInfo);
                msgFilter.RemoveListener(listener, hDevice, deviceInfo);
            }
        }

        /* A device might already be registered for input (eg. by another websocket connection),
         * so we need to first check if we need to actually register it for input.
         * */
        public void RegisterForInputOnDemand(Win32.DeviceInfoHID deviceInfo)
        {
            // Example: the first listener for pair (P,U) finds no entry, registers and stores 1; a
            // second listener only raises it to 2 without calling Windows.
            KeyValuePair<ushort, ushort> kv = new KeyValuePair<ushort, ushort>(deviceInfo.UsagePage, deviceInfo.Usage);

            if (registrations.ContainsKey(kv))
            {
                if (registrations[kv] == 0)
                {
                    // An entry left at zero means no live registration, so it is registered again
                    // before counting.
                    RegisterForInput(deviceInfo.Usage, deviceInfo.UsagePage);
                }
                registrations[kv]++;
                return;
            }
            else
            {
                // RegisterForInput throws before the entry is written, so a failed registration
                // leaves no count behind.
                RegisterForInput(deviceInfo.Usage, deviceInfo.UsagePage);
                registrations[kv] = 1;
            }
        }

        // Unregister device from raw input if no more listeners are left
        public void UnregisterForInputOnDemand(Win32.DeviceInfoHID deviceInfo)
        {
            // A pair with no entry is ignored, so an extra disconnect does nothing.
            KeyValuePair<ushort, ushort> kv = new KeyValuePair<ushort, ushort>(deviceInfo.UsagePage, deviceInfo.Usage);
            if (registrations.ContainsKey(kv))
            {
                // Unregistration required only if just one listener is left
                if (registrations[kv] == 1)
                {
                    // The entry is removed before the Windows call, so if UnregisterForInput
                    // throws the count is already gone.
                    registrations.Remove(kv);
                    UnregisterForInput(deviceInfo.Usage, deviceInfo.UsagePage);
                }
                else
                {
                    // Example: a count of 3 drops to 2 and the Windows registration stays.
                    registrations[kv]--;
                }

            }
        }

        /// <summary>
        /// Unregister raw input device capture
        /// </summary>
        public void UnregisterForInput(ushort usage, ushort usagePage)
        {
            Win32.RawInputDevice[] RID = new Win32.RawInputDevice[1];

            RID[0].UsagePage = (Win32.HidUsagePage)usagePage;
            RID[0].Usage = (Win32.HidUsage)usage;
            // Windows requires a null target window when REMOVE is set, otherwise the call fails.
            RID[0].Flags = Win32.RawInputDeviceFlags.REMOVE;
            RID[0].Target = IntPtr.Zero;


            // The size argument is the size of one structure, as the API expects, and the count is
            // the array length of 1.
            if (!Win32.RegisterRawInputDevices(RID,
                (uint)RID.Length, (uint)Marshal.SizeOf(RID[0])))
            {
                throw new Exception("Failed to register raw input device(s) lasterror = "+Win32.GetLastError().ToString());
            }
        }

        /// <summary>
        /// Register this device to dispatch raw input WM_INPUT messages
        /// </summary>
        public void RegisterForInput(ushort usage, ushort usagePage)
        {
            Win32.RawInputDevice[] RID = new Win32.RawInputDevice[1];

            RID[0].UsagePage = (Win32.HidUsagePage)usagePage;
            RID[0].Usage = (Win32.HidUsage)usage;
            if (captureOnlyInForeground)
            {
                RID[0].Flags = 0;
                RID[0].Target = IntPtr.Zero;
            }
            else
            {
                // INPUTSINK delivers input even when the window is not in the foreground and needs
                // a target window; DEVNOTIFY adds device arrival and removal messages.
                RID[0].Flags = Win32.RawInputDeviceFlags.INPUTSINK | Win32.RawInputDeviceFlags.DEVNOTIFY;
                RID[0].Target = gHandle;
            }

            if (!Win32.RegisterRawInputDevices(RID,
                (uint)RID.Length, (uint)Marshal.SizeOf(RID[0])))
            {
                throw new ApplicationException("Failed to register raw input device(s).");
            }
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// Returns true when there are no uploads or the user agrees to abort them, and false when
        /// the user answers No.
        /// </summary>
        private bool checkPendingThreads()
        {
            if (UploadWorker.ActiveUploads.Count != 0)
            {
                string pendingUploadsText;
                if (UploadWorker.ActiveUploads.Count == 1)
                {
                    pendingUploadsText = "There is a pending upload thread.";
                }
                else
                {
                    // Example: three uploads produce "There are 3 pending upload threads."
                    pendingUploadsText = "There are " + UploadWorker.ActiveUploads.Count.ToString() + " pending upload threads.";
                }

                if (MessageBox.Show(pendingUploadsText + "Closing SelmeRel will result abort the uploads in progress.\nAre you sure you want to abort all the uploads in progress.", "Pending uploads",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Stop) == DialogResult.Yes)
                {
                    foreach (UploadWorker uthread in UploadWorker.ActiveUploads.Values)
                    {
                        try
                        {
                            // Each abort's exception is swallowed so one failing worker does not
                            // stop the others from being aborted.
                            uthread.Abort();
                        }
                        catch { };
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (checkPendingThreads())
            {
                // The virtual channel program is stopped before the form closes.
                CyteRaVCServerProgram.stop();
                Close();
            }
        }

        private void SelmeRelForm_Load(object sender, EventArgs e)
        {
            // Together with the designer's minimized, not-in-taskbar settings, this leaves only
            // the tray icon visible.
            this.Hide();
        }

        private void restartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (checkPendingThreads())
            {
                CyteRaVCServerProgram.stop();
                // Application.Restart shuts the application down and launches a new instance.
                Application.Restart();
            }
        }

        private void externalConnectionsToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            try
            {
                startServer();
            } catch
            {
                Trace.WriteLine("Failed to start server from menu");
                MessageBox.Show("Failed to start WebSocketServer, there is possbly another instance of SelmeRel active");
            }
        }

        private void ServerStopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            stopServer();
        }

        /// <summary>
        /// A bind failure from startServer is reported to the user instead of propagating out of
        /// the click handler.
        /// </summary>
        private void ServerStartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                startServer();
            } catch
            {
                Trace.WriteLine("Failed to start server from menu");
                MessageBox.Show("Failed to start WebSocketServer, there is possbly another instance of SelmeRel active");
            }
        }

        private void enableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CyteRaVCServerProgram.start();
        }

        private void startVCServerMenu(object sender, EventArgs e)
        {
            CyteRaVCServerProgram.start();
        }

        /// <summary>
        /// Enables the Virtual Channel submenu only when the program can start, and enables Start
        /// or Stop depending on whether it is alive.
        /// </summary>
        public void setVCMenuState()
        {
            try
            {
                if (CyteRaVCServerProgram.canStart())
                {
                    virtualChannelToolStripMenuItem.Enabled = true;
                    if (CyteRaVCServerProgram.isAlive())
                    {
                        startVCServerMenuItem.Enabled = false;
                        stopVCServerMenuItem.Enabled = true;
                    }
                    else
                    {
                        startVCServerMenuItem.Enabled = true;
                        stopVCServerMenuItem.Enabled = false;
                    }
                }
                else
                {
                    virtualChannelToolStripMenuItem.Enabled = false;
                }
            }
            catch (Exception e)
            {
                // Errors are logged here so that startServer, which calls this after the server is
                // already running, does not throw.
                Trace.WriteLine("Invoke in setVCMenuState. Error: " + e.Message);
                Trace.WriteLine("Stack trace " + e.StackTrace);
            }
        }

        private void stopVCServerMenu(object sender, EventArgs e)
        {
            CyteRaVCServerProgram.stop();
        }

        private void notifyIconContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Hidden again every time the menu opens, so they appear only for that opening.
            OpenInstallationFolderToolStripMenuItem.Visible = false;
            openLogsFolderToolStripMenuItem.Visible = false;
            addVCPluginRegistryValuesToolStripMenuItem.Visible = false;

            // The comparison is exact, so Ctrl with Shift or Alt held does not reveal the extra
            // items.
            if (ModifierKeys == Keys.Control)
            {
                openLogsFolderToolStripMenuItem.Visible = true;
                OpenInstallationFolderToolStripMenuItem.Visible = true;
                // The registry item is offered only when the .reg file sits beside the executable.
                if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CyteRaVC-Plugin-registry-values.reg"))
                {
                    addVCPluginRegistryValuesToolStripMenuItem.Visible = true;
                }
            }
        }

        private void OpenInstallationFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Passing a directory to Process.Start opens that folder.
            Process.Start(Program.InstallationDir);
        }

        private void openLogsFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(Program.UserProfileDir);
        }

        private void addVCPluginRegistryValuesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CyteRaVC-Plugin-registry-values.reg"))
            {
                return;
            }

            // The file's existence is checked again at click time, since it may have been removed
            // after the menu opened. Process.Start can return null, hence the null check, and
            // WaitForExit blocks the form's thread until the started process ends.
            Process.Start(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CyteRaVC-Plugin-registry-values.reg")?.WaitForExit();
        }
    }
}
