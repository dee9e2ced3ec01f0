using System;
using System.Diagnostics;
using System.Threading;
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
            new Thread(() =>
            {
                try
                {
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
    }
}
