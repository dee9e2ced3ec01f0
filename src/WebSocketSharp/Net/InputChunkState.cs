namespace WebSocketSharp.Net
{
  /// <summary>
  /// Steps of decoding a chunked body: data, end of data, trailer, end.
  /// </summary>
  internal enum InputChunkState
  {
    None,
    Data,
    DataEnded,
    Trailer,
    End
  }
}
