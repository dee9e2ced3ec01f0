using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelmeRel
{
public class WavLayer
{
	public readonly long offset;
	public readonly long length;

	public long End => offset + length;

	public WavLayer(long offset, long length)
	{
		this.offset = offset;
		this.length = length;
	}

	public WavLayer(long offset = 0)
	{
		this.offset = offset;
		// End is exactly Int64.MaxValue, so an open-ended layer never overflows End.
		this.length = Int64.MaxValue - offset;
	}

public WavLayer(JObject s)
		{
			offset = s.ContainsKey("offset") ? (long)s["offset"] : 0L;
			length = s.ContainsKey("length") ? (long)s["length"] : Int64.MaxValue - offset;
		}	

	public WavLayer Intersect(WavLayer x)
	{
		var start = offset > x.offset ? offset : x.offset;
		// Example: [10,30) and [20,50) give start 20, length 10; disjoint ranges give length 0.
		var newLength = (End < x.End ? End : x.End) - start;
		if (newLength < 0) newLength = 0;
		return new WavLayer(start, newLength);
	}

	public static implicit operator JObject(WavLayer s)
	{
		return new JObject
		{
			["offset"] = s.offset,
			["length"] = s.length
		};
	}
}

/// Reads [outStream] as if [layers] was concatenated contigously. 
/// The count should however stop at original stream boundaries, which is
/// otherwise the reason for segemnting the original stream in the first place.
class LayeredStream : Stream
{
	WavLayers layers;
	Stream stream;

	int layerIndex;
	long layerPos = 0;
	long outputPos = 0;

	public LayeredStream(Stream stream, WavLayers layers)
	{
		if (!stream.CanSeek) throw new Exception("LayeredStream underlying stream CanSeek is false");
		if (!stream.CanRead) throw new Exception("LayeredStream underlying stream CanRead is false");
		if (layers == null || layers.Count == 0) throw new Exception("Stream has no layers");
		stream.Seek(layers[0].offset, SeekOrigin.Begin);
		
		this.stream = stream;
		this.layers = layers;
	}

	public override bool CanRead => stream.CanRead;
	public override bool CanSeek => stream.CanSeek;
	public override bool CanWrite => false;

	public override long Length
	{
		get
		{
			long length = 0;
			foreach (var layer in layers) length += layer.length;
			return length;
		}
	}
	public override long Position
	{
		get { return outputPos; }
		set { Seek(value, SeekOrigin.Begin); }
	}

	public override void Flush()
	{
		throw new NotImplementedException();
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		int totalCount = 0;
		while (count > 0 && layerIndex < layers.Count)
		{
			int readCount;
			if (count < (layers[layerIndex].length - layerPos))
				readCount = count;
			else
				readCount = (int)(layers[layerIndex].length - layerPos);

			int readBytes = stream.Read(buffer, offset, readCount);

			layerPos += readBytes;
			outputPos += readBytes;
			count -= readBytes;
			offset += readBytes;
			totalCount += readBytes;

			if (layerPos == layers[layerIndex].length)
			{
				layerIndex++;
				layerPos = 0;
				//This needs to be done here to make sure it only appears when
				//requested, if not a new read would also be after the 
				//original stream boundaries
				if (layerIndex < layers.Count) stream.Seek(layers[layerIndex].offset, SeekOrigin.Begin);
			}

			//The read operation did not read all the bytes it should. This gives us the clue
			//that we have ended a file, and should not continue.
			if (readBytes < readCount)
				return totalCount;
		}
		return totalCount;
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		int newLayerIndex;
		long newLayerPos;
		switch (origin)
		{
			case SeekOrigin.Begin:
				newLayerIndex = 0;
				newLayerPos = 0;
				outputPos = 0;
				break;
			case SeekOrigin.End:
				newLayerIndex = layers.Count - 1;
				newLayerPos = layers[newLayerIndex].length;
				outputPos = Length;
				break;
			case SeekOrigin.Current:
				newLayerIndex = layerIndex;
				newLayerPos = layerPos;
				break;
			default:
				throw new NotSupportedException($"Seek origin {origin} not supported");
		}

		// Landing exactly on a layer's end stays in that layer; Read then moves on to the next
		// one.
		while (offset + newLayerPos > layers[newLayerIndex].length && newLayerIndex + 1 < layers.Count)
		{
			outputPos += layers[newLayerIndex].length - newLayerPos;
			offset -= layers[newLayerIndex].length - newLayerPos;
			newLayerIndex++;
			newLayerPos = 0;
		}
		
		// Stepping back lands on the last byte of the previous layer, hence the +1. From layer 1
		// position 2, offset -5, with layer 0 of length 10, the result is layer 0 position 7.
		while (newLayerPos + offset < 0 && newLayerIndex > 0)
		{
			outputPos -= newLayerPos + 1;
			offset += newLayerPos + 1;
			newLayerIndex--;
			newLayerPos = layers[newLayerIndex].length - 1;
		}

		newLayerPos = newLayerPos + offset;
		outputPos += offset;

		offset = 0;

		layerIndex = newLayerIndex;
		layerPos = newLayerPos;
		stream.Seek(layers[newLayerIndex].offset + newLayerPos, SeekOrigin.Begin);
		return outputPos;
	}


	public override void SetLength(long value)
	{
		throw new NotImplementedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		throw new NotImplementedException();
	}

	public override void Close()
	{
		stream.Close();
	}
}


public class WavLayers : System.Collections.Generic.List<WavLayer>
{
	public WavLayers(JArray x)
	{
		foreach (var s in x) Add(new WavLayer((JObject)s));
	}

	public WavLayers() {}

	/// <summary>
	/// Maps span s, given in positions of the concatenated output, to source ranges. For each
	/// layer, sec is s shifted into that layer's source positions, so the intersection clips it to
	/// the layer. Example: lengths 10 and 10 at sources 100 and 500 with s=(5,10) give (105,5) and
	/// (500,5).
	/// </summary>
	public WavLayers Intersect(WavLayer s)
	{
		long sPos = 0, lPos = 0;
		var newLayers = new WavLayers();
		foreach (var x in this)
		{
			lPos = sPos;
			sPos += x.length;
			if (sPos <= s.offset)
			{
				lPos = sPos;
				continue;
			}
			var sec = new WavLayer(x.offset + (s.offset - lPos), s.length);
			var intersection = x.Intersect(sec);
			if (intersection.length <= 0)
				break;
			newLayers.Add(intersection);
		}
		return newLayers;
	}

	/// <summary>
	/// Each layer of L2 is read as a span of this list's output, so the result maps L2's output
	/// straight to source ranges.
	/// </summary>
	public WavLayers Compose(WavLayers L2)
	{
		var composition = new WavLayers();
		foreach (var x in L2)
			composition.AddRange(Intersect(x));
		return composition;
	}

	public static implicit operator JArray(WavLayers s)
	{
		JArray recording = new JArray();

		foreach (var x in s)
		{
			recording.Add((JObject)x);
		}

		return recording;
	}

	/// <summary>
	/// Replays recorded takes in order onto a timeline that starts empty. Each entry places source
	/// range filePos/size at timeline position "offset"; "insert" shifts later audio right,
	/// "overwrite" replaces the span it covers, and any other mode throws.
	/// </summary>
	public static WavLayers FromRecordingLayers(JArray x)
	{
		var r = new WavLayers();

		foreach (var l in x)
		{
			var n = new WavLayers();
			var layer = new WavLayer((long)l["filePos"], (long)l["size"]);
			var layerOffset = (long)l["offset"];
			var mode = (string)l["recordingMode"];

			if (mode == "insert")
			{
				long rp = 0;
				foreach (var rsr in r)
				{
					var offset = layerOffset - rp;
					if (offset == 0)
					{
						n.Add(layer);
						rp += layer.length;
					}
					// After the insert, rp includes the inserted length, so every later piece sees
					// a negative offset and is kept whole.
					if (offset <= 0 || offset >= rsr.length)
					{
						n.Add(rsr);
						rp += rsr.length;
					}
					else if (offset < rsr.length)
					{
						// Example: a piece at source 100, length 50, with offset 20, becomes
						// (100,20), the new layer, then (120,30).
						n.Add(new WavLayer(rsr.offset, offset));
						n.Add(layer);
						n.Add(new WavLayer(rsr.offset + offset, rsr.length - offset));
						rp += rsr.length + layer.length;
					}
				}
				// Reached when the insert point is the current end of the timeline, including 0 on
				// an empty one; an offset beyond the end inserts nothing.
				if (rp == layerOffset)
					n.Add(layer);
			}
			else if (mode == "overwrite")
			{
				long rsrStart = 0;
				foreach (var rsr in r)
				{
					var rsrEnd = rsrStart + rsr.length;
					var writeStart = layerOffset;
					var writeEnd = layerOffset + layer.length;
					if (rsrEnd < writeStart)
					{
						n.Add(rsr);
					}
					else if (rsrStart < writeStart)
					{
						n.Add(new WavLayer(rsr.offset, writeStart - rsrStart));
					}
					if (rsrStart <= writeStart && rsrEnd > writeStart)
					{
						n.Add(layer);
					}
					if (rsrStart >= writeEnd)
					{
						n.Add(rsr);
					}
					else if (rsrEnd > writeEnd)
					{
						// Keeps the tail after the overwritten span: a piece from source 100,
						// length 50, at timeline 0, written over 20..30, leaves tail (130,20).
						n.Add(new WavLayer(rsr.offset + (writeEnd - rsrStart), rsrEnd - writeEnd));
					}
					rsrStart = rsrEnd;
				}
				// A write that starts exactly at the end of the timeline touches no piece and is
				// appended here.
				if (rsrStart == layerOffset)
					n.Add(layer);
			}
			else throw new NotImplementedException($"Mode {mode} not supproted, valid options are, insert/overwrite");

			r = n;
		}
		return r;
	}
}
}
