namespace WebSocketSharp.Server
{
  /// <summary>
  /// Lifecycle: Ready before the first start, Start while running, ShuttingDown while stopping,
  /// then Stop.
  /// </summary>
  internal enum ServerState
  {
    Ready,
    Start,
    ShuttingDown,
    Stop
  }
}
