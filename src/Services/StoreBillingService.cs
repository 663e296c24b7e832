using System;
using System.Linq;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.System;
using Windows.Services.Store;

namespace RaldaVik.Services;

/// <summary>
/// Wraps the Microsoft Store IAP ("Unlock All 225 Film Presets" durable add-on).
/// Two delivery channels share the one paid unlock:
///   • Store copy  — a Microsoft Store add-on entitlement.
///   • Direct-download .exe — a 4-digit unlock code (<see cref="UnlockCode"/>),
///     used when the app has no Store package identity.
/// </summary>
public sealed class StoreBillingService
{
    // ---- Product identity (from Partner Center) --------------------------------
    public const string InAppOfferToken = "raldavik_unlock_all";
    /// <summary>
    /// When set, this id wins over the offer token for the purchase target, and license SkuStoreIds
    /// starting with it also count as the unlock.
    /// </summary>
    public const string UnlockAllStoreId = ""; // pin numeric StoreId if desired

    // Detect a real Store/MSIX deployment *before* touching the Store API: outside
    // a package Package.Current throws and the Store API can't be used.
    private readonly bool _isPackaged = CheckIsPackaged();

    private StoreContext? _storeContext;
    private string? _resolvedStoreId;
    /// <summary>
    /// This field is the only record of a code unlock. Every refresh ORs it into IsUnlocked, so
    /// Store results never clear it during the session.
    /// </summary>
    private bool _codeUnlocked;

    public bool IsUnlocked { get; private set; }

    /// <summary>True once we've talked to the Store (purchase is available).</summary>
    public bool IsStoreConnected { get; private set; }

    /// <summary>
    /// Running the direct-download .exe (not the Store/MSIX package).
    /// Payment then happens out of band: the customer sends their reference,
    /// receives the 4-digit unlock code and enters it in the app.
    /// </summary>
    public bool IsDirectDownload => !_isPackaged;

    public bool IsDevSandboxMode => false;

    /// <summary>Localized price string, e.g. "RM 16.00", nullable until loaded.</summary>
    public string? FormattedPrice { get; private set; }

    public event Action? UnlockStateChanged;

    public async Task InitializeAsync(IntPtr windowHandle)
    {
        // Unpackaged processes never touch StoreContext, so the unlock can come only from an
        // entered code.
        if (!_isPackaged)
        {
            IsStoreConnected = false;
            IsUnlocked = _codeUnlocked;
            UnlockStateChanged?.Invoke();
            return;
        }

        try
        {
            _storeContext = StoreContext.GetDefault();
            // A desktop app has to associate StoreContext with a window handle before Store
            // purchase UI can appear.
            InitializeWithWindow.Initialize(_storeContext, windowHandle);

            // License before product info. FetchAddOnInfoAsync can only raise IsUnlocked, never
            // lower it.
            await RefreshLicenseAsync();
            await FetchAddOnInfoAsync();
        }
        catch
        {
            // A Store failure keeps whatever IsUnlocked was set before the throw.
            IsStoreConnected = false;
        }

        // Raised on both the success and failure paths so listeners always get an initial state.
        UnlockStateChanged?.Invoke();
    }

    /// <summary>
    /// True when this process runs from the app's own MSIX identity (Store or Partner-Center
    /// sideload), false for the direct-download .exe(s). Must not throw.
    /// </summary>
    private static bool CheckIsPackaged()
    {
        try
        {
            // Reading the package id throws in an unpackaged process, and that exception is the
            // signal.
            _ = Windows.ApplicationModel.Package.Current.Id;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task RefreshLicenseAsync()
    {
        if (_storeContext is null)
        {
            IsUnlocked = _codeUnlocked;
            UnlockStateChanged?.Invoke();
            return;
        }
        try
        {
            var license = await _storeContext.GetAppLicenseAsync();
            // A null license leaves both flags unchanged, but the event below still fires.
            if (license is not null)
            {
                // An add-on matches when it is active and either its offer token matches
                // case-insensitively or its SkuStoreId starts with the pinned id.
                var hasUnlock = license.AddOnLicenses.Values.Any(addOn =>
                    addOn.IsActive &&
                    (string.Equals(addOn.InAppOfferToken, InAppOfferToken, StringComparison.OrdinalIgnoreCase) ||
                     (!string.IsNullOrEmpty(UnlockAllStoreId) &&
                      addOn.SkuStoreId.StartsWith(UnlockAllStoreId, StringComparison.OrdinalIgnoreCase))));
                IsUnlocked = hasUnlock || _codeUnlocked;
                IsStoreConnected = true;
            }
        }
        catch
        {
            IsStoreConnected = false;
        }
        UnlockStateChanged?.Invoke();
    }

    private async Task FetchAddOnInfoAsync()
    {
        if (_storeContext is null) return;
        try
        {
            var result = await _storeContext.GetAssociatedStoreProductsAsync(new[] { "Durable" });
            // On an extended error, price and resolved id stay unset. A purchase then needs the
            // pinned id, or it falls through to the messages at the end.
            if (result.ExtendedError is not null) return;

            StoreProduct? product = null;
            if (!string.IsNullOrEmpty(UnlockAllStoreId) &&
                result.Products.TryGetValue(UnlockAllStoreId, out var byId))
            {
                product = byId;
            }
            else
            {
                // When no token matches, the first durable add-on returned is used.
                product = result.Products.Values.FirstOrDefault(p =>
                    string.Equals(p.InAppOfferToken, InAppOfferToken, StringComparison.OrdinalIgnoreCase))
                    ?? result.Products.Values.FirstOrDefault();
            }

            if (product is not null)
            {
                _resolvedStoreId = product.StoreId;
                FormattedPrice = product.Price?.FormattedPrice;
                IsStoreConnected = true;
                if (product.IsInUserCollection)
                    IsUnlocked = true;
            }
        }
        catch { /* non-fatal */ }
    }

    public async Task<PurchaseOutcome> PurchaseUnlockAllAsync()
    {
        if (IsUnlocked)
            return new PurchaseOutcome(true, true, "RaldaVik Pro is already unlocked.");

        // A pinned id wins. Otherwise the id from FetchAddOnInfoAsync is used, which stays null if
        // that lookup failed.
        var storeId = !string.IsNullOrEmpty(UnlockAllStoreId)
            ? UnlockAllStoreId
            : _resolvedStoreId;

        if (_storeContext is not null && !string.IsNullOrEmpty(storeId))
        {
            try
            {
                var result = await _storeContext.RequestPurchaseAsync(storeId);
                switch (result.Status)
                {
                    case StorePurchaseStatus.Succeeded:
                        IsUnlocked = true;
                        UnlockStateChanged?.Invoke();
                        return new PurchaseOutcome(true, false, "Unlocked all 225 film presets! Thank you.");
                    // Treated as a restore. The second argument is true here, as in the
                    // already-unlocked early return.
                    case StorePurchaseStatus.AlreadyPurchased:
                        IsUnlocked = true;
                        UnlockStateChanged?.Invoke();
                        return new PurchaseOutcome(true, true, "Purchase restored — all 225 film presets unlocked.");
                    case StorePurchaseStatus.NotPurchased:
                        return new PurchaseOutcome(false, false, "Purchase was cancelled.");
                    case StorePurchaseStatus.NetworkError:
                        return new PurchaseOutcome(false, false, "Network error while contacting Microsoft Store.");
                    default:
                        return new PurchaseOutcome(false, false, $"Store purchase did not complete ({result.Status}).");
                }
            }
            catch (Exception ex)
            {
                return new PurchaseOutcome(false, false, $"Microsoft Store error: {ex.Message}");
            }
        }

        // Reached only when there is no StoreContext or no store id to buy.
        if (IsDirectDownload)
        {
            // Direct-download build: in-app purchase isn't possible. Point the
            // customer to the Store or to entering an unlock code in About.
            return new PurchaseOutcome(false, false,
                "This copy wasn't installed from the Microsoft Store. Get RaldaVik from the Store " +
                "to buy Pro, or enter an unlock code in About.");
        }

        return new PurchaseOutcome(false, false,
            "Microsoft Store is unavailable right now. Check your connection and try again.");
    }

    // Legacy hook kept so older call sites compile; it has no effect.
    public void SetDevProOverride(bool unlocked) { }

    // ---- Code-gated unlock (the direct-download fallback) ----------------------

    /// <summary>
    /// Validate an entered unlock code. On success the same unlock the Store
    /// entitlement grants turns on for this session. Returns false for a bad or
    /// empty code.
    /// </summary>
    public bool ApplyUnlockCode(string reference, string code)
    {
        if (!UnlockCode.IsValid(reference, code)) return false;

        // Must be set for RefreshLicenseAsync to keep the unlock on later refreshes.
        _codeUnlocked = true;
        IsUnlocked = true;
        UnlockStateChanged?.Invoke();
        return true;
    }
}
