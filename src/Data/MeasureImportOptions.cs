/*
 * Holds the choices for importing measured rows into estimate nodes: which of six columns to
 * paste, how to join a category onto the name, and two display flags. Load builds an instance from
 * string settings, ApplyTo copies one row into a node according to the flags, and Save writes
 * every value back. Booleans are stored as "1" or "0", and the join mode as its integer value.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// 取り込みの設定。AppSettings に文字列値で持ち、真偽は "1"／"0" で持つ。
/// </summary>
public sealed class MeasureImportOptions
{
    /// <summary>
    /// Load and Save must use the same key for each value, or a saved choice is lost on the next
    /// Load.
    /// </summary>
    private const string KeyFile       = "measure.import.file";
    private const string KeyName       = "measure.import.name";
    private const string KeySpec       = "measure.import.spec";
    private const string KeyUnit       = "measure.import.unit";
    private const string KeyQty        = "measure.import.qty";
    private const string KeyPrice      = "measure.import.price";
    private const string KeyMemo       = "measure.import.memo";
    private const string KeyJoin       = "measure.import.join";
    private const string KeyGroup      = "measure.import.group";
    private const string KeyUnassigned = "measure.import.unassigned";

    /// <summary>
    /// Stored under KeyFile; a missing setting loads as an empty string.
    /// </summary>
    public string        LastFilePath  { get; set; } = string.Empty;

    /// <summary>見積材料名へ書く列。</summary>
    public bool PasteName     { get; set; } = true;
    /// <summary>見積材料規格へ書く列。</summary>
    public bool PasteSpec     { get; set; } = true;
    public bool PasteUnit     { get; set; } = true;
    /// <summary>数量へ書く列。</summary>
    public bool PasteQuantity { get; set; } = true;
    /// <summary>「単価」列を書く列。物件側の見積単価へ。</summary>
    public bool PastePrice    { get; set; } = true;
    /// <summary>摘要へ書く列（積算ヘルパー側の備考欄）。</summary>
    public bool PasteMemo     { get; set; } = true;

    /// <summary>
    /// Load reads this from KeyJoin, where only "1" and "2" select a join; any other stored value
    /// gives None.
    /// </summary>
    public CategoryJoin JoinCategory { get; set; } = CategoryJoin.None;

    /// <summary>材料をその行の工種の下に入れる。</summary>
    public bool GroupByTrade { get; set; }

    /// <summary>未設定行も表示する（既定 off）。</summary>
    public bool ShowUnassigned { get; set; }

    /// <summary>貼り付け先の列が何も選ばれていない（反映しても何も書かれない）かどうか。</summary>
    public bool NothingSelected => !PasteName && !PasteSpec && !PasteUnit
        && !PasteQuantity && !PastePrice && !PasteMemo;

    /// <summary>見積材料名へ書く文字列（JoinCategory で分類を付ける）。</summary>
    public string ComposeName(MeasureRow r) => ComposeName(JoinCategory, r.Category, r.Name);

    /// <summary>名称に分類を <paramref name="join"/> の方法で付ける（マスタからの追加と共通）。</summary>
    public static string ComposeName(CategoryJoin join, string? category, string? name)
    {
        name ??= string.Empty;
        // Only the category is trimmed, not the name; for example category " Pipe " with name
        // "VP50" gives "Pipe VP50" under Space and "Pipe\nVP50" under NewLine.
        string cat  = (category ?? string.Empty).Trim();
        // With None, or a category that is null or only whitespace, the name comes back unchanged,
        // and a null name becomes empty.
        if (join == CategoryJoin.None || cat.Length == 0) return name;
        return join == CategoryJoin.NewLine ? cat + "\n" + name : cat + " " + name;
    }

    /// <summary>選ばれた列を節点へ書く（選ばれていない列は数量・単価を 0、規格・単位・摘要などを空にする）。</summary>
    public void ApplyTo(EstimateNode node, MeasureRow r)
    {
        // Every field is assigned whether or not its column is selected, so unselected columns
        // wipe what the node held before; a null price becomes 0 even when PastePrice is on.
        node.Name              = PasteName     ? ComposeName(r)       : string.Empty;
        node.Specification     = PasteSpec     ? (r.Spec   ?? string.Empty) : string.Empty;
        node.Unit              = PasteUnit     ? (r.Unit   ?? string.Empty) : string.Empty;
        node.Quantity          = PasteQuantity ? r.Quantity            : 0m;
        node.EstimateUnitPrice = PastePrice    ? (r.Price ?? 0m)       : 0m;
        node.Remarks           = PasteMemo     ? (r.Memo   ?? string.Empty) : string.Empty;
    }

    // ---------- AppSettings への読み書き ----------

    public static MeasureImportOptions Load()
    {
        // The six paste flags treat only "0" as off, so a missing key leaves them on, matching the
        // property defaults.
        var o = new MeasureImportOptions
        {
            LastFilePath = AppSettings.GetString(KeyFile) ?? string.Empty,
            PasteName    = AppSettings.GetString(KeyName)  != "0",
            PasteSpec    = AppSettings.GetString(KeySpec)  != "0",
            PasteUnit    = AppSettings.GetString(KeyUnit)  != "0",
            PasteQuantity = AppSettings.GetString(KeyQty)  != "0",
            PastePrice   = AppSettings.GetString(KeyPrice) != "0",
            PasteMemo    = AppSettings.GetString(KeyMemo)  != "0",
        };
        o.JoinCategory = AppSettings.GetString(KeyJoin) switch
        {
            "1" => CategoryJoin.Space,
            "2" => CategoryJoin.NewLine,
            _   => CategoryJoin.None,
        };
        // These two flags work the other way: only "1" turns them on, so a missing key leaves them
        // off.
        o.GroupByTrade  = AppSettings.GetString(KeyGroup) == "1";
        o.ShowUnassigned = AppSettings.GetString(KeyUnassigned) == "1";
        return o;
    }

    public void Save()
    {
        // Every key is written on each call, including values that did not change.
        AppSettings.SetString(KeyFile,   LastFilePath);
        AppSettings.SetString(KeyName,   PasteName     ? "1" : "0");
        AppSettings.SetString(KeySpec,   PasteSpec     ? "1" : "0");
        AppSettings.SetString(KeyUnit,   PasteUnit     ? "1" : "0");
        AppSettings.SetString(KeyQty,    PasteQuantity ? "1" : "0");
        AppSettings.SetString(KeyPrice,  PastePrice    ? "1" : "0");
        AppSettings.SetString(KeyMemo,   PasteMemo     ? "1" : "0");
        // Writes the enum's integer value; Load maps "1" and "2" back and treats anything else as
        // None.
        AppSettings.SetString(KeyJoin,   ((int)JoinCategory).ToString());
        AppSettings.SetString(KeyGroup,  GroupByTrade   ? "1" : "0");
        AppSettings.SetString(KeyUnassigned, ShowUnassigned ? "1" : "0");
    }
}
