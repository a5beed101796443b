/*
 * Keeps one JSON row of print settings per estimate root in page_settings. GetOrDefault returns
 * the stored settings, or the user defaults when the row is missing, NULL, a literal null or
 * malformed. Save inserts the row or replaces its JSON.
 */
using System.Text.Json;
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>見積ごとの印刷設定（page_settings に JSON で 1 見積 1 行）。</summary>
public class PageSettingsRepository
{
    /// <summary>見積の印刷設定。保存が無ければ利用者の既定（<see cref="SettingsDefaults.LoadPageSettings"/>）。</summary>
    public PageSettings GetOrDefault(long estimateRootId)
    {
        using (var con = Database.OpenConnection())
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "SELECT json FROM page_settings WHERE estimate_root_id=$id";
            cmd.Parameters.AddWithValue("$id", estimateRootId);
            // A missing row gives null and a NULL column gives DBNull. Neither matches the string
            // pattern, so both go to the defaults.
            if (cmd.ExecuteScalar() is string json)
                try
                {
                    if (JsonSerializer.Deserialize<PageSettings>(json) is { } s)
                    {
                        // The id comes from the argument, not the blob, so the returned settings
                        // always belong to the estimate that was asked for.
                        s.EstimateRootId = estimateRootId;
                        return s;
                    }
                }
                catch (JsonException) { /* 壊れた保存値は既定へ */ }
        }
        return SettingsDefaults.LoadPageSettings(estimateRootId);
    }

    /// <summary>見積（<see cref="PageSettings.EstimateRootId"/>）の印刷設定を保存する。</summary>
    public void Save(PageSettings s)
    {
        using var con = Database.OpenConnection();
        using var cmd = con.CreateCommand();
        // Upsert: saving the same estimate again replaces its JSON instead of adding a row. The
        // conflict target requires estimate_root_id to be unique or the primary key.
        cmd.CommandText = """
            INSERT INTO page_settings (estimate_root_id, json) VALUES ($id, $j)
            ON CONFLICT(estimate_root_id) DO UPDATE SET json = excluded.json
            """;
        cmd.Parameters.AddWithValue("$id", s.EstimateRootId);
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(s));
        cmd.ExecuteNonQuery();
    }
}
