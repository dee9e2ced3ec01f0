using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelmeRel.Tests
{
    public class LayersTests
    {
        /// <summary>
        /// Arguments come in offset, length pairs; an odd count throws on the missing last length.
        /// </summary>
        static WavLayers L(params long[] offsetLength)
        {
            var r = new WavLayers();
            for (int i = 0; i < offsetLength.Length; i += 2) r.Add(new WavLayer(offsetLength[i], offsetLength[i + 1]));
            return r;
        }

        /// <summary>
        /// Prints each layer as offset+length in stream order; no layers print as "".
        /// </summary>
        static string S(WavLayers l) => string.Join(" ", l.Select(x => x.offset + "+" + x.length));

        /// <summary>Recording layers as ExtractRecordingLayers lists them: filePos, size, offset, mode.</summary>
        static JArray Rec(params object[] f)
        {
            var a = new JArray();
            for (int i = 0; i < f.Length; i += 4)
                a.Add(new JObject { ["filePos"] = (int)f[i], ["size"] = (int)f[i + 1], ["offset"] = (int)f[i + 2], ["recordingMode"] = (string)f[i + 3] });
            return a;
        }

        [Fact]
        public void RecordingLayersComposeByInsertAndOverwrite()
        {
            // Insert at the start, inside and at the end of what is there.
            Assert.Equal("200+5 100+10", S(WavLayers.FromRecordingLayers(Rec(100, 10, 0, "insert", 200, 5, 0, "insert"))));
            // Inserting at stream position 4 splits the first layer into 100+4 and 104+6 around
            // the new one.
            Assert.Equal("100+4 200+5 104+6", S(WavLayers.FromRecordingLayers(Rec(100, 10, 0, "insert", 200, 5, 4, "insert"))));
            Assert.Equal("100+10 200+5", S(WavLayers.FromRecordingLayers(Rec(100, 10, 0, "insert", 200, 5, 10, "insert"))));
            // Overwrite inside, across two layers, past the end, and at the end.
            Assert.Equal("100+2 200+5 107+3", S(WavLayers.FromRecordingLayers(Rec(100, 10, 0, "insert", 200, 5, 2, "overwrite"))));
            // The stream is 100+10 200+5. Overwriting 4 bytes at 8 covers positions 8 to 12, so
            // 100+8 stays and the second layer resumes from its byte 2.
            Assert.Equal("100+8 300+4 202+3", S(WavLayers.FromRecordingLayers(Rec(100, 10, 0, "insert", 200, 5, 10, "insert", 300, 4, 8, "overwrite"))));
            // An overwrite running past the end (8+5 over 10) drops the tail and grows the stream
            // to 13.
            Assert.Equal("100+8 200+5", S(WavLayers.FromRecordingLayers(Rec(100, 10, 0, "insert", 200, 5, 8, "overwrite"))));
            Assert.Equal("100+10 200+5", S(WavLayers.FromRecordingLayers(Rec(100, 10, 0, "insert", 200, 5, 10, "overwrite"))));
        }

        [Fact]
        public void IntersectAndComposeMapStreamRangesToFileRanges()
        {
            WavLayers l = L(100, 10, 200, 10);
            Assert.Equal("100+10 200+10", S(l.Intersect(new WavLayer(0, 20))));
            Assert.Equal("105+5 200+5", S(l.Intersect(new WavLayer(5, 10))));
            Assert.Equal("202+3", S(l.Intersect(new WavLayer(12, 3))));
            Assert.Equal("103+4", S(l.Intersect(new WavLayer(3, 4))));
            Assert.Equal("", S(l.Intersect(new WavLayer(20, 5))));
            // Each argument layer is a stream range of l, mapped in turn: 12+3 to 202+3, 0+2 to
            // 100+2, and 8+3 across the seam to 108+2 and 200+1.
            Assert.Equal("202+3 100+2 108+2 200+1", S(l.Compose(L(12, 3, 0, 2, 8, 3))));
        }

        [Fact]
        public void LayeredStreamReadsAndSeeksAcrossLayers()
        {
            byte[] data = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            // LayeredStream is looked up by name and built with a Stream and a WavLayers as
            // constructor arguments.
            Type t = typeof(WavLayers).Assembly.GetType("SelmeRel.LayeredStream");
            // Layers of 10, 10 and 5 bytes give a 25-byte stream. Data byte i holds i, so each
            // byte read shows the file offset it came from.
            var s = (Stream)Activator.CreateInstance(t, new MemoryStream(data), L(100, 10, 200, 10, 50, 5));
            Assert.Equal(25, s.Length);
            var all = new byte[30];
            Assert.Equal(25, s.Read(all, 0, 30));
            Assert.Equal(Enumerable.Range(100, 10).Concat(Enumerable.Range(200, 10)).Concat(Enumerable.Range(50, 5)).Select(i => (byte)i), all.Take(25));

            // Checks Position before each read, so every Seek result must match the real position.
            Func<long, int> next = pos => { Assert.Equal(pos, s.Position); return s.ReadByte(); };
            Assert.Equal(12, s.Seek(12, SeekOrigin.Begin));
            Assert.Equal(202, next(12));
            // Reading at 12 left the position at 13, so -5 lands on 8.
            Assert.Equal(8, s.Seek(-5, SeekOrigin.Current));
            Assert.Equal(108, next(8));
            Assert.Equal(21, s.Seek(12, SeekOrigin.Current));
            Assert.Equal(51, next(21));
            Assert.Equal(24, s.Seek(-1, SeekOrigin.End));
            Assert.Equal(54, next(24));
            s.Position = 10;
            Assert.Equal(200, next(10));
        }
    }
}
