/*
 * Holds the server-side configuration for this media client, which Load fetches from the client's
 * configuration endpoint after logging in.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace MyMediaEchoService
{
    public static class ServerConfigurationManager
    {

        /// <summary>
        /// Starts as a default instance and is replaced only when a fetch succeeds, so a failed
        /// Load keeps the previous values.
        /// </summary>
        static ServerConfiguration _cached = new ServerConfiguration();

		public static ServerConfiguration ServerConfiguration
		{
			get
			{
				return _cached;
			}
			
		}

        public static async Task Load()
        {
			Logger.Log("IN");
			try
			{
				var client = HttpClientFactory.GetMyMediaClient();

				await AmazonLoginManager.Login();

				using (HttpResponseMessage response = await client.GetAsync("api/mediaclients/" + MediaClientController.GetGuid() + "/configuration"))
				{
					response.EnsureSuccessStatusCode();
					_cached = await response.Content.ReadAsAsync<ServerConfiguration>();
				}

			}
			catch (Exception e)
			{
				Logger.Log("Error - " + e.ToString());
			}
			Logger.Log("OUT");
		}
    }
}
