namespace WebSocketSharp
{
  /// <summary>
  /// FIN bit: More means further fragments follow; Final ends the message.
  /// </summary>
  internal enum Fin : byte
  {
    More,
    Final
  }
}
