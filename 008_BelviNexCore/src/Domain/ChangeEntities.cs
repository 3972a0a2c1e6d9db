/*
 * Snake_case string keys naming the kinds of record a change can refer to, from products and stock
 * through cases and payments to settings. Because they are const, callers can use them as switch
 * labels and attribute arguments.
 */
namespace BelviNex.Core.Domain;

public static class ChangeEntities
{
    public const string Product = "product";
    public const string Stock = "stock";
    public const string Customer = "customer";
    public const string Supplier = "supplier";
    public const string Sale = "sale";
    public const string Repair = "repair";
    /// <summary>
    /// Multi-word names join their words with underscores.
    /// </summary>
    public const string CashClosure = "cash_closure";
    public const string Chat = "chat";
    public const string Terminal = "terminal";
    public const string Operator = "operator";
    public const string PrintJob = "print_job";
    public const string TelecomCase = "telecom_case";
    public const string EnergyCase = "energy_case";
    public const string AdminPayment = "admin_payment";
    public const string Settings = "settings";
}
