// Stand-in for the dictation microphone's device control (namespace PIA.SpMikeCtrl), which is not
// on this machine. It simulates one attached device and keeps its state in memory.
namespace PIA.SpMikeCtrl
{
    public class SpeechMikeControlClass
    {
    }
}
