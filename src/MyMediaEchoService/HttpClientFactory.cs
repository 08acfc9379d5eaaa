/*
 * Hands out one shared HttpClient for the web API and rebuilds it whenever the dynamic BypassProxy
 * setting changes. The base address comes from the MYMEDIAAPIURL environment variable, with a
 * built-in fallback. Requests accept JSON and time out after five minutes.
 */
using System;
using System.Net.Http;

namespace MyMediaEchoService
{
  class HttpClientFactory
  {
    private static HttpClient _mymediaClient;
    private static bool bypassProxy = false;

    public static HttpClient GetMyMediaClient()
    {
      lock (typeof(HttpClientFactory))
      {
        if (_mymediaClient == null || bypassProxy != DynamicConfigurationManager.DynamicConfiguration.BypassProxy)
        {
          bypassProxy = DynamicConfigurationManager.DynamicConfiguration.BypassProxy;

          if (bypassProxy)
          {
            // A WebProxy with no address sends requests directly, without the system proxy.
            _mymediaClient = new HttpClient(new HttpClientHandler { Proxy = new System.Net.WebProxy() });
          }
          else
          {
            _mymediaClient = new HttpClient();
          }

          _mymediaClient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("MYMEDIAAPIURL") ?? "https://www.skillhost.example/");
          _mymediaClient.DefaultRequestHeaders.Accept.Clear();
          _mymediaClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
          _mymediaClient.Timeout = new TimeSpan(0, 5, 0);
        }
        return _mymediaClient;
      }

    }
  }
}
