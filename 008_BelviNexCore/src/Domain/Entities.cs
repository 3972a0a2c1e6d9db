namespace BelviNex.Core.Domain;

public class Terminal
{
    public long Id { get; set; }
    public string? SiteCode { get; set; }
    public string Name { get; set; } = "";
    public string MachineId { get; set; } = "";
    /// <summary>
    /// A new terminal starts as "pending", a literal that is not in any code list shown.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string? TokenHash { get; set; }
    public string? PairingCode { get; set; }
    public string? ClientVersion { get; set; }
    public string? OsInfo { get; set; }
    public string? IpAddress { get; set; }
    public string? ApprovedAt { get; set; }
    public long? ApprovedBy { get; set; }
    public string? RevokedAt { get; set; }
    public string? LastSeenAt { get; set; }
    public string CreatedAt { get; set; } = "";
    /// <summary>
    /// Version starts at 1 and can be compared to spot concurrent edits, which are reported with
    /// ConcurrencyException.
    /// </summary>
    public long Version { get; set; } = 1;
}

public class Session
{
    public long Id { get; set; }
    public long OperatorId { get; set; }
    public long? TerminalId { get; set; }
    public string TokenHash { get; set; } = "";
    public string SiteCode { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    /// <summary>
    /// Times are kept as strings, so comparing expiry relies on them all using one sortable format.
    /// </summary>
    public string ExpiresAt { get; set; } = "";
    public string LastActivityAt { get; set; } = "";
    public bool Revoked { get; set; }
}
