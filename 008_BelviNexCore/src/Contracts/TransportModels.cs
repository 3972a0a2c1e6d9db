/*
 * Three immutable records: request bodies for creating and for receiving a transport, and a result
 * shape carrying status, string timestamps and a version number.
 */
namespace BelviNex.Core.Contracts;

public sealed record TransportCreateRequest(
    string Kind,
    long RefId,
    string FromSite,
    string ToSite,
    double Quantity,
    string RequestId,
    long? SerialUnitId = null,
    string? Note = null);

public sealed record TransportReceiveRequest(
    string RequestId,
    long ExpectedVersion,
    string? Note = null);

/// <summary>
/// ReceivedAt, Note and SerialUnitId are nullable and may be absent.
/// </summary>
public sealed record TransportDto(
    long Id,
    string Kind,
    long RefId,
    string Description,
    string FromSite,
    string ToSite,
    double Quantity,
    long? SerialUnitId,
    string Status,
    string? Note,
    string CreatedAt,
    string? ReceivedAt,
    long Version);
