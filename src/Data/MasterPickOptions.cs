/*
 * Holds which master fields are written into an estimate row and how the category is joined to the
 * name, and keeps these choices in AppSettings. Load builds an instance from the stored strings,
 * Save writes them back, and ApplyTo writes the chosen fields of one master item into a row.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// マスタから追加するときの設定（貼り付ける項目・名称と分類の結合）。
/// AppSettings に文字列値で持ち、真偽は "1"／"0" で持つ（MeasureImportOptions と同じ形）。
/// </summary>
public sealed class MasterPickOptions
{
    /// <summary>
    /// AppSettings keys; each stores "1" or "0", except the join key, which stores the enum as a
    /// number.
    /// </summary>
    private const string KeyName  = "master.pick.name";
    private const string KeySpec  = "master.pick.spec";
    private const string KeyUnit  = "master.pick.unit";
    private const string KeyPrice = "master.pick.price";
    private const string KeyMemo  = "master.pick.memo";
    private const string KeyJoin  = "master.pick.join";

    public bool PasteName  { get; set; } = true;
    public bool PasteSpec  { get; set; } = true;
    public bool PasteUnit  { get; set; } = true;
    public bool PastePrice { get; set; } = true;
    /// <summary>マスタの備考を明細の備考へ書く。</summary>
    public bool PasteMemo  { get; set; } = true;

    public CategoryJoin JoinCategory { get; set; } = CategoryJoin.None;

    /// <summary>選ばれた項目を行へ書く（選ばれていない項目は単価を 0、文字列を空にする）。</summary>
    public void ApplyTo(EstimateNode node, string name, string category, string spec, string unit, decimal price, string remarks)
    {
        // An unselected field is cleared rather than left as it was; null spec, unit or remarks
        // become empty strings.
        node.Name              = PasteName  ? MeasureImportOptions.ComposeName(JoinCategory, category, name) : string.Empty;
        node.Specification     = PasteSpec  ? spec ?? string.Empty    : string.Empty;
        node.Unit              = PasteUnit  ? unit ?? string.Empty    : string.Empty;
        node.EstimateUnitPrice = PastePrice ? price                   : 0m;
        node.Remarks           = PasteMemo  ? remarks ?? string.Empty : string.Empty;
    }

    // ---------- AppSettings への読み書き ----------

    public static MasterPickOptions Load() => new()
    {
        PasteName    = AppSettings.GetString(KeyName)  != "0",
        PasteSpec    = AppSettings.GetString(KeySpec)  != "0",
        PasteUnit    = AppSettings.GetString(KeyUnit)  != "0",
        PastePrice   = AppSettings.GetString(KeyPrice) != "0",
        PasteMemo    = AppSettings.GetString(KeyMemo)  != "0",
        JoinCategory = AppSettings.GetString(KeyJoin) switch
        {
            "1" => CategoryJoin.Space,
            "2" => CategoryJoin.NewLine,
            _   => CategoryJoin.None,
        },
    };

    /// <summary>
    /// Load reads only an exact "0" as off, so any other stored value turns a switch on; for the
    /// join, Load knows "1" and "2" and maps any other number to None.
    /// </summary>
    public void Save()
    {
        AppSettings.SetString(KeyName,  PasteName  ? "1" : "0");
        AppSettings.SetString(KeySpec,  PasteSpec  ? "1" : "0");
        AppSettings.SetString(KeyUnit,  PasteUnit  ? "1" : "0");
        AppSettings.SetString(KeyPrice, PastePrice ? "1" : "0");
        AppSettings.SetString(KeyMemo,  PasteMemo  ? "1" : "0");
        AppSettings.SetString(KeyJoin,  ((int)JoinCategory).ToString());
    }
}
