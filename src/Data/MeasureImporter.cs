/*
 * Opens a SQLite project file read-only and turns its material_total table into MeasureRow
 * records, along with a project name and update stamp taken from project_setting. Read checks that
 * the file exists, requires the table, reads the rows in sort_order and then looks up the two
 * settings. A SqliteException raised in that block is rethrown as InvalidDataException, so callers
 * see the same exception type as for a missing file or table.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

/// <summary>積算ヘルパー側が焼いた集計の取り込み結果。</summary>
public sealed class MeasureImportData
{
    public string                      FilePath    { get; init; } = string.Empty;
    public string                      ProjectName { get; init; } = string.Empty;
    public string                      UpdatedAt   { get; init; } = string.Empty;   // 事実上の版号（集計の焼き込み時刻）
    public IReadOnlyList<MeasureRow>   Rows        { get; init; } = Array.Empty<MeasureRow>();
}

/// <summary>
/// 積算ヘルパーの .mhp を読み込み専用で開いて集計表（焼き込みテーブル material_total）を取り込む。
/// </summary>
public static class MeasureImporter
{
    /// <summary>ファイル選択の絞り込み。</summary>
    public const string FileFilter = "積算ヘルパー 物件ファイル (*.mhp)|*.mhp|すべてのファイル (*.*)|*.*";

    /// <summary>物件ファイルを開いて集計表を読む。読めない・焼き込みが無い場合は InvalidDataException。</summary>
    public static MeasureImportData Read(string mhpPath)
    {
        if (!File.Exists(mhpPath))
            throw new InvalidDataException($"ファイルが見つかりません。\n{mhpPath}");

        // ReadOnly mode keeps the file from being modified, and a missing file is not created.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = mhpPath,
            Mode       = SqliteOpenMode.ReadOnly,
        };
        try
        {
            using var conn = new SqliteConnection(csb.ToString());
            conn.Open();

            // This InvalidDataException is not a SqliteException, so the catch below lets it
            // through with its own message.
            if (!TableExists(conn, "material_total"))
                throw new InvalidDataException(
                    "この物件ファイルに集計データがありません。\n\n" +
                    "積算ヘルパー (最新版) で物件を開いて閉じ直すと書き出されます。");

            var rows = new List<MeasureRow>();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT trade, category, name, spec, unit, quantity, price, memo
FROM material_total
ORDER BY sort_order";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A null name becomes an empty string, a null or unparseable quantity becomes 0,
                // and price stays null when absent.
                rows.Add(new MeasureRow(
                    Str(r, 0), Str(r, 1), Str(r, 2) ?? string.Empty, Str(r, 3), Str(r, 4),
                    Dec(r, 5) ?? 0m, Dec(r, 6), Str(r, 7)));
            }

            return new MeasureImportData
            {
                FilePath    = mhpPath,
                ProjectName = Setting(conn, "project_name"),
                UpdatedAt   = Setting(conn, "material_total_updated"),
                Rows        = rows,
            };
        }
        catch (SqliteException ex)
        {
            throw new InvalidDataException(
                "積算ヘルパーの物件ファイルとして読み込めませんでした。\n" +
                "ファイルが壊れているか、別の種類のファイルの可能性があります。\n\n" + ex.Message, ex);
        }
    }

    // ---------- 共通の読み出し ---------- //

    private static bool TableExists(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n";
        cmd.Parameters.AddWithValue("$n", table);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    private static string Setting(SqliteConnection conn, string key)
    {
        try
        {
            // Checked first so that a file without a settings table yields empty values instead of
            // a query error.
            if (!TableExists(conn, "project_setting")) return string.Empty;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM project_setting WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            // A stored value that is not text also comes back as an empty string.
            return cmd.ExecuteScalar() as string ?? string.Empty;
        }
        catch (SqliteException) { return string.Empty; }
    }

    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>列の値を文字列経由で decimal に読む（読めなければ null）。</summary>
    private static decimal? Dec(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        try
        {
            // Going through an invariant string accepts integer, real or text columns: REAL 1.5
            // gives "1.5".
            var s = Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Number plus AllowExponent accepts "1,200" as 1200 and "1E3" as 1000; anything else
            // gives null.
            return decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var d) ? d : null;
        }
        catch (InvalidCastException) { return null; }
    }
}
