/*
 * Carries a message body to send; AttachmentId may be null, and RequestId defaults to null.
 */
namespace BelviNex.Core.Contracts;

public sealed record ChatSendRequest(string Body, long? AttachmentId, string? RequestId = null);
