using System;
using System.IO;

using WebSocketSharp.Server;

namespace SelmeRel
{
	public partial class HIDServerCommands : WebSocketBehavior
	{
		// Snapshot of the StartSystemAudioCapture fields, as TryParseStartParams fills them.
		private class StartParams
		{
			public int SampleRate;
			public int Channels;
			public string Format;
			public string Destination;
			public float LoopbackGain;
			public float MicGain;
			public string FileFormat;
			public string FileName;
			public string FilePath;
			public bool Overwrite;
		}

		// Write-only stream that sends each write as one binary frame to this connection
		// (the Ogg pages of the stream+opus path).
		private sealed partial class WebSocketBinaryStream : Stream
		{
			public override void Write(byte[] buffer, int offset, int count)
				=> _service.SendStreamBinary(buffer, offset, count);
			public override long Seek(long offset, SeekOrigin origin)
				=> throw new NotSupportedException();
			public override void SetLength(long value)
				=> throw new NotSupportedException();
		}
	}
}
