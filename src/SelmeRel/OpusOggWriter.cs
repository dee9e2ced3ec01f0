using System;
using System.IO;
using System.Linq;
using Concentus;
using Concentus.Enums;
using Concentus.Oggfile;

namespace SelmeRel
{
    /// <summary>Writes s16le PCM as an Ogg Opus stream.</summary>
    public class OpusOggWriter : IMonoAudioWriter
    {
        private const int BytesPerSampleS16 = 2;
        /// <summary>
        /// The sample rates the Opus encoder accepts; the constructor refuses any other.
        /// </summary>
        private static readonly int[] SupportedRates = { 8000, 12000, 16000, 24000, 48000 };

        private readonly IOpusEncoder _encoder;
        private readonly OpusOggWriteStream _oggStream;
        private readonly object _writeLock = new object();
        /// <summary>
        /// Scratch buffer reused across writes. It grows to fit the largest write and never
        /// shrinks.
        /// </summary>
        private short[] _samples = new short[0];

        // Completes "format='opus' ..." and "fileFormat 'opus' ..." in the error replies.
        public static string SupportedRateMessage => "requires sampleRate " + string.Join(", ", SupportedRates) + " Hz";

        public OpusOggWriter(Stream output, int sampleRate, int channels, int bitrate)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            if (!IsSupportedRate(sampleRate)) throw new ArgumentOutOfRangeException(nameof(sampleRate), SupportedRateMessage);
            _encoder = OpusCodecFactory.CreateEncoder(sampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO, null);
            _encoder.Bitrate = bitrate;
            _oggStream = new OpusOggWriteStream(_encoder, output);
        }

        public static bool IsSupportedRate(int sampleRate) => SupportedRates.Contains(sampleRate);

        public void Write(byte[] buffer, int index, int count)
        {
            lock (_writeLock)
            {
                // An odd trailing byte is dropped: a count of 7 gives 3 samples.
                int n = count / BytesPerSampleS16;
                if (_samples.Length < n) _samples = new short[n];
                for (int i = 0; i < n; i++)
                    _samples[i] = (short)(buffer[index + 2 * i] | (buffer[index + 2 * i + 1] << 8));
                _oggStream.WriteSamples(_samples, 0, n);
            }
        }

        public void Finish()
        {
            lock (_writeLock)
            {
                // The stream is finished first, since it was built on the encoder.
                _oggStream.Finish();
                _encoder.Dispose();
            }
        }
    }
}
