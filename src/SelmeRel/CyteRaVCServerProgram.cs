using System;
using System.Diagnostics;
using System.IO;
using SelmeRel;

namespace Tordadex
{
    /// <summary>
    /// Runs the virtual-channel helper CyteRaVCServer.exe from the installation folder when the
    /// configuration asks for it.
    /// </summary>
    public static class CyteRaVCServerProgram
    {
        /// <summary>
        /// Looked up in the installation folder; with no installation folder set, the path is
        /// relative to the current working directory.
        /// </summary>
        const string ExeName = "CyteRaVCServer.exe";
        static Process process;
        static readonly object processLock = new object();

        static string ExePath => Path.Combine(Program.InstallationDir ?? ".", ExeName);

        public static bool canStart()
        {
            // The null check comes first so the configs lookup never runs on a null collection;
            // the file check means a missing executable turns start into a no-op.
            return Program.configs != null && (bool)Program.configs["startVCServer"] && File.Exists(ExePath);
        }

        public static bool isAlive()
        {
            lock (processLock)
            {
                try
                {
                    // HasExited throws InvalidOperationException when no process is associated
                    // with the object; that case counts as not alive.
                    return process != null && !process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public static void start()
        {
            lock (processLock)
            {
                // isAlive takes processLock again; C# locks are reentrant on the same thread, so
                // this nested lock does not block.
                if (canStart() && !isAlive())
                {
                    try
                    {
                        process = Process.Start(new ProcessStartInfo(ExePath)
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WorkingDirectory = Program.InstallationDir
                        });
                        Trace.WriteLine("Started " + ExeName + " pid " + process.Id);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Failed to start " + ExeName + ": " + e.Message);
                    }
                }
            }
            // Called after the lock is released, so updating the menu never runs while processLock
            // is held, whether or not a process was started.
            Program.frm?.setVCMenuState();
        }

        public static void stop()
        {
            lock (processLock)
            {
                if (isAlive())
                {
                    try
                    {
                        process.Kill();
                        // Waits at most 5 seconds; a timeout does not throw, and the log line
                        // below is written either way.
                        process.WaitForExit(5000);
                        Trace.WriteLine("Stopped " + ExeName);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Failed to stop " + ExeName + ": " + e.Message);
                    }
                }
                // Cleared even when Kill failed, so the next start launches a fresh process
                // instead of reusing the old handle.
                process = null;
            }
        }

        public static void restart()
        {
            // Not atomic: another thread may call start between these two calls, and start's
            // isAlive check then keeps a second process from being launched.
            stop();
            start();
        }
    }
}
