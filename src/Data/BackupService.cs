/*
 * Backs up, restores and checks the SQLite data file. Inspect opens a .db file or a zipped copy
 * read-only, accepts it only if both app tables exist, and returns row counts. Backup copies the
 * live database into a temp file with SQLite's backup API and zips it under a timestamped name.
 * Restore inspects the source, saves the current data to a side folder, then copies the backup
 * into the live database the same way. WithDbFile lets each step handle zips and plain files alike
 * by extracting a zip to a temp file.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

/// <summary>
/// データファイルのバックアップ（日付入りの zip）・復元と、データファイルの中身の確認。
/// </summary>
public static class BackupService
{
    /// <summary>
    /// データファイル（.db）またはバックアップ（.zip）の中身を調べる。
    /// このアプリのデータでないファイルは <see cref="InvalidDataException"/>。
    /// </summary>
    public static BackupInfo Inspect(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"ファイルが見つかりません。\n{path}", path);
        var file = new FileInfo(path);
        return WithDbFile(path, db =>
        {
            try
            {
                using var con = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = db, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                con.Open();
                using var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('estimate_nodes', 'app_settings')";
                // Fewer than two matches means a required table is missing, so the file is
                // rejected.
                if (Convert.ToInt64(cmd.ExecuteScalar()) < 2) throw NotOurs(path);
                // Rows without a parent are counted as estimates; COALESCE returns 0 instead of
                // NULL for an empty table.
                cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(parent_id IS NULL), 0) FROM estimate_nodes";
                using var r = cmd.ExecuteReader();
                r.Read();
                return new BackupInfo
                {
                    NodeCount = r.GetInt64(0),
                    EstimateCount = r.GetInt32(1),
                    FileSize = file.Length,
                    FileTime = file.LastWriteTime,
                };
            }
            catch (SqliteException ex)
            {
                // A file that is not SQLite at all fails here and is reported as not app data,
                // with the SQLite error kept as the inner exception.
                throw NotOurs(path, ex);
            }
        });
    }

    /// <summary>
    /// いまのデータファイルを SQLite のバックアップ機能で写し、<paramref name="folder"/> に
    /// 「見積データ_yyyyMMdd_HHmmss.zip」として保存する。保存したパスを返す。
    /// </summary>
    public static string Backup(string folder)
    {
        Directory.CreateDirectory(folder);
        string zipPath = Path.Combine(folder, $"見積データ_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
        // A temp name built from a GUID avoids clashes; finally deletes the temp file whether or
        // not zipping succeeds.
        string temp = Path.Combine(Path.GetTempPath(), $"estimation_{Guid.NewGuid():N}.db");
        try
        {
            using (var src = Database.OpenConnection())
            using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
            {
                dst.Open();
                src.BackupDatabase(dst);
            }
            // A second backup within the same second gets the same name, so the older zip is
            // replaced.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            // The zip holds one entry named after the current data file; WithDbFile later reads it
            // back as the first entry.
            zip.CreateEntryFromFile(temp, Path.GetFileName(Database.CurrentPath));
        }
        finally
        {
            File.Delete(temp);
        }
        return zipPath;
    }

    /// <summary>
    /// バックアップ（.zip または .db）の中身で、いまのデータファイルを置き換える。
    /// 置き換える前に、いまのデータをデータファイルと同じフォルダの「復元前の退避」へバックアップしておく。
    /// </summary>
    public static void Restore(string backupPath)
    {
        // Inspect throws before anything is changed if the file is not app data.
        Inspect(backupPath);
        // The current data is saved first, so a wrong restore can be undone from this folder.
        Backup(Path.Combine(Path.GetDirectoryName(Database.CurrentPath)!, "復元前の退避"));
        WithDbFile(backupPath, db =>
        {
            using var src = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = db, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            using var dst = Database.OpenConnection();
            src.Open();
            src.BackupDatabase(dst);
            return 0;
        });
        OptionsSettings.Forget();
    }

    /// <summary>.zip なら中のデータファイルを一時ファイルへ取り出して渡す（終わったら消す）。.db はそのまま渡す。</summary>
    private static T WithDbFile<T>(string path, Func<string, T> func)
    {
        if (!IsZip(path)) return func(path);
        string temp = Path.Combine(Path.GetTempPath(), $"estimation_{Guid.NewGuid():N}.db");
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // バックアップはデータファイルを 1 つ、その名前（.db とは限らない）で持つ
                ZipArchiveEntry entry = zip.Entries.FirstOrDefault() ?? throw NotOurs(path);
                // Only the first entry is extracted, whatever its name.
                entry.ExtractToFile(temp);
            }
            return func(temp);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    /// <summary>先頭が zip の印（PK\x03\x04）か。</summary>
    private static bool IsZip(string path)
    {
        var head = new byte[4];
        using var fs = File.OpenRead(path);
        // Files shorter than four bytes, or with any other first four bytes, are treated as plain
        // database files.
        return fs.Read(head, 0, 4) == 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 3 && head[3] == 4;
    }

    private static InvalidDataException NotOurs(string path, Exception? inner = null)
        => new($"このファイルは見積データ（またはそのバックアップ）ではありません。\n{path}", inner);
}
