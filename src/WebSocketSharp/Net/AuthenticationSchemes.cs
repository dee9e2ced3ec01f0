namespace WebSocketSharp.Net
{
  /// <summary>
  /// Identifies the schemes used for client authentication.
  /// </summary>
  public enum AuthenticationSchemes
  {
    /// <summary>
    /// Indicates no authentication is allowed.
    /// </summary>
    None,
    /// <summary>
    /// Indicates digest authentication.
    /// </summary>
    /// <remarks>
    /// See <see href="http://tools.ietf.org/html/rfc2069">RFC 2069</see>
    /// for digest authentication.
    /// </remarks>
    Digest = 1,
    /// <summary>
    /// Indicates basic authentication.
    /// </summary>
    Basic = 8,
    /// <summary>
    /// Indicates anonymous authentication.
    /// </summary>
    Anonymous = 0x8000
  }
}
