/*
 * Immutable record pairing repair tracking data with its key, token hash, revision, revocation
 * flag and expiry string.
 */
using System.Text.Json;

namespace BelviNex.Core.Contracts;

public sealed record RepairTrackingPublication(string RepairKey, string TokenHash, long Revision, bool Revoked, string ExpiresAt, RepairTrackingData Data);
