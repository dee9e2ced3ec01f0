// Stand-in for the Ogg container writer for Opus (namespace Concentus.Oggfile), which no registry
// serves. Page framing is handed to OggVorbisEncoder.
namespace Concentus.Oggfile
{
    public class OpusOggWriteStream
    {
    }
}
