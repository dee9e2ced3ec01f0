/*
 * Contract for a sink fed byte-buffer slices through Write, then closed by Finish.
 */
using System;

namespace SelmeRel{
    public interface IMonoAudioWriter {
        void Write(Byte[] buffer, int index, int count);
        void Finish();
    }
}
