using OggVorbisEncoder;
using System;
using System.IO;

namespace SelmeRel
{
    /// <summary>
    /// Encodes 16-bit PCM into an Ogg/Vorbis stream on an IO stream.
    /// </summary>
    internal sealed class OggWriter : IMonoAudioWriter
    {
        private const float VbrQuality = 0.5f;
        private const int WriteBufferSize = 512;
        private const int BytesPerSampleS16 = 2;
        private const float Int16ToFloatScale = 1f / 32768f;

        private readonly int _channels;
        private readonly int _bytesPerFrame;
        private readonly Stream _output;
        private readonly OggStream _oggStream;
        private readonly ProcessingState _processingState;
        private readonly float[][] _floatSamples;
        private readonly object _writeLock = new object();

        public OggWriter(Stream outStream, int sampleRate, int channels)
        {
            if (outStream == null) throw new ArgumentNullException(nameof(outStream));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate), "must be > 0");
            if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels), "must be >= 1");

            _output = outStream;
            _channels = channels;
            _bytesPerFrame = channels * BytesPerSampleS16;
            _floatSamples = new float[channels][];
			
            for (int i = 0; i < channels; i++)
                _floatSamples[i] = new float[WriteBufferSize];

            var info = VorbisInfo.InitVariableBitRate(channels, sampleRate, VbrQuality);
            // Random serial number for the logical Ogg stream.
            _oggStream = new OggStream(new Random().Next());
            var comments = new Comments();

            // Vorbis requires these headers in this order: identification, comments, codebooks.
            _oggStream.PacketIn(HeaderPacketBuilder.BuildInfoPacket(info));
            _oggStream.PacketIn(HeaderPacketBuilder.BuildCommentsPacket(comments));
            _oggStream.PacketIn(HeaderPacketBuilder.BuildBooksPacket(info));
            // The forced flush puts the three header packets on pages of their own; Vorbis
            // requires audio to start on a fresh page.
            FlushPages(_oggStream, _output, force: true);

            _processingState = ProcessingState.Create(info);
        }

        public void Write(byte[] buffer, int index, int count)
        {
            // Write and Finish share encoder and page state, so they are serialised.
            lock (_writeLock)
            {
                int frameEnd = index + count;
                int samplesInBuffer = 0;
                int bufferSize = _floatSamples[0].Length;

                // Only whole frames are converted; a trailing partial frame is dropped, not
                // carried into the next call. Stereo with count 10 converts 2 frames.
                for (int i = index; i + _bytesPerFrame <= frameEnd; i += _bytesPerFrame)
                {
                    for (int ch = 0; ch < _channels; ch++)
                    {
                        int off = i + ch * BytesPerSampleS16;
                        // Little-endian 16-bit; the cast to short restores the sign before scaling
                        // to [-1, 1).
                        short sample = (short)((buffer[off + 1] << 8) | buffer[off]);
                        _floatSamples[ch][samplesInBuffer] = sample * Int16ToFloatScale;
                    }

                    if (++samplesInBuffer >= bufferSize)
                    {
                        WriteBuff(samplesInBuffer);
                        samplesInBuffer = 0;
                    }
                }

                if (samplesInBuffer != 0)
                    WriteBuff(samplesInBuffer);
            }
        }

        public void Finish()
        {
            lock (_writeLock)
            {
                _processingState.WriteEndOfStream();
                // The packets the end of stream releases (the last audio and the end-of-stream
                // packet) go into the Ogg stream before the last pages are flushed.
                while (!_oggStream.Finished && _processingState.PacketOut(out var packet))
                    _oggStream.PacketIn(packet);
                // Writes the final partial page; the output is incomplete until Finish has run.
                FlushPages(_oggStream, _output, force: true);
            }
        }

        private void WriteBuff(int sampleCount)
        {
            _processingState.WriteData(_floatSamples, sampleCount);
            while (!_oggStream.Finished && _processingState.PacketOut(out var packet))
            {
                _oggStream.PacketIn(packet);
                // Without force, only complete pages are written; the rest waits for more packets
                // or Finish.
                FlushPages(_oggStream, _output, force: false);
            }
        }

        private static void FlushPages(OggStream stream, Stream output, bool force)
        {
            while (stream.PageOut(out var page, force))
            {
                output.Write(page.Header, 0, page.Header.Length);
                output.Write(page.Body, 0, page.Body.Length);
            }
        }
    }
}
