using System;
using WebSocketSharp.Net.WebSockets;

namespace WebSocketSharp.Server
{
  /// <summary>
  /// Read-only view of one server session: its handshake context, unique ID, negotiated
  /// sub-protocol, start time and current connection state, without exposing any way to send or
  /// close.
  /// </summary>
  public interface IWebSocketSession
  {
    /// <summary>
    /// Gets the information in the current session.
    /// </summary>
    /// <value>
    /// A <see cref="WebSocketContext"/> that represents the context of the session.
    /// </value>
    WebSocketContext Context { get; }

    /// <summary>
    /// Gets the unique ID of the current session.
    /// </summary>
    /// <value>
    /// A <see cref="string"/> that represents the unique ID of the current session.
    /// </value>
    string ID { get; }

    /// <summary>
    /// Gets the name of the sub protocol used in the current session.
    /// </summary>
    /// <value>
    /// A <see cref="string"/> that represents the name of the sub protocol used in the current
    /// session.
    /// </value>
    string Protocol { get; }

    /// <summary>
    /// When the session began.
    /// </summary>
    DateTime StartTime { get; }

    /// <summary>
    /// Gets the current state of the WebSocket connection for the current session.
    /// </summary>
    /// <value>
    /// One of the <see cref="WebSocketState"/> values that indicates the current state of the
    /// WebSocket connection.
    /// </value>
    WebSocketState State { get; }
  }
}
