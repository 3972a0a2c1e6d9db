/*
 * Immutable records carry energy cases and their file attachments: EnergyCaseDto is the full read
 * shape and embeds a list of AttachmentDto, while EnergyCaseUpsertRequest is a narrower write
 * shape. Money is held as whole cents in long fields, consumption as nullable doubles, and dates
 * as strings.
 */
using System;
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Record equality compares Attachments by the list's own Equals, which for ordinary lists is
/// reference equality, not element-by-element.
/// </summary>
public sealed record EnergyCaseDto(
    long Id,
    string SiteCode,
    long? CustomerId,
    string? CustomerName,
    string Kind,
    string? Pod,
    string? Pdr,
    string? CurrentProvider,
    double? AnnualKwh,
    double? AnnualSmc,
    long? BillAmountCents,
    string? OfferProvider,
    string? OfferName,
    string? OfferTermsJson,
    string? ComparisonJson,
    long? EstimatedSavingCents,
    long? CommissionCents,
    string Status,
    string? Deadline,
    long? OperatorId,
    string? OperatorName,
    string? Notes,
    IReadOnlyList<AttachmentDto> Attachments,
    string CreatedAt,
    string UpdatedAt,
    long Version);

public sealed record AttachmentDto(
    long Id,
    string RefType,
    long RefId,
    string FileName,
    string? ContentType,
    long SizeBytes,
    string Sha256,
    string CreatedAt);

/// <summary>
/// Unlike the DTO it has no Id, names, operator, attachments, timestamps or Version; its only
/// version field is the nullable ExpectedVersion.
/// </summary>
public sealed record EnergyCaseUpsertRequest(
    string SiteCode,
    long? CustomerId,
    string Kind,
    string? Pod,
    string? Pdr,
    string? CurrentProvider,
    double? AnnualKwh,
    double? AnnualSmc,
    long? BillAmountCents,
    string? OfferProvider,
    string? OfferName,
    string? OfferTermsJson,
    string? ComparisonJson,
    long? EstimatedSavingCents,
    long? CommissionCents,
    string Status,
    string? Deadline,
    string? Notes,
    long? ExpectedVersion);
