/*
 * Draws the cover into a QuestPDF container. Compose keeps the fields accepted by
 * CoverContent.ShouldRender and places each one on its own layer, moved to its mm position after
 * conversion to points. ComposeField adds a background and border, then writes either a single
 * text cell or a label/value row. Write applies alignment, font size, colour and bold. Colour
 * strings pass through TryColor, which accepts only "#" followed by six hex digits.
 */
using System.Globalization;
using System.Linq;
using EstimationHelper.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Color = QuestPDF.Infrastructure.Color;

namespace EstimationHelper.Reports;

/// <summary>
/// 見積書表紙（EstimateBook の coverPreview 相当）の QuestPDF 描画。
/// カバーページをレイヤーにして表紙フィールドを mm 座標で絶対配置する。<br/>
/// 座標規約: layout は左上原点・mm（React 版と同じ）。PDF ポイント = mm × 2.8346457。
/// </summary>
public static class CoverPdfRenderer
{
    /// <summary>1mm のポイント換算。</summary>
    public const float PtPerMm = 2.8346457f;

    /// <summary>セル内側の余白。</summary>
    public const float PaddingPt = 2f;

    /// <summary>見出し・値の間隔。</summary>
    public const float LabelGapPt = 3f;

    /// <summary>
    /// 表紙コンテナを描画する（呼び出し側がカバーページを PageSize で確保する前提）。
    /// </summary>
    public static void Compose(IContainer container, CoverLayout layout, EstimateReportData data, string fontFamily)
    {
        // Filtering happens before any layers are built, so hidden and empty borderless fields
        // take no space.
        var fields = layout.Fields.Where(f => CoverContent.ShouldRender(f, data)).ToList();
        if (fields.Count == 0)
        {
            // With nothing to draw, the container still receives an empty text child and no layers
            // are created.
            container.Text(string.Empty);
            return;
        }

        container.Layers(layers =>
        {
            layers.PrimaryLayer().Extend(); // コンテナ全体を確保（それが無いと QuestPDF がコンテンツのバウンディングボックスにフィットさせる）
            foreach (var f in fields)
            {
                // Layout values in mm become points, for example XMm 20 gives 20 × 2.8346457 ≈
                // 56.69 pt.
                var x = f.XMm * PtPerMm;
                var y = f.YMm * PtPerMm;
                var w = f.WidthMm * PtPerMm;
                var h = f.HeightMm * PtPerMm;
                // Each layer is offset from the top-left of the page-sized primary layer. The
                // fixed Width and Height give the cell a definite box for alignment and borders.
                layers.Layer().TranslateX(x).TranslateY(y).Width(w).Height(h)
                    .Element(c => ComposeField(c, f, data, fontFamily));
            }
        });
    }

    private static void ComposeField(IContainer container, CoverField f, EstimateReportData data, string fontFamily)
    {
        var elem = container;
        // A colour that cannot be parsed leaves the cell without a background.
        if (!string.IsNullOrEmpty(f.BackColor) && TryColor(f.BackColor, out var bg))
            elem = elem.Background(bg);
        if (f.Border != CoverBorder.None && f.BorderWidth > 0)
        {
            // An unparsable border colour falls back to black. Box draws all four sides, and every
            // other non-None style draws only the bottom line.
            var bc = TryColor(f.BorderColor, out var c) ? c : Colors.Black;
            elem = f.Border == CoverBorder.Box
                ? elem.Border(f.BorderWidth).BorderColor(bc)
                : elem.BorderBottom(f.BorderWidth).BorderColor(bc);
        }

        var label = CoverContent.Label(f, data);
        var value = CoverContent.Value(f.Key, data);

        // Without a label column the cell shows the value, or the label when the value is empty.
        if (f.LabelWidthMm <= 0)
        {
            Write(elem.Padding(PaddingPt), value.Length > 0 ? value : label, f, f.ValueAlign, fontFamily);
            return;
        }

        // The padding wraps the whole row. The label column has a fixed width, for example 25 mm ≈
        // 70.87 pt, and the value takes the remaining width after a 3 pt gap.
        elem.Padding(PaddingPt).Row(row =>
        {
            row.ConstantItem(f.LabelWidthMm * PtPerMm)
                .Element(c => Write(c, label, f, f.LabelAlign, fontFamily, labelPart: true));
            row.RelativeItem()
                .PaddingLeft(LabelGapPt)
                .Element(c => Write(c, value, f, f.ValueAlign, fontFamily));
        });
    }

    private static void Write(IContainer container, string text, CoverField f, CoverAlign align, string fontFamily,
        bool labelPart = false)
    {
        // Any vertical setting other than Top or Middle aligns to the bottom, and any horizontal
        // setting other than Center or Right aligns to the left.
        container = f.VerticalAlign switch
        {
            CoverVAlign.Top => container.AlignTop(),
            CoverVAlign.Middle => container.AlignMiddle(),
            _ => container.AlignBottom(),
        };
        container = align switch
        {
            CoverAlign.Center => container.AlignCenter(),
            CoverAlign.Right => container.AlignRight(),
            _ => container.AlignLeft(),
        };

        var size = labelPart ? LabelFontSize(f) : f.FontSize;
        var textBlock = container.Text(text ?? string.Empty);
        textBlock.FontFamily(fontFamily).FontSize(size);
        if (TryColor(f.TextColor, out var color)) textBlock.FontColor(color);
        // Values are bold whenever Bold is set. A label is bold only if its size is not smaller
        // than the field font, so with FontSize 12 and LabelFontSize 9 the label stays regular.
        if (f.Bold && (!labelPart || size >= f.FontSize)) textBlock.Bold();
    }

    /// <summary>見出しの実フォントサイズ（pt）。</summary>
    public static float LabelFontSize(CoverField f) => f.LabelFontSize > 0 ? f.LabelFontSize : f.FontSize;

    /// <summary>"#RRGGBB" を QuestPDF の Color に変換する。</summary>
    public static bool TryColor(string? text, out Color color)
    {
        // Black is assigned first so the out value is defined when parsing fails.
        color = Colors.Black;
        var s = (text ?? string.Empty).Trim();
        // "#1A2B3C" is accepted, while "#FFF" and "1A2B3C" are rejected by the length or '#'
        // check.
        if (s.Length == 7 && s[0] == '#' && int.TryParse(s.Substring(1), NumberStyles.HexNumber, null, out _))
        {
            color = Color.FromHex(s);
            return true;
        }
        return false;
    }
}
