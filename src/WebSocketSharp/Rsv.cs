namespace WebSocketSharp
{
  /// <summary>
  /// Reserved bit state, left Off unless an extension such as compression uses it.
  /// </summary>
  internal enum Rsv : byte
  {
    Off,
    On
  }
}
