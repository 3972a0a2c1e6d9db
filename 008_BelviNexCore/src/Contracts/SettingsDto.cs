/*
 * Wraps settings as a read-only map from string keys to string values.
 */
namespace BelviNex.Core.Contracts;
public sealed record SettingsDto(IReadOnlyDictionary<string, string> Values);
