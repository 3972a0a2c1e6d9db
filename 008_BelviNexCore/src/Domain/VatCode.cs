/*
 * Holds a VAT code: Kind defaults to "imponibile", Rate is a double and EcrDepartment is optional.
 */
namespace BelviNex.Core.Domain;

public class VatCode
{
    public string Code { get; set; } = "";
    public string Kind { get; set; } = "imponibile";
    public double Rate { get; set; }
    public string? Description { get; set; }
    public bool Active { get; set; } = true;
    public long? EcrDepartment { get; set; }
}
