/*
 * Fixed sizes and codes for a canonical 44-byte PCM WAV header with 16-bit samples.
 */
namespace SelmeRel {

	internal static class WavHeaderConstants {
		
		public const int HeaderTotalBytes = 44;
		
		public const int RiffPrefixBytes = 8;

		public const int FmtChunkBodyBytes = 16;

		public const ushort PcmFormatTag = 1;

		public const ushort BitsPerSampleS16 = 16;

		public const int BitsPerByte = 8;
	}
}
