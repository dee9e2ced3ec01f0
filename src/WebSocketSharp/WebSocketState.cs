namespace WebSocketSharp
{
  /// <summary>
  /// Indicates the state of a <see cref="WebSocket"/> connection.
  /// </summary>
  /// <remarks>
  /// The values of this enumeration are defined in the section 4.1 of
  /// <see href="http://tools.ietf.org/html/rfc6455">The WebSocket Protocol</see>.
  /// </remarks>
  public enum WebSocketState : ushort
  {
    /// <summary>
    /// Equivalent to numeric value 0. Indicates that the connection has not been
    /// established yet.
    /// </summary>
    Connecting = 0,
    /// <summary>
    /// Equivalent to numeric value 1. Indicates that the connection has been established,
    /// and the communication is possible.
    /// </summary>
    Open = 1,
    /// <summary>
    /// Equivalent to numeric value 2. Indicates that the connection is going through the closing
    /// handshake, or the close method has been invoked.
    /// </summary>
    Closing = 2,
    /// <summary>
    /// Equivalent to numeric value 3. Indicates that the connection has been closed or could not
    /// be opened.
    /// </summary>
    Closed = 3
  }
}
