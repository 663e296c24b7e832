/*
 * Carries the result of a purchase attempt: success, ownership, and a message.
 */
using Windows.Foundation;
using Windows.Services.Store;

namespace RaldaVik.Services;

public sealed record PurchaseOutcome(bool Success, bool AlreadyOwned, string Message);
