/*
 * Fetches one transaction from the URLs configured in AppleTransactionSettings and returns it only
 * after the signed payload passes IAppleJwtValidator. GetTransactionInfoAsync calls
 * GetTransactionInfoInternalAsync, which queries the sandbox URL first and falls back to the
 * production URL only when the sandbox reports the transaction ID as not found.
 * GetTransactionInfoHttpAsync sends each request with a bearer token from the cached token
 * provider and maps HTTP and error-body codes onto retryable or non-retryable ServiceException
 * codes. The signedTransactionInfo JWS from the response is then validated and decoded into
 * TransactionInfo.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sellerix.Purchases.Common.Interfaces;
using Sellerix.Purchases.Common.Models.Apple;
using ICachedAuthorizationTokenProvider = Sellerix.Purchases.Common.Interfaces.ICachedAuthorizationTokenProvider;
using Sellerix.Purchases.Common.Models.Configuration;
using Sellerix.Purchases.Common.Models.Errors;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Sellerix.Purchases.Common.Services.Apple;

public class AppleTransactionInfoService : ITransactionInfoService
{
    /// <summary>
    /// Exposed as a public field; GetTransactionInfoAsync uses it to check every response before
    /// returning.
    /// </summary>
    public readonly IAppleJwtValidator JwtValidator;
    private readonly HttpClient _httpClient;
    private readonly ICachedAuthorizationTokenProvider _cachedTokenProvider;
    private readonly IOptions<AppleTransactionSettings> _options;
    private readonly ILogger _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    public AppleTransactionInfoService(
        HttpClient httpClient,
        ICachedAuthorizationTokenProvider cachedTokenProvider,
        IAppleJwtValidator jwtValidator,
        IOptions<AppleTransactionSettings> options,
        ILogger logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _cachedTokenProvider = cachedTokenProvider ?? throw new ArgumentNullException(nameof(cachedTokenProvider));
        JwtValidator = jwtValidator ?? throw new ArgumentNullException(nameof(jwtValidator));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Case-insensitive so camelCase JSON bodies bind to the response model's properties.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    public async Task<TransactionInfo> GetTransactionInfoAsync(string transactionId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(transactionId))
        {
            throw new ArgumentException("Transaction ID cannot be null or empty", nameof(transactionId));
        }

        try
        {
            // Step 1: Get the JWS from Apple's API
            var response = await GetTransactionInfoInternalAsync(transactionId, cancellationToken);

            // Step 2: Validate the JWS and extract transaction info
            var transactionInfo = await JwtValidator.ValidateAndDecodeSignedTransactionInfo<TransactionInfo>(
                response.SignedTransactionInfo, cancellationToken);

            _logger.LogInformation("Transaction received: {TransactionId}, Product: {ProductId}",
                transactionInfo.OriginalTransactionId, transactionInfo.ProductId);

            return transactionInfo;
        }
        catch (Exception ex) when (ex is not ServiceException)
        {
            // Anything but a ServiceException is logged and wrapped as a 500 with
            // PurchaseServiceUnknown carrying the original message. ServiceExceptions, such as
            // retryable errors, pass unchanged.
            _logger.LogError(ex, "Error retrieving transaction info for ID {TransactionId}", transactionId);
            throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, $"Failed to retrieve transaction info: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: a production transaction ID sent to the sandbox URL returns TransactionIdNotFound,
    /// which surfaces as AppleApiException and triggers exactly one production call. Other error
    /// codes, and any error from the production call, propagate.
    /// </summary>
    private async Task<TransactionInfoResponse> GetTransactionInfoInternalAsync(string transactionId, CancellationToken cancellationToken)
    {
        try
        {
            // Try sandbox first, then production
            return await GetTransactionInfoHttpAsync(_options.Value.SandboxTransactionInfoUrl, transactionId, cancellationToken);
        }
        catch (AppleApiException ex) when (ex.ErrorCode == (int)AppleErrorCodes.TransactionIdNotFound)
        {
            _logger.LogInformation("Transaction {TransactionId} not found in sandbox, trying production", transactionId);
            return await GetTransactionInfoHttpAsync(_options.Value.ProdTransactionInfoUrl, transactionId, cancellationToken);
        }
    }

    /// <summary>
    /// Performs one authenticated GET, where baseUrl is a composite format string whose {0}
    /// receives the transaction ID. It returns the parsed body on success and otherwise throws,
    /// either an AppleApiException for transaction-ID errors or a ServiceException. The two rethrow
    /// clauses keep those already-mapped exceptions from being rewrapped by the general catch.
    /// </summary>
    private async Task<TransactionInfoResponse> GetTransactionInfoHttpAsync(string baseUrl, string transactionId, CancellationToken cancellationToken)
    {
        try
        {
            // Get authorization token
            var token = await _cachedTokenProvider.GetTokenAsync(cancellationToken);

            // Build the URL
            var url = string.Format(baseUrl, transactionId);

            // Create request
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The token is requested on every call, so after ResetCache the next request asks the
            // provider again.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Send request
            using var response = await _httpClient.SendAsync(request, cancellationToken);

            _logger.LogDebug("Apple API response: {StatusCode} for URL {Url}", response.StatusCode, url);

            // Handle 401 - invalidate token cache
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogWarning("Unauthorized response from Apple API, refreshing token");
                // The request is not retried here: ResetCache is called before throwing, and
                // RetryableError leaves the retry to the caller.
                await _cachedTokenProvider.ResetCache();
                throw ServiceException.InternalServerError((int)ServiceErrors.RetryableError, "Unauthorized access to Apple API");
            }

            // Get response content
            var content = await response.Content.ReadAsStringAsync();

            // Handle response
            if (response.IsSuccessStatusCode)
            {
                // Parse successful response
                var transactionResponse = JsonSerializer.Deserialize<TransactionInfoResponse>(content, _jsonOptions);
                // Invalid JSON throws JsonException, which the final catch wraps as a 500. A
                // literal null body becomes InvalidOperationException with the same outcome.
                if (transactionResponse == null)
                {
                    throw new InvalidOperationException("Could not deserialize Apple API response");
                }

                return transactionResponse;
            }
            else
            {
                // Try to parse error response
                TransactionInfoResponse? errorResponse;
                // Error bodies reuse TransactionInfoResponse, reading its ErrorCode and
                // ErrorMessage. A body that is not JSON gives a 500 naming the HTTP status.
                try
                {
                    errorResponse = JsonSerializer.Deserialize<TransactionInfoResponse>(content, _jsonOptions);
                }
                catch (JsonException)
                {
                    // If we can't parse the error response, throw a general error
                    throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, $"Unexpected API error: HTTP {(int)response.StatusCode}");
                }

                // A zero ErrorCode skips the mapping and ends in the generic HTTP-status error
                // below.
                if (errorResponse?.ErrorCode != 0)
                {
                    switch (errorResponse!.ErrorCode)
                    {
                        // Transaction-ID errors become AppleApiException so
                        // GetTransactionInfoInternalAsync can retry TransactionIdNotFound against
                        // production. Rate limiting and the retryable internal error map to
                        // RetryableError, and any other code is a non-retryable 500.
                        case (int)AppleErrorCodes.TransactionIdNotFound:
                        case (int)AppleErrorCodes.InvalidTransactionId:
                        case (int)AppleErrorCodes.AppTransactionIdNotSupported:
                            throw new AppleApiException(errorResponse.ErrorCode, errorResponse.ErrorMessage ?? "Invalid transaction ID");
                        case (int)AppleErrorCodes.RateLimitExceeded:
                        case (int)AppleErrorCodes.GeneralInternalRetryableError:
                            throw ServiceException.InternalServerError((int)ServiceErrors.RetryableError, errorResponse.ErrorMessage ?? "Temporarily unavailable");
                        default:
                            throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, errorResponse.ErrorMessage ?? "Unknown error");
                    }
                }

                // Fallback for unexpected error response
                throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, $"Unexpected API error: HTTP {(int)response.StatusCode}");
            }
        }
        catch (AppleApiException)
        {
            // Rethrow Apple API exceptions as is
            throw;
        }
        catch (ServiceException)
        {
            // Rethrow Service exceptions as is
            throw;
        }
        catch (HttpRequestException ex)
        {
            // Connection failures are reported as non-retryable 500s.
            _logger.LogError(ex, "HTTP request error retrieving transaction from Apple API");
            throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, $"Network error communicating with Apple API: {ex.Message}");
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            // HttpClient's own timeout surfaces as TaskCanceledException wrapping TimeoutException
            // and is marked retryable. Cancellation through the caller's token lacks that inner
            // exception and reaches the general catch below.
            _logger.LogError(ex, "Timeout error retrieving transaction from Apple API");
            throw ServiceException.InternalServerError((int)ServiceErrors.RetryableError, "Request to Apple API timed out");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error retrieving transaction from Apple API");
            // Everything else, including deserialization failures, becomes PurchaseServiceUnknown
            // with the original message appended.
            throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, $"Failed to communicate with Apple API: {ex.Message}");
        }
    }
}
