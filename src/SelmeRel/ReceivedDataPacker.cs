using System.Collections.Generic;
using System.IO;

namespace SelmeRel
{
    /// <summary>
    /// Splits the bytes of a virtual channel into JSON texts. The channel carries the texts with no
    /// delimiter and in parts of any size; a text is complete when its top-level braces balance
    /// (braces inside strings do not count).
    /// </summary>
    public class ReceivedDataPacker
    {
        readonly MemoryStream pending = new MemoryStream();
        int depth = 0;
        bool inString = false;
        bool escaped = false;

        public List<byte[]> PackMoreData(byte[] data)
        {
            var complete = new List<byte[]>();
            foreach (byte b in data)
            {
                if (depth == 0 && b != (byte)'{')
                    continue;   // bytes between texts (whitespace) belong to no message
                pending.WriteByte(b);
                if (inString)
                {
                    if (escaped)
                        escaped = false;
                    else if (b == (byte)'\\')
                        escaped = true;
                    else if (b == (byte)'"')
                        inString = false;
                }
                else if (b == (byte)'"')
                    inString = true;
                else if (b == (byte)'{')
                    depth++;
                else if (b == (byte)'}' && --depth == 0)
                {
                    complete.Add(pending.ToArray());
                    pending.SetLength(0);
                }
            }
            return complete;
        }
    }
}
