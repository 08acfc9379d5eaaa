/*
 * Caches a short-lived access token obtained by trading the stored refresh token with the backend,
 * and keeps the refresh token in DynamicConfiguration. RetrieveAccessToken returns the cached
 * token until it comes within gracePeriod seconds of its reported expiry. It then posts the
 * refresh token, stores the refresh token that comes back in its place, and caches the new access
 * token together with the time it was received. ExpireAccessToken empties the cache so the next
 * retrieval trades again. Both methods share one SemaphoreSlim, so cache reads, trades and clears
 * never overlap.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
    public static class RefreshTokenRepository
    {
        

        /// <summary>
        /// Thrown when no refresh token is stored, which means the account is not paired.
        /// </summary>
        public class NotLoggedInException : Exception
        {
            public NotLoggedInException(string message) : base(message) { 
            }
        }

        /// <summary>
        /// Number of seconds before the reported expiry at which the token is treated as stale. For
        /// example, expires_in 3600 triggers a renewal once 3480 seconds have passed since the
        /// token was received.
        /// </summary>
        const int gracePeriod = 120;

        /// <summary>
        /// Null means the next RetrieveAccessToken call must trade the refresh token.
        /// </summary>
        static AccessToken lastAccessToken = null;
        static DateTime lastAccessTokenTimeStamp = new DateTime(0, DateTimeKind.Utc);
        /// <summary>
        /// A count of 1 lets only one caller at a time check or refresh the cache. Concurrent
        /// callers wait and then reuse the token the first caller fetched.
        /// </summary>
        static SemaphoreSlim _semaphoreAccessToken = new SemaphoreSlim(1);

        static HttpClient client
        {
            get
            {
                return HttpClientFactory.GetMyMediaClient();
            }
        }

        public static void Store(string refreshToken)
        {
            DynamicConfigurationManager.DynamicConfiguration.RefreshToken = refreshToken;
        }

        public static string Retrieve()
        {
            return DynamicConfigurationManager.DynamicConfiguration.RefreshToken;
        }

        public static void ExpireAccessToken()
        {
            Logger.Log("Expiring access token.");
            // Taken so that a RetrieveAccessToken in progress never reads the cleared token.
            _semaphoreAccessToken.Wait();
            try
            {
                lastAccessToken = null;
                lastAccessTokenTimeStamp = new DateTime(0, DateTimeKind.Utc);
            }
            finally
            {
                _semaphoreAccessToken.Release();
            }
        }

        public static async Task<String> RetrieveAccessToken()
        {
            _semaphoreAccessToken.Wait();

            try
            {
                if (lastAccessToken == null
                    || DateTime.Now > lastAccessTokenTimeStamp.AddSeconds(lastAccessToken.expires_in - gracePeriod)
                    )
                {
                    Logger.Log("Amazon login refresh token has expired, or this is the first call, so requesting a new Amazon refresh token...");

                    var refreshToken = RefreshTokenRepository.Retrieve();

                    // An empty stored refresh token means the account is not paired, so no request
                    // is sent.
                    if (refreshToken == "")
                    {
                        throw new RefreshTokenRepository.NotLoggedInException("Account not paired");
                    }

                    //trading the stored refresh token for a new access token
                    HttpContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                               {
                       new KeyValuePair<string, string>("", refreshToken)
                   });

                    using (HttpResponseMessage response = await client.PostAsync("api/account/traderefreshtoken", content))
                    {
                        response.EnsureSuccessStatusCode();

                        var newAccessToken = await response.Content.ReadAsAsync<AccessToken>();

                        // The response carries a replacement refresh token, which is stored over
                        // the old one so the next trade uses it.
                        RefreshTokenRepository.Store(newAccessToken.refresh_token); //store the new one
                        lastAccessToken = newAccessToken;
                        lastAccessTokenTimeStamp = DateTime.Now;

                        Logger.Log("A new Amazon refresh token has been received - it will expire in " + newAccessToken.expires_in + " seconds");

                        return newAccessToken.access_token;
                    }
                }
                else
                {
                    return lastAccessToken.access_token;
                }
            }
            finally
            {
                // Released in finally so that a failed trade does not leave later callers blocked
                // on the semaphore.
                _semaphoreAccessToken.Release();
            }
        }

    }
}
