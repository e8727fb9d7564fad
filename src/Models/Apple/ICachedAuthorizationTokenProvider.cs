/*
 * Token provider contract plus an asynchronous operation that resets its cache.
 */
using Sellerix.Purchases.Common.Interfaces;

namespace Sellerix.Purchases.Common.Models.Apple;

public interface ICachedAuthorizationTokenProvider : IAuthorizationTokenProvider
{
    Task ResetCache();
}
