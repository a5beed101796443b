namespace EstimationHelper.Data;

/// <summary>他見積の結合で取り込み時に調整する項目</summary>
public sealed class EstimateMergeOptions
{
    /// <summary>
    /// 取り込む内容を大項目として包み、その下に差し込む。
    /// OFF のときは結合元のルート直下をそのまま差し込む。
    /// </summary>
    public bool WrapInHierarchy { get; set; } = true;

    /// <summary>包み大項目の名前。空なら結合元の見積名をそのまま使う</summary>
    public string WrapName { get; set; } = string.Empty;
}
