namespace EstimationHelper.Data;

/// <summary>
/// 自社情報（会社名・住所 等）。
/// 未入力項目は空文字。
/// 保存先: <see cref="AppSettings"/> の company.* キー群。
/// </summary>
public sealed class CompanyInfo
{
    /// <summary>
    /// Every field starts as empty, but the setters do not reject null assigned later.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Tel { get; set; } = string.Empty;
    public string Fax { get; set; } = string.Empty;
    public string ContactPerson { get; set; } = string.Empty;
}
