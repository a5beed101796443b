/*
 * Describes each master table as data: parallel arrays of field definitions and model property
 * names, plus delegates to its repository. Values are read and written as strings by reflection,
 * so the editor and the importer need no per-type code. MasterCsvImporter maps a header row to
 * fields and parses each data row into a new item. It marks each item as add, update or error by
 * its key, then applies the preview, inserting new items with fresh sort orders and copying only
 * the mapped columns into existing ones.
 */
using System.Collections;
using System.Globalization;
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// マスタ 1 種類分 (材料・単価・単位・顧客) の列と保存先。マスタ管理画面と CSV 取込が共用する。
/// 列はモデルのプロパティ名で持ち、値は文字列でやり取りする。
/// </summary>
public sealed class MasterTable
{
    public string Title { get; init; } = string.Empty;
    public MasterCsvField[] Fields { get; init; } = Array.Empty<MasterCsvField>();
    /// <summary>Fields と同じ並びのモデルのプロパティ名。</summary>
    public string[] Properties { get; init; } = Array.Empty<string>();
    /// <summary>取込で既存行と突き合わせる列 (空なら名称で突き合わせる)。</summary>
    public int KeyIndex { get; init; }
    /// <summary>
    /// The field that must not be empty on import and that stands in for the key when the key field
    /// is empty.
    /// </summary>
    public int NameIndex { get; init; }
    /// <summary>
    /// These defaults do nothing, except Create, which throws, so a table built without the
    /// factories cannot make items.
    /// </summary>
    public Func<IList> Load { get; init; } = () => new List<object>();
    public Func<IMasterSortable> Create { get; init; } = () => throw new InvalidOperationException();
    public Action<IMasterSortable> Insert { get; init; } = _ => { };
    public Action<IMasterSortable> Update { get; init; } = _ => { };
    public Action<IEnumerable<long>> DeleteMany { get; init; } = _ => { };
    public Action<IEnumerable<(long Id, int SortOrder)>> SaveOrder { get; init; } = _ => { };

    /// <summary>
    /// For materials the code is the key, so rows with an empty code are matched by name.
    /// </summary>
    public static MasterTable Materials()
    {
        var r = new MaterialRepository();
        return new()
        {
            Title = "材料",
            Fields = Make(("コード", "code|品番|番号"), ("工種", "trade"), ("区分", "category|分類"), ("名称", "name|品名|材料名"),
                ("規格", "spec|摘要|仕様"), ("単位", "unit"), ("単価", "price|unit_price|金額"), ("仕入先", "supplier|メーカー"), ("備考", "remarks|メモ")),
            Properties = ["Code", "Trade", "Category", "Name", "Spec", "Unit", "UnitPrice", "Supplier", "Remarks"],
            KeyIndex = 0, NameIndex = 3,
            Load = r.GetAll, Create = () => new MaterialMaster(),
            Insert = m => r.Insert((MaterialMaster)m), Update = m => r.Update((MaterialMaster)m),
            DeleteMany = r.DeleteMany, SaveOrder = r.UpdateSortOrders,
        };
    }

    public static MasterTable UnitPrices()
    {
        var r = new UnitPriceRepository();
        return new()
        {
            Title = "単価",
            Fields = Make(("コード", "code|品番|番号"), ("名称", "name|品名"), ("単位", "unit"), ("単価", "price|unit_price|金額"), ("備考", "remarks|メモ")),
            Properties = ["Code", "Name", "Unit", "UnitPrice", "Remarks"],
            KeyIndex = 0, NameIndex = 1,
            Load = r.GetAll, Create = () => new UnitPriceMaster(),
            Insert = m => r.Insert((UnitPriceMaster)m), Update = m => r.Update((UnitPriceMaster)m),
            DeleteMany = r.DeleteMany, SaveOrder = r.UpdateSortOrders,
        };
    }

    /// <summary>
    /// For units and customers the key and the name are the same field, so matching is by name
    /// alone.
    /// </summary>
    public static MasterTable Units()
    {
        var r = new UnitRepository();
        return new()
        {
            Title = "単位",
            Fields = Make(("名称", "name|単位|unit"), ("備考", "remarks|メモ")),
            Properties = ["Name", "Remarks"],
            KeyIndex = 0, NameIndex = 0,
            Load = r.GetAll, Create = () => new UnitMaster(),
            Insert = m => r.Insert((UnitMaster)m), Update = m => r.Update((UnitMaster)m),
            DeleteMany = r.DeleteMany, SaveOrder = r.UpdateSortOrders,
        };
    }

    public static MasterTable Customers()
    {
        var r = new CustomerRepository();
        return new()
        {
            Title = "顧客",
            Fields = Make(("名称", "name|顧客名|会社名|宛名"), ("敬称", "honorific"), ("郵便番号", "postal|〒"), ("住所", "address"),
                ("電話", "tel|電話番号"), ("備考", "remarks|メモ")),
            Properties = ["Name", "Honorific", "PostalCode", "Address", "Tel", "Remarks"],
            KeyIndex = 0, NameIndex = 0,
            Load = r.GetAll, Create = () => new Customer(),
            Insert = m => r.Insert((Customer)m), Update = m => r.Update((Customer)m),
            DeleteMany = r.DeleteMany, SaveOrder = r.UpdateSortOrders,
        };
    }

    /// <summary>
    /// Each field's Index is its position, which is also the position of its property in
    /// Properties; aliases are split on '|'.
    /// </summary>
    private static MasterCsvField[] Make(params (string Title, string Aliases)[] fields) =>
        fields.Select((f, i) => new MasterCsvField { Index = i, Title = f.Title, Aliases = f.Aliases.Split('|') }).ToArray();

    /// <summary>
    /// Reads the property by name and formats it with the invariant culture, so decimals round-trip
    /// through TrySet; null reads as an empty string.
    /// </summary>
    public string Get(object item, int field) =>
        Convert.ToString(item.GetType().GetProperty(Properties[field])!.GetValue(item), CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>文字列を列へ書く。数値列で読めない値なら false とエラー内容。</summary>
    public bool TrySet(object item, int field, string text, out string error)
    {
        error = string.Empty;
        var prop = item.GetType().GetProperty(Properties[field])!;
        text = (text ?? string.Empty).Trim();
        // Any property that is not decimal is set to the trimmed text, so such properties must be
        // strings.
        if (prop.PropertyType != typeof(decimal))
        {
            prop.SetValue(item, text);
            return true;
        }
        // Commas and both yen signs are removed before parsing: "¥1,200" becomes "1200" and is
        // stored as 1200, and a blank cell is stored as 0.
        var s = text.Replace(",", "").Replace("¥", "").Replace("￥", "");
        if (s.Length == 0) { prop.SetValue(item, 0m); return true; }
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) { prop.SetValue(item, d); return true; }
        // On failure the property keeps its earlier value, and the message names the field title
        // and the trimmed text.
        error = $"{Fields[field].Title}が数値ではありません: {text}";
        return false;
    }

    /// <summary>突き合わせのキー (キー列が空なら名称)。</summary>
    public string KeyOf(object item)
    {
        // Key and name are both trimmed, so " A1 " and "A1" match.
        var key = Get(item, KeyIndex).Trim();
        return key.Length > 0 ? key : Get(item, NameIndex).Trim();
    }
}

/// <summary>
/// マスタの CSV 取込・Excel 貼付: 見出しで列を対応付け、キーで追加/上書きを決めてから反映する。
/// </summary>
public static class MasterCsvImporter
{
    /// <summary>表 (先頭行が見出し) を読み、プレビュー行にする。</summary>
    public static List<MasterCsvRow> Preview(MasterTable table, List<List<string>> cells)
    {
        var result = new List<MasterCsvRow>();
        // With no rows, not even a header, the preview is empty.
        if (cells.Count == 0) return result;
        var map = MapHeader(table, cells[0]);
        // The name column is required, since every row needs a name and the name may serve as the
        // key.
        if (!map.Contains(table.NameIndex))
            throw new InvalidDataException($"見出しに「{table.Fields[table.NameIndex].Title}」の列がありません。\n先頭行に列の見出しを入れてください。");

        // Existing rows are indexed by key; when several share a key, the first one loaded is the
        // one an import row is matched to.
        var existing = table.Load().Cast<object>().GroupBy(table.KeyOf).ToDictionary(g => g.Key, g => g.First());
        var seen = new HashSet<string>();
        var sources = cells.Skip(1).Select((c, i) => new MasterCsvSourceRow { LineNumber = i + 2, Cells = c })
            .Where(s => s.Cells.Any(c => !string.IsNullOrWhiteSpace(c)));
        foreach (var src in sources)
        {
            var item = table.Create();
            var errors = new List<string>();
            for (var col = 0; col < map.Length; col++)
            {
                // Unmapped columns and cells past the end of a short row are skipped; if two
                // header cells map to one field, the later one wins.
                if (map[col] < 0 || col >= src.Cells.Count) continue;
                if (!table.TrySet(item, map[col], src.Cells[col], out var error)) errors.Add(error);
            }
            if (table.Get(item, table.NameIndex).Length == 0) errors.Add("名称が空です。");
            var key = table.KeyOf(item);
            // The duplicate check runs only for rows with no other error, so a bad row does not
            // claim a key and block a later good row with the same key.
            if (errors.Count == 0 && !seen.Add(key)) errors.Add($"同じキー「{key}」の行が前にあります。");
            var action = errors.Count > 0 ? MasterCsvAction.Error
                : existing.ContainsKey(key) ? MasterCsvAction.Update : MasterCsvAction.Add;
            // Values are read back from the parsed item, so the preview shows normalized numbers
            // such as 1200 rather than the source text.
            result.Add(new MasterCsvRow
            {
                LineNumber = src.LineNumber,
                Action = action,
                Item = item,
                Key = key,
                Values = table.Fields.Select(f => table.Get(item, f.Index)).ToArray(),
                Message = string.Join(" ", errors),
            });
        }
        return result;
    }

    /// <summary>プレビューの行を反映する。上書きは取込元に列がある項目 (見出し <paramref name="header"/> で対応付いた列) だけを書き換える。</summary>
    public static MasterCsvResult Apply(MasterTable table, List<string> header, IEnumerable<MasterCsvRow> rows)
    {
        // The mapping is rebuilt from the header so that an update writes only the fields present
        // in the source.
        var mapped = MapHeader(table, header);
        // Existing rows are reloaded here, so a row added to the database after the preview is
        // matched too.
        var existing = table.Load().Cast<IMasterSortable>().GroupBy(i => table.KeyOf(i)).ToDictionary(g => g.Key, g => g.First());
        var result = new MasterCsvResult();
        // New items go after the current last sort order, starting at 1 on an empty table: with
        // orders 1 to 7, inserts get 8, 9 and so on.
        var nextOrder = existing.Count == 0 ? 1 : existing.Values.Max(i => i.SortOrder) + 1;
        foreach (var row in rows)
        {
            if (row.Action == MasterCsvAction.Error || row.Item is not IMasterSortable item)
            {
                result.Skipped++;
                if (row.Message.Length > 0) result.Errors.Add($"{row.LineNumber} 行目: {row.Message}");
                continue;
            }
            if (existing.TryGetValue(row.Key, out var old))
            {
                // Each mapped value is copied by reading it as a string and writing it back
                // through TrySet, whose result is ignored; fields not in the header keep their
                // stored values.
                foreach (var f in table.Fields.Where(f => mapped.Contains(f.Index))) table.TrySet(old, f.Index, table.Get(item, f.Index), out _);
                table.Update(old);
                result.Updated++;
            }
            else
            {
                item.SortOrder = nextOrder++;
                table.Insert(item);
                // Adding the inserted item to existing makes a later row with the same key update
                // it instead of inserting a second one.
                existing[row.Key] = item;
                result.Added++;
            }
        }
        return result;
    }

    /// <summary>見出しの各列が、どの項目に当たるか (当たらなければ -1)。</summary>
    private static int[] MapHeader(MasterTable table, List<string> header) =>
        header.Select(h =>
        {
            // Matching is against the trimmed title or any alias, ignoring case, and the first
            // field that matches wins.
            var t = (h ?? string.Empty).Trim();
            var f = table.Fields.FirstOrDefault(x => string.Equals(x.Title, t, StringComparison.OrdinalIgnoreCase)
                                                    || x.Aliases.Any(a => string.Equals(a, t, StringComparison.OrdinalIgnoreCase)));
            return f?.Index ?? -1;
        }).ToArray();
}
