/*
 * Keeps an ObservableCollection in step with a fresh list by editing it in place rather than
 * clearing it, and reports the start and end of each refresh through two static events that pass
 * the collection being refreshed. Identity builds a comparable key for an incoming row from the
 * fields that single it out, and falls back to the row itself.
 */
using System.Collections.ObjectModel;

namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Refreshes an observable collection in place. Rows that are equal at the same position are kept,
/// differing rows are replaced, surplus rows are removed and new rows are appended.
/// </summary>
public static class CollectionRefresh
{
    /// <summary>
    /// Raised before any change is made and, through the finally block, after the last one, even if
    /// an edit throws.
    /// </summary>
    public static event Action<object>? Starting;
    public static event Action<object>? Finished;

    /// <summary>Small stable identity key for incoming catalogue/statistics rows.</summary>
    public static object? Identity(object? item)
    {
        if (item is null)
        {
            return null;
        }
        // The type is paired with the id in the result, so equal ids from different row types give
        // different keys.
        var type = item.GetType();
        object? id = item is ITableRowIdentity table ? table.TableRowIdentity
            : item is BelviNex.Core.Contracts.ReportRow report ? report.Key
            : item is BelviNex.Core.Contracts.StatGroupDto group ? group.Key
            : item is BelviNex.Core.Contracts.StatPeriodDto period ? period.Period
            : item is BelviNex.Core.Contracts.StatProductDto product ? (product.ProductId, product.Code, product.Description, product.Category)
            : item is BelviNex.Core.Contracts.CommissionSummaryDto commission ? (commission.Period, commission.SiteCode, commission.OperatorId, commission.Basis)
            : item is BelviNex.Core.Contracts.CashOperatorSummaryDto cashOp ? (cashOp.OperatorId, cashOp.OperatorName)
            : item is BelviNex.Core.Contracts.CashMethodSummaryDto cashMethod ? cashMethod.Method
            : item is BelviNex.Core.Contracts.VatCodeDto vat ? vat.Code
            : item is BelviNex.Core.Contracts.TreasuryImportRow treasuryRow ? (treasuryRow.Fingerprint, treasuryRow.Occurrence)
            : type.GetProperty("Id")?.GetValue(item);
        return id is null ? item : (type, id);
    }

    public static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // The source is enumerated once, before Starting fires, so a lazy query is not run again
        // during the edits.
        var newItems = items.ToList();
        Starting?.Invoke(target);
        try
        {
            // Example: 5 current rows and 3 new ones compare 3 positions and then remove 2 rows
            // from the end. 2 current rows and 4 new ones compare 2 positions and then append 2
            // rows.
            var commonCount = Math.Min(target.Count, newItems.Count);
            for (var i = 0; i < commonCount; i++)
            {
                // The default comparer is used, so rows that compare equal (for example records
                // with the same values) are left in place and raise no replace notification.
                if (!EqualityComparer<T>.Default.Equals(target[i], newItems[i]))
                {
                    target[i] = newItems[i];
                }
            }
            while (target.Count > newItems.Count)
            {
                target.RemoveAt(target.Count - 1);
            }
            for (var i = commonCount; i < newItems.Count; i++)
            {
                target.Add(newItems[i]);
            }
        }
        finally
        {
            Finished?.Invoke(target);
        }
    }
}
