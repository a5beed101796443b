namespace EstimationHelper;

/// <summary>
/// アプリが使うフォルダ。ライセンス（EstimationHelper.Licensing）からも使うので、上位の名前空間に置く。
/// </summary>
public static class AppPaths
{
    /// <summary>ストアのパッケージとして動いているか（この配布はパッケージではない）。</summary>
    public static bool IsPackaged => false;

    /// <summary>データとライセンスを置くフォルダ（LocalApplicationData\建築見積ヘルパー）。</summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "建築見積ヘルパー");
}
