/*
 * Immutable request carrying a feed URL and a feed token that may be null.
 */
namespace BelviNex.Core.Contracts;

public sealed record UpdateFeedSettingsRequest(string FeedUrl, string? FeedToken);
