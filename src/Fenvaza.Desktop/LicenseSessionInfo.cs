using System;

namespace Fenvaza.Desktop
{
  /// <summary>
  /// The session state saved on this PC: the account the server knows, the
  /// state it reported, and when the licence was last renewed or tried.
  /// </summary>
  public sealed record LicenseSessionInfo
  {
    /// <summary>
    /// Null when the server has not given a value. ReadSession returns a record with every member
    /// empty when there is no session file or it cannot be read.
    /// </summary>
    public string? Email { get; init; }

    public string? Company { get; init; }

    /// <summary>
    /// ativa | trial | expirada
    /// </summary>
    public string? ServerState { get; init; }

    /// <summary>
    /// When the last proof was renewed by the server.
    /// </summary>
    public DateTime? RenewedUtc { get; init; }

    /// <summary>
    /// When the last renewal was TRIED: nothing is retried more often than
    /// once an hour.
    /// </summary>
    public DateTime? AttemptUtc { get; init; }

    /// <summary>
    /// The server no longer knows this computer: the user signs in again.
    /// </summary>
    public bool SignInAgain { get; init; }
  }
}
