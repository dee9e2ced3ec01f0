using OggVorbisEncoder;
using System;
using System.IO;

namespace SelmeRel
{
    /// <summary>
    /// The format chunk of a PCM WAV file
    /// </summary>
    sealed class WaveFormatChunk
    {
        // wave format chunk
        public string sChunkID; // Four bytes: "fmt "
        public uint dwChunkSize; // Length of header in bytes
        public UInt16 wFormatTag; // 1 (MS PCM)
        public UInt16 wChannels; // Number of channels
        public uint dwSamplesPerSec; // Frequency of the audio in Hz.
        public uint dwAvgBytesPerSec; // for estimating RAM allocation
        public UInt16 wBlockAlign; // block alignment
        public UInt16 wBitsPerSample; // bits per sample

        /// <summary>
        /// fixed properties PCM wave format. «fmt chunk»
        /// </summary>
        public WaveFormatChunk(int sampleRate, int channels)
        {
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate), "must be > 0");
            if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels), "must be >= 1");

            sChunkID = "fmt ";
            // The PCM fmt chunk body is always 16 bytes, which makes the whole header 44 bytes.
            dwChunkSize = WavHeaderConstants.FmtChunkBodyBytes;
            wFormatTag = WavHeaderConstants.PcmFormatTag;
            wChannels = (UInt16)channels;
            dwSamplesPerSec = (UInt32)sampleRate;
            wBitsPerSample = WavHeaderConstants.BitsPerSampleS16;
            // Bytes per sample frame: with 16-bit samples, two channels give 4.
            wBlockAlign = (UInt16)(wChannels * (wBitsPerSample / WavHeaderConstants.BitsPerByte));
            // For example, 16000 Hz with 4-byte frames gives 64000 bytes per second.
            dwAvgBytesPerSec = dwSamplesPerSec * wBlockAlign;
        }

        public void WriteToStream(Stream fs)
        {
            BinaryWriter chunkStream = new BinaryWriter(fs);
            // ToCharArray with the default UTF-8 writer emits one byte per ASCII character, so the
            // tag takes exactly 4 bytes.
            chunkStream.Write(this.sChunkID.ToCharArray());
            chunkStream.Write(dwChunkSize);
            chunkStream.Write(wFormatTag);
            chunkStream.Write(wChannels);
            chunkStream.Write(dwSamplesPerSec);
            chunkStream.Write(dwAvgBytesPerSec);
            chunkStream.Write(wBlockAlign);
            chunkStream.Write(wBitsPerSample);
            // The writer is not disposed because that would close the caller's stream. Flush
            // pushes its bytes through instead.
            chunkStream.Flush();
        }
    }

    /// <summary>
    /// The header for a WAV file
    /// </summary>
    sealed class WaveHeader
    {
        public string sGroupID; // RIFF
        public uint dwFileLength; // Total length of the file in bytes, minus 8 bytes for the RIFF description.
        public string sRiffType; // always WAVE

        /// <summary>
        /// Generic initialization of the header
        /// </summary>
        public WaveHeader()
        {
            dwFileLength = 0;
            sGroupID = "RIFF";
            sRiffType = "WAVE";
        }

        public void WriteToStream(Stream fs)
        {
            BinaryWriter headerStream = new BinaryWriter(fs);

            headerStream.Write(sGroupID.ToCharArray());
            headerStream.Write(dwFileLength);
            headerStream.Write(sRiffType.ToCharArray());
            headerStream.Flush();
        }
    }

    public sealed class S16LE_WaveWriter : IMonoAudioWriter
    {
        readonly WaveHeader m_WaveHeaderChunk;
        readonly uint m_dwDataEstimated;
        uint m_dwDataCounted;
        readonly Stream m_wavStream;
        readonly WaveFormatChunk m_WaveFormatChunk;

        public S16LE_WaveWriter(Stream wavStream, int sampleRate, int channels, uint dwDataEstimated = 0)
        {
            m_wavStream = wavStream ?? throw new ArgumentNullException(nameof(wavStream));
            m_dwDataEstimated = dwDataEstimated;
            m_dwDataCounted = 0;

            m_WaveHeaderChunk = new WaveHeader();
            m_WaveFormatChunk = new WaveFormatChunk(sampleRate, channels);

            WriteHeaders(m_wavStream, m_WaveHeaderChunk, m_WaveFormatChunk, WavHeaderConstants.HeaderTotalBytes + dwDataEstimated);
        }

        public void Write(byte[] buffer, int index, int count)
        {
            m_wavStream.Write(buffer, index, count);
            // The count is unsigned 32-bit, matching the WAV size fields, so more than 4 GiB of
            // data wraps around.
            m_dwDataCounted += (uint)count;
        }

        public void Finish()
        {
            // When the counted bytes match the estimate, the header is not rewritten and keeps the
            // sizes written in the constructor.
            if (m_dwDataEstimated != m_dwDataCounted)
            {
                // Rewinding and writing the same 44 bytes again overwrites the header in place and
                // leaves the samples untouched, so the stream must be seekable here.
                m_wavStream.Seek(0, SeekOrigin.Begin);
                WriteHeaders(m_wavStream, m_WaveHeaderChunk, m_WaveFormatChunk, (uint)m_wavStream.Length);
            }
        }

        static void WriteHeaders(Stream fs, WaveHeader header, WaveFormatChunk format, uint fsLength)
        {
            // Both sizes come from the file length passed in: the constructor passes the header
            // plus the estimated data, Finish the stream's length once every sample is written.
            header.dwFileLength = fsLength >= WavHeaderConstants.RiffPrefixBytes ? (fsLength - WavHeaderConstants.RiffPrefixBytes) : 0;
            // The data size is the RIFF size minus the 36 header bytes after it (4 "WAVE" + 24 fmt
            // chunk + 8 data chunk header). For example, a 1044-byte file gives a RIFF size of
            // 1036 and a data size of 1000.
            var dwDataChunkSize = header.dwFileLength >= 36 ? (header.dwFileLength - 36) : 0;

            header.WriteToStream(fs);
            format.WriteToStream(fs);

            // Write the data chunk header
            BinaryWriter writer = new BinaryWriter(fs);
            writer.Write("data".ToCharArray());
            writer.Write(dwDataChunkSize);
        }
    }
}
