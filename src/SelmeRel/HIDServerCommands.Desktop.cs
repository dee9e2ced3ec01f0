using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace SelmeRel
{
    public partial class HIDServerCommands : WebSocketBehavior
    {
        /// <summary>
        /// A HID command from the remote-host session of a console session runs in that console
        /// session, where the devices are: it goes to that session's controller.
        /// </summary>
        protected bool RedirectHidCommands(JObject o, string command)
        {
            if (!isHidSessionCommand[command])
                return false;
            foreach (KeyValuePair<int, int> entry in SocketDesktopGateway.LocalToRemoteHostSessionMap)
            {
                if (entry.Value == clientSessionId)
                {
                    SocketDesktopGateway.Send(this, o, entry.Key);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends keystrokes (SendKeys syntax) to the foreground window, or first brings the window
        /// that best matches the optional title to the foreground.
        /// </summary>
        protected void SendKeys(JObject o)
        {
            JObject ret = new JObject();
            ret["command"] = "SendKeys";
            if (!o.ContainsKey("keys") || o["keys"].Type != JTokenType.String)
            {
                ret["status"] = "error";
                ret["message"] = o.ContainsKey("keys") ? "The keys must be a string" : "Missing keys field";
                Send(ret, o);
                return;
            }
            if (o.ContainsKey("title"))
            {
                string titleText = o["title"].ToString();
                IntPtr foundHWND = FuzzyWindowSearch(titleText);
                if (foundHWND == IntPtr.Zero)
                {
                    ret["status"] = "error";
                    ret["message"] = "Window not found with the given text";
                    ret["title"] = titleText;
                    Send(ret, o);
                    return;
                }
                // Windows lets a thread set the foreground window only while it shares input with
                // the thread that owns the current one.
                uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                uint currentThread = GetCurrentThreadId();
                AttachThreadInput(currentThread, foregroundThread, true);
                ShowWindow(foundHWND, ShowWindowCommands.Show);
                SetForegroundWindow(foundHWND);
                AttachThreadInput(currentThread, foregroundThread, false);
                ret["title"] = GetWindowText(foundHWND);
            }
            System.Windows.Forms.SendKeys.SendWait((string)o["keys"]);
            ret["status"] = "done";
            Send(ret, o);
        }

        /// <summary>The machine's drives; size, label and format only for ready drives.</summary>
        protected void ListStorageDevices(JObject o)
        {
            JArray devices = new JArray();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                JObject device = new JObject
                {
                    ["name"] = d.Name,
                    ["type"] = d.DriveType.ToString(),
                    ["ready"] = d.IsReady
                };
                if (d.IsReady)
                {
                    device["label"] = d.VolumeLabel;
                    device["format"] = d.DriveFormat;
                    device["total"] = d.TotalSize;
                    device["free"] = d.TotalFreeSpace;
                }
                devices.Add(device);
            }
            JObject ret = new JObject
            {
                ["command"] = "ListStorageDevices",
                ["status"] = "success",
                ["devices"] = devices
            };
            Send(ret, o);
        }
    }
}
