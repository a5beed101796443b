namespace EstimationHelper.Data;

/// <summary>
/// 編集確定時に適用する文字列変換ルール。
/// Mode が None のときは何もしない。
/// </summary>
public sealed record TextConvertRule(TextConvertMode Mode, bool SkipSpace)
{
    public TextConvertRule() : this(TextConvertMode.None, false) { }

    public bool IsNoop => Mode == TextConvertMode.None;
}
