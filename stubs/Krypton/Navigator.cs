// Krypton.Navigator の代替 (stand-in)。ドックに置くページと、その一覧だけを持つ。
// 呼び出し側から書き起こした独自コードで、本物のライブラリの写しではない。
using System.Collections.ObjectModel;

namespace Krypton.Navigator;

/// <summary>ドックに置くページ。中身は Controls に入れる。</summary>
public class KryptonPage : Panel
{
    public string UniqueName { get; set; } = Guid.NewGuid().ToString("N");
    public string TextTitle { get; set; } = "";
    public string TextDescription { get; set; } = "";
    public Bitmap? ImageSmall { get; set; }
    /// <summary>
    /// Only stored in this stub; in Krypton the docking manager uses it to size an auto-hidden page
    /// when it slides out.
    /// </summary>
    public Size AutoHiddenSlideSize { get; set; }

    /// <summary>表示中か (隠すと false。セルのタブに出なくなる)。</summary>
    internal bool Showing = true;
}

/// <summary>つまみの大きさのそろえ方 (値を持つだけ)。</summary>
public enum BarItemSizing { SameWidthAndHeight }

/// <summary>セルのページ一覧。追加・削除をセルに知らせる。</summary>
public sealed class KryptonPageCollection : Collection<KryptonPage>
{
    private readonly Action<KryptonPage, bool> _changed;

    internal KryptonPageCollection(Action<KryptonPage, bool> changed) => _changed = changed;

    protected override void InsertItem(int index, KryptonPage item) { base.InsertItem(index, item); _changed(item, true); }

    protected override void RemoveItem(int index)
    {
        var item = this[index];
        base.RemoveItem(index);
        _changed(item, false);
    }
}
