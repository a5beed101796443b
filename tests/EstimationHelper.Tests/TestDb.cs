[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EstimationHelper.Tests;

/// <summary>
/// テストの間だけ、一時フォルダの新しいデータファイルを「いまのファイル」にする。
/// 終わったら元のファイルに戻し、一時フォルダごと消す。
/// </summary>
public sealed class TestDb : IDisposable
{
    /// <summary>
    /// テスト全体のデータフォルダ (LocalApplicationData) も一時フォルダにして、
    /// 利用者のデータファイル・databases.txt・ライセンスを読み書きしない (Mono は XDG_DATA_HOME を見る)。
    /// </summary>
    static TestDb()
    {
        var home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eh_test_data");
        if (Directory.Exists(home)) Directory.Delete(home, recursive: true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    private readonly string _previous = Database.CurrentPath;

    /// <summary>このテスト用の一時フォルダ（データファイルと、テストが作るファイルを置く）。</summary>
    public string Folder { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"eh_test_{Guid.NewGuid():N}");

    public string Path => System.IO.Path.Combine(Folder, "estimation.db");

    /// <summary>製品版の機能も無料版のまま (ライセンスキー無し) で試す。</summary>
    public TestDb()
    {
        Licensing.LicenseService.Initialize(Array.Empty<string>());
        Database.Open(Path);
    }

    public void Dispose()
    {
        Database.Open(_previous);
        Directory.Delete(Folder, recursive: true);
    }
}
