/*
 * Dialog that shows the merge source's label and row count; on OK it copies the wrap checkbox and
 * the group name into Result, and the checkbox controls whether the name box can be edited. On
 * Cancel, Result keeps its initial values.
 */
using EstimationHelper.Data;

namespace EstimationHelper;

/// <summary>見積の結合で、取り込む内容を大項目で包むかとその名前を選ぶ</summary>
public sealed class MergeOptionsForm : SimpleDialog
{
    public EstimateMergeOptions Result { get; } = new();

    public MergeOptionsForm(MergeSource source) : base("見積の結合", "結合", new Size(400, 180))
    {
        AddLabel($"結合元: {source.Label} ({source.NodeCount} 行)");
        var wrap = AddCheck("大項目で包んで追加する", Result.WrapInHierarchy);
        var name = AddText("大項目の名前:", source.Name);
        wrap.CheckedChanged += (_, _) => name.Enabled = wrap.Checked;

        OkButton.Click += (_, _) =>
        {
            Result.WrapInHierarchy = wrap.Checked;
            Result.WrapName = name.Text;
        };
    }
}
