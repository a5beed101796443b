namespace EstimationHelper.Models;

/// <summary>フッタ・ヘッダの1項目</summary>
public enum HeaderFooterItem
{
    None = 0,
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

/// <summary>表紙テキストの水平配置。</summary>
public enum CoverAlign { Left, Center, Right }
/// <summary>表紙テキストの垂直配置。</summary>
public enum CoverVAlign { Top, Middle, Bottom }
/// <summary>表紙テキストの罫線包み。</summary>
public enum CoverBorder { None, Bottom, Box }
