/*
 * Immutable dashboard snapshot for one site and business date: sales totals in cents split into
 * cash and card, repair, stock and pending counts, recent sales and repairs, and alerts.
 */
namespace BelviNex.Core.Contracts;

public sealed record DashboardDto(string SiteCode,string BusinessDate,int SalesCount,long SalesTotalCents,long CashCents,long CardCents,int OpenRepairs,int ReadyRepairs,int RepairsDueToday,int LowStockCount,int PendingTerminals,int UnreadMessages,int PendingAdminPayments,IReadOnlyList<SaleDto> RecentSales,IReadOnlyList<RepairDto> RecentRepairs,IReadOnlyList<string> Alerts);
