// QuestPDF の代用品（stand-in）。本プロジェクトの呼び出し側（src/Reports）から書き起こした自前のコードで、
// QuestPDF ライブラリのコードではない。呼び出し側が使う色だけを持つ。
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>
/// Only these two colours exist here; QuestPDF's Colors holds a full palette.
/// </summary>
public static class Colors
{
    public static readonly Color Black = Color.FromHex("#000000");

    public static class Grey
    {
        public static readonly Color Darken2 = Color.FromHex("#616161");
    }
}
