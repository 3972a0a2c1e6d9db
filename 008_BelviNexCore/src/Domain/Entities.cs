/*
 * Holds plain mutable record classes with no behaviour beyond property defaults. Timestamps are
 * kept as strings rather than date types and money as whole cents in long. Several classes carry a
 * Version that starts at 1 on a new object. Nothing here parses, compares or increments these
 * values. Required text defaults to an empty string, so a freshly built object never holds null in
 * those properties.
 */
namespace BelviNex.Core.Domain;

public class Terminal
{
    public long Id { get; set; }
    public string? SiteCode { get; set; }
    public string Name { get; set; } = "";
    public string MachineId { get; set; } = "";
    /// <summary>
    /// A new terminal starts as "pending" with no token hash, approval or revocation data; every
    /// one of those stays null or unchanged until other code sets it.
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
    /// Version starts at 1, not 0, for every versioned class in this file.
    /// </summary>
    public long Version { get; set; } = 1;
}

public class Session
{
    public long Id { get; set; }
    public long OperatorId { get; set; }
    /// <summary>
    /// TerminalId is nullable, so a session can exist without a terminal, while SiteCode is a
    /// required non-null string here, unlike the nullable SiteCode on Terminal and Operator.
    /// </summary>
    public long? TerminalId { get; set; }
    public string TokenHash { get; set; } = "";
    public string SiteCode { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string LastActivityAt { get; set; } = "";
    /// <summary>
    /// Revoked defaults to false, so a new session is not revoked until set.
    /// </summary>
    public bool Revoked { get; set; }
}

public class Operator
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public string? SiteCode { get; set; }
    public string PinHash { get; set; } = "";
    /// <summary>
    /// Extra permissions are kept as raw JSON text and start as null; nothing in this class parses
    /// or checks that text.
    /// </summary>
    public string? ExtraPermissionsJson { get; set; }
    public bool MustChangePin { get; set; }
    /// <summary>
    /// Active defaults to true here and on sites, customers, suppliers and offers, so a new object
    /// counts as active unless it is switched off.
    /// </summary>
    public bool Active { get; set; } = true;
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public long Version { get; set; } = 1;
}

public class Site
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsPrimary { get; set; }
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool Active { get; set; } = true;
}

public class Customer
{
    public long Id { get; set; }
    /// <summary>
    /// Kind starts as an empty string, which is not one of the CustomerKinds codes, so it has to be
    /// set before a OneOf check can pass.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string TaxCode { get; set; } = "";
    public string VatNumber { get; set; } = "";
    public string SdiCode { get; set; } = "";
    public string Pec { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Phone2 { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string Country { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool ConsentMarketing { get; set; }
    public bool IsSupplier { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>
    /// Customer text fields default to "" while the matching Supplier fields are nullable, so an
    /// absent value is "" on a customer but null on a supplier, and checks must handle both.
    /// </summary>
    public string LegacyCode { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public long Version { get; set; } = 1;
}

public class Supplier
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? VatNumber { get; set; }
    public string? TaxCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? Address { get; set; }
    public string? Zip { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }
    public string? Country { get; set; }
    public string? PaymentTerms { get; set; }
    public string? WhatsappChannel { get; set; }
    public string? Notes { get; set; }
    public bool Active { get; set; } = true;
    public string? LegacyCode { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public long Version { get; set; } = 1;
}

public class Category
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// ParentId is nullable, so a category may have no parent.
    /// </summary>
    public long? ParentId { get; set; }
    public string Kind { get; set; } = "";
}

public class PriceList
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool Visible { get; set; } = true;
}

public class Attachment
{
    public long Id { get; set; }
    public string RefType { get; set; } = "";
    public long RefId { get; set; }
    public string FileName { get; set; } = "";
    public string? ContentType { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// The hash is kept as a string; computing it and choosing its encoding happen outside this
    /// class.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public string StoredPath { get; set; } = "";
    public long? UploadedBy { get; set; }
    public string CreatedAt { get; set; } = "";
}

public class AuditEntry
{
    public long Id { get; set; }
    public string At { get; set; } = "";
    public long? OperatorId { get; set; }
    public long? TerminalId { get; set; }
    public string Action { get; set; } = "";
    public string? Entity { get; set; }
    /// <summary>
    /// EntityId is a string even though entity ids elsewhere are long, so numeric ids have to be
    /// converted. Before and after snapshots are optional JSON text.
    /// </summary>
    public string? EntityId { get; set; }
    public string? BeforeJson { get; set; }
    public string? AfterJson { get; set; }
}

public class TelecomOffer
{
    public long Id { get; set; }
    public string Carrier { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public long? MonthlyCents { get; set; }
    public long? ActivationCents { get; set; }
    public long? CommissionCents { get; set; }
    /// <summary>
    /// Commission can be given in cents, as a percentage, both or neither; all are nullable and
    /// nothing here chooses between them.
    /// </summary>
    public double? CommissionPercent { get; set; }
    public string? Notes { get; set; }
    public string ValidFrom { get; set; } = "";
    /// <summary>
    /// ValidTo is nullable while ValidFrom is a required string.
    /// </summary>
    public string? ValidTo { get; set; }
    public bool Active { get; set; } = true;
    public long Version { get; set; } = 1;
}

public class RepairEvent
{
    public long Id { get; set; }
    public long RepairId { get; set; }
    public string At { get; set; } = "";
    public long? OperatorId { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>
    /// FromStatus and ToStatus are free strings; nothing here limits them to RepairStatus codes.
    /// </summary>
    public string? FromStatus { get; set; }
    public string? ToStatus { get; set; }
    public string? Note { get; set; }
}
