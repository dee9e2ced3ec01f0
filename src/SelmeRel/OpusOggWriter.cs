using System;
using System.IO;

namespace SelmeRel
{
    /// <summary>Writes s16le PCM as an Ogg Opus stream.</summary>
    public class OpusOggWriter : IMonoAudioWriter
    {
        public static string SupportedRateMessage => throw new NotImplementedException("issue 4: OpusOggWriter");

        public OpusOggWriter(Stream output, int sampleRate, int channels, int bitrate)
        {
            throw new NotImplementedException("issue 4: OpusOggWriter");
        }

        public static bool IsSupportedRate(int sampleRate) => throw new NotImplementedException("issue 4: OpusOggWriter");

        public void Write(byte[] buffer, int index, int count) => throw new NotImplementedException("issue 4: OpusOggWriter");

        public void Finish() => throw new NotImplementedException("issue 4: OpusOggWriter");
    }
}
