/*
 * Request body that names one operator by a numeric id.
 */
namespace BelviNex.Core.Contracts;

public sealed record ChatDirectRequest(long OperatorId);
