/*
 * Interface exposing the current UTC time, so the time source can be swapped.
 */
namespace BelviNex.Core.Logic;

public interface IClock { DateTimeOffset UtcNow { get; } }
