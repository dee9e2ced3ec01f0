namespace WebSocketSharp.Net
{
  /// <summary>
  /// Tracks CR then LF while detecting a line ending.
  /// </summary>
  internal enum LineState
  {
    None,
    Cr,
    Lf
  }
}
