/*
 * Turns on the form's title-bar icon so the default icon shows.
 */
namespace EstimationHelper;

/// <summary>フォームのアイコン。専用の画像はまだ無いので既定のアイコンを表示する。</summary>
public static class AppIcon
{
    public static void Apply(Form form) => form.ShowIcon = true;
}
