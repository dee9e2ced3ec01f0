using System;
using System.IO;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SelmeRel
{
    // Skeleton of the members that the first commit calls and does not hold; each open issue
    // moves its members out of here into their own file.
    public partial class HIDServerCommands : WebSocketBehavior
    {
        // issue 5
        private void ResumeUpload(JObject o) => throw new NotImplementedException("issue 5: ResumeUpload");
        private void AbortUpload(JObject o) => throw new NotImplementedException("issue 5: AbortUpload");
    }
}
