/*
 * Registers this machine as a media client with the backend web API and makes the account calls
 * that depend on that registration: listing clients, choosing a preferred one, sharing,
 * invitations and sync notices. Every network method first awaits AmazonLoginManager.Login before
 * sending any request. The client's identity is the MediaClientGuid held in DynamicConfiguration
 * and read and written only through GetGuid and SetGuid, where an empty string means unregistered.
 * Register creates or refreshes that GUID, UnRegister clears it, and the sharing and invitation
 * calls build their URLs from it. Register also ties a registration to the push connection, the
 * server configuration load and a media rescan, all held by Program.ServiceAgent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MyMediaEchoWeb.Models;
using System.Net;

namespace MyMediaEchoService
{
    public static class MediaClientController
    {
        /// <summary>
        /// Fetched from HttpClientFactory on every access rather than kept in a field, and every
        /// request below goes through it.
        /// </summary>
        private static HttpClient client
        {
            get
            {
                return HttpClientFactory.GetMyMediaClient();
            }
        }

        /// <summary>
        /// Lists the media clients returned by api/mediaclients. A non-success status makes
        /// EnsureSuccessStatusCode throw HttpRequestException, so callers never get a partial list.
        /// </summary>
        public static async Task<List<MediaClient>> GetMediaClients()
        {
            await AmazonLoginManager.Login();

            using (HttpResponseMessage response = await client.GetAsync("api/mediaclients"))
            {
                response.EnsureSuccessStatusCode();

                // Parse the response body.
                return await response.Content.ReadAsAsync<List<MediaClient>>();
            }

        }

        /// <summary>
        /// Creates or refreshes this machine's registration and returns the server's copy of it. It
        /// returns null when creating a new registration fails, because that error is only logged.
        /// Steps run in this order: login with retries, subscription check, account-change check,
        /// then a POST when there is no GUID or a PUT when there is one.
        /// </summary>
        public static async Task<MediaClient> Register()
        {
            Logger.Log("Registering with server...");

            bool fRetry = true;

            //retry a few times incase we're still loading and the data is not there...
            for (int i = 0; i < 5 & fRetry; i++)
            {
                try
                {
                    Logger.Log("Attempt " + i.ToString());
                    await AmazonLoginManager.Login(i != 0); //forces a login on retries
                    // Ends the loop after the first successful login. On failure the flag stays
                    // true, so the next attempt runs.
                    fRetry = false;
                }
                catch (Exception ex)
                {
                    Logger.Log("Error - " + ex.ToString());
                    // Blocks the thread for 3 seconds after every failure, including the last.
                    // Five failures therefore take about 15 seconds before the exception escapes.
                    System.Threading.Thread.Sleep(3000);

                    // i == 4 is the fifth and final attempt, so the exception is rethrown out of
                    // Register instead of looping again.
                    if (i == 4)
                    {
                        Logger.Log("Giving up.");
                        throw ex;
                    }
                }
            }

            try
            {
                //check subscription - will work out then we're also paired       
                await Program.ServiceAgent.CheckSubscription(true);
            }
            catch(Exception ex)
            {
                Logger.Log("Can't check subscription - " + ex.ToString());
            }
       
            // A non-empty paired user that differs, ignoring case, from the logged-in user means
            // the account changed. For example, "Ann" paired and "ANN" logged in counts as
            // unchanged and skips this block.
            if (DynamicConfigurationManager.DynamicConfiguration.PairedUser != ""
                && DynamicConfigurationManager.DynamicConfiguration.PairedUser.ToLower() != AmazonLoginManager.LoggedInUser.ToLower()
                )
            {
                Logger.Log("The paired email address has changed from " + DynamicConfigurationManager.DynamicConfiguration.PairedUser + " to " + AmazonLoginManager.LoggedInUser);
                Logger.Log("Unregistering...");
                // Forcing clears the stored GUID and paired user before the DELETE is sent, so
                // after this returns GetGuid below yields an empty string and the POST branch
                // creates a fresh registration. If the DELETE fails, the exception leaves
                // Register, but the local GUID is already cleared.
                await UnRegister(true);
                Logger.Log("The server will now reregister with a new mediaclientID...");
            }

            string ipAddress = IPAddressHelper.GetLocalIPAddress();

            string myGuid = GetGuid();

            // An empty GUID means either the machine was never registered or UnRegister cleared
            // it.
            if (myGuid == "")
            {
                Logger.Log("There is no Media Client GUID, going to server to create one...");

                try
                {

                    var mediaClientPost = new MediaClient();
                    mediaClientPost.Label = DynamicConfigurationManager.DynamicConfiguration.Label.Trim();
                    mediaClientPost.LocalIP = ipAddress;
                    mediaClientPost.LocalPort = ConfigurationStatic.WebPortStream;
                    mediaClientPost.OS = Environment.OSVersion.VersionString;
                    mediaClientPost.Version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                    mediaClientPost.UsePublicIP = DynamicConfigurationManager.DynamicConfiguration.AllowExternalAccess;
                    // Both branches send the same fields, and SupportsPush = 1 is sent on every
                    // registration.
                    mediaClientPost.SupportsPush = 1;

                    MediaClient mediaClientResp;

                    using (HttpResponseMessage response = await client.PostAsJsonAsync("api/mediaclients", mediaClientPost))
                    {
                        response.EnsureSuccessStatusCode();

                        mediaClientResp = await response.Content.ReadAsAsync<MediaClient>();

                        Logger.Log("\tServer created Media Client GUID " + mediaClientResp.ID.ToString());
                        // The server-assigned ID becomes the local identity. The current user is
                        // recorded as paired, which feeds the account-change check on the next
                        // Register.
                        SetGuid(mediaClientResp.ID.ToString());

                        DynamicConfigurationManager.DynamicConfiguration.PairedUser = AmazonLoginManager.LoggedInUser;
                    }

                    //check subscription - will work out then we're also paired       
                    try
                    { await Program.ServiceAgent.CheckSubscription(true); }
                    catch (Exception ex)
                    {
                        Logger.Log("Can't check subscription 2 - " + ex.ToString());
                    }

                    //we ARE registered so load the configuration
                    await ServerConfigurationManager.Load();

                    // Connects the push channel under the new ID only when it is neither connected
                    // nor connecting, so a second connection is not opened.
                    if (!Program.ServiceAgent.PushClient.IsConnected && !Program.ServiceAgent.PushClient.IsConnecting)
                    {
                        Program.ServiceAgent.PushClient.Connect(client, mediaClientResp.ID.ToString());
                    }

                    // Starts a rescan once a new registration exists, after the configuration has
                    // loaded.
                    Program.ServiceAgent.MarkStaleAndRescan(false, false);


                    return mediaClientResp;

                }
                catch (Exception ex)
                {
                    // Any failure in the create path lands here, including a non-success status,
                    // the subscription-free configuration load and the rescan. Execution then
                    // falls through to the final return null.
                    Logger.Log("Error in Register - " + ex.ToString());
                }

            }
            else
            {
                Logger.Log("\tAlready have a Media Client GUID " + myGuid.ToString());

                Logger.Log("\tUpdating with latest IP address (" + ipAddress + ")");

                var mediaClient = new MediaClient();
                mediaClient.Label = DynamicConfigurationManager.DynamicConfiguration.Label.Trim();
                mediaClient.LocalIP = ipAddress;
                mediaClient.LocalPort = ConfigurationStatic.WebPortStream;
                mediaClient.OS = Environment.OSVersion.VersionString;
                mediaClient.Version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                mediaClient.UsePublicIP = DynamicConfigurationManager.DynamicConfiguration.AllowExternalAccess;
                mediaClient.SupportsPush = 1;
                // The stored GUID must parse as a Guid. A malformed value throws FormatException
                // here, outside any try, so it propagates to the caller.
                mediaClient.ID = Guid.Parse(myGuid);

                // The PUT to api/mediaclients/{guid} refreshes the label, IP, port, OS, version
                // and external-access flag that the server holds for this ID.
                using (HttpResponseMessage response = await client.PutAsJsonAsync("api/mediaclients/" + myGuid, mediaClient))
                {
                    // A 404 means the backend no longer has this registration. The same body,
                    // still holding the old ID, is posted, and whatever ID the server returns is
                    // adopted. The push connection tied to the old GUID is dropped and made again
                    // under the new one.
                    if (response.StatusCode == HttpStatusCode.NotFound) //its been deleted so lets reset
                    {
                        Logger.Log("Server thinks this GUID is deleted, so resetting and creating a new one...");

                        using (HttpResponseMessage postResponse = await client.PostAsJsonAsync("api/mediaclients", mediaClient))
                        {
                            postResponse.EnsureSuccessStatusCode();

                            var recreatedClient = await postResponse.Content.ReadAsAsync<MediaClient>();

                            Logger.Log("\tServer created Media Client GUID " + recreatedClient.ID.ToString());
                            SetGuid(recreatedClient.ID.ToString());

                            Program.ServiceAgent.PushClient.Disconnect();
                            Program.ServiceAgent.PushClient.Connect(client, recreatedClient.ID.ToString());

                            //we ARE registered so load the configuration
                            await ServerConfigurationManager.Load();

                            return recreatedClient;
                        }
                    }

                    // Any status other than 404 and success throws here.
                    response.EnsureSuccessStatusCode();

                    // The server's response is returned, but the push connection below uses the
                    // locally held ID.
                    var mediaClientResp = await response.Content.ReadAsAsync<MediaClient>();

                    Logger.Log("\tDone.");


                    if (!Program.ServiceAgent.PushClient.IsConnected && !Program.ServiceAgent.PushClient.IsConnecting)
                    {
                        Program.ServiceAgent.PushClient.Connect(client, mediaClient.ID.ToString());
                    }

                    //we ARE registered so load the configuration
                    await ServerConfigurationManager.Load();

                    return mediaClientResp;
                }

            }

            // Reached only when the create branch caught an exception.
            return null;

        }

        /// <summary>
        /// Deletes another registration by ID. The local machine's own ID is refused, so removing
        /// it has to go through a path that also clears local state.
        /// </summary>
        public static async Task UnRegisterAny(Guid guid) 
         {
            await AmazonLoginManager.Login();

            var guidcheck = guid.ToString();

            if (guidcheck == GetGuid()) //its the local machine ID
            {
                throw new Exception("Cannot UnregisterAny this server, instead use Unlink");
            }

            if (guidcheck == "")
            {
                return;
            }


            using (HttpResponseMessage response = await client.DeleteAsync("api/mediaclients/" + guidcheck))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Removes this machine's registration from the server and clears the stored GUID and
        /// paired user. With forceLocalUnregister the local state is cleared before the DELETE, so
        /// it is gone even if the request throws. Without it, local state is cleared only after a
        /// success status, so a failed DELETE leaves the GUID in place for another attempt. The
        /// push client is disconnected in both cases, and nothing happens when there is no GUID.
        /// </summary>
        public static async Task UnRegister(bool forceLocalUnregister)
        {
            await AmazonLoginManager.Login();

            string myGuid = GetGuid();

            if (myGuid == "")
            {
                return;
            }

            //Disconnect
            Program.ServiceAgent.PushClient.Disconnect();

            //Unregister locally first so we fail fast
            if (forceLocalUnregister)
            {
                SetGuid("");
                DynamicConfigurationManager.DynamicConfiguration.PairedUser = "";
            }

            using (HttpResponseMessage response = await client.DeleteAsync("api/mediaclients/" + myGuid))
            {
                response.EnsureSuccessStatusCode();

                if (!forceLocalUnregister)
                {
                    SetGuid("");
                    DynamicConfigurationManager.DynamicConfiguration.PairedUser = "";
                }
            }
        }

        /// <summary>
        /// Tells the server that a sync finished by POSTing with no body to the synccomplete path.
        /// Every error, including a login failure, is only logged, so callers never see an
        /// exception. It is skipped while unregistered.
        /// </summary>
        public static async Task MarkAsSynchronized()
        {
            try
            {
                await AmazonLoginManager.Login();

                string myGuid = GetGuid();

                if (myGuid == "")
                {
                    return;
                }

                using (HttpResponseMessage response = await client.PostAsync("api/mediaclients/" + myGuid + "/synccomplete", null))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Null when the account has no preferred media client (empty body).
        /// </summary>
        public static async Task<MediaClient> GetPreferredMediaClient()
        {
            await AmazonLoginManager.Login();

            using (HttpResponseMessage response = await client.GetAsync("api/mediaclients/preferred"))
            {
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<MediaClient>();
            }
        }

        /// <summary>
        /// False when the account can't see the given media client.
        /// </summary>
        public static async Task<bool> SetPreferredMediaClient(Guid id)
        {
            await AmazonLoginManager.Login();

            using (HttpResponseMessage response = await client.PostAsync("api/mediaclients/" + id + "/preferred", null))
            {
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<bool>();
            }
        }

        /// <summary>
        /// The users this server is shared with (email addresses).
        /// </summary>
        public static async Task<List<string>> GetSharedUsers()
        {
            await AmazonLoginManager.Login();

            // Builds the URL from the stored GUID without checking it, so when the machine is
            // unregistered the ID segment is empty. The sharing and invitation methods below do
            // the same.
            using (HttpResponseMessage response = await client.GetAsync("api/mediaclients/" + GetGuid() + "/sharedusers"))
            {
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<List<string>>();
            }
        }

        public static async Task RemoveSharedUser(string emailaddress)
        {
            await AmazonLoginManager.Login();

            // The address is percent-encoded with Uri.EscapeDataString, so characters such as '@'
            // and '+' stay within a single path segment.
            using (HttpResponseMessage response = await client.DeleteAsync("api/mediaclients/" + GetGuid() + "/sharedusers/" + Uri.EscapeDataString(emailaddress)))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// The open invitations to share this server.
        /// </summary>
        public static async Task<List<MediaClientShareUserInvitation>> GetInvitations()
        {
            await AmazonLoginManager.Login();

            using (HttpResponseMessage response = await client.GetAsync("api/mediaclients/" + GetGuid() + "/invitations"))
            {
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<List<MediaClientShareUserInvitation>>();
            }
        }

        public static async Task CreateInvitation(string emailaddress)
        {
            await AmazonLoginManager.Login();

            // The body is an anonymous object serialized as JSON with a single Email property.
            using (HttpResponseMessage response = await client.PostAsJsonAsync("api/mediaclients/" + GetGuid() + "/invitations", new { Email = emailaddress }))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// invitation is the invitation's ID.
        /// </summary>
        public static async Task CancelInvitation(string invitation)
        {
            await AmazonLoginManager.Login();

            // The invitation ID is escaped the same way as the email address in RemoveSharedUser.
            using (HttpResponseMessage response = await client.DeleteAsync("api/mediaclients/" + GetGuid() + "/invitations/" + Uri.EscapeDataString(invitation)))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Reads api/account/userinstalls. Unlike the calls above it, this one does not involve the
        /// local GUID.
        /// </summary>
        public static async Task<UserInstalls> GetUserInstalls()
        {
            await AmazonLoginManager.Login();

            using (HttpResponseMessage response = await client.GetAsync("api/account/userinstalls"))
            {
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsAsync<UserInstalls>();
            }
        }

        /// <summary>
        /// Throws FormatException when the stored GUID is empty, which is the case before
        /// registration.
        /// </summary>
        public static Guid GetGuidAsGuid()
        {
            return Guid.Parse(GetGuid());
        }


        /// <summary>
        /// An empty string means this machine has no registration, and every GUID-dependent method
        /// above reads the value through here.
        /// </summary>
        public static string GetGuid()
        {
            return DynamicConfigurationManager.DynamicConfiguration.MediaClientGuid;
        }

        /// <summary>
        /// Writes directly into DynamicConfiguration. Passing an empty string marks the machine as
        /// unregistered for GetGuid and every caller of it.
        /// </summary>
        public static void SetGuid(string guid)
        {
           DynamicConfigurationManager.DynamicConfiguration.MediaClientGuid = guid;
        }

    }
}
