namespace EstimationHelper.Data;

/// <summary>バックアップファイルの中身の概要。</summary>
public sealed class BackupInfo
{
    /// <summary>含まれる見積の件数。</summary>
    public int EstimateCount { get; set; }

    /// <summary>含まれる階層ノードの件数。</summary>
    public long NodeCount { get; set; }

    /// <summary>ファイルのサイズ（バイト）。</summary>
    public long FileSize { get; set; }

    /// <summary>ファイルの作成日時（ローカル時刻）。</summary>
    public DateTime FileTime { get; set; }
}
