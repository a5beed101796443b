/*
 * Rounds quantities and yen amounts using modes read from OptionsSettings or passed in; every path
 * ends in ApplyMode, where HalfUp rounds midpoints away from zero, Floor truncates toward zero and
 * Ceiling moves away from zero.
 */
namespace EstimationHelper.Data;

public static class Rounding
{
    public static decimal RoundQuantity(decimal value)
    {
        return RoundQuantity(value, OptionsSettings.GetSnapshot());
    }

    // 取得済みの snapshot を渡すためのオーバーロード。
    public static decimal RoundQuantity(decimal value, OptionsSnapshot s)
    {
        // With the flag on, magnitudes of 100 or more become whole numbers under QtyIntRoundMode,
        // e.g. 123.45 gives 123 under HalfUp; smaller values keep QtyDecimals.
        if (s.QtyForceIntAbove100 && Math.Abs(value) >= 100m)
            return ApplyMode(value, 0, s.QtyIntRoundMode);
        return ApplyMode(value, s.QtyDecimals, s.QtyRoundMode);
    }

    // 金額は小数0桁（円単位）で、設定された金額の丸めモードに従って丸める。
    // 数量の小数桁設定とは独立する。
    public static decimal RoundAmount(decimal value)
        => ApplyMode(value, 0, OptionsSettings.GetAmountRoundMode());

    // モード明示オーバーロード。
    // 対象外のモードは ApplyMode の default 分岐で原値を返す。
    public static decimal RoundAmount(decimal value, RoundMode mode)
        => ApplyMode(value, 0, mode);

    private static decimal ApplyMode(decimal value, int decimals, RoundMode mode) => mode switch
    {
        RoundMode.HalfUp => decimal.Round(value, decimals, MidpointRounding.AwayFromZero),
        RoundMode.Floor => RoundDown(value, decimals),
        RoundMode.Ceiling => RoundUp(value, decimals),
        _ => value,
    };

    /// <summary>
    /// Floor is truncation, so negatives move toward zero: -1.25 at one decimal scales to -12.5,
    /// truncates to -12 and gives -1.2.
    /// </summary>
    private static decimal RoundDown(decimal value, int decimals)
    {
        var factor = Pow10(decimals);
        return Math.Truncate(value * factor) / factor;
    }

    private static decimal RoundUp(decimal value, int decimals)
    {
        var factor = Pow10(decimals);
        var scaled = value * factor;
        var truncated = Math.Truncate(scaled);
        // 既に指定桁に収まっている値は繰り上げない
        if (scaled == truncated) return value;
        // Adds one unit away from zero: 1.21 at one decimal scales to 12.1, truncates to 12 and
        // gives 1.3; -1.21 gives -1.3.
        return (truncated + (value >= 0 ? 1m : -1m)) / factor;
    }

    private static decimal Pow10(int n)
    {
        decimal p = 1m;
        for (int i = 0; i < n; i++) p *= 10m;
        return p;
    }

    public static string Label(RoundMode m) => m switch
    {
        RoundMode.HalfUp => "四捨五入",
        RoundMode.Floor => "切り捨て",
        RoundMode.Ceiling => "切り上げ",
        _ => m.ToString(),
    };
}
