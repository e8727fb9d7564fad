/*
 * Adds an asynchronous ResetCache to the token provider, for implementations that cache tokens.
 */
using System.Threading.Tasks;

namespace Sellerix.Purchases.Common.Interfaces;

public interface ICachedAuthorizationTokenProvider : IAuthorizationTokenProvider
{
    Task ResetCache();
}
