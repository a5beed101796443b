/*
 * Describes the font for each printed column as family, point size, alignment, bold and italic.
 * Its effective values fall back to defaults and clamp the size into 5 to 20 pt. PrintFontSet
 * holds eleven such specs, each given its own default at construction. It reports the largest
 * effective size over all of them or over the eight body columns only, and clones deeply by
 * cloning every spec.
 */
namespace EstimationHelper.Models;

/// <summary>
/// 印刷物の欄ごとの書体。
/// </summary>
public sealed class PrintFontSpec
{
    public const string DefaultFamily = "Yu Gothic UI";

    /// <summary>寸法の範囲（5〜20pt）。</summary>
    public const float MinSize = 5f;
    /// <summary>
    /// These are the bounds for EffectiveSize; Size itself accepts any value on assignment.
    /// </summary>
    public const float MaxSize = 20f;

    public string Family { get; set; } = DefaultFamily;
    /// <summary>
    /// Read through EffectiveSize, 0 or a negative size becomes 9, 3 clamps to 5, 24 clamps to 20
    /// and 12 stays 12.
    /// </summary>
    public float Size { get; set; } = 9f;
    /// <summary>
    /// Has no initializer, so alignment starts at Left (0).
    /// </summary>
    public PrintTextAlign Align { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    /// <summary>
    /// Null, empty or whitespace-only families fall back to DefaultFamily.
    /// </summary>
    public string EffectiveFamily => string.IsNullOrWhiteSpace(Family) ? DefaultFamily : Family;

    /// <summary>
    /// 寸法が未設定なら 9pt。範囲外の寸法は範囲内に丸める。
    /// </summary>
    public float EffectiveSize => Math.Clamp(Size <= 0 ? 9f : Size, MinSize, MaxSize);

    /// <summary>
    /// All members are value types or strings, so the member-wise copy shares nothing mutable with
    /// the source.
    /// </summary>
    public PrintFontSpec Clone() => new()
    {
        Family = Family,
        Size = Size,
        Align = Align,
        Bold = Bold,
        Italic = Italic
    };

    public static PrintFontSpec Make(float size, PrintTextAlign align, bool bold = false) => new()
    {
        Family = DefaultFamily,
        Size = size,
        Align = align,
        Bold = bold
    };
}

/// <summary>
/// 印刷物の欄ごとの書体の束。
/// </summary>
public sealed class PrintFontSet
{
    public PrintFontSpec Header { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Center, bold: true);
    public PrintFontSpec Number { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Center);
    public PrintFontSpec Name { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Left);
    public PrintFontSpec Spec { get; set; } = PrintFontSpec.Make(8f, PrintTextAlign.Left);
    public PrintFontSpec Qty { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Right);
    public PrintFontSpec Unit { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Center);
    public PrintFontSpec UnitPrice { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Right);
    public PrintFontSpec Amount { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Right);
    public PrintFontSpec Remarks { get; set; } = PrintFontSpec.Make(8f, PrintTextAlign.Left);
    public PrintFontSpec Subtotal { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Center, bold: true);
    public PrintFontSpec Total { get; set; } = PrintFontSpec.Make(9f, PrintTextAlign.Center, bold: true);

    public static PrintFontSet CreateDefault() => new();

    /// <summary>
    /// 全ての欄の書体で最も大きい寸法。
    /// </summary>
    public float MaxSize => All().Max(s => s.EffectiveSize);

    /// <summary>明細行の欄（見出し・小計・合計以外）で最も大きい寸法。</summary>
    public float MaxBodySize => new[] { Number, Name, Spec, Qty, Unit, UnitPrice, Amount, Remarks }.Max(s => s.EffectiveSize);

    /// <summary>
    /// Lazy iterator: the properties are read during enumeration, not when All is called. MaxSize
    /// runs over these eleven, while MaxBodySize leaves out Header, Subtotal and Total, so a 14 pt
    /// header with 9 pt body fonts gives 14 and 9.
    /// </summary>
    public IEnumerable<PrintFontSpec> All()
    {
        yield return Header;
        yield return Number;
        yield return Name;
        yield return Spec;
        yield return Qty;
        yield return Unit;
        yield return UnitPrice;
        yield return Amount;
        yield return Remarks;
        yield return Subtotal;
        yield return Total;
    }

    /// <summary>
    /// Each spec is cloned, so edits to the copy's specs never reach the original.
    /// </summary>
    public PrintFontSet Clone() => new()
    {
        Header = Header.Clone(),
        Number = Number.Clone(),
        Name = Name.Clone(),
        Spec = Spec.Clone(),
        Qty = Qty.Clone(),
        Unit = Unit.Clone(),
        UnitPrice = UnitPrice.Clone(),
        Amount = Amount.Clone(),
        Remarks = Remarks.Clone(),
        Subtotal = Subtotal.Clone(),
        Total = Total.Clone()
    };
}

/// <summary>印刷テキストの水平配置。</summary>
public enum PrintTextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}
