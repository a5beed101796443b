/*
 * Keeps the list of known data files in a UTF-8 text file, one path per line. GetKnown always
 * starts with the default file and drops blank lines and duplicates by comparing full paths.
 * SaveList writes every path except the default one, so the default never appears twice.
 */
namespace EstimationHelper.Data;

/// <summary>
/// 利用者が使ったことのあるデータファイルの一覧。
/// アプリのフォルダの databases.txt に 1 行 1 ファイルで持つ。既定のファイルは常に先頭に入る。
/// </summary>
public static class DatabaseRegistry
{
    private static string ListPath => Path.Combine(AppPaths.DataFolder, "databases.txt");

    /// <summary>2 つのパスが同じファイルを指すか（フルパスで比べる）。</summary>
    public static bool IsSame(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>知っているデータファイル（既定のファイル + 追加したファイル）。</summary>
    public static List<string> GetKnown()
    {
        // The default comes first, so saved lines naming it are skipped as duplicates.
        var list = new List<string> { Database.DefaultPath };
        if (File.Exists(ListPath))
            foreach (string line in File.ReadAllLines(ListPath, Encoding.UTF8))
                if (line.Trim().Length > 0 && !list.Any(p => IsSame(p, line.Trim())))
                    list.Add(line.Trim());
        return list;
    }

    /// <summary>一覧に加える（既にあれば何もしない）。</summary>
    public static void Add(string path)
    {
        var list = GetKnown();
        if (list.Any(p => IsSame(p, path))) return;
        // Stored as a full path, so later comparisons and the list file agree.
        list.Add(Path.GetFullPath(path));
        SaveList(list);
    }

    /// <summary>一覧から外す（ファイルそのものは消さない）。</summary>
    public static void Remove(string path) => SaveList(GetKnown().Where(p => !IsSame(p, path)).ToList());

    private static void SaveList(List<string> list)
    {
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllLines(ListPath, list.Where(p => !IsSame(p, Database.DefaultPath)), Encoding.UTF8);
    }
}
