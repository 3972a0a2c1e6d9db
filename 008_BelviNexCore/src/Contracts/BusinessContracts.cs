/*
 * Immutable records describe a parsed catalog: BusinessCatalog pairs a stored BusinessDocument
 * with its BusinessParsed result, whose products are BusinessDevice entries, each holding
 * BusinessPlan price plans in whole cents.
 */
#nullable enable

using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>One installment/kasko plan for precisely one device.</summary>
public sealed record BusinessPlan(
    string PackageText,
    IReadOnlyList<string> Packages,
    long? InitialCents,
    long InstallmentCents,
    int Installments,
    IReadOnlyList<string> Payments,
    string Raw)
{
    /// <summary>
    /// Null when the initial amount is unknown; otherwise initial plus installment times count,
    /// e.g. 10000 + 2500 × 12 = 40000 cents.
    /// </summary>
    public long? DeviceSubtotalCents => InitialCents is null
        ? null
        : InitialCents.Value + InstallmentCents * Installments;
}

public sealed record BusinessDevice(
    string Id,
    string Title,
    string Category,
    int Page,
    IReadOnlyList<string> Colors,
    string? Kasko,
    IReadOnlyList<BusinessPlan> Plans,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Products, errors and warnings are lists that are kept separately from the Recognized flag.
/// </summary>
public sealed record BusinessParsed(
    bool Recognized,
    string? SourceDate,
    IReadOnlyList<BusinessDevice> Products,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings);

public sealed record BusinessDocument(
    long Id,
    string FileName,
    string Hash,
    string? SourceDate,
    string ReceivedAt,
    string Status,
    int Revision,
    string? ReviewNote);

public sealed record BusinessCatalog(
    BusinessDocument Document,
    BusinessParsed Parsed);
