namespace WebSocketSharp.Net
{
  /// <summary>
  /// Request parsing reads the request line first, then the headers.
  /// </summary>
  internal enum InputState
  {
    RequestLine,
    Headers
  }
}
