using BelviNex.Core.Domain;

namespace BelviNex.Data.Infrastructure;

/// <summary>
/// No-op implementation, so stores can be constructed and tested without delivering changes.
/// </summary>
public sealed class NullChangeNotifier : IChangeNotifier
{
    /// <summary>
    /// Deliberately empty: changes stay in the change feed but are never delivered.
    /// </summary>
    public void Publish(ChangeEvent change)
    {
    }
}
