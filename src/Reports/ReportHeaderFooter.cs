/*
 * Draws the page header and footer rows of the QuestPDF estimate reports from the PageSettings
 * carried in EstimateReportData. Each of the left, center and right slots holds a
 * HeaderFooterItem. ComposeZones lays out one zone when exactly one slot is used and three equal
 * zones otherwise. WriteItem then renders each item as page counters, a bold section title or
 * plain text. Breadcrumb text is shortened from the left to fit its zone, using a rough
 * per-character width estimate. The header row also ends in a fixed-width cell for a chunk tag.
 */
using EstimationHelper.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace EstimationHelper.Reports;

public sealed class ReportHeaderFooter
{
    public const float HeaderRowHeight = 20f;
    /// <summary>
    /// Used both as the width reserved when sizing header zones and as the width of the tag cell,
    /// so the two stay in step.
    /// </summary>
    public const float ChunkTagWidth = 46f;
    public const float FooterRowHeight = 16f;
    public const float FooterPaddingTop = 4f;
    public const float TablePaddingTop = 4f;

    private readonly EstimateReportData _data;
    private readonly float _fontSize;
    private readonly float _titleFontSize;
    private readonly string _titlePrefix;

    /// <summary>
    /// fontSize is used for item text, titleFontSize for the bold section title, and titlePrefix is
    /// inserted before the section title.
    /// </summary>
    public ReportHeaderFooter(EstimateReportData data, float fontSize = 9f, float titleFontSize = 13f, string titlePrefix = "")
    {
        _data = data;
        _fontSize = fontSize;
        _titleFontSize = titleFontSize;
        _titlePrefix = titlePrefix;
    }

    public void ComposeFooter(PageDescriptor page, ReportSection? section = null)
    {
        PageSettings ps = _data.PageSettings;
        // When HasFooter is false, no footer element is added to the page at all.
        if (!ps.HasFooter)
        {
            return;
        }

        // The footer has no tag cell, so no extra width is reserved for it.
        page.Footer().PaddingTop(FooterPaddingTop).Height(FooterRowHeight).Row(r =>
        {
            ComposeZones(r, ps.FooterLeft, ps.FooterCenter, ps.FooterRight, section, 0f);
        });
    }

    public void ComposeHeaderRow(RowDescriptor r, ReportSection? section, string chunkTag)
    {
        PageSettings ps = _data.PageSettings;
        // Row items are added left to right, so composing the zones first places the tag cell at
        // the far right of the header.
        ComposeZones(r, ps.HeaderLeft, ps.HeaderCenter, ps.HeaderRight, section, ChunkTagWidth);

        // The tag is drawn one point smaller than the item text, in dark grey.
        r.ConstantItem(ChunkTagWidth)
            .AlignRight()
            .AlignMiddle()
            .Text(chunkTag)
            .FontSize(_fontSize - 1f)
            .FontColor(Colors.Grey.Darken2);
    }

    /// <summary>
    /// 左・中央・右ゾーンを共通規則で描く。使用項目が1つならその位置の1ゾーンのみ、
    /// それ以外は3ゾーンに配置する。
    /// </summary>
    public void ComposeZones(RowDescriptor r, HeaderFooterItem left, HeaderFooterItem center, HeaderFooterItem right, ReportSection? section, float extraWidth)
    {
        // Counts the slots holding an item; zoneWidth, which only breadcrumb fitting uses, is
        // based on this count, with at least one zone.
        int used = new[] { left, center, right }.Count(i => i != HeaderFooterItem.None);
        float zoneWidth = ZoneWidth(Math.Max(1, used), extraWidth);

        // A single used slot gets one full-width item aligned to its own side, so its text can use
        // the whole row.
        if (used == 1)
        {
            if (left != HeaderFooterItem.None)
            {
                r.RelativeItem().AlignLeft().AlignMiddle().Text(t => WriteItem(t, left, section, zoneWidth));
            }
            else if (center != HeaderFooterItem.None)
            {
                r.RelativeItem().AlignCenter().AlignMiddle().Text(t => WriteItem(t, center, section, zoneWidth));
            }
            else
            {
                r.RelativeItem().AlignRight().AlignMiddle().Text(t => WriteItem(t, right, section, zoneWidth));
            }

            return;
        }

        // When no slot or two or more slots are used, three equal items are laid out. This keeps
        // the center text centred even when a side slot is empty, since an empty slot writes
        // nothing.
        r.RelativeItem().AlignLeft().AlignMiddle().Text(t => WriteItem(t, left, section, zoneWidth));
        r.RelativeItem().AlignCenter().AlignMiddle().Text(t => WriteItem(t, center, section, zoneWidth));
        r.RelativeItem().AlignRight().AlignMiddle().Text(t => WriteItem(t, right, section, zoneWidth));
    }

    private void WriteItem(TextDescriptor t, HeaderFooterItem item, ReportSection? section, float zoneWidth)
    {
        // Limits each zone to one line, with QuestPDF ending overflowing text in an ellipsis.
        t.ClampLines(1, "…");
        switch (item)
        {
            case HeaderFooterItem.None:
                break;
            case HeaderFooterItem.PageNumber:
                t.CurrentPageNumber().FontSize(_fontSize);
                break;
            case HeaderFooterItem.TotalPages:
                t.TotalPages().FontSize(_fontSize);
                break;
            // Renders as, for example, "3 / 12", with both numbers filled in by QuestPDF on each
            // page.
            case HeaderFooterItem.PageOfTotal:
                t.CurrentPageNumber().FontSize(_fontSize);
                t.Span(" / ").FontSize(_fontSize);
                t.TotalPages().FontSize(_fontSize);
                break;
            case HeaderFooterItem.SectionTitle:
                // Drawn in the title size and in bold, unlike the other items.
                t.Span(SectionTitleText(section)).FontSize(_titleFontSize).Bold();
                break;
            default:
                // Any other item goes through ItemText, and an empty result adds no span.
                string text = ItemText(item, section, zoneWidth);
                if (!string.IsNullOrEmpty(text))
                {
                    t.Span(text).FontSize(_fontSize);
                }

                break;
        }
    }

    private string SectionTitleText(ReportSection? section)
    {
        if (section == null)
        {
            return string.Empty;
        }

        // For example, a section titled "Work" gives "【 Work 】", and with prefix "Main" it gives
        // "【 Main Work 】".
        return string.IsNullOrEmpty(_titlePrefix) ? $"【 {section.Title} 】" : $"【 {_titlePrefix} {section.Title} 】";
    }

    private float ZoneWidth(int zoneCount, float reserved)
    {
        PageSettings ps = _data.PageSettings;
        // Printable width in points is ReportTable.PageWidth minus both margins converted from mm,
        // with negative margins treated as zero, minus the reserved width.
        float printWidth = ReportTable.PageWidth
                           - Math.Max(0f, ps.MarginLeftMm) * CoverPdfRenderer.PtPerMm
                           - Math.Max(0f, ps.MarginRightMm) * CoverPdfRenderer.PtPerMm
                           - reserved;
        // Divides the printable width among the zones and subtracts a 6 pt gap, with a 60 pt
        // floor. For example, 500 pt over 2 zones gives 244, and 100 pt over 3 zones gives 60.
        return Math.Max(60f, printWidth / Math.Max(1, zoneCount) - 6f);
    }

    private static float EstimateTextWidth(string s, float fontSize)
    {
        float width = 0f;
        foreach (char c in s)
        {
            // A full-width character counts as one em and any other as 0.55 em. At 9 pt, "ABC"
            // estimates to 14.85 and three full-width characters to 27.
            width += fontSize * (IsFullWidth(c) ? 1.0f : 0.55f);
        }

        return width;
    }

    private static bool IsFullWidth(char c)
    {
        // Characters below 0x1100 are always half-width. Only the listed ranges count as
        // full-width; everything else, including surrogate halves, counts as half-width.
        return c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF)
                                           || (c >= 0xAC00 && c <= 0xD7A3)
                                           || (c >= 0xF900 && c <= 0xFAFF)
                                           || (c >= 0xFE30 && c <= 0xFE6F)
                                           || (c >= 0xFF00 && c <= 0xFF60)
                                           || (c >= 0xFFE0 && c <= 0xFFE6));
    }

    /// <summary>
    /// Keeps the end of the breadcrumb and prepends "…", so the part that stays visible is the end
    /// of the text.
    /// </summary>
    private string FitBreadcrumb(string text, float zone)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (EstimateTextWidth(text, _fontSize) <= zone)
        {
            return text;
        }

        // The ellipsis falls outside the full-width ranges, so it costs 0.55 em, which is 4.95 at
        // 9 pt.
        float budget = zone - EstimateTextWidth("…", _fontSize);
        int start = text.Length;
        float used = 0f;
        // Walks back from the last character and stops at the first one that would exceed the
        // budget. For example, with a 30 pt zone at 9 pt and "ABCDEFGHIJ" (49.5 estimated), the
        // budget is 25.05, five characters fit (24.75), and the result is "…FGHIJ".
        for (int i = text.Length - 1; i >= 0; i--)
        {
            used += EstimateTextWidth(text[i].ToString(), _fontSize);
            if (used > budget)
            {
                break;
            }

            start = i;
        }

        // If not even the last character fits, it is kept anyway, so the result is at least "…"
        // plus one character.
        if (start >= text.Length)
        {
            start = text.Length - 1;
        }

        return "…" + text.Substring(start);
    }

    private string ItemText(HeaderFooterItem item, ReportSection? section, float zoneWidth)
    {
        switch (item)
        {
            case HeaderFooterItem.SectionTitle:
                return SectionTitleText(section);
            case HeaderFooterItem.EstimateName:
                // Labelled items return an empty string when their value is blank, so WriteItem
                // draws nothing instead of a bare label.
                return string.IsNullOrWhiteSpace(_data.EstimateName) ? string.Empty : "工事名: " + _data.EstimateName;
            case HeaderFooterItem.EstimateId:
                return string.IsNullOrWhiteSpace(_data.EstimateId) ? string.Empty : "見積ID: " + _data.EstimateId;
            case HeaderFooterItem.IssueDate:
                return string.IsNullOrWhiteSpace(_data.IssueDate) ? string.Empty : "発行日: " + _data.IssueDate;
            case HeaderFooterItem.CompanyName:
                // The company name has no label and is shown as given, with null becoming empty.
                return _data.IssuerName ?? string.Empty;
            case HeaderFooterItem.Breadcrumb:
                return FitBreadcrumb(section?.Breadcrumb ?? string.Empty, zoneWidth);
            case HeaderFooterItem.ProjectLocation:
                return string.IsNullOrWhiteSpace(_data.ProjectLocation) ? string.Empty : "工事場所: " + _data.ProjectLocation;
            case HeaderFooterItem.CustomerName:
                // The honorific is appended after a space and the result is trimmed, so an empty
                // honorific leaves no trailing space.
                return string.IsNullOrWhiteSpace(_data.CustomerName)
                    ? string.Empty
                    : (_data.CustomerName + " " + _data.CustomerHonorific).Trim();
            default:
                return string.Empty;
        }
    }
}
