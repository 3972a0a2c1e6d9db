/*
 * Settings for one import run: a site code, per-area on/off flags that all default to true, an
 * optional reference date and a stock-overwrite switch.
 */
namespace BelviNex.Danea;

public sealed class ImportOptions
{
    public string SiteCode { get; set; } = "colli-aminei";
    public bool ImportCustomers { get; set; } = true;
    public bool ImportProducts { get; set; } = true;
    public bool ImportStock { get; set; } = true;
    public bool ImportDocuments { get; set; } = true;
    public bool ImportMovements { get; set; } = true;
    /// <summary>
    /// Stays null unless set, since no default date is given here.
    /// </summary>
    public string? ReferenceDate { get; set; }
    public bool OverwriteStockLevels { get; set; } = false;
}
