using System;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace SelmeRel
{
    public partial class HIDServerCommands : WebSocketBehavior
    {
        /// <summary>
        /// Creates the device control on a background thread, so start-up does not wait for it.
        /// Until it is ready, _SpMikeCtrl stays null.
        /// </summary>
        public static void BackgroundInitSpeechMikeControlClass()
        {
            // A background thread does not keep the process alive. If the constructor throws,
            // _SpMikeCtrl stays null for good, and every SpeechMike request is answered with
            // Inopportune.
            new Thread(() =>
            {
                try
                {
                    // Set only after the constructor returns; a throw leaves the field null.
                    _SpMikeCtrl = new PIA.SpMikeCtrl.SpeechMikeControlClass();
                    Trace.WriteLine("SpeechMike control ready");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("SpeechMike control failed to start: " + e.Message);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads the "device" index of a SpeechMike request into r. When the control is not
        /// ready, the field is missing or not an integer, or no device has that index, the
        /// request is answered with an error and -1 comes back.
        /// </summary>
        private int GetSpMikeDevice(JObject o, JObject r)
        {
            if (SpMikeNotReady(o, r))
                return -1;
            // A missing field and a JSON null both fail the type test. The range check below reads
            // the value as long, so an integer beyond int range is refused before it is cast to
            // int.
            if (o["device"] == null || o["device"].Type != JTokenType.Integer)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Field 'device' must be an integer, the index of the device";
            }
            else if ((long)o["device"] < 0 || (long)o["device"] >= _SpMikeCtrl.GetNumDevices())
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "No SpeechMike device with index " + o["device"] + ", there are " + _SpMikeCtrl.GetNumDevices();
            }
            else
            {
                // The index is echoed into the reply, which the caller goes on filling.
                r["device"] = (int)o["device"];
                return (int)o["device"];
            }
            // Both error branches share this reply.
            Send(r, o);
            return -1;
        }

        /// <summary>Until the background control is ready, the request is answered with an error.</summary>
        private bool SpMikeNotReady(JObject o, JObject r)
        {
            if (_SpMikeCtrl != null)
                return false;
            r["status"] = "error";
            r["code"] = "Inopportune";
            r["message"] = "The SpeechMike control is not ready yet";
            Send(r, o);
            return true;
        }

        protected void GetNumSpMikeDevices(JObject o)
        {
            JObject r = new JObject { ["command"] = "GetNumSpMikeDevices" };
            if (SpMikeNotReady(o, r))
                return;
            r["status"] = "success";
            // Valid device indexes run from 0 to count - 1. A count of 0 means every device
            // request is refused.
            r["count"] = _SpMikeCtrl.GetNumDevices();
            Send(r, o);
        }

        protected void SetLEDStateForDevice(JObject o)
        {
            JObject r = new JObject { ["command"] = "SetLEDStateForDevice" };
            int device = GetSpMikeDevice(o, r);
            // A negative index means the error reply has already been sent.
            if (device < 0)
                return;
            if (o["state"] == null || o["state"].Type != JTokenType.Integer)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Field 'state' must be an integer, the LED state";
                Send(r, o);
                return;
            }
            _SpMikeCtrl.SetLEDState(device, (int)o["state"]);
            Trace.WriteLine("SpeechMike device " + device + " LED state set to " + o["state"]);
            r["status"] = "success";
            // The reply gives the state read back from the device after setting, not the requested
            // value.
            r["state"] = _SpMikeCtrl.GetLEDState(device);
            Send(r, o);
        }

        protected void ListDisplayStatesForDevice(JObject o)
        {
            JObject r = new JObject { ["command"] = "ListDisplayStatesForDevice" };
            int device = GetSpMikeDevice(o, r);
            if (device < 0)
                return;
            r["status"] = "success";
            r["states"] = new JArray(_SpMikeCtrl.GetDisplayStates(device));
            Send(r, o);
        }

        protected void SetDisplayStateForDevice(JObject o)
        {
            JObject r = new JObject { ["command"] = "SetDisplayStateForDevice" };
            int device = GetSpMikeDevice(o, r);
            if (device < 0)
                return;
            // The state must equal one of the device's listed display states exactly; the
            // comparison is case-sensitive.
            if (o["state"] == null || o["state"].Type != JTokenType.String
                || Array.IndexOf(_SpMikeCtrl.GetDisplayStates(device), (string)o["state"]) < 0)
            {
                r["status"] = "error";
                r["code"] = "Bad-request";
                r["message"] = "Field 'state' must be one of the display states: "
                    + string.Join(", ", _SpMikeCtrl.GetDisplayStates(device));
                Send(r, o);
                return;
            }
            _SpMikeCtrl.SetDisplayState(device, (string)o["state"]);
            Trace.WriteLine("SpeechMike device " + device + " display state set to " + o["state"]);
            r["status"] = "success";
            r["state"] = _SpMikeCtrl.GetDisplayState(device);
            Send(r, o);
        }
    }
}
