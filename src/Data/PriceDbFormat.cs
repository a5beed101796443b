/*
 * Unknown is 0, so a default or unset value means no format was recognised.
 */
namespace EstimationHelper.Data;

/// <summary>公的単価データベースの形式判定結果（建設物価/積算資料）。</summary>
public enum PriceDbFormat
{
    Unknown = 0,
    KensetsuBukka = 1,  // 建設物価
    SekisanShiryo = 2   // 積算資料
}
