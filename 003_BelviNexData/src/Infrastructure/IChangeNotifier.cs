/*
 * Declares a one-method contract through which ChangeEvent values are published.
 */
using BelviNex.Core.Domain;

namespace BelviNex.Data.Infrastructure;

public interface IChangeNotifier
{
    void Publish(ChangeEvent change);
}
