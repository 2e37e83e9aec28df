/*
 * Runs cabinet API calls with the current access token and, on a 401 reply, refreshes the token
 * pair once and retries. The refresh goes through a single-slot lock, so callers that fail
 * together share one refresh. The shared token pair lives in one field, which the refresh
 * replaces. A 403 reply on the first attempt is turned into CabinetSessionExpiredException.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syratix;

internal sealed class CabinetSessionExpiredException : Exception;

internal sealed class CabinetSession
{
    private Func<string, Task<CabinetTokens>> refresh;
    private CabinetTokens current;
    /// <summary>
    /// A count of one lets only one caller at a time compare and replace the tokens.
    /// </summary>
    private readonly SemaphoreSlim refreshLock = new(1);

    public CabinetSession(
        CabinetTokens tokens,
        Func<string, Task<CabinetTokens>> refresh)
    {
        this.refresh = refresh;
        current = tokens;
    }

    internal string RefreshToken => current.RefreshToken;
    internal event Action? TokensRefreshed;

    internal async Task<T> Authorized<T>(Func<string, Task<T>> operation)
    {
        // This snapshot is compared with the tokens held after the lock is taken, using record
        // value equality.
        var stale = current;
        try
        {
            return await operation(stale.AccessToken);
        }
        catch (HttpRequestException error)
            when (error.StatusCode == HttpStatusCode.Unauthorized)
        {
            await refreshLock.WaitAsync();
            try
            {
                // If another caller refreshed since this one read its tokens, those tokens are
                // reused rather than spending the refresh token a second time.
                if (current == stale)
                {
                    current = await refresh(current.RefreshToken);
                    // Subscribers are notified only after a successful refresh. If refresh throws,
                    // the tokens stay unchanged and the lock is still released.
                    TokensRefreshed?.Invoke();
                }
            }
            finally
            {
                refreshLock.Release();
            }
            // The retry happens once. A 401 or 403 from it propagates as HttpRequestException,
            // because sibling catch clauses do not cover code inside a catch block.
            return await operation(current.AccessToken);
        }
        catch (HttpRequestException error)
            when (error.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new CabinetSessionExpiredException();
        }
    }

    /// <summary>
    /// Wraps a result-less operation so it reuses the same retry path, returning a throwaway true.
    /// </summary>
    internal Task Authorized(Func<string, Task> operation) =>
        Authorized(async token =>
        {
            await operation(token);
            return true;
        });
}
