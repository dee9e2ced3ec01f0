// Stand-in for the dictation microphone's device control (namespace PIA.SpMikeCtrl), which is not
// on this machine. It simulates one attached device and keeps its state in memory; only the
// members the program calls.
using System;

namespace PIA.SpMikeCtrl
{
    public class SpeechMikeControlClass
    {
        static readonly string[] displayStates = { "Off", "Stop", "Record", "RecordInsert", "Play", "FastForward", "Rewind" };

        readonly int[] ledStates = { 0 };
        readonly string[] currentDisplayStates = { "Off" };

        /// <summary>Number of attached devices.</summary>
        public int GetNumDevices()
        {
            return ledStates.Length;
        }

        public void SetLEDState(int device, int state)
        {
            CheckDevice(device);
            ledStates[device] = state;
        }

        public int GetLEDState(int device)
        {
            CheckDevice(device);
            return ledStates[device];
        }

        /// <summary>The display states the device offers.</summary>
        public string[] GetDisplayStates(int device)
        {
            CheckDevice(device);
            return (string[])displayStates.Clone();
        }

        public void SetDisplayState(int device, string state)
        {
            CheckDevice(device);
            if (Array.IndexOf(displayStates, state) < 0)
                throw new ArgumentException("Unknown display state '" + state + "'");
            currentDisplayStates[device] = state;
        }

        public string GetDisplayState(int device)
        {
            CheckDevice(device);
            return currentDisplayStates[device];
        }

        void CheckDevice(int device)
        {
            if (device < 0 || device >= ledStates.Length)
                throw new ArgumentOutOfRangeException("device", "No device with index " + device);
        }
    }
}
