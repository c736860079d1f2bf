// Stand-in for Windows.Services.Store (the Microsoft Store billing service, Windows-only): no
// purchase can be made here, so every purchase request answers NotPurchased.
namespace Windows.Services.Store;

public sealed class StoreContext
{
    private StoreContext()
    {
    }

    public static StoreContext GetDefault() => new();

    /// <summary>The window bound by WinRT.Interop.InitializeWithWindow (0 while unbound).</summary>
    internal nint WindowHandle { get; set; }

    /// <summary>
    /// A desktop app must bind the context to a window first, as on Windows.
    /// </summary>
    public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
    {
        if (WindowHandle == 0)
            throw new InvalidOperationException("The store context is not bound to a window.");
        return Task.FromResult(new StorePurchaseResult(StorePurchaseStatus.NotPurchased));
    }
}

public sealed class StorePurchaseResult
{
    internal StorePurchaseResult(StorePurchaseStatus status)
    {
        Status = status;
    }

    public StorePurchaseStatus Status { get; }
}

public enum StorePurchaseStatus
{
    Succeeded,
    AlreadyPurchased,
    NotPurchased,
    NetworkError,
    ServerError
}
