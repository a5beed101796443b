/*
 * Imports a bundled sample estimate file from the executable's folder, but only when the database
 * holds no top-level estimate rows. Find locates the file, HasAnyEstimate checks whether the
 * database is empty, and ImportIfEmpty runs both before passing the path to the package import.
 * Failures in these steps return false or null instead of throwing.
 */
namespace EstimationHelper.Data;

/// <summary>
/// 初回利用案内の見積例 (サンプル見積.estj) を取り込む。
/// サンプルは実行ファイルと同じフォルダに置かれ、DB に見積が 1 件も無い場合のみ読む。
/// 一覧を空で開かせない（最初から概要を見せる）ための導線。
/// 取込は既存のパッケージ記録と同じ仕組み（EstimatePackageService.Import）を使う。
/// </summary>
public static class SampleEstimateSeeder
{
    /// <summary>既定のファイル名。実行ファイルと同じフォルダに置く。</summary>
    public const string FileName = "サンプル見積.estj";

    /// <summary>見つかったサンプルファイルのパス。無ければ null。</summary>
    public static string? Find()
    {
        try
        {
            string p = Path.Combine(AppContext.BaseDirectory, FileName);
            return File.Exists(p) ? p : null;
        }
        catch
        {
            // Any exception from building the path or probing the file gives null, the same result
            // as a missing file.
            return null;
        }
    }

    /// <summary>同梱サンプルが見つかるか。</summary>
    public static bool IsAvailable => Find() != null;

    /// <summary>
    /// DB が空で、かつサンプルファイルがあるとき限り取り込む。成功したら true。
    /// 失敗しても起動は止めない（サンプルは任意の導線であり、無くても動く）。
    /// </summary>
    public static bool ImportIfEmpty()
    {
        string? path = Find();
        if (path == null) return false;
        // This runs after the file lookup, so the database is queried only when a sample exists.
        if (HasAnyEstimate()) return false;          // 既に見積があるなら触らない
        try
        {
            EstimatePackageService.Import(path);
            return true;
        }
        catch (System.Exception)
        {
            // 破損していても起動は続ける。
            return false;
        }
    }

    /// <summary>見積トップ行が 1 件でもあるか（空判定）。</summary>
    private static bool HasAnyEstimate()
    {
        try
        {
            using var cn = Database.OpenConnection();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM estimate_nodes WHERE parent_id IS NULL";
            // Top-level rows are those with a null parent_id. A count of 0 means the estimate list
            // is empty.
            return System.Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        catch
        {
            return true;                              // 確認できないなら取り込まない
        }
    }
}
