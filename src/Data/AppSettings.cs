/*
 * Stores app-wide settings as key/value rows in the app_settings table, opening a new connection
 * through Database.OpenConnection for every public call. Single values are read with one SELECT
 * each. The six company fields are read together by ReadKeys over one connection and written
 * together by WriteKeys in one transaction. Every write is an upsert on the key, so saving an
 * existing key replaces its value instead of adding a row. A null value is saved as SQL NULL,
 * which the readers treat the same as a missing row.
 */
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

/// <summary>
/// アプリ起動時の復元情報など（UIの状態を除く横断的な設定）。
/// 保存先はDBの app_settings テーブル。
/// </summary>
public static class AppSettings
{
    /// <summary>最後に選択していた見積のID（起動時に選んでおく）。</summary>
    private const string KeyCurrentEstimateId = "current_estimate_id";

    /// <summary>自社情報の各項目のキー（1行=1項目）。</summary>
    private const string KeyCompanyName = "company.name";
    private const string KeyCompanyPostal = "company.postal";
    private const string KeyCompanyAddress = "company.address";
    private const string KeyCompanyTel = "company.tel";
    private const string KeyCompanyFax = "company.fax";
    private const string KeyCompanyContact = "company.contact";

    /// <summary>
    /// 最後に開いていた見積のIDを読む。
    /// 無い・数値として読めない場合は null。
    /// </summary>
    public static long? GetCurrentEstimateId()
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", KeyCurrentEstimateId);
        // ExecuteScalar gives null when no row matches and DBNull for a NULL value; the as-cast
        // turns both into null, and TryParse then fails. So "42" yields 42, while a missing,
        // cleared or non-numeric value such as "abc" yields null.
        return long.TryParse(cmd.ExecuteScalar() as string, out var id) ? id : null;
    }

    /// <summary>最後に開いていた見積のIDを保存する。null は値を空にする。</summary>
    public static void SetCurrentEstimateId(long? id)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO app_settings (key, value) VALUES ($k, $v)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value
            """;
        cmd.Parameters.AddWithValue("$k", KeyCurrentEstimateId);
        // The id is saved as its decimal text. Null becomes DBNull, which keeps the row with a
        // NULL value that GetCurrentEstimateId reads back as null.
        cmd.Parameters.AddWithValue("$v", (object?)id?.ToString() ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>自社情報（会社名・住所 等）を読む。未入力項目は空文字。</summary>
    public static CompanyInfo GetCompanyInfo()
    {
        // Keys with no row or a NULL value are absent from the dictionary, which is why each
        // property below falls back to an empty string.
        var values = ReadKeys(KeyCompanyName, KeyCompanyPostal, KeyCompanyAddress,
            KeyCompanyTel, KeyCompanyFax, KeyCompanyContact);
        return new CompanyInfo
        {
            Name = values.GetValueOrDefault(KeyCompanyName, string.Empty),
            PostalCode = values.GetValueOrDefault(KeyCompanyPostal, string.Empty),
            Address = values.GetValueOrDefault(KeyCompanyAddress, string.Empty),
            Tel = values.GetValueOrDefault(KeyCompanyTel, string.Empty),
            Fax = values.GetValueOrDefault(KeyCompanyFax, string.Empty),
            ContactPerson = values.GetValueOrDefault(KeyCompanyContact, string.Empty),
        };
    }

    /// <summary>自社情報を保存する（1行=1項目。1トランザクション）。</summary>
    public static void SetCompanyInfo(CompanyInfo info)
    {
        WriteKeys(new Dictionary<string, string?>
        {
            [KeyCompanyName] = info.Name,
            [KeyCompanyPostal] = info.PostalCode,
            [KeyCompanyAddress] = info.Address,
            [KeyCompanyTel] = info.Tel,
            [KeyCompanyFax] = info.Fax,
            [KeyCompanyContact] = info.ContactPerson,
        });
    }

    /// <summary>
    /// app_settings の文字列キーを1件読む（存在しない場合は null）。
    /// </summary>
    public static string? GetString(string key)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // A missing row and a stored NULL both come back as null.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>app_settings の文字列キーを1件保存する（<paramref name="value"/> が null は値を空にする）。</summary>
    public static void SetString(string key, string? value)
        => WriteKeys(new Dictionary<string, string?> { [key] = value });

    /// <summary>
    /// Reuses one connection and runs one query per key. Only string results are kept, so absent or
    /// NULL keys are left out of the result rather than mapped to null.
    /// </summary>
    private static Dictionary<string, string> ReadKeys(params string[] keys)
    {
        var result = new Dictionary<string, string>();
        using var conn = Database.OpenConnection();
        foreach (var key in keys)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM app_settings WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            if (cmd.ExecuteScalar() is string value)
            {
                result[key] = value;
            }
        }
        return result;
    }

    private static void WriteKeys(Dictionary<string, string?> pairs)
    {
        using var conn = Database.OpenConnection();
        using var tx = conn.BeginTransaction();
        foreach (var (key, value) in pairs)
        {
            using var cmd = conn.CreateCommand();
            // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
            // name that transaction, otherwise execution throws.
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO app_settings (key, value) VALUES ($k, $v)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value
                """;
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        // Commit runs only after every upsert succeeded. If one throws, the transaction is
        // disposed uncommitted, and all pairs from this call roll back together.
        tx.Commit();
    }
}
