/*
 * Builds the report data for one estimate. It loads the subtree under rootId, computes aggregates,
 * and groups children by parent in SortOrder then Id order. It then walks the tree depth-first,
 * making one ReportSection for each printed parent row, starting with the root's summary section.
 * Rows are numbered within each section using their level's numbering format, and subtotal rows
 * get no number. The first section's subtotal becomes the total from which tax and the grand total
 * follow; cover values come from the root, the company settings and the customer, and the cover
 * layout is read from app settings as JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EstimationHelper.Data;
using EstimationHelper.Licensing;
using EstimationHelper.Models;

namespace EstimationHelper.Reports;

/// <summary>
/// 見積1件の帳票データ（総括表・内訳の区分、表紙の値、ページ設定、表紙レイアウト）を組み立てます。
/// </summary>
public static class EstimateReportBuilder
{
    /// <summary>表紙レイアウト（JSON）を保存する app_settings のキー。</summary>
    public const string CoverLayoutKey = "cover.layout";

    public static EstimateReportData Build(NodeRepository repo, long rootId)
    {
        var nodes = repo.GetSubtreeOf(rootId);
        // Aggregates must be computed before any row reads Aggregate or the Display amounts.
        NodeAggregator.Compute(nodes);
        // First throws if rootId is not in the loaded subtree.
        var root = nodes.First(n => n.Id == rootId);
        // Nodes without a parent, such as the root, are left out of the child lookup.
        var children = nodes.Where(n => n.ParentId.HasValue).GroupBy(n => n.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList());
        var ps = new PageSettingsRepository().GetOrDefault(rootId);
        var sections = new List<ReportSection>();

        // 無料版は印刷できる階層を制限する。
        bool prints(int level) => ps.ShouldPrintSectionOf(level) && (!LicenseService.IsTrial || level <= LicenseService.TrialMaxPrintLevel);

        // 親行1つ分の区分を作り、その下の親行の区分を深さ優先で続ける。
        void addSection(EstimateNode parent, string number, string path)
        {
            // Only the root's section is the summary; all others are detail sections.
            var summary = parent.Id == rootId;
            var name = PdfBookmarkWriter.Flatten(parent.Name);
            var section = new ReportSection
            {
                Title = summary ? ps.SummarySectionTitle : string.Join(" ", new[] { number, name, ps.DetailSectionTitle }.Where(s => s.Length > 0)),
                DbLevel = parent.Level,
                ParentName = parent.Name,
                ParentNumber = number,
                Breadcrumb = path,
                IsSummary = summary,
                SubtotalLabel = summary ? ps.SummaryTotalLabel
                    : ps.SectionSubtotalInsertName ? name + " " + ps.SectionSubtotalLabel : ps.SectionSubtotalLabel,
            };
            // Child parents are gathered here and recursed into only after this section is added,
            // so the sections list runs root, A, A's sections, then B.
            var next = new List<(EstimateNode Node, string Number)>();
            // seq counts only non-subtotal rows, e.g. item, subtotal, item are numbered 1, blank,
            // 2.
            var seq = 0;
            foreach (var n in children.GetValueOrDefault(parent.Id) ?? new List<EstimateNode>())
            {
                var no = n.IsSubtotal ? string.Empty : FormatNumber(ps.GetFormatForDbLevel(n.Level), ++seq);
                section.Rows.Add(ToRow(n, no, ps));
                // A section is made only for a non-subtotal row that has children and whose level
                // passes prints(), which checks the page settings and the trial level limit.
                if (!n.IsSubtotal && children.ContainsKey(n.Id) && prints(n.Level)) next.Add((n, no));
            }

            // Section sums leave out subtotal rows and add only the other rows' amounts.
            var items = section.Rows.Where(r => !r.IsSubtotal).ToList();
            section.Subtotal = items.Sum(r => r.Amount);
            section.ActualSubtotal = items.Sum(r => r.ActualAmount);
            sections.Add(section);
            // The breadcrumb grows by one flattened name per level, e.g. "Root > A > B".
            foreach (var (n, no) in next) addSection(n, no, path + " > " + PdfBookmarkWriter.Flatten(n.Name));
        }

        // The root's section has no number.
        addSection(root, string.Empty, PdfBookmarkWriter.Flatten(root.Name));

        var company = AppSettings.GetCompanyInfo();
        // A root without CustomerId, or an Id not found, leaves every customer field empty.
        var customer = root.CustomerId is { } cid ? new CustomerRepository().GetAll().FirstOrDefault(c => c.Id == cid) : null;
        // sections[0] is always the root's summary section, because it is added first.
        var total = sections[0].Subtotal;
        // E.g. a total of 100,000 at rate 10 gives 10,000 before RoundAmount is applied.
        var tax = Rounding.RoundAmount(total * root.TaxRate / 100m);
        return new EstimateReportData
        {
            EstimateId = root.EstimateId ?? string.Empty,
            EstimateName = root.Name,
            IssueDate = root.IssueDate ?? string.Empty,
            ProjectLocation = root.ProjectLocation,
            CoverRemarks = root.CoverRemarks,
            Sections = sections,
            ConditionsText = root.ConditionsText,
            SkipConditionsPrint = root.SkipConditionsPrint,
            SubmissionDate = root.SubmissionDate,
            DeliveryDate = root.DeliveryDate,
            PageSettings = ps,
            CoverLayout = LoadCoverLayout(),
            IssuerName = company.Name,
            IssuerPostalCode = company.PostalCode,
            IssuerAddress = company.Address,
            IssuerTel = company.Tel,
            IssuerFax = company.Fax,
            IssuerContactPerson = company.ContactPerson,
            CustomerName = customer?.Name ?? string.Empty,
            CustomerHonorific = customer?.Honorific ?? string.Empty,
            CustomerPostalCode = customer?.PostalCode ?? string.Empty,
            CustomerAddress = customer?.Address ?? string.Empty,
            CustomerTel = customer?.Tel ?? string.Empty,
            TaxRate = root.TaxRate,
            ValidityText = root.CoverValidityIsDate ? JapaneseDate.Format(root.CoverValidityDate)
                : string.IsNullOrWhiteSpace(root.CoverValidityText) ? EstimateNode.DefaultCoverValidityText : root.CoverValidityText,
            TotalAmount = total,
            ActualTotalAmount = sections[0].ActualSubtotal,
            TaxAmount = tax,
            GrandTotal = total + tax,
        };
    }

    /// <summary>行1つを帳票の行にする。親行は集計値、経費行は 率(%)・計算元金額・金額。</summary>
    private static ReportSectionRow ToRow(EstimateNode n, string number, PageSettings ps)
    {
        // Subtotal rows carry only the aggregated amounts, and a blank name falls back to
        // InnerSubtotalLabel.
        if (n.IsSubtotal)
        {
            return new ReportSectionRow(number, string.IsNullOrWhiteSpace(n.Name) ? ps.InnerSubtotalLabel : n.Name, n.Specification, n.Remarks,
                null, string.Empty, null, n.Aggregate?.EstimateAmount ?? 0m, IsSubtotal: true,
                ActualAmount: n.Aggregate?.ActualAmount ?? 0m, ExecutionRemarks: n.ExecutionRemarks);
        }

        var amount = n.DisplayEstimateAmount;
        var actual = n.DisplayActualAmount;
        // Expense rows show their base amount in the price column with the percent unit, and
        // leaves show their own unit price. Parents show amount divided by quantity, e.g. 10,000 /
        // 3 = 3333.33; a zero quantity leaves the cell empty.
        decimal? price(decimal qty, decimal unitPrice, decimal expenseBase, decimal sum)
            => n.IsExpenseRow ? expenseBase : n.IsLeaf ? Nz(unitPrice) : qty == 0 ? null : decimal.Round(sum / qty, 2, MidpointRounding.AwayFromZero);
        return new ReportSectionRow(number, n.Name, n.Specification, n.Remarks, Nz(n.Quantity),
            n.IsExpenseRow ? EstimateNode.PercentUnit : n.Unit, price(n.Quantity, n.EstimateUnitPrice, n.ExpenseBaseEstimate, amount), amount,
            ActualUnit: n.IsExpenseRow ? EstimateNode.PercentUnit : n.ActualUnit, ActualQuantity: Nz(n.ActualQuantity),
            ActualUnitPrice: price(n.ActualQuantity, n.ActualUnitPrice, n.ExpenseBaseActual, actual), ActualAmount: actual,
            ExecutionRemarks: n.ExecutionRemarks);
    }

    /// <summary>
    /// Zero becomes null so the cell prints empty.
    /// </summary>
    private static decimal? Nz(decimal v) => v == 0 ? null : v;

    /// <summary>番号の書式で n 番目の番号を作る（Ａ,Ｂ / １,２ / 1,2 / 1) / (1) / 空欄）。</summary>
    private static string FormatNumber(NumberingFormat format, int n)
    {
        // Shifts each ASCII digit to its full-width form, e.g. "12" becomes "１２".
        string wide(string s) => new(s.Select(c => (char)(c - '0' + '０')).ToArray());
        switch (format)
        {
            case NumberingFormat.ZenkakuLetter:
                var letters = string.Empty;
                // Letter sequence without a zero digit: 1 gives Ａ, 26 gives Ｚ, 27 gives ＡＡ and 28
                // gives ＡＢ.
                for (var k = n; k > 0; k = (k - 1) / 26) letters = (char)('Ａ' + (k - 1) % 26) + letters;
                return letters;
            case NumberingFormat.ZenkakuDigit: return wide(n.ToString());
            case NumberingFormat.HankakuDigit: return n.ToString();
            case NumberingFormat.DigitParenRight: return n + ")";
            case NumberingFormat.DigitParens: return "(" + n + ")";
            // Any other format gives rows no number.
            default: return string.Empty;
        }
    }

    /// <summary>保存された表紙レイアウト。無い・壊れているときは既定の配置。</summary>
    internal static CoverLayout LoadCoverLayout()
    {
        // A JSON error falls back to the default layout; other exceptions reach the caller.
        try
        {
            var json = AppSettings.GetString(CoverLayoutKey);
            // A stored "null" deserializes to null and also falls back to the default.
            if (!string.IsNullOrWhiteSpace(json) && JsonSerializer.Deserialize<CoverLayout>(json!) is { } layout)
            {
                // The loaded layout is normalized before use.
                layout.Normalize();
                return layout;
            }
        }
        catch (JsonException)
        {
        }

        return CoverLayout.CreateDefault();
    }
}
