using Newtonsoft.Json.Linq;

namespace SelmeRel
{
    /// <summary>
    /// The desktop controller's local command runner. It has no socket of its own: its replies
    /// leave through SocketDesktopController.SendResponse.
    /// </summary>
    public class ExposedServerCommands : HIDServerCommands
    {
        public new void InvokeCommand(JObject o, string command)
        {
            base.InvokeCommand(o, command);
        }
    }
}
