namespace WebSocketSharp
{
  /// <summary>
  /// Specifies the compression method used to compress a message on the WebSocket Per-message Compression extension.
  /// </summary>
  /// <remarks>
  /// The values of this enumeration are defined in
  /// <see href="http://tools.ietf.org/html/draft-ietf-hybi-permessage-compression-12">
  /// Compression Extensions for WebSocket</see>.
  /// </remarks>
  public enum CompressionMethod : byte
  {
    /// <summary>
    /// Specifies non compression. A message is not compressed.
    /// </summary>
    None,
    /// <summary>
    /// Specifies DEFLATE. A message is compressed using the DEFLATE algorithm.
    /// </summary>
    Deflate
  }
}
