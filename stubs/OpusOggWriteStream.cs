// Stand-in for the Ogg container writer for Opus (namespace Concentus.Oggfile), which no registry
// serves. Written from its caller OpusOggWriter: it takes interleaved 16-bit samples, encodes them
// with the given Concentus encoder in 20 ms frames and writes an Ogg Opus stream (OpusHead,
// OpusTags, then one packet per frame with 48 kHz granule positions, end-of-stream on the last).
// Page framing is handed to OggVorbisEncoder.
using System;
using System.IO;
using Encoding = System.Text.Encoding;
using OggVorbisEncoder;

namespace Concentus.Oggfile
{
    public class OpusOggWriteStream
    {
        private const int GranuleRate = 48000;
        private const int FramesPerSecond = 50;
        private const int MaxPacketBytes = 4000;

        private readonly IOpusEncoder _encoder;
        private readonly Stream _output;
        private readonly OggStream _ogg = new OggStream(new Random().Next());
        private readonly short[] _frame;
        private readonly byte[] _packetBuffer = new byte[MaxPacketBytes];
        private readonly int _frameSize;
        private readonly int _granuleScale;
        private readonly int _preSkip;
        private int _frameFill;
        private long _samplesIn;
        private long _granule;
        private int _packetNumber;
        private byte[] _pending;
        private long _pendingGranule;
        private bool _finished;

        public OpusOggWriteStream(IOpusEncoder encoder, Stream outputStream)
        {
            _encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
            _output = outputStream ?? throw new ArgumentNullException(nameof(outputStream));
            _frameSize = encoder.SampleRate / FramesPerSecond;
            _granuleScale = GranuleRate / encoder.SampleRate;
            _frame = new short[_frameSize * encoder.NumChannels];
            _preSkip = encoder.Lookahead * _granuleScale;

            // OpusHead (RFC 7845 5.1): version 1, channels, pre-skip, input rate, gain 0, family 0.
            var head = new MemoryStream();
            var w = new BinaryWriter(head);
            w.Write(Encoding.ASCII.GetBytes("OpusHead"));
            w.Write((byte)1);
            w.Write((byte)encoder.NumChannels);
            w.Write((ushort)_preSkip);
            w.Write((uint)encoder.SampleRate);
            w.Write((short)0);
            w.Write((byte)0);
            WriteHeaderPacket(head.ToArray());

            // OpusTags (RFC 7845 5.2): vendor string and no user comments.
            byte[] vendor = Encoding.UTF8.GetBytes(encoder.GetVersionString());
            var tags = new MemoryStream();
            w = new BinaryWriter(tags);
            w.Write(Encoding.ASCII.GetBytes("OpusTags"));
            w.Write((uint)vendor.Length);
            w.Write(vendor);
            w.Write((uint)0);
            WriteHeaderPacket(tags.ToArray());
        }

        /// <summary>Takes count interleaved samples of data starting at offset.</summary>
        public void WriteSamples(short[] data, int offset, int count)
        {
            if (_finished) throw new InvalidOperationException("The stream is finished");
            while (count > 0)
            {
                int n = Math.Min(count, _frame.Length - _frameFill);
                Array.Copy(data, offset, _frame, _frameFill, n);
                _frameFill += n;
                offset += n;
                count -= n;
                _samplesIn += n;
                if (_frameFill == _frame.Length) EncodeFrame();
            }
        }

        /// <summary>Encodes the last partial frame, zero padded to cover the pre-skip, and ends the stream.</summary>
        public void Finish()
        {
            if (_finished) return;
            _finished = true;
            // The last granule position marks where the real samples end, so the decoder trims
            // the padding of the last frame.
            long end = _preSkip + _samplesIn / _encoder.NumChannels * _granuleScale;
            while (_pending == null || _granule < end)
            {
                Array.Clear(_frame, _frameFill, _frame.Length - _frameFill);
                EncodeFrame();
            }
            _ogg.PacketIn(new OggPacket(_pending, true, (int)Math.Min(_pendingGranule, end), _packetNumber++));
            FlushPages(true);
            _output.Flush();
        }

        // Each packet goes out once the next one exists, so the last one can carry end-of-stream.
        private void EncodeFrame()
        {
            int bytes = _encoder.Encode(_frame, _frameSize, _packetBuffer, _packetBuffer.Length);
            _frameFill = 0;
            if (_pending != null)
            {
                _ogg.PacketIn(new OggPacket(_pending, false, (int)_pendingGranule, _packetNumber++));
                FlushPages(false);
            }
            _pending = new byte[bytes];
            Buffer.BlockCopy(_packetBuffer, 0, _pending, 0, bytes);
            _granule += _frameSize * _granuleScale;
            _pendingGranule = _granule;
        }

        // Header packets each end their own page, as RFC 7845 requires.
        private void WriteHeaderPacket(byte[] packet)
        {
            _ogg.PacketIn(new OggPacket(packet, false, 0, _packetNumber++));
            FlushPages(true);
        }

        // One write per page, so an output that frames each write (the WebSocket) gets whole pages.
        private void FlushPages(bool force)
        {
            while (_ogg.PageOut(out OggPage page, force))
            {
                byte[] bytes = new byte[page.Header.Length + page.Body.Length];
                Buffer.BlockCopy(page.Header, 0, bytes, 0, page.Header.Length);
                Buffer.BlockCopy(page.Body, 0, bytes, page.Header.Length, page.Body.Length);
                _output.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
