using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelmeRel
{
    public class RawInputMessageFilter : IMessageFilter
    {
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(byte[] b1, byte[] b2, long count);
        /// <summary>
        /// memcmp runs only after the lengths match, so it never reads past either array.
        /// </summary>
        static bool ByteArrayCompare(byte[] b1, byte[] b2)
        {
            // Validate buffers are the same length.
            // This also ensures that the count does not exceed the length of either buffer.  
            return b1.Length == b2.Length && memcmp(b1, b2, b1.Length) == 0;
        }

        /// <summary>
        /// All three maps are keyed by the raw input device handle.
        /// </summary>
        public RawInputMessageFilter()
        {
            listeners = new Dictionary<IntPtr, List<KeyValuePair<ulong, HIDServerCommands>>>();
            savedHIDInfo = new Dictionary<IntPtr, RawInput.Win32.DeviceInfoHID>();
            hidState = new Dictionary<IntPtr, byte[]>();
        }

        private Dictionary<IntPtr, List<KeyValuePair<ulong, HIDServerCommands>>> listeners;
        private Dictionary<IntPtr, RawInput.Win32.DeviceInfoHID> savedHIDInfo;
        private Dictionary<IntPtr, byte[]> hidState;

        /** the hidState dictionary contains valid data on the last state of a hid device,
         *  if a new message has the same state, we dont want to flood listeners with
         *  repeated messages like we would if we relied on Raw Input notifications because
         *  the HID status would be rewritten too which would cause a new message.
         *  so i store the report and only act on new reports when the packet is different.
        **/
        public void AddListener(HIDServerCommands listener, IntPtr hDevice, RawInput.Win32.DeviceInfoHID deviceInfo, ulong priority)
        {
            Console.WriteLine("Listening to device " + hDevice.ToString());
            KeyValuePair<ulong, HIDServerCommands> p = new KeyValuePair<ulong, HIDServerCommands>(priority, listener);
            
            // save the device info
            savedHIDInfo[hDevice] = deviceInfo;

            // resize dictionary if needed
            if (!listeners.ContainsKey(hDevice))
            {
                listeners[hDevice] = new List<KeyValuePair<ulong, HIDServerCommands>>();
            }

            // ensure that the listener is in the list for the device.
            List<KeyValuePair<ulong, HIDServerCommands>> listenerList = listeners[hDevice];
            
            /**
             * insert the listener into the dictionary in the correct order
             * listeners are sorted by priority
             * the idea is that we will only pass events from the device to the highest priority listener.
             * i need to avoid another like, 'activate'/'deactivate' message path.
            **/
            for(int i = 0; i < listenerList.Count; i++)
            {
                // Ties go before existing entries, so among listeners with the same priority the
                // newest one is first and receives the input.
                if (listenerList[i].Key <= priority)
                {
                    listenerList.Insert(i, p);
                    return;
                }
            }
            //if we get here we are at the end of the list
            listenerList.Insert(listenerList.Count, p);
            return;
        }

        public void RemoveListener(HIDServerCommands listener, IntPtr hDevice, RawInput.Win32.DeviceInfoHID deviceInfo)
        {
            if (listeners.ContainsKey(hDevice))
            {
                // get list
                List<KeyValuePair<ulong, HIDServerCommands>> ls = listeners[hDevice];
                // reset state if the highest priority listener is the one being removed.
                if(ls.Count > 0 && ls[0].Value == listener)
                {
                    // force the state to be dropped and the notification to be resent to everyone without regard to if the data has changed.
                    hidState.Remove(hDevice);
                }
                // remove the listener (unordered)                
                for(int i = ls.Count; i > 0; i--)
                {
                    if (ls[i-1].Value == listener)
                        ls.RemoveAt(i-1);
                }
                // if there are no more listeners to this handle, remove its array.
                if (ls.Count == 0)
                {
                    // The listener list stays in the map even when empty; savedHIDInfo is the map
                    // that gates dispatch in PreFilterMessage.
                    if (savedHIDInfo.ContainsKey(hDevice))
                    {
                        savedHIDInfo.Remove(hDevice);
                    }
                }
            }
        }

        public bool PreFilterMessage(ref Message m)
        {
            // 0xFF is WM_INPUT. Returning false on every path leaves every message for normal
            // dispatch.
            if (m.Msg == 0xff) // WM_INPUT
            {
                byte[] b;
                int dwSize = 0;
                // First call with a null buffer only fills in dwSize with the size that is needed.
                RawInput.Win32.GetRawInputData(m.LParam, RawInput.Win32.DataCommand.RID_INPUT, IntPtr.Zero, ref dwSize, Marshal.SizeOf(typeof(RawInput.Win32.Rawinputheader)));
                int headerSize;
                IntPtr buffer = Marshal.AllocHGlobal(dwSize);                

                // A size mismatch means the data could not be read, so the message is passed on
                // untouched.
                if (dwSize != RawInput.Win32.GetRawInputData(m.LParam, RawInput.Win32.DataCommand.RID_INPUT, buffer, ref dwSize, Marshal.SizeOf(typeof(RawInput.Win32.Rawinputheader))))
                {
                    Marshal.FreeHGlobal(buffer);
                    return false;
                }
                RawInput.Win32.InputData d = (RawInput.Win32.InputData)Marshal.PtrToStructure(buffer, typeof(RawInput.Win32.InputData));


                // figure out where the report data starts in the raw input messages data buffer (its variable!)
                headerSize = Marshal.SizeOf(typeof(RawInput.Win32.Rawinputheader)) + 8 /*8 is the size of the transitional structures RawInputDevice(4) and RawInputHID(4)*/;
                // dwsize == the total size of the struct
                // take the diff, create a new buffer this size, and use it as our byte array report.
                b = new byte[dwSize - headerSize];
                Marshal.Copy(buffer + headerSize, b, 0, dwSize - headerSize);
                Marshal.FreeHGlobal(buffer);
                
                // if the HID Report is the same as before, dont pass it on.
                if (hidState.ContainsKey(d.header.hDevice) && ByteArrayCompare(hidState[d.header.hDevice], b)){
                    // repeat report, do not bubble this. 
                    return false;
                } else
                {
                    // collect the state of this device so far.
                    hidState[d.header.hDevice] = b;
                }
                
                if (savedHIDInfo.ContainsKey(d.header.hDevice))
                {
                    RawInput.Win32.DeviceInfoHID di = savedHIDInfo[d.header.hDevice];
                    if (listeners.ContainsKey(d.header.hDevice))
                    {
                        // only pass data to the handler with the highest priority
                        // this behavior gives highest precedence to whatever.
                        listeners[d.header.hDevice][0].Value.HIDInputMessage(d.header.hDevice, di, b);                        
                    }
                }
            } else if (m.Msg == 0x219 ) // WM_USB_DEVICE_CHANGE
            {
                // 0x219 is only traced here, with no change to state.
                Trace.TraceInformation("WM_USB_DEVICE_CHANGE");
            }            
            return false;
        }
    }
}
