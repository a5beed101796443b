/*
 * A plain data record for one material price entry, with text descriptors, a decimal unit price
 * and the sort position that IMasterSortable requires.
 */
namespace EstimationHelper.Models;

public class MaterialMaster : IMasterSortable
{
    public long Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Trade { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Spec { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// A decimal keeps prices exact when they are added or multiplied.
    /// </summary>
    public decimal UnitPrice { get; set; }
    public string Supplier { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;

    // IMasterSortable: 並び順。
    public int SortOrder { get; set; }
}
