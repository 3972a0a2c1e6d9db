/*
 * Holds the input for creating a repair as one positional record; it does no checking of its own.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Amounts are whole cents, both CustomerId and NewCustomer may be null, and DepositMethod is
/// "contanti" when the caller leaves it out.
/// </summary>
public sealed record RepairCreateRequest(
	string SiteCode,
	long? CustomerId,
	CustomerUpsertRequest? NewCustomer,
	string DeviceType,
	string? Brand,
	string? Model,
	string? Imei,
	string? Serial,
	string? Color,
	string? Issue,
	string? CosmeticState,
	string? Accessories,
	string? Notes,
	string? InternalNotes,
	long? EstimateCents,
	long DepositCents,
	long? TechnicianId,
	string? PromisedAt,
	RepairSecretsRequest? Secrets,
	string IdempotencyKey,
	string DepositMethod = "contanti"
);
