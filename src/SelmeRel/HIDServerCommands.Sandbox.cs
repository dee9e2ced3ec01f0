using System;
using System.IO;
using WebSocketSharp.Server;

namespace SelmeRel
{
    public partial class HIDServerCommands : WebSocketBehavior
    {
        /// <summary>
        /// A name that matches absolutePath is taken as it is; any other name is resolved under
        /// the storage folder.
        /// </summary>
        private string GetBaseFile(string name)
        {
            return absolutePath.IsMatch(name) ? name : baseDir + name;
        }

        /// <summary>True only when the full path lies inside the storage folder.</summary>
        private bool isInTheBox(string path)
        {
            string box = FullPath(baseDir);
            if (!box.EndsWith(Path.DirectorySeparatorChar.ToString()))
                box += Path.DirectorySeparatorChar;
            string full = FullPath(path);
            return full.StartsWith(box, StringComparison.Ordinal) || full + Path.DirectorySeparatorChar == box;
        }

        // The names use Windows separators; where the separator is another one, the file calls
        // map them, so they are mapped here too before "." and ".." are resolved.
        private static string FullPath(string path)
        {
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
