namespace WebSocketSharp
{
  /// <summary>
  /// Values at 0x8 and above are control frames: Close, Ping 0x9, Pong 0xA.
  /// </summary>
  internal enum Opcode : byte
  {
    Cont = 0x0,
    Text,
    Binary,
    Close = 0x8,
    Ping,
    Pong
  }
}
