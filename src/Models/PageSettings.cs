/*
 * Holds one estimate's print settings, each property starting at its printing default: page rows
 * and row height, column header texts, column hiding flags, numbering formats per level, titles
 * and subtotal labels, fill colours, fonts, header and footer slots, and margins. Derived members
 * combine the raw flags. Hiding quantity also hides unit price and amount, and a row's unit price
 * is also hidden when the row is lump-sum and HideUnitPriceForLumpSum is set. ShouldPrintSectionOf
 * clamps MaxPrintLevel into 1 to 5 before comparing, so 0 prints only level 1 and 9 acts as 5.
 * GetFormatForDbLevel maps database level n onto NumFmtL(n-1), and leaves levels 1 and below, and
 * 7 and above, unnumbered.
 */
namespace EstimationHelper.Models;

/// <summary>
/// 見積ごとの印刷設定。
/// </summary>
public class PageSettings
{
    /// <summary>印刷できる階層の上限。</summary>
    public const int MaxLevel = 5;

    public long EstimateRootId { get; set; }

    /// <summary>
    /// Neither this nor RowHeightPt is range-checked here; the values are returned exactly as set.
    /// </summary>
    public int RowsPerPage { get; set; } = 15;
    public float RowHeightPt { get; set; } = 30f;

    // 列見出しの文言
    public string HdrNumber { get; set; } = "番号";
    public string HdrName { get; set; } = "名称";
    public string HdrSpec { get; set; } = "摘要";
    public string HdrQty { get; set; } = "数量";
    public string HdrUnit { get; set; } = "単位";
    public string HdrUnitPrice { get; set; } = "単価";
    public string HdrAmount { get; set; } = "金額";
    public string HdrRemarks { get; set; } = "備考";

    /// <summary>
    /// 一式の行で単価を印刷しないフラグ（<see cref="HidesUnitPriceFor"/> 参照）。
    /// </summary>
    public bool HideUnitPriceForLumpSum { get; set; }

    /// <summary>金額を印刷しないフラグ。</summary>
    public bool HideAmount { get; set; }

    /// <summary>単価を印刷しないフラグ。</summary>
    public bool HideUnitPrice { get; set; }

    /// <summary>数量を印刷しないフラグ。数量を印刷しなければ単価・金額も印刷しない。</summary>
    public bool HideQuantity { get; set; }

    /// <summary>
    /// Only HideQuantity feeds this, unlike HidesUnitPrice and HidesAmount, which also follow
    /// HideQuantity.
    /// </summary>
    public bool HidesQuantity => HideQuantity;

    /// <summary>数量を印刷しないときは単価も印刷しない。</summary>
    public bool HidesUnitPrice => HideUnitPrice || HideQuantity;

    /// <summary>数量を印刷しないときは金額も印刷しない。</summary>
    public bool HidesAmount => HideAmount || HideQuantity;

    /// <summary>
    /// 当該行で単価を印刷しないか。一式の行では <see cref="HideUnitPriceForLumpSum"/> も見る。
    /// </summary>
    public bool HidesUnitPriceFor(bool isLumpSum) => HidesUnitPrice || (HideUnitPriceForLumpSum && isLumpSum);

    public bool SummaryLeadInsertName { get; set; }

    public bool SectionSubtotalInsertName { get; set; }

    /// <summary>
    /// Has no initializer, so it starts at default(NumberingFormat), which is ZenkakuLetter (0);
    /// GetFormatForDbLevel uses it for database level 2.
    /// </summary>
    public NumberingFormat NumFmtL1 { get; set; }

    public NumberingFormat NumFmtL2 { get; set; } = NumberingFormat.ZenkakuDigit;

    public NumberingFormat NumFmtL3 { get; set; } = NumberingFormat.DigitParens;

    public NumberingFormat NumFmtL4 { get; set; } = NumberingFormat.DigitParenRight;

    /// <summary>
    /// Defaults to None, so rows at database level 6 print no number until this is changed.
    /// </summary>
    public NumberingFormat NumFmtL5 { get; set; } = NumberingFormat.None;

    /// <summary>
    /// 印刷する最大階層（<see cref="ShouldPrintSectionOf"/> 参照）。
    /// </summary>
    public int MaxPrintLevel { get; set; } = MaxLevel;

    public string SummarySectionTitle { get; set; } = "総括表";

    public string DetailSectionTitle { get; set; } = "内訳";

    public string SummaryLeadText { get; set; } = "";

    /// <summary>総括表の末尾行のラベル。</summary>
    public string SummaryTotalLabel { get; set; } = "合計";

    /// <summary>中分類の小計行のラベル。</summary>
    public string SectionSubtotalLabel { get; set; } = "小計";

    /// <summary>下位区分計の小計行のラベル。</summary>
    public string InnerSubtotalLabel { get; set; } = "小計";

    /// <summary>
    /// Each Enabled flag pairs with the ARGB integer that follows it. The colour constants need
    /// unchecked casts because values with an FF alpha byte, such as 0xFFD9D9D9, exceed
    /// int.MaxValue and become negative ints.
    /// </summary>
    public bool ColorHeaderEnabled { get; set; } = true;

    /// <summary>見出し行の塗りつぶし（RGB(217, 217, 217)）。</summary>
    public int ColorHeaderArgb { get; set; } = unchecked((int)0xFFD9D9D9);

    public bool ColorTotalEnabled { get; set; } = true;

    /// <summary>末尾の合計行の塗りつぶし（RGB(239, 239, 239)）。</summary>
    public int ColorTotalArgb { get; set; } = unchecked((int)0xFFEFEFEF);

    public bool ColorParentEnabled { get; set; } = true;

    /// <summary>総括表の上位工種行の塗りつぶし（RGB(245, 245, 245)）。</summary>
    public int ColorParentArgb { get; set; } = unchecked((int)0xFFF5F5F5);

    public bool ColorSectionSubtotalEnabled { get; set; } = true;

    /// <summary>中分類の小計行の塗りつぶし（RGB(239, 239, 239)）。</summary>
    public int ColorSectionSubtotalArgb { get; set; } = unchecked((int)0xFFEFEFEF);

    public bool ColorInnerSubtotalEnabled { get; set; } = true;

    /// <summary>下位区分計の小計行の塗りつぶし（RGB(255, 249, 196)）。</summary>
    public int ColorInnerSubtotalArgb { get; set; } = unchecked((int)0xFFFFF9C4);

    public bool BudgetNoColor { get; set; } = true;

    /// <summary>
    /// The initializer runs per instance, so each settings object gets its own font set rather than
    /// a shared one.
    /// </summary>
    public PrintFontSet Fonts { get; set; } = PrintFontSet.CreateDefault();

    public HeaderFooterItem HeaderLeft { get; set; } = HeaderFooterItem.SectionTitle;

    /// <summary>
    /// Has no initializer, so the centre header slot starts at HeaderFooterItem.None and stays
    /// empty by default.
    /// </summary>
    public HeaderFooterItem HeaderCenter { get; set; }

    public HeaderFooterItem HeaderRight { get; set; } = HeaderFooterItem.EstimateName;

    public HeaderFooterItem FooterLeft { get; set; } = HeaderFooterItem.Breadcrumb;

    public HeaderFooterItem FooterCenter { get; set; } = HeaderFooterItem.PageOfTotal;

    public HeaderFooterItem FooterRight { get; set; } = HeaderFooterItem.IssueDate;

    /// <summary>
    /// Margins are in millimetres while RowHeightPt is in points; all four margins default to 15.
    /// </summary>
    public float MarginTopMm { get; set; } = 15f;

    /// <summary>
    /// 見出しのいずれかの欄が使われているか。
    /// </summary>
    public bool HasHeader => HeaderLeft != HeaderFooterItem.None || HeaderCenter != HeaderFooterItem.None || HeaderRight != HeaderFooterItem.None;

    /// <summary>
    /// 脚注のいずれかの欄が使われているか。
    /// </summary>
    public bool HasFooter => FooterLeft != HeaderFooterItem.None || FooterCenter != HeaderFooterItem.None || FooterRight != HeaderFooterItem.None;

    /// <summary>見出し・脚注のいずれかの欄でその項目が使われているか。</summary>
    public bool UsesItem(HeaderFooterItem item)
        => HeaderLeft == item || HeaderCenter == item || HeaderRight == item
           || FooterLeft == item || FooterCenter == item || FooterRight == item;

    public float MarginBottomMm { get; set; } = 15f;


    public float MarginLeftMm { get; set; } = 15f;

    public float MarginRightMm { get; set; } = 15f;

    /// <summary>
    /// この階層の区分を印刷するか。Lv1 は常に印刷し、それ以外は印刷する最大階層以下を印刷する。
    /// </summary>
    public bool ShouldPrintSectionOf(int dbLevel) => dbLevel <= 1 || dbLevel <= Math.Clamp(MaxPrintLevel, 1, MaxLevel);

    /// <summary>
    /// データベースの階層から番号の書式を引く。
    /// Lv2〜Lv6 は <see cref="NumFmtL1"/>〜<see cref="NumFmtL5"/>、それ以外は番号なし。
    /// </summary>
    public NumberingFormat GetFormatForDbLevel(int dbLevel) => dbLevel switch
    {
        2 => NumFmtL1,
        3 => NumFmtL2,
        4 => NumFmtL3,
        5 => NumFmtL4,
        6 => NumFmtL5,
        _ => NumberingFormat.None,
    };

    /// <summary>
    /// Only the root id is set; every other property takes its initializer, for example 15 rows per
    /// page at 30 pt and a fresh default font set.
    /// </summary>
    public static PageSettings CreateDefault(long estimateRootId) => new() { EstimateRootId = estimateRootId };
}

/// <summary>フッタ・ヘッダの1項目</summary>
public enum HeaderFooterItem
{
    /// <summary>
    /// Zero is the value unset slots such as HeaderCenter hold, and the value HasHeader and
    /// HasFooter compare against.
    /// </summary>
    None = 0,
    /// <summary>
    /// Members after None take implicit values 1 to 11 in declaration order, so inserting one in
    /// the middle renumbers every later member.
    /// </summary>
    SectionTitle,       // 節タイトル
    EstimateName,       // 見積件名
    EstimateId,         // 見積ID
    IssueDate,          // 作成日付
    CompanyName,        // 会社名
    Breadcrumb,         // パンくず情報
    PageNumber,         // ページ番号
    PageOfTotal,        // 現在ページ/総ページ
    TotalPages,         // 総ページ
    ProjectLocation,    // 工事場所
    CustomerName,       // 御客様名
}

/// <summary>行番号の表示体系（見積明細/合計明細）。</summary>
public enum NumberingFormat
{
    /// <summary>全角文字(大)</summary>
    ZenkakuLetter = 0,
    /// <summary>全角数字</summary>
    ZenkakuDigit = 1,
    /// <summary>半角数字</summary>
    HankakuDigit = 2,
    /// <summary>数字＋右カッコ</summary>
    DigitParenRight = 3,
    /// <summary>数字を括弧で囲む</summary>
    DigitParens = 4,
    /// <summary>使用しない（＝空欄）。</summary>
    None = 5
}
