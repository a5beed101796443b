/*
 * Declares the edition enum and fixed purchase and support contact constants. Trial is the first
 * member, so it is the default edition value.
 */
namespace EstimationHelper.Licensing;

/// <summary>エディション種別。Trial＝体験（制限付き）／ Full＝製品版（制限なし）。</summary>
public enum LicenseEdition
{
    Trial,
    Full
}

/// <summary>サイト固有情報。公開先（Vector）の URL とサポート窓口。</summary>
public static class SiteInfo
{
    /// <summary>購入先（配布は Vector）。</summary>
    public const string PurchaseUrl = "https://www.vector.co.jp/";

    /// <summary>サポート問い合わせ。</summary>
    public const string SupportMail = "support@mail.example";
}
