/*
 * Immutable positional records carrying a requested repair edit and one repair history event.
 */
using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Only ExpectedVersion and DepositMethod are non-nullable; DepositMethod defaults to "contanti"
/// when omitted.
/// </summary>
public sealed record RepairUpdateRequest(long ExpectedVersion, string? Status, string? DeviceType, string? Brand, string? Model, string? Imei, string? Serial, string? Color, string? Issue, string? CosmeticState, string? Accessories, string? Diagnosis, string? WorkPerformed, string? Notes, string? InternalNotes, long? EstimateCents, long? DepositCents, long? TotalCents, long? TechnicianId, string? PromisedAt, string? EventNote, string? CancelReason, RepairSecretsRequest? Secrets, string DepositMethod = "contanti");

/// <summary>
/// At is text, and operator, status and note fields may be null.
/// </summary>
public sealed record RepairEventDto(long Id, string At, long? OperatorId, string? OperatorName, string Kind, string? FromStatus, string? ToStatus, string? Note);
