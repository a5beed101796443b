/*
 * Holds the cover-page layout as plain data: grid settings, the fields placed on the page, and the
 * layout that lists those fields with the page size. CreateDefault builds one field for each
 * catalog key on a landscape A4 page. Normalize rebuilds Fields in catalog order after loading. It
 * fills in missing fields, non-positive sizes and blank colors from a fresh default layout. Copy
 * on a field or on the layout gives objects that share no mutable state with the source, so an
 * edited copy leaves the original untouched. SnapValue rounds millimetre positions to multiples of
 * the grid spacing.
 */
namespace EstimationHelper.Models;

/// <summary>表紙編集用のグリッド設定（QuestPDF 非依存の純データ）。</summary>
public sealed class CoverGridSettings
{
    /// <summary>
    /// Lower and upper bounds for SpacingMm; only Normalize applies them, and the setter accepts
    /// any value.
    /// </summary>
    public const float MinSpacingMm = 0.5f;
    public const float MaxSpacingMm = 50f;

    public bool Show { get; set; } = true;

    public float SpacingMm { get; set; } = 5f;

    public bool Snap { get; set; } = true;

    public void Normalize()
    {
        // Clamps the spacing into [0.5, 50]; for example 0 becomes 0.5 and 80 becomes 50.
        SpacingMm = Math.Min(MaxSpacingMm, Math.Max(MinSpacingMm, SpacingMm));
    }

    /// <summary>
    /// <paramref name="mm"/> をグリッド間隔へスナップする。Snap が false のとき、または
    /// <see cref="SpacingMm"/> が正でないときは値を変えずに返す。
    /// </summary>
    public float SnapValue(float mm)
    {
        // Written as !(SpacingMm > 0f) rather than SpacingMm <= 0f so that a NaN spacing, for
        // which every comparison is false, also returns the input unchanged.
        if (!Snap || !(SpacingMm > 0f))
        {
            return mm;
        }

        // Rounds to the nearest grid multiple, with halves going away from zero: at spacing 5,
        // 12.5 gives 2.5 → 3 → 15, and -12.5 gives -15.
        return (float)Math.Round(mm / SpacingMm, MidpointRounding.AwayFromZero) * SpacingMm;
    }
}

/// <summary>表紙グリッド上の1項目（ラベルと値）。</summary>
public sealed class CoverField
{
    /// <summary>
    /// Used as the initial text and border color, and by CoverLayout.Normalize to replace a blank
    /// TextColor or BorderColor.
    /// </summary>
    public const string DefaultTextColor = "#000000";

    /// <summary>
    /// Fields are matched to catalog entries by this exact string; Normalize overwrites it with the
    /// catalog key it was found under.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public bool Visible { get; set; } = true;

    public float XMm { get; set; }

    public float YMm { get; set; }

    /// <summary>
    /// A value of zero or less is replaced by the default field's width when Normalize runs;
    /// HeightMm and FontSize follow the same rule.
    /// </summary>
    public float WidthMm { get; set; }

    public float HeightMm { get; set; }

    /// <summary>ラベル列の幅（mm）。</summary>
    public float LabelWidthMm { get; set; }

    public float FontSize { get; set; } = 9f;

    /// <summary>ラベル文字の大きさ（pt）。</summary>
    public float LabelFontSize { get; set; }

    public bool Bold { get; set; }

    /// <summary>
    /// Defaults to Left, the first CoverAlign member.
    /// </summary>
    public CoverAlign ValueAlign { get; set; }

    public CoverAlign LabelAlign { get; set; } = CoverAlign.Right;

    public CoverVAlign VerticalAlign { get; set; } = CoverVAlign.Bottom;

    /// <summary>文字色（#RRGGBB）。</summary>
    public string TextColor { get; set; } = CoverField.DefaultTextColor;

    public CoverBorder Border { get; set; }

    /// <summary>枠線の太さ（pt）。</summary>
    public float BorderWidth { get; set; } = 1f;

    /// <summary>枠線の色（#RRGGBB）。</summary>
    public string BorderColor { get; set; } = CoverField.DefaultTextColor;

    /// <summary>背景色（#RRGGBB。空なら背景なし）。</summary>
    public string BackColor { get; set; } = string.Empty;

    /// <summary>
    /// MemberwiseClone is enough here because every member is a value type, an enum or an immutable
    /// string.
    /// </summary>
    public CoverField Copy()
    {
        return (CoverField)MemberwiseClone();
    }
}

/// <summary>
/// 見積書の表紙レイアウト（用紙サイズと、グリッド上の項目配置）。
/// QuestPDF を参照しない純粋なデータ。
/// </summary>
public sealed class CoverLayout
{
    /// <summary>項目キー。</summary>
    public static class Keys
    {
        /// <summary>
        /// Find and Normalize compare these with ordinal string equality. Changing a value stops
        /// existing fields with the old key from matching, and Normalize would then replace them
        /// with defaults.
        /// </summary>
        public const string Title = "title";
        public const string Lead = "lead";
        public const string Customer = "customer";
        public const string EstimateId = "estimate_id";
        public const string IssueDate = "issue_date";
        public const string SubmissionDate = "submission_date";
        public const string DeliveryDate = "delivery_date";
        public const string GrandTotal = "grand_total";      // 見積金額（合計、太字）
        public const string TotalAmount = "total_amount";    // 税抜金額
        public const string TaxAmount = "tax_amount";        // 消費税額
        public const string EstimateName = "estimate_name";
        public const string ProjectLocation = "project_location";
        public const string Validity = "validity";
        public const string IssuerName = "issuer_name";
        public const string IssuerAddress = "issuer_address";
        public const string IssuerTel = "issuer_tel";
        public const string IssuerFax = "issuer_fax";
        public const string IssuerPerson = "issuer_person";
        public const string Remarks = "remarks";
    }

    /// <summary>項目種別カタログ（挿入メニュー順。表示名）。</summary>
    public static readonly (string Key, string Name)[] Catalog =
    {
        (Keys.Title, "表題"),
        (Keys.Lead, "伺い文"),
        (Keys.Customer, "宛先"),
        (Keys.EstimateId, "見積ID"),
        (Keys.IssueDate, "発行日"),
        (Keys.SubmissionDate, "提出日"),
        (Keys.DeliveryDate, "納期"),
        (Keys.GrandTotal, "見積金額"),
        (Keys.TotalAmount, "税抜金額"),
        (Keys.TaxAmount, "消費税"),
        (Keys.EstimateName, "件名"),
        (Keys.ProjectLocation, "工事場所"),
        (Keys.Validity, "有効期限"),
        (Keys.IssuerName, "会社名"),
        (Keys.IssuerAddress, "会社住所"),
        (Keys.IssuerTel, "TEL"),
        (Keys.IssuerFax, "FAX"),
        (Keys.IssuerPerson, "担当者"),
        (Keys.Remarks, "備考")
    };

    /// <summary>レイアウト形式のバージョン。</summary>
    public int Version { get; set; } = 1;

    /// <summary>用紙の幅（mm・既定は横 A4 の 297）。</summary>
    public float PageWidthMm { get; set; } = 297f;

    /// <summary>用紙の高さ（mm・既定は横 A4 の 210）。</summary>
    public float PageHeightMm { get; set; } = 210f;

    /// <summary>
    /// The list may contain unknown keys or duplicates until Normalize runs. After that it holds
    /// exactly one field per Catalog entry, in Catalog order.
    /// </summary>
    public List<CoverField> Fields { get; set; } = new();

    /// <summary>
    /// Returns the first field with a matching key, or null when none matches.
    /// </summary>
    public CoverField? Find(string key)
    {
        return Fields.FirstOrDefault(f => f.Key == key);
    }

    /// <summary>
    /// The fields are copied one by one, so editing the copy's list or its fields does not affect
    /// this layout.
    /// </summary>
    public CoverLayout Copy()
    {
        return new CoverLayout
        {
            Version = Version,
            PageWidthMm = PageWidthMm,
            PageHeightMm = PageHeightMm,
            Fields = Fields.Select(f => f.Copy()).ToList()
        };
    }

    public static string NameOf(string key)
    {
        // When the key is not in Catalog, Array.Find returns a default tuple whose Name is null,
        // so the key itself is returned; for example "foo" gives "foo".
        return Array.Find(Catalog, c => c.Key == key).Name ?? key;
    }

    /// <summary>カタログ順への並べ直し・欠損項目の補完・用紙サイズ補正（読み込み直後に呼ぶ）。</summary>
    public void Normalize()
    {
        // Non-positive page sizes fall back to landscape A4, 297 × 210 mm, the same values as the
        // property defaults.
        if (PageWidthMm <= 0f)
        {
            PageWidthMm = 297f;
        }

        if (PageHeightMm <= 0f)
        {
            PageHeightMm = 210f;
        }

        // A fresh default layout is built on each call, so any default field copied in below is
        // its own object.
        CoverLayout defaults = CreateDefault();
        var normalized = new List<CoverField>();
        foreach ((string key, _) in Catalog)
        {
            // An existing field is reused and changed in place; a missing one is copied from the
            // defaults. The null-forgiving operator holds because CreateDefault adds a field for
            // every Catalog key.
            CoverField field = Find(key) ?? defaults.Find(key)!.Copy();
            field.Key = key;
            if (field.WidthMm <= 0f)
            {
                field.WidthMm = defaults.Find(key)!.WidthMm;
            }

            if (field.HeightMm <= 0f)
            {
                field.HeightMm = defaults.Find(key)!.HeightMm;
            }

            if (field.FontSize <= 0f)
            {
                field.FontSize = defaults.Find(key)!.FontSize;
            }

            if (string.IsNullOrWhiteSpace(field.TextColor))
            {
                field.TextColor = CoverField.DefaultTextColor;
            }

            if (string.IsNullOrWhiteSpace(field.BorderColor))
            {
                field.BorderColor = CoverField.DefaultTextColor;
            }

            normalized.Add(field);
        }

        // Fields whose keys are not in Catalog are dropped here. With duplicate keys, only the
        // first field (the one Find returns) is kept.
        Fields = normalized;
    }

    /// <summary>既定の初期配置（横 A4）。</summary>
    public static CoverLayout CreateDefault()
    {
        // Each call to add appends one field. Its positional arguments are x, y, width and height
        // in mm, then the label-column width in mm and the value font size in pt. Colors and
        // border width keep the CoverField defaults.
        var layout = new CoverLayout();
        void add(string key, string label, float x, float y, float w, float h, float lw, float size, bool bold = false, CoverAlign valueAlign = CoverAlign.Left, CoverBorder border = CoverBorder.None, float labelSize = 0f, CoverAlign labelAlign = CoverAlign.Right, CoverVAlign vAlign = CoverVAlign.Bottom)
        {
            layout.Fields.Add(new CoverField
            {
                Key = key,
                Label = label,
                XMm = x,
                YMm = y,
                WidthMm = w,
                HeightMm = h,
                LabelWidthMm = lw,
                FontSize = size,
                LabelFontSize = labelSize,
                Bold = bold,
                ValueAlign = valueAlign,
                LabelAlign = labelAlign,
                VerticalAlign = vAlign,
                Border = border
            });
        }

        // ───── 横 A4（297 × 210） ─────
        add(Keys.Title, "見　積　書", 14f, 22f, 268f, 14f, 0f, 26f, bold: true, valueAlign: CoverAlign.Center);
        // The title and lead span x 14–282 mm, leaving 14–15 mm side margins on the 297 mm page.
        add(Keys.Lead, "下記の通りお見積もり申し上げます。", 14f, 36f, 268f, 7f, 0f, 10f, valueAlign: CoverAlign.Center);

        // The customer field has no label and a zero label width, so the whole 122 mm width is
        // left for the name.
        add(Keys.Customer, "", 26f, 52f, 122f, 12f, 0f, 18f, bold: true);
        // The right-hand block starts at x 194 with width 88, ending at 282 mm to line up with the
        // right edge of the title; rows are 6 mm apart.
        add(Keys.EstimateId, "見積ID：", 194f, 52f, 88f, 6f, 18f, 9f, labelAlign: CoverAlign.Left);
        add(Keys.IssueDate, "発行日：", 194f, 58f, 88f, 6f, 18f, 9f, labelAlign: CoverAlign.Left);
        add(Keys.SubmissionDate, "提出日：", 194f, 64f, 88f, 6f, 18f, 9f, labelAlign: CoverAlign.Left);

        // The grand total is the most prominent amount, with a 22 pt bold value, a bottom rule and
        // a smaller 10 pt label.
        add(Keys.GrandTotal, "御見積金額：", 26f, 76f, 122f, 14f, 25f, 22f, bold: true, valueAlign: CoverAlign.Right, border: CoverBorder.Bottom, labelAlign: CoverAlign.Right, labelSize: 10f);
        add(Keys.TotalAmount, "税抜金額：", 26f, 89f, 122f, 7f, 25f, 11f, valueAlign: CoverAlign.Right, labelSize: 9f);
        add(Keys.TaxAmount, "消費税({税率}%)：", 26f, 95f, 122f, 7f, 25f, 11f, valueAlign: CoverAlign.Right, labelSize: 9f);

        add(Keys.EstimateName, "件　名：", 26f, 108f, 140f, 8f, 25f, 12f, bold: true);
        add(Keys.ProjectLocation, "工事場所：", 26f, 116f, 140f, 6f, 25f, 9f);
        add(Keys.Validity, "有効期限：", 26f, 122f, 140f, 6f, 25f, 9f);
        add(Keys.DeliveryDate, "納　　期：", 26f, 128f, 140f, 6f, 25f, 9f);

        add(Keys.IssuerName, "", 194f, 72f, 88.2f, 10f, 0f, 16f, bold: true);
        add(Keys.IssuerAddress, "", 194f, 82f, 88f, 6f, 0f, 9f);
        add(Keys.IssuerTel, "TEL：", 194f, 88f, 88f, 6f, 12f, 9f);
        add(Keys.IssuerFax, "FAX：", 194f, 94f, 88f, 6f, 12f, 9f);
        add(Keys.IssuerPerson, "担当：", 194f, 100f, 88f, 6f, 12f, 9f);

        // The remarks box runs from y 144 to 192 mm within the 210 mm page height and aligns its
        // text to the top.
        add(Keys.Remarks, "備　　考：", 26f, 144f, 246f, 48f, 25f, 9f, border: CoverBorder.Box, vAlign: CoverVAlign.Top);

        return layout;
    }
}

/// <summary>表紙テキストの水平配置。</summary>
public enum CoverAlign { Left, Center, Right }
/// <summary>表紙テキストの垂直配置。</summary>
public enum CoverVAlign { Top, Middle, Bottom }
/// <summary>表紙テキストの罫線包み。</summary>
public enum CoverBorder { None, Bottom, Box }
