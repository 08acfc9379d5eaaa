/*
 * Obtains and caches a bearer token for the service's HTTP client. It exchanges an access token
 * from RefreshTokenRepository at "api/account/amazonlogin", then reads the user's email from
 * "api/account/UserInfo". All state is static and shared by every caller: the last login response,
 * the local time it was received, the access token and the logged-in email. Login calls pass one
 * at a time through a semaphore and reuse the cached token until it nears expiry or a refresh is
 * forced. ExpireAccessToken clears the cache so the next Login logs in again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MyMediaEchoService
{
    class AmazonLoginManager
    {
        /// <summary>
        /// Local time at which the current token was received; the tick-zero start value makes any
        /// cached token look expired.
        /// </summary>
        static DateTime lastTokenTimeStamp = new DateTime(0, DateTimeKind.Utc);
        /// <summary>
        /// Seconds before the reported expiry at which a new token is requested.
        /// </summary>
        const int expiryGrace = 120;
        private static string accessToken = "";
        private static AmazonLoginResponse lastAmazonloginresponse = null;

        /// <summary>
        /// Resolved through HttpClientFactory on every access instead of being stored here.
        /// </summary>
        private static HttpClient client
        {
            get { return HttpClientFactory.GetMyMediaClient(); }
        }
        /// <summary>
        /// An initial count of 1 lets only one Login run at a time, so two callers cannot both
        /// exchange tokens and overwrite each other's Authorization header.
        /// </summary>
        private static SemaphoreSlim _semaphoreLogin = new SemaphoreSlim(1);

        public static async Task<string> Login()
        {
            return await Login(false);
        }

        /// <summary>
        /// Resets every cached value so the next Login call takes the new-token branch;
        /// LoggedInUser reads as empty until then.
        /// </summary>
        public static void ExpireAccessToken()
        {
            Logger.Log("Expiring access token.");
            lastAmazonloginresponse = null;
            accessToken = "";
            lastTokenTimeStamp = new DateTime(0, DateTimeKind.Utc);
            _loggedInUser = "";
        }

        static string _loggedInUser = "";
        public static string LoggedInUser
        {
            get { return _loggedInUser; }
        }
        /// <summary>
        /// Returns the logged-in user's email. The access token is read from the repository again
        /// on every call, even when the cached bearer token is reused.
        /// </summary>
        public static async Task<string> Login(bool forceRefresh)
        {
                _semaphoreLogin.Wait();
                try
                {
                    accessToken = await RefreshTokenRepository.RetrieveAccessToken();
                    // Example: with expires_in of 3600 and a grace of 120, a token received at
                    // 10:00:00 is reused until 10:58:00 and replaced on the first call after that.
                    if (forceRefresh || lastAmazonloginresponse == null || DateTime.Now > lastTokenTimeStamp.AddSeconds(lastAmazonloginresponse.expires_in - expiryGrace))
                    {
                        if (forceRefresh)
                            Logger.Log("Forcing a token refresh...");
                        else
                            Logger.Log("Bearer Token has expired, or this is the first call, so requesting a new Bearer token...");

                        // The old bearer header is removed before the login post so the exchange
                        // is not sent with a possibly expired token.
                        client.DefaultRequestHeaders.Remove("Authorization");
                        //This will throw an exception if it doesn't work!
                        using (var amazonlogin = await client.PostAsJsonAsync("api/account/amazonlogin", new { token = accessToken }))
                        {
                            // A non-success status throws here. It is logged and rethrown, and the
                            // cached token is dropped so that the next call logs in again.
                            amazonlogin.EnsureSuccessStatusCode();
                            AmazonLoginResponse amazonloginresponse = await amazonlogin.Content.ReadAsAsync<AmazonLoginResponse>();
                            // Removed again just before adding, so the header carries only the new
                            // token.
                            client.DefaultRequestHeaders.Remove("Authorization");
                            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + amazonloginresponse.access_token);
                            //This object will be cached for 3600 seconds by either the browser, IIS, or the HTTP client, 
                            //so there is no point in re-checking the set expiry time, we'll just use our own clock.
                            lastAmazonloginresponse = amazonloginresponse;
                            lastTokenTimeStamp = DateTime.Now;
                            Logger.Log("New token received, will expire in " + amazonloginresponse.expires_in + " seconds");
                        }
                        // Runs only after a new token has been obtained. A failure here also
                        // reaches the catch below, which discards the token just stored.
                        using (var userinfohttp = await client.GetAsync("api/account/UserInfo"))
                        {
                            userinfohttp.EnsureSuccessStatusCode();
                            var userinfojson = await userinfohttp.Content.ReadAsStringAsync();
                            IPCServer.UserInfoData userinfo = JsonConvert.DeserializeObject<IPCServer.UserInfoData>(userinfojson);
                            Logger.Log("User Email: " + userinfo.Email);
                            _loggedInUser = userinfo.Email;
                        }
                    }
                    // On the cached path no login request is made, and the email from the last
                    // successful login is returned.
                    return _loggedInUser;
                }
                catch (Exception Ex)
                {
                    Logger.Log("Error getting token - " + Ex.ToString());
                    // The next call logs in again instead of trusting a token it may not hold.
                    lastAmazonloginresponse = null;
                    throw Ex;
                }
                finally
                {
                    // Released on every path, including the rethrow, so a failed login does not
                    // block later callers.
                    _semaphoreLogin.Release();
                }
        }

        /// <summary>
        /// Shape of the login endpoint's JSON; expires_in is the lifetime in seconds that Login's
        /// expiry check uses.
        /// </summary>
        public class AmazonLoginResponse
        {
            public string userName { get; set; }
            public string access_token { get; set; }
            public string token_type { get; set; }
            public int expires_in { get; set; }
        }
    }
}
