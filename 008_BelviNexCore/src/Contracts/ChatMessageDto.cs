/*
 * Defines chat message and channel shapes as immutable records.
 */
namespace BelviNex.Core.Contracts;

public sealed record ChatMessageDto(
    long Id,
    long ChannelId,
    long SenderId,
    string SenderName,
    string Body,
    long? AttachmentId,
    string? AttachmentName,
    string CreatedAt);

/// <summary>
/// SiteCode and LastMessageAt may be null.
/// </summary>
public sealed record ChatChannelDto(long Id, string Kind, string Name, string? SiteCode, int UnreadCount, string? LastMessageAt);
