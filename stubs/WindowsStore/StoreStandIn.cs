// Windows ストア API (Windows.Services.Store / Windows.ApplicationModel / WinRT.Interop) の代替 (stand-in)。
// 課金サービスの代わりで、常に「未購入」と答える: ライセンスは無効、購入は NotPurchased、
// Package.Current はストアのパッケージではない。LicenseService が呼ぶ型とメンバーだけを持つ。
namespace Windows.Services.Store
{
    /// <summary>非同期操作 (AsTask で Task にする)。</summary>
    public sealed class StoreOperation<T>
    {
        private readonly T _result;
        internal StoreOperation(T result) => _result = result;
        public Task<T> AsTask() => Task.FromResult(_result);
    }

    public sealed class StoreContext
    {
        private StoreContext() { }
        public static StoreContext GetDefault() => new();
        public StoreOperation<StoreAppLicense> GetAppLicenseAsync() => new(new StoreAppLicense());
        public StoreOperation<StoreProductResult> GetStoreProductForCurrentAppAsync() => new(new StoreProductResult());
        /// <summary>
        /// The storeId is ignored and no purchase dialog is shown.
        /// </summary>
        public StoreOperation<StorePurchaseResult> RequestPurchaseAsync(string storeId) => new(new StorePurchaseResult());
    }

    public sealed class StoreAppLicense
    {
        public bool IsActive => false;
        public bool IsTrial => true;
        public DateTimeOffset ExpirationDate => default;
    }

    public sealed class StoreProduct
    {
        public string StoreId { get; } = string.Empty;
    }

    public sealed class StoreProductResult
    {
        public StoreProduct? Product => null;
        public Exception? ExtendedError { get; } = new InvalidOperationException("Microsoft Store はこの環境にありません。");
    }

    public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

    public sealed class StorePurchaseResult
    {
        public StorePurchaseStatus Status => StorePurchaseStatus.NotPurchased;
        public Exception? ExtendedError => null;
    }
}

namespace Windows.ApplicationModel
{
    public enum PackageSignatureKind { None, Store }

    public sealed class Package
    {
        /// <summary>パッケージ外の実行なので、常に例外 (本物と同じふるまい)。</summary>
        public static Package Current => throw new InvalidOperationException("パッケージとして実行されていません。");
        public PackageSignatureKind SignatureKind => PackageSignatureKind.None;
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        /// <summary>
        /// Does nothing in this stub, whereas the WinRT helper ties the object to the given window
        /// handle.
        /// </summary>
        public static void Initialize(object target, IntPtr hwnd) { }
    }
}
