/*
 * Flat list of named permissions, grouped by area, such as sales, stock, repairs and
 * administration.
 */
namespace BelviNex.Core.Security;

/// <summary>
/// Members take implicit int values by position, so SalesCreate is 0 and SalesDiscount is 1.
/// Inserting or reordering members shifts every later value.
/// </summary>
public enum Permission
{
    SalesCreate, SalesDiscount, SalesCancel, SalesReturn, SalesViewAllSites,
    SalesInternalSca, CashClosure,
    StockView, StockIncrease, StockDecrease, StockTransfer, StockInventory,
    CostsView, PricesEdit, ProductsEdit, CustomersEdit, SuppliersEdit, SupplierPriceListsManage,
    RepairsCreate, RepairsEdit, RepairsSecretsView, RepairsCancel, RepairsReopen,
    TelecomEdit, TelecomCommissionsAll, EnergyEdit,
    AdminArea, ChatUse, ImportRun, PrintManage, TerminalsManage, OperatorsManage,
    SettingsEdit, DiagnosticsView, ServerControl, AuditView, ReportsView,
    SiteQuotesEdit, SiteSettingsEdit,
    MobileAlertsReceive
}
