/*
 * A plain record for one unit of measure, with a sort position for IMasterSortable.
 */
namespace EstimationHelper.Models;

public class UnitMaster : IMasterSortable
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;

    // IMasterSortable: 並び順。
    public int SortOrder { get; set; }
}
