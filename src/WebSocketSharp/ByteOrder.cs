namespace WebSocketSharp
{
  /// <summary>
  /// Endianness for byte conversions; WebSocket frame fields use Big, network order.
  /// </summary>
  public enum ByteOrder
  {
    Little,
    Big
  }
}
