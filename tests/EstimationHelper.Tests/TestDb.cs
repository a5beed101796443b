/*
 * Every test in the assembly runs one at a time, because TestDb changes process-wide state: an
 * environment variable, the license state and the open database. Each TestDb gets a Guid-named
 * temporary folder, which it deletes when disposed.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EstimationHelper.Tests;

/// <summary>
/// テストの間だけ、一時フォルダの新しいデータファイルを「いまのファイル」にし、
/// データフォルダ (LocalApplicationData) もその一時フォルダにする。Mono は XDG_DATA_HOME を見るので、
/// 利用者のデータファイル・databases.txt・ライセンスを読み書きしない。終わったら一時フォルダごと消す。
/// </summary>
public sealed class TestDb : IDisposable
{
    /// <summary>このテスト用の一時フォルダ（データファイルと、テストが作るファイルを置く）。</summary>
    public string Folder { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"eh_test_{Guid.NewGuid():N}");

    public string Path => System.IO.Path.Combine(Folder, "estimation.db");

    /// <summary>製品版の機能も無料版のまま (ライセンスキー無し) で試す。</summary>
    public TestDb()
    {
        // These three steps come in this order so that licensing and the database are set up after
        // the data home points at Folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Licensing.LicenseService.Initialize(Array.Empty<string>());
        Database.Open(Path);
    }

    /// <summary>別の人 (other / PC-2) が <paramref name="resource"/> を使用中という印を入れる。</summary>
    public static void OtherSession(string resource, DateTime heartbeat)
    {
        using var con = Database.OpenConnection();
        using var cmd = con.CreateCommand();
        // The heartbeat string goes into two columns. INSERT OR REPLACE lets a row that conflicts
        // with an existing one replace it.
        cmd.CommandText = "INSERT OR REPLACE INTO app_locks VALUES ($r, 'other', 'PC-2', 'other-session', $t, $t)";
        cmd.Parameters.AddWithValue("$r", resource);
        // The time is formatted as yyyy-MM-dd with a 24-hour HH:mm:ss clock.
        cmd.Parameters.AddWithValue("$t", heartbeat.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
