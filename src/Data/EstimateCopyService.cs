/*
 * Copies an estimate tree into another .db file by building a transfer package from the open
 * database and importing it while Database.WithDatabase is bound to the target path. The target is
 * checked before any packaging: it must be non-blank, must not be the open file, and must pass
 * BackupService.Inspect. If the import throws, only the roots that appeared during the attempt are
 * deleted and the original exception is rethrown. DescribeFailure turns such exceptions into
 * messages for the user.
 */
using EstimationHelper.Models;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace EstimationHelper.Data;

/// <summary>
/// 別ファイル(.db)へコピーする処理。
///
/// <para>
/// 移送物の作成( <see cref="EstimatePackageService.BuildPackage"/> )と
/// 取り込み( <see cref="EstimatePackageService.Import"/> )をそのまま使うので、
/// ここには SQL も復元ロジックも持ち込まない。
/// </para>
/// </summary>
public static class EstimateCopyService
{
    /// <summary>
    /// <paramref name="rootId"/> を、<paramref name="targetDbPath"/> が指すファイルへ丸ごとコピーする。
    /// </summary>
    public static EstimateCopyOutcome CopyTo(long rootId, string targetDbPath)
    {
        // A blank or whitespace-only path is rejected before any database is touched.
        if (string.IsNullOrWhiteSpace(targetDbPath))
            throw new ArgumentException("コピー先のデータベースが指定されていません。", nameof(targetDbPath));

        // 同じファイルを指していたら、別の .db へ渡す操作なので弾く。
        if (DatabaseRegistry.IsSame(Database.CurrentPath, targetDbPath))
            throw new InvalidOperationException(
                "コピー先が、いま開いているデータベースと同じです。\n" +
                "同じデータベースの中で写しを作るときは「複製...」を使ってください。");

        // 梱包する前に、コピー先を調べる。
        BackupService.Inspect(targetDbPath);

        // The package is built while the source database is still current, before the work
        // switches to the target.
        var pkg = EstimatePackageService.BuildPackage(rootId);
        // A null EstimateId becomes an empty string, so the outcome always carries a non-null
        // source id.
        var sourceEstimateId = pkg.Root.EstimateId ?? string.Empty;

        // The root snapshot, the import and the cleanup all run inside this one WithDatabase call
        // for the target path.
        var imported = Database.WithDatabase(targetDbPath, () =>
        {
            // 取り込み前のルートを控えておく。途中で失敗したとき、今回追加したルートだけを外せるようにするため。
            var rootIdsBefore = new NodeRepository().GetRoots().Select(r => r.Id).ToHashSet();
            try
            {
                return EstimatePackageService.Import(pkg);
            }
            catch
            {
                CleanUpPartialCopy(rootIdsBefore);
                // A bare throw rethrows the import's own exception with its stack trace after
                // cleanup.
                throw;
            }
        });

        return new EstimateCopyOutcome
        {
            TargetPath = targetDbPath,
            SourceEstimateId = sourceEstimateId,
            EstimateId = imported.EstimateId,
            EstimateName = imported.EstimateName,
            NodeCount = imported.NodeCount,
            CustomerAttached = imported.CustomerAttached,
            PageSettingsRestored = imported.PageSettingsRestored,
        };
    }

    /// <summary>
    /// 取り込みが途中で失敗したときに残りかすを外す。ルート(と配下)をまとめて削除する。
    /// 後始末の失敗で元の例外を隠したくないので、失敗は飲み込む。
    /// </summary>
    private static void CleanUpPartialCopy(HashSet<long> rootIdsBefore)
    {
        try
        {
            var repo = new NodeRepository();
            // 追加したルートだけ外す(取り込み前からあった見積には触れない)。
            var added = repo.GetRoots().Where(r => !rootIdsBefore.Contains(r.Id));
            foreach (var r in added)
                repo.Delete(r.Id);
        }
        catch (Exception)
        {
            // 後始末で取り込みの失敗を隠さない。
        }
    }

    /// <summary>
    /// コピー失敗の利用者向け表示。Sqlite 例外はコード別に書き添え、それ以外は例外メッセージのまま。
    /// </summary>
    public static string DescribeFailure(Exception ex)
    {
        if (ex is SqliteException sqlite)
        {
            // Any error code not listed here falls through to the plain message at the end.
            switch (sqlite.SqliteErrorCode)
            {
                case raw.SQLITE_BUSY:
                case raw.SQLITE_LOCKED:
                    return "コピー先のデータベースが使用中です。\n他の人が同じデータベースへ書き込んでいる可能性があります。\n少し待ってからもう一度お試しください。";
                case raw.SQLITE_NOTADB:
                    return "コピー先が見積データベースとして読めません。\n別の種類のファイルを選んでいないか確かめてください。";
                case raw.SQLITE_CANTOPEN:
                case raw.SQLITE_READONLY:
                    return "コピー先のデータベースに書き込めません。\nファイルが読み取り専用になっていないか、共有フォルダへの接続が切れていないかを確かめてください。";
            }
        }
        else if (ex is UnauthorizedAccessException || ex is System.IO.IOException)
        {
            // Access-denied and I/O errors keep their own message, with a fixed explanation placed
            // before it.
            return "コピー先のファイルを扱えませんでした。\n\n" + ex.Message;
        }

        return ex.Message;
    }
}
