/*
 * Keeps one license key in memory and mirrors it to a text file under the user's local application
 * data folder. The constructor loads the file once. Apply and Clear update the in-memory key first
 * and then try the file, so a file error never changes their result. Checking and formatting of
 * keys are left to LicenseKey.
 */
namespace EstimationHelper.Licensing;

/// <summary>
/// 入力されたキーを「ローカルアプリケーションデータ\建築見積ヘルパー\license.txt」に保存する。
/// 起動時に保存済みのキーを読み込み、形式が正しいものだけを有効とする。
/// </summary>
public sealed class KeyLicenseStore
{
    private string? _key;

    /// <summary>
    /// A missing, unreadable or invalid file leaves the store unpurchased rather than throwing.
    /// </summary>
    public KeyLicenseStore() => _key = Read();

    public bool IsPurchased => _key != null;

    /// <summary>正規化済みの表示用キー文字列（未購入時は null）。</summary>
    public string? Key => _key;

    /// <summary>保存済みのキーから通し番号を取り出す（未購入時は null）。</summary>
    public int? Serial => LicenseKey.TryParse(_key, out var serial) ? serial : null;

    /// <summary>キーの形式を検査し、正しければ保存する。</summary>
    public bool Apply(string? input)
    {
        if (!LicenseKey.IsValid(input)) return false;
        // The key is stored in display form, so Key shows the dashed layout however the user typed
        // it.
        _key = LicenseKey.Pretty(input!);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, _key);
        }
        catch
        {
            // 保存できなくても、このセッション中は有効にする
        }
        // True even if the write failed; the key then lasts only until the program restarts.
        return true;
    }

    /// <summary>保存済みのキーを削除する。</summary>
    public void Clear()
    {
        _key = null;
        try
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch
        {
            // 削除できなくても無視する
        }
    }

    public static string FilePath
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "建築見積ヘルパー", "license.txt");

    private static string? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            string text = File.ReadAllText(FilePath);
            // The saved text is checked again, so a hand-edited or damaged file counts as no
            // license.
            return LicenseKey.IsValid(text) ? LicenseKey.Pretty(text) : null;
        }
        catch
        {
            return null;
        }
    }
}
