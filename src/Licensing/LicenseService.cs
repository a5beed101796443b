/*
 * Decides whether the app runs as the full or the trial edition and publishes the result through
 * static state and the Changed event. Because IsKeyEdition is always true, Initialize and Refresh
 * both hand off to RefreshKeyEdition, which reads a lazily created KeyLicenseStore. The other
 * branches use test overrides, packaging checks and the Microsoft Store license. Limited features
 * call RequireFull, which goes through Purchase either to LicenseKeyDialog or to a Store purchase
 * and then re-reads the license. All edition changes go through Set, and every Store call waits
 * through WaitForStore, which pumps messages on a UI thread.
 */
using Windows.ApplicationModel;
using Windows.Services.Store;
using EstimationHelper.Forms;

namespace EstimationHelper.Licensing;

/// <summary>
/// 試用版 / 製品版の判定。
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// 印刷で使える最高のレベル (段階ごとの印刷)。
    /// 工事内訳の全段階を見渡した内訳書は製品版のみ。
    /// </summary>
    public const int TrialMaxPrintLevel = 2;

    /// <summary>
    /// Bounds the waits for the app license and for the product lookup; the purchase wait in
    /// Purchase is given no timeout.
    /// </summary>
    private static readonly TimeSpan StoreTimeout = TimeSpan.FromSeconds(8);

    /// <summary>現在の使用形態。</summary>
    public static LicenseEdition Edition { get; private set; } = LicenseEdition.Full;

    /// <summary>
    /// Set raises this with a null sender only when Edition takes a different value. A new
    /// StatusDetail alone does not raise it.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>試用版か (試用版のときだけ一部機能に制限をかける)。</summary>
    public static bool IsTrial => Edition == LicenseEdition.Trial;
    public static bool IsFull => Edition == LicenseEdition.Full;

    /// <summary>ライセンスキーで判定する ZIP 版か。</summary>
    public static bool IsKeyEdition => true;

    /// <summary>ZIP 版のライセンスキーの保存先 (初めて使うときに作る)。</summary>
    public static KeyLicenseStore? KeyStore { get; private set; }

    /// <summary>画面に出す使用形態の名前。</summary>
    public static string EditionName
        => IsFull ? "製品版" : IsKeyEdition ? "無料版" : "試用版";

    /// <summary>確認できた状態の説明 (デバッグや画面表示用)。</summary>
    public static string StatusDetail { get; private set; } = "未確認";

    /// <summary>試用線の満了日。ライセンスキー版では存在しない（無制限）。</summary>
    public static DateTimeOffset? ExpirationDate { get; private set; }

    /// <summary>Microsoft Store から入れられたか (製品版の購入をStoreで行えるか)。</summary>
    public static bool IsStorePackage { get; } = DetectStorePackage();

    /// <summary>
    /// 起動時の確認。
    /// ここで確認できないだけで製品版を手放さないよう、<b>例外を投げない</b>設計にしている。
    /// </summary>
    public static void Initialize(string[] args)
    {
        // ZIP 版はローカルのライセンスキーで判定する（§33.4）。
        if (IsKeyEdition)
        {
            // Returning here means the overrides, packaging checks and Store lookup below are not
            // consulted.
            RefreshKeyEdition();
            return;
        }

        // テスト用の明示指定 (--trial / --full・環境変数) は Store 版以外でだけ受け付ける。
        if (!IsStorePackage && ReadOverride(args) is { } forced)
        {
            Set(forced, "テスト用の指定");
            return;
        }

        // 開発実行 (パッケージ外) は試用版に縛らない。
        if (!AppPaths.IsPackaged)
        {
            Set(LicenseEdition.Full, "パッケージ外での実行");
            return;
        }

        // Store 以外から入れたパッケージは製品版とする。
        if (!IsStorePackage)
        {
            Set(LicenseEdition.Full, "Store 以外からインストールされたパッケージ");
            return;
        }

        Refresh();
    }

    /// <summary>ライセンスキーの状態を <see cref="Edition"/> へ反映する。</summary>
    private static void RefreshKeyEdition()
    {
        // Creates the key store on first use and keeps it in KeyStore, where EnterLicenseKey finds
        // the same instance.
        var store = KeyStore ?? (KeyStore = new KeyLicenseStore());
        // The detail carries the serial whenever the store has one, even if IsPurchased is false.
        // For serial 123 it reads "ライセンスキー (No.123)".
        Set(store.IsPurchased ? LicenseEdition.Full : LicenseEdition.Trial,
            store.Serial is { } serial ? $"ライセンスキー (No.{serial})" : "ライセンスキーが未登録");
    }

    /// <summary>Store のライセンスを再確認する (起動時・試用期間終了後の呼び戻し用)。</summary>
    public static void Refresh()
    {
        if (IsKeyEdition)
        {
            RefreshKeyEdition();
            return;
        }
        if (!IsStorePackage)
        {
            return;
        }

        try
        {
            var task = StoreContext.GetDefault().GetAppLicenseAsync().AsTask();
            // On timeout the edition drops to trial while the license task keeps running; its
            // later result is ignored.
            if (!WaitForStore(task, timeout: StoreTimeout))
            {
                Set(LicenseEdition.Trial, "Store の応答がないため試用版として扱います");
                return;
            }

            // The task has finished here, so Result returns at once. A faulted task rethrows as an
            // AggregateException into the catch below.
            var license = task.Result;
            if (license is null)
            {
                Set(LicenseEdition.Trial, "ライセンスを取得できないため試用版として扱います");
                return;
            }

            // A default DateTimeOffset is stored as null. The date is recorded before the IsActive
            // check, so an expired trial still keeps its date.
            ExpirationDate = license.ExpirationDate == default ? null : license.ExpirationDate;
            if (!license.IsActive)
            {
                // 試用期間終了後など。
                Set(LicenseEdition.Trial, "ライセンスが有効ではありません (試用期間の終了)");
                return;
            }
            Set(license.IsTrial ? LicenseEdition.Trial : LicenseEdition.Full,
                license.IsTrial ? "Store の試用ライセンス" : "Store の製品ライセンス");
        }
        catch (Exception)
        {
            // Store に触れない環境(古い Windows・一部のオフライン端末など)は試用版にする。
            Set(LicenseEdition.Trial, "ライセンスを確認できないため試用版として扱います");
        }
    }

    private static void Set(LicenseEdition edition, string detail)
    {
        // The comparison runs before the overwrite, so Changed fires only on a real transition,
        // while StatusDetail is replaced every time.
        var changed = Edition != edition;
        Edition = edition;
        StatusDetail = detail;
        if (changed)
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    private static LicenseEdition? ReadOverride(string[] args)
    {
        // Arguments are scanned in order, ignoring case, and the first recognised flag wins, so
        // "--full --trial" gives Full. Any flag takes precedence over the environment variable.
        foreach (var a in args)
        {
            if (string.Equals(a, "--trial", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseEdition.Trial;
            }
            if (string.Equals(a, "--full", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseEdition.Full;
            }
        }
        var env = Environment.GetEnvironmentVariable("ESTIMATIONHELPER_LICENSE");
        if (string.Equals(env, "trial", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseEdition.Trial;
        }
        if (string.Equals(env, "full", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseEdition.Full;
        }
        return null;
    }

    private static bool DetectStorePackage()
    {
        if (!AppPaths.IsPackaged)
        {
            return false;
        }
        try
        {
            // Package.Current throws outside a package context; the catch maps that, like any
            // other failure, to false.
            return Package.Current.SignatureKind == PackageSignatureKind.Store;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 試用版で制限された機能を開こうとしたときの案内。
    /// 製品版のとき、または製品版になれたときのみ true。
    /// ZIP 版はそのままライセンスキー入力へ進め、それ以外は購入するかを尋ねる。
    /// </summary>
    public static bool RequireFull(IWin32Window owner, string featureName)
    {
        if (IsFull)
        {
            return true;
        }
        if (IsKeyEdition)
        {
            return Purchase(owner, featureName);
        }
        if (CenteredMessage.Show(
                $"「{featureName}」は製品版の機能です。\n\n{EditionName}ではご利用いただけません。\n\n製品版を購入しますか？",
                EditionName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
        {
            return false;
        }
        return Purchase(owner);
    }

    /// <summary>
    /// 製品版の購入手続きを開始する。製品版になれたときのみ true。
    /// Store でのインストールでない環境では案内のみ行い成立しない。
    /// 購入が成立したときは <see cref="Refresh"/> でライセンスを読み直す。
    /// </summary>
    public static bool Purchase(IWin32Window owner, string? feature = null)
    {
        // ZIP 版は Store へ飛ばず、ライセンスキー入力へ進める。
        if (IsKeyEdition)
        {
            return EnterLicenseKey(owner, feature);
        }
        if (!IsStorePackage)
        {
            CenteredMessage.Show(
                "購入手続きは Microsoft Store からインストールした場合にご利用いただけます。",
                "製品版の購入", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        try
        {
            var context = StoreContext.GetDefault();
            // A Store purchase UI in a desktop process needs an owner window, so this binds the
            // context to the owner's window handle before any request.
            WinRT.Interop.InitializeWithWindow.Initialize(
                context, (owner as Control)?.Handle ?? owner.Handle);

            var storeId = RequestStoreId(context, owner);
            if (storeId is null)
            {
                return false;
            }

            var task = context.RequestPurchaseAsync(storeId).AsTask();
            // No timeout is given, so this waits, pumping messages, until the Store purchase
            // dialog completes.
            WaitForStore(task, owner);
            var result = task.Result;

            switch (result.Status)
            {
                case StorePurchaseStatus.Succeeded:
                case StorePurchaseStatus.AlreadyPurchased:
                    // Refresh re-reads the Store license, and the method returns IsFull afterwards
                    // rather than assuming success.
                    Refresh();
                    CenteredMessage.Show(
                        result.Status == StorePurchaseStatus.AlreadyPurchased
                            ? "すでに製品版をお持ちです。すべての機能をご利用いただけます。"
                            : "ご購入ありがとうございます。すべての機能をご利用いただけます。",
                        "製品版", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return IsFull;
                case StorePurchaseStatus.NotPurchased:
                    return false;
                case StorePurchaseStatus.NetworkError:
                    CenteredMessage.Show(
                        "Microsoft Store に接続できませんでした。\n\n" +
                        "インターネット接続を確認して、もう一度お試しください。",
                        "製品版の購入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                case StorePurchaseStatus.ServerError:
                    CenteredMessage.Show(
                        "Microsoft Store 側で購入手続きを進められませんでした。\n\n" +
                        "アプリがまだ公開されていない (審査中・公開直後) 場合や、\n" +
                        "Store の一時的な障害の場合に起こります。\n" +
                        "しばらく時間をおいてからお試しください。\n\n" +
                        "詳細: " + ErrorText(result),
                        "製品版の購入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                default:
                    CenteredMessage.Show(
                        "購入手続きを完了できませんでした。\n\n詳細: " + ErrorText(result),
                        "製品版の購入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
            }
        }
        catch (Exception ex)
        {
            CenteredMessage.Show(
                "購入手続きを開始できませんでした。\n\n" + ex.Message,
                "製品版の購入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    private static bool EnterLicenseKey(IWin32Window owner, string? feature)
    {
        var store = LicenseService.KeyStore ?? (LicenseService.KeyStore = new KeyLicenseStore());
        using var dialog = new LicenseKeyDialog(store, feature);
        // The dialog is owned by the form only while that form still exists. Any other owner leads
        // to an unowned dialog.
        if (owner is Form form && !form.IsDisposed)
        {
            dialog.ShowDialog(form);
        }
        else
        {
            dialog.ShowDialog();
        }
        if (!dialog.KeyRegistered)
        {
            return false;
        }
        // After a registered key, the store is re-read, so Edition, StatusDetail and Changed are
        // updated before IsFull is returned.
        RefreshKeyEdition();
        return IsFull;
    }

    private static string? RequestStoreId(StoreContext context, IWin32Window owner)
    {
        var task = context.GetStoreProductForCurrentAppAsync().AsTask();
        var completed = WaitForStore(task, owner, StoreTimeout);
        // Result is read only when the task finished in time. A timeout or a missing product
        // leaves storeId null.
        var storeId = completed ? task.Result?.Product?.StoreId : null;
        if (!string.IsNullOrEmpty(storeId))
        {
            return storeId;
        }

        // There are three cases. A finished lookup with an error appends its HResult as eight hex
        // digits plus its message. A finished lookup without an error appends nothing. A timeout
        // appends a no-response note. TrimEnd drops the trailing space when the message is empty.
        var detail = completed && task.Result?.ExtendedError is { } error
            ? $"\n\n詳細: 0x{error.HResult:X8} {error.Message}".TrimEnd()
            : completed ? string.Empty : "\n\n詳細: Store から応答がありませんでした。";
        CenteredMessage.Show(
            "Microsoft Store から製品の情報を取得できませんでした。\n\n" +
            "アプリがまだ公開されていない (審査中・公開直後) 場合や、\n" +
            "Store に接続できない場合に起こります。\n" +
            "しばらく時間をおいてからお試しください。" + detail,
            "製品版の購入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return null;
    }

    /// <summary>
    /// Store のタスクを待つ。
    /// UI スレッドでは画面を処理し続けながら待つ。
    /// </summary>
    /// <param name="timeout">指定時間を過ぎても終わらなければ待つのをやめる。</param>
    /// <returns>指定時間内に終わったか。</returns>
    private static bool WaitForStore(Task task, IWin32Window? owner = null, TimeSpan? timeout = null)
    {
        // With no message loop on this thread there is nothing to pump, so the task is waited on
        // directly, with the timeout if one is given.
        if (!Application.MessageLoop)
        {
            if (timeout is { } t)
            {
                return task.Wait(t);
            }
            task.Wait();
            return true;
        }

        // 待っている間は親フォームを操作不能にする。
        var parent = owner as Control ?? (owner is null ? null : Control.FromHandle(owner.Handle));
        var locked = false;
        var deadline = timeout is { } limit ? DateTime.UtcNow + limit : (DateTime?)null;
        try
        {
            // Only an enabled parent is disabled, and locked records that, so the finally block
            // re-enables only what this call turned off.
            if (parent is not null && parent.Enabled)
            {
                parent.Enabled = false;
                locked = true;
            }

            while (!task.IsCompleted)
            {
                // DoEvents keeps the windows responsive while waiting, and the 15 ms sleep keeps
                // the loop from spinning the CPU.
                Application.DoEvents();
                Thread.Sleep(15);
                if (deadline is { } d && DateTime.UtcNow > d)
                {
                    // Returning false leaves the task running. The deadline is checked after each
                    // pass, so the wait can overshoot by one pump cycle.
                    return false;
                }
            }
            return true;
        }
        finally
        {
            // The parent is skipped if it was disposed while messages were pumped during the wait.
            if (locked && parent is not null && !parent.IsDisposed)
            {
                parent.Enabled = true;
            }
        }
    }

    private static string ErrorText(StorePurchaseResult result)
    {
        var error = result.ExtendedError;
        // Without an extended error, only the status name is returned. Otherwise the text is the
        // status, the HResult in hex and the message, trimmed when the message is empty.
        return error is null
            ? result.Status.ToString()
            : $"{result.Status} / 0x{error.HResult:X8} {error.Message}".Trim();
    }
}
