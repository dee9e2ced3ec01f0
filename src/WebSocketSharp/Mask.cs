namespace WebSocketSharp
{
  /// <summary>
  /// MASK bit; RFC 6455 requires frames sent by clients to be masked.
  /// </summary>
  internal enum Mask : byte
  {
    Off,
    On
  }
}
