/*
 * Interface for getting an authorization token string asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.Purchases.Common.Interfaces;

public interface IAuthorizationTokenProvider
{
    Task<string> GetTokenAsync(CancellationToken cancellationToken);
}
