/*
 * Immutable records for treasury transactions, bank-import previews and their rows, import commit
 * requests and payment allocation requests, with every money amount held as whole cents in a long.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Booking and value dates are plain strings, so no parsing or format check happens in this record;
/// ImportId and SourceRow are null when omitted.
/// </summary>
public sealed record TreasuryTransactionDto(
    long Id,
    long AccountId,
    string BookingDate,
    string ValueDate,
    string Description,
    long AmountCents,
    string BankReference,
    long AllocatedCents,
    string? ImportId = null,
    int? SourceRow = null);

public sealed record TreasuryImportRow(
    int Row,
    string BookingDate,
    string ValueDate,
    string Description,
    long AmountCents,
    string BankReference,
    string Fingerprint,
    int Occurrence,
    string Status,
    string? Error);

public sealed record TreasuryImportPreview(
    string Id,
    long AccountId,
    string FileName,
    IReadOnlyList<TreasuryImportRow> Rows,
    string Status);

/// <summary>
/// ConfirmAmbiguous is false unless the caller sets it.
/// </summary>
public sealed record TreasuryImportCommitRequest(
    IReadOnlyList<int> Rows,
    bool ConfirmAmbiguous = false);

public sealed record TreasuryAllocationRequest(
    long PaymentId,
    long AmountCents,
    long ExpectedVersion,
    string RequestId,
    string? Note = null);
