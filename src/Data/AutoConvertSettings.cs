/*
 * Keeps one conversion rule per column; AnyEnabled is true only when Enabled is set and at least
 * one column's rule has a Mode other than None.
 */
namespace EstimationHelper.Data;

/// <summary>
/// 編集確定時に自動で表記揺れを整える設定。
/// 列ごとに TextConvertRule を持つだけの素朴な構造。
/// </summary>
public sealed class AutoConvertSettings
{
    /// <summary>いずれかの列に1つでもルールが設定されているか。</summary>
    public bool AnyRuleConfigured =>
        !Name.IsNoop || !NameTail.IsNoop || !Specification.IsNoop || !Unit.IsNoop || !Remarks.IsNoop;

    /// <summary>有効フラグ + ルール設定の双方をまとめた判定。</summary>
    public bool AnyEnabled => Enabled && AnyRuleConfigured;

    /// <summary>
    /// Each column starts with a None rule, so a new instance reports AnyRuleConfigured false even
    /// though Enabled is true.
    /// </summary>
    public TextConvertRule Name { get; set; } = new();
    public TextConvertRule NameTail { get; set; } = new();
    public TextConvertRule Specification { get; set; } = new();
    public TextConvertRule Unit { get; set; } = new();
    public TextConvertRule Remarks { get; set; } = new();

    /// <summary>有効フラグ。false なら ルール構成に関わらず適用しない。</summary>
    public bool Enabled { get; set; } = true;
}
