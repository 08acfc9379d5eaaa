/*
 * Serves HTTP requests for a media service through HttpListener. Run starts a thread-pool loop
 * that accepts each context and hands it to DoRequest, which checks the port and password, routes
 * by path and query string, and sends back a file, an embedded web-console resource, transcoded
 * audio or a generated image, with range, cache and DLNA headers. Requests in flight are kept in a
 * dictionary guarded by a lock on the WebServer type, so a new request for the same host and URL
 * can abort an older one, and Stop clears that dictionary and sets a flag the copy loop checks.
 * The constructor starts listening, and Run must be called afterwards before any request is
 * served. FastBlur blurs and darkens thumbnails for the /imageblur path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Net;
using MyMediaEchoWeb.Models;
using System.Globalization;
using System.Reflection;
using System.IdentityModel.Tokens;
using System.Net.Http;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using System.Drawing.Imaging;
using System.Security.Policy;

namespace MyMediaEchoService.Web
{
    /// <summary>
    /// Owns one HttpListener for its whole lifetime. Stop closes that listener, so a stopped
    /// instance cannot be started again.
    /// </summary>
    public class WebServer
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Taken when the instance is built. Used as Last-Modified for content with no file on
        /// disk, such as embedded resources and generated blur images, so their ETag changes after
        /// a restart.
        /// </summary>
        private DateTime _serverStartTime = DateTime.Now;
        /// <summary>
        /// A bounded list of distinct user-agent strings, oldest first, exposed through
        /// RememberedKnownUserAgents.
        /// </summary>
        private List<string> _lastKnownUserAgents = new List<string>();
        public List<string> RememberedKnownUserAgents { get => _lastKnownUserAgents; }
        /// <summary>
        /// Set by Stop and checked on every pass of the response copy loop, so transfers in
        /// progress end at their next read.
        /// </summary>
        private bool _fShuttingDown = false;
        /// <summary>
        /// Incremented atomically by each DoRequest so that concurrent requests get distinct ids
        /// for their log lines.
        /// </summary>
        private int GlobalRequestID;

        /// <summary>
        /// Ignores agents already in the list. Once the list holds more than 20 entries the oldest
        /// is dropped before the new one is added, so it never grows past 21: at 21 entries a new
        /// agent removes one and adds one, leaving 21.
        /// </summary>
        private void RememberKnownUserAgent(string userAgent)
        {
            if (!_lastKnownUserAgents.Contains(userAgent))
            {
                if (_lastKnownUserAgents.Count > 20)
                {
                    _lastKnownUserAgents.RemoveAt(0);
                }

                _lastKnownUserAgents.Add(userAgent);
            }
        }

        /// <summary>
        /// Maps each in-flight context to its start time. DoRequest adds the entry on entry and
        /// removes it in its finally block, and Stop clears it; every access locks
        /// typeof(WebServer).
        /// </summary>
        private Dictionary<HttpListenerContext,DateTime> currentRequests = new Dictionary<HttpListenerContext,DateTime>();

        /// <summary>
        /// Checks the Basic credentials in DoRequest. It signals a bad name or password by throwing
        /// SecurityTokenException.
        /// </summary>
        UsernamePasswordValidator usernamePasswordValidator = new UsernamePasswordValidator();

        /// <summary>
        /// Registers every prefix, installs the per-request authentication selector and starts
        /// listening. Any failure is logged and rethrown, so a caller never gets a half-started
        /// server.
        /// </summary>
        public WebServer(string[] prefixes)
        {
            Logger.Log("WebServer::Starting...");

            // HttpListener depends on OS support, so the server refuses to build at all where that
            // support is missing.
            if (!HttpListener.IsSupported)
                throw new NotSupportedException(
                    "Needs Windows XP SP2, Server 2003 or later.");

            // URI prefixes are required, eg: "http://localhost:8080/index/"
            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes");

            try
            {
                // Add the prefixes.
                foreach (string s in prefixes)
                {
                    // Each prefix must be in HttpListener's prefix format, including the trailing
                    // slash, or Add throws and the catch below logs and rethrows.
                    _listener.Prefixes.Add(s);
                }

                // Set before Start so that every request, including the first, is routed through
                // AuthenticationSchemeForClient, which picks Basic or Anonymous per request.
                _listener.AuthenticationSchemeSelectorDelegate = new AuthenticationSchemeSelector(AuthenticationSchemeForClient);
                _listener.Start();
            }
            catch (Exception ex)
            {
                Logger.Log("Cannot start web server - " + ex.ToString());
                throw ex;
            }

            Logger.Log("WebServer::Started");
        }

        /// <summary>
        /// Searches the in-flight requests for another context with the same Host value and the
        /// same full URL, including the query string. It aborts the first match it finds and
        /// returns true, so at most one older request is aborted per call. It returns false when
        /// nothing matches or when every comparison throws.
        /// </summary>
        private bool CancelExistingRequestInProcess(HttpListenerContext ctx)
        {
            // The same lock guards currentRequests in DoRequest and Stop. Without it, enumerating
            // Keys while another thread adds or removes a request would throw.
            lock (typeof(WebServer))
            {
                // search for an existing request with the same identity, and cancel it if found before this one
                foreach (HttpListenerContext thisCtx in currentRequests.Keys)
                {
                    try
                    {
                        // Skips the caller's own context, which DoRequest has already added to
                        // currentRequests.
                        if (thisCtx != ctx)
                        {
                            if (thisCtx.Request.UserHostName == ctx.Request.UserHostName &&
                                thisCtx.Request.Url.ToString() == ctx.Request.Url.ToString())
                            {
                                // this request matches the incoming request

                                // start a new task so we don't clash with the existing task being halted
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        // abort the response (this should cause a lower level dispose and thus cause calling code to experience disposed exceptions as it writes data to it)	
                                        Logger.Log("Aborting in-process request for identical request....");
                                        // Abort drops the older connection at once. The other
                                        // request's next write then throws, and its own catch and
                                        // finally blocks clean up its streams and remove it from
                                        // currentRequests.
                                        thisCtx.Response.Abort();
                                        Logger.Log("Aborted.");
                                        return true;
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Log("Error abandoning response - " + ex.ToString());
                                        return true;
                                    }
                                });

                                // Returning inside the foreach stops enumeration after the first
                                // duplicate. The abort itself runs on another task, so this lock
                                // is not held while the older response is torn down.
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from one context, such as touching a request that is
                        // already disposed, is logged and the search moves on to the next entry.
                        Logger.Log("Error - " + ex.ToString());
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns at once. Accepting runs on a thread-pool thread, and each accepted request runs
        /// on its own pool work item, so one slow transfer does not block others.
        /// </summary>
        public void Run()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver running...");
                try
                {
                    // The loop ends once Stop has closed the listener, because IsListening turns
                    // false and GetContext throws.
                    while (_listener != null && _listener.IsListening)
                    {
                        // One failing connection is dropped; the loop ends once the listener stops.
                        HttpListenerContext context;
                        try
                        {
                            // Blocks until a client connects. After Stop, the exception it throws
                            // is caught below and the while condition then ends the loop.
                            context = _listener.GetContext();
                        }
                        catch
                        {
                            continue;
                        }
                        // The context is passed as the work-item state, and DoRequest casts it
                        // back. An exception that escapes DoRequest is logged here, so it does not
                        // reach the thread pool.
                        ThreadPool.QueueUserWorkItem(async (c) =>
                        {
                            try
                            {
                                await DoRequest(c);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Error - " + ex.ToString());
                            }
                        }, context);
                    }
                }
                catch { } // suppress any exceptions
            });
        }

        /// <summary>
        /// Stream mode adds DLNA streaming headers; Download mode adds an attachment
        /// Content-disposition header.
        /// </summary>
        enum RequestMode
        {
            Download,
            Stream,
            File,
            CachedFileThumbnail
        }

        /// <summary>
        /// Handles one request from start to end. It registers the context, cancels a duplicate,
        /// checks the port and credentials, and then resolves a source stream from a media item id,
        /// a play token or the URL path. It then computes the byte range, MIME type, ETag and cache
        /// headers, and copies the requested bytes to the response. Early returns leave the status
        /// code set, and the finally block always closes the source, unregisters the context and
        /// closes the response, which sends those headers.
        /// </summary>
        public async Task DoRequest(object c)
        {
            // The cast gives null for anything other than an HttpListenerContext, and the next Add
            // would then throw before the try block.
            HttpListenerContext ctx = c as HttpListenerContext;

            // Registered before the duplicate check below, so CancelExistingRequestInProcess sees
            // this context and skips it because it is the same reference.
            lock (typeof(WebServer))
            {
                currentRequests.Add(ctx, DateTime.Now);
                Logger.Log("CurrentRequests Count = " + currentRequests.Count);
            }

            bool deleteFileWhenDone = false;
            // Ids start at 1 and stay unique across threads for the lifetime of the instance.
            int id = Interlocked.Increment(ref GlobalRequestID);
            RequestMode requestMode = RequestMode.Download;
            string cacheKey = "";
            AlexaDeviceType alexaDevice = AlexaDeviceType.Generic;
            string ipAddress = "";

            // May be null when the client sends no User-Agent header, which is why the device
            // checks below test for null first.
            string userAgent = ctx.Request.UserAgent;

            long totalMs = 0;
            long contentLength = 0;

            Stream sourceStream = null;
            Stream responseStream = null;
            FFmpegTranscoder.TranscodeStreamInstance tsi = null;
            bool fDebugLogging = true;
            long totalLen = long.MaxValue;

            try
            {
                // The remote address is kept outside the try so that it is available for logging.
                ipAddress = ctx.Request.RemoteEndPoint.Address.ToString();
                bool isSecure = ctx.Request.Url.Scheme.Equals("https");

                // Logs every request header except Authorization, matched case-insensitively, so
                // Basic credentials never reach the log.
                string loggedHeaders = string.Join(", ", ctx.Request.Headers.AllKeys.Where(k => !string.Equals(k, "Authorization", StringComparison.OrdinalIgnoreCase)).Select(k => k + ": " + ctx.Request.Headers[k]));

                Logger.Log($"WebRequest:{id} from {ipAddress}, START WebServer::HTTP Request - {ctx.Request.HttpMethod} url={ctx.Request.Url.ToString()} useragent={userAgent} headers={loggedHeaders}");

                // if this is a Sonos user agent, record type
                if (userAgent != null && userAgent.Contains("Sonos"))
                    alexaDevice = AlexaDeviceType.Sonos;

                // if this is a Multi-room media user agent, record type
                if (userAgent != null && userAgent.Contains("(MRM)"))
                    alexaDevice = AlexaDeviceType.MultiRoomMedia;

                // is this just a duplicate of an existing request from the same client?
                CancelExistingRequestInProcess(ctx);

                // check if wrong port first
                if (ctx.Request.Url.LocalPath != "/stream" && ctx.Request.Url.LocalPath != "/test" && ctx.Request.LocalEndPoint.Port == ConfigurationStatic.WebPortStream)
                {
                    // The stream port answers only /stream and /test. Any other path there gets an
                    // empty 401, so the web console is reachable only on the other port.
                    Logger.Log("WebRequest: invalid port web console request");
                    ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    ctx.Response.ContentLength64 = 0;
                    ctx.Response.AddHeader("Content-Type", "text/html");
                    return;
                }

                // return a 200 response to test requests
                if (ctx.Request.Url.LocalPath.ToLower() == "/test")
                {
                    Logger.Log("WebRequest: test received from " + ipAddress);
                    ctx.Response.StatusCode = (int)HttpStatusCode.OK;
                    ctx.Response.AddHeader("Content-Type", "text/html");
                    byte[] buffer = Encoding.UTF8.GetBytes("<html><body>Connection test successful</body></html>");
                    ctx.Response.ContentLength64 = buffer.Length;
                    // The using block closes the output stream after the write. The finally block
                    // later closes the response again, and any error from that is caught there.
                    using (Stream output = ctx.Response.OutputStream)
                    {
                        output.Write(buffer, 0, buffer.Length);
                        Console.WriteLine(output);
                        output.Close();
                    };
                    return;
                }

                // authenticate if not running on streaming port AND not a stream request
                if (ShouldAuthenticateRequest(ctx.Request))
                {
                    try
                    {
                        // The cast is valid because AuthenticationSchemeForClient selected Basic
                        // for exactly the requests ShouldAuthenticateRequest accepts, so
                        // HttpListener has filled in a Basic identity. If it did not, for example
                        // when the client sent no credentials, the outer catch turns the resulting
                        // exception into a 401.
                        HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)ctx.User.Identity;

                        try
                        {
                            // A failed check throws SecurityTokenException and is answered with a
                            // 401. The WWW-Authenticate header prompts the browser to ask for
                            // credentials again.
                            usernamePasswordValidator.Validate(identity.Name, identity.Password);

                            Logger.Log("User: " + identity.Name);
                        }
                        catch (SecurityTokenException)
                        {
                            // Both failure paths send the same empty 401 with a Basic challenge,
                            // so a client cannot tell a wrong password from a missing or broken
                            // identity.
                            Logger.Log("WebRequest: invalid username/password for user " + identity.Name);
                            ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                            ctx.Response.ContentLength64 = 0;
                            ctx.Response.AddHeader("Content-Type", "text/html");
                            ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"\"");
                            return;
                        }
                    }
                    // return an unauthorised response
                    catch (Exception ex)
                    {
                        Logger.Log("WebRequest: error authenticating - " + ex.ToString());
                        ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        ctx.Response.ContentLength64 = 0;
                        ctx.Response.AddHeader("Content-Type", "text/html");
                        ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"\"");
                        return;
                    }
                }
                // Every request that gets past authentication is handled as Stream, so the DLNA
                // transfer headers below are added.
                requestMode = RequestMode.Stream;

                long streamChunkSize = 256 * 1000;

                string filePath = "";

                // don't compress if not stream mode
                bool compressResponse = false;

                // Cleared further down once the source turns out not to be seekable or a transcode
                // is still running, because byte ranges cannot be served then.
                bool acceptsRange = true;

                // don't compress if client doesn't want it
                if (ctx.Request.Headers["Accept-Encoding"] != null && ctx.Request.Headers["Accept-Encoding"].ToLower().Split(',').Contains("gzip"))
                {
                    compressResponse = true;
                }

                string mediaItemID = "";
                bool isStreamRequest = false;

                // Three sources can supply the media item: a mediaitem query value is used
                // directly, a token query value is exchanged for an id through the web API, and
                // otherwise the URL path selects a file or resource.
                if (ctx.Request.QueryString["mediaitem"] != null)
                {
                    mediaItemID = ctx.Request.QueryString["mediaitem"];
                    Logger.Log("WebServer::DoRequest - mediaItemID from querystring = " + mediaItemID);
                }
                else
                {
                    // if an authentication token is specified, use the token to get a media ID in the response instead
                    string encryptedToken = null;
                    if (ctx.Request.QueryString["token"] != null)
                    {
                        encryptedToken = ctx.Request.QueryString["token"];
                        Logger.Log("WebServer::DoRequest - received a token - " + encryptedToken + ", looking it up now...");

                        // Login runs before the API call, so the shared client carries a valid
                        // session when the token is exchanged.
                        await AmazonLoginManager.Login();

                        using (HttpResponseMessage response = await HttpClientFactory.GetMyMediaClient().GetAsync("api/playtoken/" + encryptedToken))
                        {
                            // A non-success status throws here. The outer catch logs it, and the
                            // finally block closes the response.
                            response.EnsureSuccessStatusCode();

                            PlayToken playToken = await response.Content.ReadAsAsync<PlayToken>();

                            Logger.Log("WebServer::DoRequest - exchanged token for media item id " + playToken.MediaItemID);

                            mediaItemID = playToken.MediaItemID.ToString();
                        }

                        // Only the media item id from the exchange is kept for the rest of the
                        // request.
                        encryptedToken = null;
                    }

                    else
                    {
                        // determine filename
                        var relativeFilename = ctx.Request.Url.LocalPath;
                        Logger.Log("Hostname = " + ctx.Request.UserHostName);
                        Logger.Log("Path = " + relativeFilename);

                        // The bare root gets a 301 to /index.html, so a browser loads the console
                        // page and resolves relative links against it.
                        if (relativeFilename == "/" || relativeFilename == "\\")
                        {
                            Logger.Log("WebServer::DoRequest - redirecting / to /index.html");
                            ctx.Response.StatusCode = (int)HttpStatusCode.Moved; // 301;
                            ctx.Response.ContentLength64 = 0;
                            ctx.Response.AddHeader("Location", "/index.html");
                            return;
                        }

                        // Serves the import log of one watch folder, chosen by the guid query
                        // value. A missing or empty guid, an unknown folder or a missing log file
                        // each get an empty 404.
                        if (relativeFilename == "/importlog")
                        {

                            var guid = ctx.Request.QueryString["guid"];

                            if (guid == null || guid == "")
                            {
                                ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                                ctx.Response.ContentLength64 = 0;
                                return;
                            }

                            // A guid that is present but malformed makes Parse throw, which the
                            // outer catch logs.
                            Guid g = Guid.Parse(guid);

                            Logger.Log("Log requested for watch folder guid " + g.ToString());

                            var wf = Program.ServiceAgent.WatchFolders.FirstOrDefault(x => x.Guid == g);

                            if (wf == null || !File.Exists(wf.GetLogPath()))
                            {
                                ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                                ctx.Response.ContentLength64 = 0;
                                return;
                            }

                            // Only the path is set here. The shared code below opens the file,
                            // sets headers and streams it.
                            filePath = wf.GetLogPath();

                            FileInfo fileInfo = new FileInfo(filePath);
                            ctx.Response.AddHeader("Content-Disposition", "inline; filename = \"" + fileInfo.Name + "\"");

                            Logger.Log("Done.");

                        }

                        else if (relativeFilename == "/exportplaylist")
                        {
                            // Exports a server playlist as an M3U file, looked up by its ID taken
                            // from the guid query value. The same 404 rules apply as for
                            // /importlog.
                            var guid = ctx.Request.QueryString["guid"];

                            if (guid == null || guid == "")
                            {
                                ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                                ctx.Response.ContentLength64 = 0;
                                return;
                            }

                            Guid g = Guid.Parse(guid);

                            Logger.Log("Playlist export requested for playlist guid " + g.ToString());

                            var pl = Program.ServiceAgent.ServerPlaylists.Keys.Where(x => x.ID == g).FirstOrDefault();

                            if (pl == null)
                            {
                                ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                                ctx.Response.ContentLength64 = 0;
                                return;
                            }

                            // save playlist
                            filePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.WatchFolderLogsDirectory, string.Concat(pl.Name.Split(Path.GetInvalidFileNameChars())) + ".m3u");
                            // Any character that is invalid in a file name is removed from the
                            // playlist name, so a playlist named "Rock/Pop" becomes RockPop.m3u in
                            // the watch-folder logs directory. The file is rewritten on every
                            // request.
                            using (StreamWriter sw = new StreamWriter(filePath))
                            {
                                sw.WriteLine(M3UParser.ExportPlaylist(pl));
                            }

                            FileInfo fileInfo = new FileInfo(filePath);
                            ctx.Response.AddHeader("Content-Disposition", "inline; filename = \"" + fileInfo.Name + "\"");

                            // delete temp file at end
                            deleteFileWhenDone = true;

                            Logger.Log("Done.");

                        }

                        // specific log request, used by service web console to let user download a zipped log file
                        else if (relativeFilename == "/logs")
                        {
                            // Header, memory and watch-folder details are written to the log
                            // before zipping, so the archive contains a current snapshot.
                            Logger.Log("Dumping header...");
                            Logger.LogHeader();
                            Logger.LogMemory();
                            Logger.LogWatchFolders();

                            Logger.Log("Creating a log archive");
                            // ZipLogs returns the path of a new archive. The archive is streamed
                            // like any other file and deleted once sent.
                            filePath = Logger.ZipLogs();

                            FileInfo fileInfo = new FileInfo(filePath);
                            ctx.Response.AddHeader("Content-Disposition", "inline; filename = \"" + fileInfo.Name + "\"");

                            // delete temp file at end
                            deleteFileWhenDone = true;

                            Logger.Log("Done.");

                        }

                        // serve from embedded resources unless in local debug mode
                        else if (!ctx.Request.UserHostName.ToLower().Contains("localdebug"))
                        {
                            // Maps a URL path to an embedded resource name by turning both kinds
                            // of slash into dots and dropping the leading dot. For example,
                            // /css/app.css becomes css.app.css, which is then looked up under the
                            // console's dist resource prefix.
                            filePath = relativeFilename.Replace("/", ".").Replace("\\", ".");

                            if (filePath.Substring(0, 1) == ".")
                                filePath = filePath.Substring(1);

                            if (filePath.ToLower() == "index.html")
                                filePath = "index.html";

                            // If no resource matches, sourceStream stays null. The code below then
                            // treats the dotted name as a path on disk and answers 404 when that
                            // file does not exist.
                            sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyMediaEchoService.MyMediaEchoWebConsole.dist." + filePath);
                        }

                        // otherwise serve from disk
                        else
                        {
                            // Any host name containing localdebug is served from a fixed dist
                            // folder on disk, with the request path appended, instead of from the
                            // embedded resources.
                            filePath = @"C:\Users\dallavan\Documents\Visual Studio 2015\Projects\MyMediaEchoService\MyMediaEchoService\MyMediaEchoWebConsole\dist\" + relativeFilename;
                            Logger.Log("Debug mode redirected to " + filePath);
                        }
                    }
                }

                compressResponse = false;
                MediaItem mediaItem = null;

                // An id from either the query string or a play token leads to a media item lookup.
                // The path then decides whether the item is streamed or one of its images is sent.
                if (mediaItemID != "")
                {
                    Logger.Log($"Looking up media item");
                    // The lookup holds the shared index-searcher lock, so it does not overlap
                    // other users of that searcher. A malformed id makes Guid.Parse throw into the
                    // outer catch.
                    lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                    {
                        mediaItem = Program.ServiceAgent.LuceneManager.GetMediaItem(Guid.Parse(mediaItemID));
                    }

                    // An id that parses but matches no item gets an empty 404.
                    if (mediaItem == null)
                    {
                        Logger.Log($"WebServer::DoRequest - invalid media item guid {mediaItemID}");
                        ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                        ctx.Response.ContentLength64 = 0;
                        ctx.Response.AddHeader("Content-Type", "video/mp4");
                        return;
                    }

                    if (ctx.Request.Url.LocalPath == "/stream")
                    {
                        filePath = mediaItem.FileName;
                        Logger.Log($"Streaming {filePath}");

                        // if a web stream, redirect directly
                        if (Program.ServiceAgent.IsWebStream(mediaItem.FileName))
                        {
                            Logger.Log($"WebServer::DoRequest - redirecting to web stream {filePath}");
                            // An item that names a web stream is answered with a redirect to that
                            // address, so the client fetches it directly rather than through this
                            // server.
                            ctx.Response.Redirect(filePath);
                            return;
                        }

                        // Only /stream sets this flag. It decides whether on-the-fly transcoding
                        // is considered and whether a missing file posts a message to the user.
                        isStreamRequest = true;
                    }
                    else if (ctx.Request.Url.LocalPath == "/thumbnailplaceholder")
                    {
                        // The cache key and the fixed name give the placeholder a stable ETag, and
                        // the name gives it the png MIME type.
                        sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyMediaEchoService.MyMediaEchoWebConsole.dist.img.placeholder.png");
                        cacheKey = "thumbnailplaceholder";
                        filePath = "placeholder.png";
                    }
                    else if (ctx.Request.Url.LocalPath == "/thumbnail")
                    {
                        // Cached images live under a name built from the item's checksum hash plus
                        // the image size, in a subfolder that ImageCache.SubFolder derives from
                        // the same hash.
                        string checksum = Program.ServiceAgent.CalculateChecksumAsHash(mediaItem.CheckSum);

                        string fileName = checksum + ".100x100.jpg";

                        filePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory, ImageCache.SubFolder(checksum), fileName);

                        // The cache key is the file name, so the ETag changes when the cached
                        // file's write time changes.
                        cacheKey = fileName;

                        // A missing thumbnail falls back to the placeholder stream, while filePath
                        // keeps the thumbnail path. Its Last-Modified then becomes the server
                        // start time, because the file does not exist.
                        if (!File.Exists(filePath))
                        {
                            // serve placeholder
                            sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyMediaEchoService.MyMediaEchoWebConsole.dist.img.placeholder.png");
                        }
                    }
                    else if (ctx.Request.Url.LocalPath == "/image")
                    {
                        // cache this 1200xn256 in memory in case requested again
                        Program.ServiceAgent.MediaItemFromFile(mediaItem.FileName, mediaItem.CheckSum, new int[] { 1200 }, false);

                        // MediaItemFromFile is asked for size 1200 before the File.Exists check
                        // below, so an image it writes to the cache is found by that check.
                        string checksum = Program.ServiceAgent.CalculateChecksumAsHash(mediaItem.CheckSum);

                        string fileName = checksum + ".1200x1200.jpg";

                        filePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory, ImageCache.SubFolder(checksum), fileName);

                        cacheKey = fileName;

                        if (!File.Exists(filePath))
                        {
                            // serve placeholder
                            sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyMediaEchoService.MyMediaEchoWebConsole.dist.img.placeholder.png");
                        }
                    }
                    else if (ctx.Request.Url.LocalPath == "/imageblur")
                    {
                        // The blur is built from the 100x100 thumbnail or, when that is missing,
                        // from the placeholder. The result is computed on every request and is not
                        // written to disk.
                        string checksum = Program.ServiceAgent.CalculateChecksumAsHash(mediaItem.CheckSum);

                        string inFilename = checksum + ".100x100.jpg";

                        filePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory, ImageCache.SubFolder(checksum), inFilename);

                        byte[] buffer = null;

                        // The .blur suffix keeps this ETag different from the plain thumbnail's,
                        // so a client cache cannot mix the two.
                        cacheKey = inFilename + ".blur";

                        if (!File.Exists(filePath))
                        {
                            // serve placeholder
                            sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyMediaEchoService.MyMediaEchoWebConsole.dist.img.placeholder.png");
                            // The placeholder resource is read fully into memory, so both branches
                            // hand the same byte-array form to ToImage.
                            using (MemoryStream ms = new MemoryStream())
                            {
                                sourceStream.CopyTo(ms);
                                buffer = ms.ToArray();
                            }
                        }
                        else
                        {
                            buffer = File.ReadAllBytes(filePath);
                        }

                        using (Image srcImage = buffer.ToImage())
                        {
                            // decipher darken parameter
                            double darkenAmount = 0.7;      // default of 0.7
                            if (ctx.Request.QueryString["darken"] != null)
                            {
                                // darken scales each colour channel, so 0.5 halves brightness and
                                // 1 leaves it unchanged. Without the parameter the multiplier is
                                // 0.7.
                                darkenAmount = Convert.ToDouble(ctx.Request.QueryString["darken"]);
                            }

                            using (Bitmap bitmap = new Bitmap(srcImage))
                            {
                                // The radius is a quarter of the shorter side. A 100x100 thumbnail
                                // gets radius 25, and an image under 4 pixels on its shorter side
                                // gets radius 0, which leaves it unblurred.
                                FastBlur(bitmap, Math.Min(srcImage.Height,srcImage.Width) / 4, darkenAmount);
                                buffer = bitmap.ToBinary();
                            }
                        }

                        // A MemoryStream can seek and knows its length, so the blurred image is
                        // served with real ranges and a real Content-Length.
                        sourceStream = new MemoryStream(buffer);
                    }

                    Logger.Log("Found - " + filePath);
                }

                Logger.Log("Getting file handle...");

                bool fakeFileExists = false;

                FileInfo fi = null;

                // Built even when sourceStream is already set, because the MIME type, the ETag
                // name and Last-Modified below are all taken from this FileInfo.
                try
                {
                    if (filePath != null && filePath != "")
                        fi = new FileInfo(filePath);
                }
                catch (Exception ex)
                {
                    Logger.Log("WebServer::Error getting file information 2 for " + filePath);
                }

                // Only requests that do not already have a stream, such as files, logs, playlists
                // and stream requests, are opened here. Resources and generated images skip this
                // block.
                if (sourceStream == null && !fakeFileExists)
                {
                    // check file exists before we try to open it
                    if (fi == null || !fi.Exists)
                    {
                        Logger.Log("WebServer::DoRequest - file does not exist - " + filePath);
                        ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                        ctx.Response.ContentLength64 = 0;

                        // if this is a play request, put something in the messages so user knows something happened
                        if (isStreamRequest)
                        {
                            // A stream request for a missing file also posts a high-severity error
                            // message, so the user sees why playback failed and not only the 404.
                            MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.Streaming, MyMediaEchoWeb.Models.Message.MessageTypes.Error, "Could not play " + filePath + " as file not found", "My Media for Alexa could not play the track " + filePath + " as it was not found.  If this is a NAS or removeable drive, is the drive still connected / contactable?", MyMediaEchoWeb.Models.Message.Severities.High, false));
                        }

                        return;
                    }
                    else
                    {
                        Logger.Log("WebServer::DoRequest - file does exist - " + filePath);
                    }
                    // get file handle
                    // check to see if we need a transcode on the fly
                    if (isStreamRequest && (fi.Extension.ToLower() == ".flac" || fi.Extension.ToLower() == ".wma" || fi.Extension.ToLower() == ".ogg" || fi.Extension.ToLower() == ".aif" || fi.Extension.ToLower() == ".wav" ||
                        ((DynamicConfigurationManager.DynamicConfiguration.ReplayGain && (fi.Extension.ToLower() == ".mp3" || fi.Extension.ToLower() == ".m4a" || fi.Extension.ToLower() == ".m4b")) ||
                        (mediaItem != null && Program.ServiceAgent.FileRequiresTranscoding(mediaItem, alexaDevice)))
                    ) && DynamicConfigurationManager.DynamicConfiguration.FFmpegLocation != null && DynamicConfigurationManager.DynamicConfiguration.FFmpegLocation != "")
                    {
                        // redirect file stream to a transcode stream
                        tsi = await FFmpegTranscoder.CreateTranscodeStream(filePath, false);
                        // A transcode is chosen for stream requests whose extension is one of the
                        // listed lossless or less common formats, or mp3 and m4a/m4b when
                        // ReplayGain is on, or any item FileRequiresTranscoding flags for this
                        // device type. An FFmpeg location must also be configured. The client then
                        // reads the transcoder's output stream instead of the file.
                        sourceStream = tsi.Stream;
                    }
                    else
                    {
                        // otherwise use the file stream
                        if (isStreamRequest && mediaItem != null && Program.ServiceAgent.FileRequiresTranscoding(mediaItem, alexaDevice))
                        {
                            MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.Streaming, MyMediaEchoWeb.Models.Message.MessageTypes.Warning, "A device tried to " + mediaItem.FileName + " which needs transcoding", "A device requested to play " + mediaItem.FileName + " however it may require transcoding to play successfully.  If this track doesn't play, please enable 'Additional Audio File Formats' in Settings", MyMediaEchoWeb.Models.Message.Severities.High, false));
                        }

                        // When transcoding would be needed but FFmpeg is not configured, the raw
                        // file is still sent after a warning message is posted.
                        sourceStream = File.OpenRead(filePath);
                    }
                }

                // The large fallback length is used whenever the real size is unknown. Range
                // support is then switched off, so clients see no Accept-Ranges and no
                // Content-Length.
                totalLen = 2684354559L;     // default just for streams - 2684354560 byte 2.5GB length default http response length (used by Sonos). not sent if stream not seekable.

                // if the stream is seekable and any transcoding is complete, use the real length
                if (!fakeFileExists && sourceStream.CanSeek && (tsi == null || tsi.TranscodeStream.Complete))
                {
                    // A seekable source gives its exact size, but a transcoded source does so only
                    // once TranscodeStream reports Complete; until then the output is still
                    // growing.
                    totalLen = sourceStream.Length;
                }
                else
                {
                    acceptsRange = false;
                }

                if (acceptsRange == false)
                    totalLen = 2684354559L;

                long from = 0;

                // sonos doesn't send range header param on start of stream; a fair number of devices send the wrong value on start, skipping the first few milliseconds of playback.  so explicitly set zero start point if not sent or more than 0
                long to = (requestMode == RequestMode.Stream ? streamChunkSize : (totalLen-1));

                // force to totallen
                to = totalLen - 1;

                // With no Range header the whole length is sent: for a 5,000,000-byte file, to is
                // 4,999,999 and contentLength is 5,000,000.
                bool requestPart = false;

                if (ctx.Request.Headers["Range"] != null)
                {
                    // A header such as "bytes=100-199" splits into "bytes" and "100-199", giving
                    // from 100 and to 199. The end is capped at the last byte, so on a 150-byte
                    // file the range becomes 100-149.
                    var range = ctx.Request.Headers["Range"].Split(new char[] { '=', ' ' });
                    requestPart = true;
                    if (range[0] == "bytes")
                    {
                        var ranges = range[1].Split(new char[] { '-' });
                        if (ranges.Length == 2)
                        {
                            from = Convert.ToInt64(ranges[0]);
                            // An open-ended range such as "bytes=1000-" runs to the last byte of
                            // the content.
                            if (ranges[1] == "")
                            {
                                // force to totallen
                                to = totalLen - 1;
                            }
                            else
                            {
                                to = Math.Min(Convert.ToInt64(ranges[1]), totalLen - 1);
                            }
                        }
                    }
                }

                // disable gzip compression on ranges / resumes / non-streams
                if (from > 0 || to != totalLen-1)
                    compressResponse = false;

                // The extension is taken from the name only, so resource names such as css.app.css
                // still give css.
                string extension = fi.Extension.Replace(".", "");

                string mimeType = "";
                // A transcode supplies its own output MIME type. Otherwise, or when that value is
                // empty, the type is looked up from the file name.
                if (tsi != null)
                {
                    mimeType = tsi.TranscodeStream.MimeType;
                }
                if (mimeType == "")
                {
                    mimeType = MimeTypeHelper.GetMimeType(fi);
                }

                DateTime lastModified = DateTime.Now;

                if (!fakeFileExists && fi.Exists)
                {
                    // Uses the file's UTC write time. The "r" format below writes an RFC 1123 GMT
                    // string from that value.
                    lastModified = File.GetLastWriteTimeUtc(fi.FullName);
                }
                else
                {
                    lastModified = _serverStartTime;
                }
                string strLastModified = lastModified.ToString("r");
                // The ETag is the URL-encoded file name followed by the Last-Modified string, so
                // it changes whenever the file is rewritten. If-Range and CacheAndCheckModified
                // compare against this same form.
                string sEtag = HttpUtility.UrlEncode(fi.Name, Encoding.UTF8) + strLastModified;

                // If-Range is compared only as an ETag, with the quotes stripped. A value that
                // does not match, including a date, ends the request with a bodiless 412.
                if (ctx.Request.Headers["If-Range"] != null && ctx.Request.Headers["If-Range"].Replace("\"", "") != sEtag)
                {
                    ctx.Response.StatusCode = (int)HttpStatusCode.PreconditionFailed;
                    return;
                }

                // The ends are inclusive, so bytes 100-199 give a length of 100.
                contentLength = (to - from + 1);

                ctx.Response.Headers["Server"] = "Windows NT (unknown), UPnP/1.0 DLNADOC/1.50, MyMediaEcho/" + ConfigurationStatic.ServerVersion;
                ctx.Response.AddHeader("ETag", "\"" + sEtag + "\"");
                ctx.Response.AddHeader("Last-Modified", strLastModified);

                if (requestMode == RequestMode.Stream)
                {
                    ctx.Response.AddHeader("transferMode.dlna.org", "Streaming");
                    ctx.Response.AddHeader("realTimeInfo.dlna.org", "DLNA.ORG_TLAG=*");
                }

                // These optional headers answer capability probes that some renderers send.
                // Duration is added only when totalMs is known.
                if (ctx.Request.Headers["GetMediaInfo.sec"] != null && ctx.Request.Headers["GetMediaInfo.sec"] == "1")
                {
                    if (totalMs > 0)
                    {
                        ctx.Response.AddHeader("MediaInfo.sec", "SEC_Duration=" + (totalMs * 1000));
                    }
                }

                if (ctx.Request.Headers["GetCaptionInfo.sec"] != null && ctx.Request.Headers["GetCaptionInfo.sec"] == "1")
                {
                    ctx.Response.AddHeader("CaptionInfo.sec", "");
                }

                // A renderer asking for DLNA content features gets fixed operation and flag
                // values.
                if (ctx.Request.Headers["GetContentFeatures.DLNA.ORG"] != null)
                {
                    string tempDlnaExtension = "";

                    if (ctx.Request.Headers["GetContentFeatures.DLNA.ORG"] == "1")
                    {
                        ctx.Response.AddHeader("contentFeatures.dlna.org", $"DLNA.ORG_OP=01;{tempDlnaExtension}DLNA.ORG_FLAGS=01500000000000000000000000000000");
                    }
                }

                // cacheable requests (images, thumbnails) get cache headers and may be answered as not modified
                if (cacheKey != "")
                {
                    // Only image requests set a cache key. They get an Expires time and
                    // Cache-Control, and CacheAndCheckModified can end them as 304 with no body.
                    TimeSpan cacheFor = new TimeSpan(0, 6, 0, 0);   // images are cacheable for six hours

                    // The placeholder never changes, so it may be cached for seven days rather
                    // than six hours.
                    if (cacheKey == "thumbnailplaceholder")
                        cacheFor = new TimeSpan(7, 0, 0, 0);

                    // CacheAndCheckModified sets the 304 status itself. The finally block then
                    // closes the response without a body.
                    if (CacheAndCheckModified(ctx, cacheKey, lastModified, true, cacheFor, "private"))
                    {
                        return;
                    }
                }

                ctx.Response.AddHeader("X-UA-Compatible", "IE=edge");

                // specifies the length of track in milliseconds, used e.g. by BubbleUPNP
                if (totalMs > 0)
                {
                    ctx.Response.AddHeader("X-Content-Duration", totalMs.ToString());
                }

                // Accept-Ranges is advertised only for a known length, so clients do not seek into
                // a growing transcode.
                if (acceptsRange)
                {
                    ctx.Response.AddHeader("Accept-Ranges", "bytes");
                }

                ctx.Response.AddHeader("Content-Type", mimeType);

                if (requestMode == RequestMode.Download)
                {
                    ctx.Response.AddHeader("Content-disposition", "attachment; filename=\"" + filePath + "\"");
                }

                if (compressResponse)
                {
                    ctx.Response.AddHeader("Content-Encoding", "gzip");
                }

                // if we're writing an uncompressed response, and being asked for ranges (or ranges have been provided artifically), send the client the total content length value, so they can request a range and we want them to be able to work out when to stop
                if (!compressResponse && acceptsRange || fakeFileExists)
                {
                    // gzip means we can't send a length because we don't know it, and the client needs to to detect EOF correctly
                    ctx.Response.ContentLength64 = contentLength;
                    // Content-Length is sent only for known lengths. Otherwise HttpListener sends
                    // the body without a fixed length, and the client detects the end when the
                    // connection closes.
                    ctx.Response.AddHeader("Content-Length", contentLength.ToString());
                }

                // if this was a HTTP 1.1 Range : Bytes response, send it with these headers, else deefault explicitly to 200
                if (!compressResponse && requestPart)
                {
                    // A Range request gets 206, and any other request gets 200 even when it
                    // receives the whole content.
                    ctx.Response.StatusCode = (int)HttpStatusCode.PartialContent;
                }
                else
                {
                    ctx.Response.StatusCode = (int)HttpStatusCode.OK;
                }

                if (requestPart)
                {
                    if (acceptsRange)
                    {
                        // With a known size the header carries the total, for example "bytes
                        // 100-199/5000000"; with an unknown size the total is written as "*".
                        ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + totalLen);
                    }
                    else
                    {
                        ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/*");
                    }
                }

                // Kept in a local so that the finally block can flush and close it even after an
                // exception.
                responseStream = ctx.Response.OutputStream;

                int lazyloadAdjustment = 0;

                if (fakeFileExists)
                {
                    Logger.Log("Slow flushing...");

                    // slow flush and initial bytes of media file so any transcoding has a chance to warm up
                    byte[] headerBytes = null;
                    if (filePath.ToLower().EndsWith(".mp3"))
                        headerBytes = new byte[3] { (byte)'I', (byte)'D', (byte)'3' };
                    else if (filePath.ToLower().EndsWith(".flac"))
                        headerBytes = new byte[4] { (byte)'f', (byte)'L', (byte)'a', (byte)'C' };

                    // The header bytes are written one at a time with a pause after each,
                    // spreading 10,000 ms across them. An mp3 gets three bytes of about 3,333 ms
                    // each.
                    lazyloadAdjustment = headerBytes.Length;
                    for (int i = 0; i < lazyloadAdjustment; i++)
                    {
                        responseStream.Write(headerBytes, i, 1);
                        responseStream.Flush();

                        // 10 seconds / 5 * 2 per byte
                        System.Threading.Thread.Sleep(10000 / lazyloadAdjustment);
                    }

                    Logger.Log("Finished slow flush.");

                    if (File.Exists(filePath))
                        sourceStream = File.OpenRead(filePath);
                    else
                    {
                        Logger.Log("WebRequest:" + id + " couldn't find item in lazy load mode");
                        return;
                    }
                }

                // Headers are only logged at this point. They go to the client with the first body
                // write or, for HEAD and early returns, when the finally block closes the
                // response.
                Logger.Log("WebRequest:" + id + " Serving " + filePath + "bytes " + from + "-" + to + "/" + totalLen + " MimeType:" + mimeType);
                Logger.Log("WebRequest:" + id + " Response Code: " + ctx.Response.StatusCode + ", headers: " + ctx.Response.Headers.ToString());

                // if this was a head, return before adding the file content
                if (ctx.Request.HttpMethod == "HEAD")
                {
                    // HEAD gets the same status and headers as GET but no body.
                    Logger.Log("WebRequest: sending response as HEAD was specified; skipping content");
                    return;
                }
                else
                {
                    int nBytes = 0;

                    using (Stream stream = sourceStream)
                    {
                        // A source that cannot seek always starts at byte 0, whatever from says.
                        if (from > 0 && sourceStream.CanSeek)
                        {
                            sourceStream.Seek(from, SeekOrigin.Begin);
                        }

                        long totalBytesWritten = 0;
                        long totalBytesSinceLastFlush = 0;

                        // Each read is at most 259,072 bytes, and never more than what remains of
                        // contentLength. A 600,000-byte request reads 259,072, then 259,072, then
                        // 81,856.
                        var buffer = new byte[259072];
                        GZipStream gZipEncoder = null;

                        if (compressResponse)
                        {
                            gZipEncoder = new GZipStream(responseStream, CompressionMode.Compress);
                        }

                        if (fakeFileExists)
                        {
                            nBytes = await stream.ReadAsync(buffer, 0, lazyloadAdjustment);
                            totalBytesWritten += nBytes;
                        }

                        var chunksThisPeriod = 0;

                        // The copy stops at the agreed length, at shutdown, or once it has sent as
                        // many bytes as the transcoder has produced so far.
                        while (totalBytesWritten < contentLength && !_fShuttingDown && (tsi == null || (totalBytesWritten < tsi.TranscodeStream.TotalBytes)))
                        {
                            // Updates the transcode's LastRead time on every pass while a client
                            // is still reading.
                            if (tsi != null)
                                tsi.TranscodeStream.LastRead = DateTime.Now;

                            if (DynamicConfigurationManager.DynamicConfiguration.VerboseLogging)
                                Logger.Log($"WebRequest:{id} - sending {totalBytesWritten} out of {contentLength}");

                            nBytes = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, contentLength - totalBytesWritten));

                            chunksThisPeriod++;

                            // A zero-byte read while a transcode is still running means the reader
                            // has caught up. The loop waits 200 ms and reads again instead of
                            // ending the response early.
                            if (nBytes == 0)
                            {
                                // no bytes read, we're done
                                if (tsi != null && tsi.TranscodeStream.Complete == false)
                                {
                                    Logger.Log($"WebServer::Zero bytes read; but transcoding, waiting for transcode to catch up...");
                                    await Task.Delay(200);
                                    continue;
                                }

                                Logger.Log($"WebServer::Zero bytes read; abandoning");
                                break;
                            }

                            // Both counters grow together. The flush counter resets after each
                            // flush, and the total drives the loop condition.
                            totalBytesWritten += nBytes;
                            totalBytesSinceLastFlush += nBytes;

                            if (compressResponse)
                            {
                                // add to compression buffer
                                gZipEncoder.Write(buffer, 0, nBytes);
                            }
                            else
                            {
                                if (DynamicConfigurationManager.DynamicConfiguration.VerboseLogging)
                                    Logger.Log($"WebRequest:" + id + " Writing " + nBytes + " bytes...");

                                // write directly to network
                                await responseStream.WriteAsync(buffer, 0, nBytes);

                                // Every non-empty write is followed by a flush, so each chunk
                                // reaches the client as soon as it is read.
                                if (totalBytesSinceLastFlush > 0)
                                {
                                    if (fDebugLogging)
                                        Logger.Log($"WebRequest:" + id + " Flushing " + totalBytesSinceLastFlush + " bytes out of " + contentLength + " in " + chunksThisPeriod + " read(s) (" + (totalBytesSinceLastFlush / chunksThisPeriod) + " bytes read per read)...");

                                    await responseStream.FlushAsync();

                                    if (fDebugLogging)
                                        Logger.Log("WebRequest:" + id + " Flushed");

                                    totalBytesSinceLastFlush = 0;
                                    chunksThisPeriod = 0;
                                }
                            }
                        }

                        if (fDebugLogging)
                            Logger.Log("WebRequest:" + id + " sent what we agreed to send");
                        await responseStream.FlushAsync();

                        if (compressResponse)
                        {
                            await gZipEncoder.FlushAsync();

                            gZipEncoder.Dispose();
                            gZipEncoder = null;
                        }

                        // Closes the source inside the using block. The finally block closes and
                        // disposes it again, catching any error from that.
                        stream.Close();

                        buffer = null;
                        gZipEncoder = null;
                    }

                    Logger.Log("WebRequest:" + id + " END");

                    // delete temp file
                    if (deleteFileWhenDone)
                    {
                        Logger.Log("Deleting temp file " + filePath);
                        try
                        {
                            // Runs only after a full body has been sent. Log archives and exported
                            // playlists are kept on disk when an exception or an early return
                            // skips this step.
                            File.Delete(filePath);
                            Logger.Log("Temp file deleted successfully");
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Cannot delete temp file - " + ex.ToString());
                        }
                    }

                    filePath = null;
                    mediaItem = null;
                    fi = null;
                }

            }
            catch (Exception ex)
            {
                Logger.Log("WebRequest:" + id + " - Error - " + ex.ToString());
            }
            finally
            {
                // Runs on every path, including the early returns for errors, redirects, HEAD and
                // 304. Each cleanup step has its own catch, so one failure does not skip the next.
                if (sourceStream != null)
                {
                    try
                    {
                        sourceStream.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("WebRequest:" + id + " - Error cleaning up file handle - " + ex.ToString());
                    }

                    try
                    {
                        sourceStream.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("WebRequest:" + id + " - Error cleaning up file handle - " + ex.ToString());
                    }

                    sourceStream = null;
                }

                // Unregistering here means a later identical request no longer finds this context
                // to abort.
                lock (typeof(WebServer))
                {
                    currentRequests.Remove(ctx);
                }

                // close the output stream
                try
                {
                    Logger.Log("WebRequest:" + id + " Closing stream.");
                    if (responseStream != null)
                    {
                        await responseStream.FlushAsync();
                        responseStream.Close();
                        responseStream.Dispose();
                        responseStream = null;
                    }

                    // Closing the response sends the status and headers set by early returns and
                    // ends the connection for this request.
                    ctx.Response.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log("WebRequest:" + id + " Could not close stream - " + ex.ToString());
                }

                Logger.Log("WebRequest:" + id + " Closed.");
            }
        }


        /// <summary>
        /// Adds ETag, Last-Modified, optional Expires and Cache-Control headers built from the key
        /// and change time, then returns true with status 304 when the client's validators match. A
        /// true result tells DoRequest to send no body.
        /// </summary>
        private bool CacheAndCheckModified(HttpListenerContext ctx, string uniqueID, DateTime dtLastChanged, bool expires, TimeSpan expiresAfter, string cacheControl)
        {
            string strLastModified = dtLastChanged.ToString("r");
            // Expires is measured from the current time, not from the change time, so a thumbnail
            // served now expires six hours later.
            string strExpires = (DateTime.UtcNow + expiresAfter).ToString("r");

            // Uses the same form as DoRequest's own ETag, with the cache key in place of the file
            // name, so a thumbnail and its blur version stay distinct.
            string sEtag = HttpUtility.UrlEncode(uniqueID, Encoding.UTF8) + strLastModified;
            ctx.Response.AddHeader("ETag", "\"" + sEtag + "\"");
            ctx.Response.AddHeader("Last-Modified", strLastModified);

            if (expires == true)
            {
                ctx.Response.AddHeader("Expires", strExpires);
            }

            // A no-cache=true query value overrides the given policy in Cache-Control only. The
            // validator checks below still run, because they test the cacheControl argument.
            if (ctx.Request.QueryString["no-cache"] != null && ctx.Request.QueryString["no-cache"] == "true")
            {
                ctx.Response.AddHeader("Cache-Control", "no-cache");
            }
            else if (cacheControl != null)
            {
                ctx.Response.AddHeader("Cache-Control", cacheControl);
            }

            // if no-cache is specified, always return the whole response, otherwise try cache
            if (cacheControl.ToLower() != "no-cache")
            {
                // All quote characters are stripped from If-None-Match before it is compared with
                // the bare ETag, so a single quoted ETag matches. A list of ETags or "*" does not.
                if (ctx.Request.Headers["If-None-Match"] != null && ctx.Request.Headers["If-None-Match"].Replace("\"", "") == sEtag)
                {
                    ctx.Response.StatusCode = (int)HttpStatusCode.NotModified;
                    return true;
                }

                if (ctx.Request.Headers["If-Modified-Since"] != null)
                {
                    DateTime dtIfModifiedSince;

                    // The "r" format uses English day and month names, which en-US supplies
                    // whatever the server's culture is.
                    CultureInfo provider = new CultureInfo("en-US");

                    // Only an exact match with the resource's own Last-Modified string gives 304.
                    // Any other date, earlier or later, falls through, and a header that does not
                    // parse is ignored.
                    if (DateTime.TryParseExact(ctx.Request.Headers["If-Modified-Since"].Replace("\"", ""), "r", provider, DateTimeStyles.NoCurrentDateDefault, out dtIfModifiedSince))
                    {
                        // HTTP dates hold whole seconds, so they are compared as sent.
                        if (dtIfModifiedSince.ToString("r") == strLastModified)
                        {
                            ctx.Response.StatusCode = (int)HttpStatusCode.NotModified;
                            return true;
                        }
                    }
                }

            }

            // false means the caller must send the full response.
            return false;
        }

        /// <summary>
        /// Sets the shutdown flag first, so transfers in progress end at their next loop check. It
        /// then clears the request tracking and stops the listener, which ends the accept loop in
        /// Run.
        /// </summary>
        public void Stop()
        {
            // avoid exceptions by not allowing any new requests
            _fShuttingDown = true;

            // kill all current requests
            lock (typeof(WebServer))
            {
                // Only the tracking dictionary is cleared. Each running request still closes its
                // own response in its finally block.
                currentRequests.Clear();
            }

            // good to go
            _listener.Stop();
            // Close releases the listener's resources. The instance cannot be started again after
            // this.
            _listener.Close();
        }

        /// <summary>
        /// Decides whether a request needs credentials: never when RequirePassword is off, never on
        /// the stream port, never for the /stream path, and otherwise always. Both the scheme
        /// selector and DoRequest call it, so they agree.
        /// </summary>
        static bool ShouldAuthenticateRequest(HttpListenerRequest request)
        {
            if (!DynamicConfigurationManager.DynamicConfiguration.RequirePassword)
                return false;

            // if not the streaming port, yes, we need to authenticate
            if (request.LocalEndPoint.Port == ConfigurationStatic.WebPortStream)
            {
                return false;
            }

            if (request.Url.LocalPath == "/stream")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// HttpListener calls this per request before DoRequest. Returning Basic makes the listener
        /// challenge the client and fill ctx.User with a Basic identity, while Anonymous lets the
        /// request through with no identity.
        /// </summary>
        static AuthenticationSchemes AuthenticationSchemeForClient(HttpListenerRequest request)
        {
            Logger.Log("Client authentication protocol selection in progress..." + request.Url.ToString());

            // RequirePassword is checked here and again inside ShouldAuthenticateRequest, so
            // either check on its own gives Anonymous when passwords are off.
            if (!DynamicConfigurationManager.DynamicConfiguration.RequirePassword)
            {
                Logger.Log("Anonymous");
                return AuthenticationSchemes.Anonymous;
            }

            if (!ShouldAuthenticateRequest(request))
            {
                Logger.Log("Anonymous");
                return AuthenticationSchemes.Anonymous;
            }

            Logger.Log("Basic");
            return AuthenticationSchemes.Basic;
        }


        #region Superfast blur hack from https://stackoverflow.com/questions/13057930/gaussian-blur-low-cpu-usage

        /// <summary>
        /// A two-pass box blur done in place: a horizontal pass averages each row into separate
        /// channel arrays, and a vertical pass averages those columns, darkens them and writes
        /// opaque pixels back into SourceImage. Each output channel is the mean over a square
        /// window of 2*radius+1 pixels, with edge pixels repeated past the borders.
        /// </summary>
        public static void FastBlur(Bitmap SourceImage, int radius, double darkenBy)
        {
            Rectangle rct = new Rectangle(0, 0, SourceImage.Width, SourceImage.Height);

            int[] blurredPixels = new int[rct.Width * rct.Height];
            int[] sourcePixels = new int[rct.Width * rct.Height];

            // The pixels are copied out as 32-bit ARGB ints, so the masks below read red from bits
            // 16-23, green from bits 8-15 and blue from bits 0-7.
            var bmpData = SourceImage.LockBits(rct, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, sourcePixels, 0, sourcePixels.Length);
            SourceImage.UnlockBits(bmpData);


            // A radius below 1 returns after the read, leaving the bitmap unchanged.
            if (radius < 1)
            {
                return;
            }

            int w = rct.Width;
            int h = rct.Height;
            int wm = w - 1;
            int hm = h - 1;
            int wh = w * h;
            // div is the window width. A radius of 25 gives 51 pixels per average.
            int div = radius + radius + 1;
            int[] r = new int[wh];
            int[] g = new int[wh];
            int[] b = new int[wh];
            int rsum, gsum, bsum, x, y, i, yp, yi, yw;
            int[] vmin = new int[Math.Max(w, h)];
            int[] vmax = new int[Math.Max(w, h)];

            // A lookup table for integer division by div. A channel sum is at most 255*div, so
            // 256*div entries cover every sum; with div 51, sum 510 maps to 10.
            int[] dv = new int[256 * div];
            for (i = 0; i < 256 * div; i++)
            {
                dv[i] = (i / div);
            }

            yw = yi = 0;

            // For each row, the sum of the first window is built once and then slid one pixel at a
            // time, so each pixel costs a constant amount of work whatever the radius.
            for (y = 0; y < h; y++)
            {
                rsum = gsum = bsum = 0;
                for (i = -radius; i <= radius; i++)
                {
                    // Indices before the row start are clamped to its first pixel, so the left
                    // edge pixel counts radius+1 times in the first window.
                    int p = sourcePixels[yi + min(wm, max(i, 0))];
                    rsum += (p & 0xff0000) >> 16;
                    gsum += (p & 0x00ff00) >> 8;
                    bsum += p & 0x0000ff;
                }
                for (x = 0; x < w; x++)
                {

                    r[yi] = dv[rsum];
                    g[yi] = dv[gsum];
                    b[yi] = dv[bsum];

                    // The entering index (x+radius+1, capped at the last column) and the leaving
                    // index (x-radius, floored at 0) are the same for every row. They are computed
                    // on the first row and reused.
                    if (y == 0)
                    {
                        vmin[x] = min(x + radius + 1, wm);
                        vmax[x] = max(x - radius, 0);
                    }
                    int p1 = sourcePixels[yw + vmin[x]];
                    int p2 = sourcePixels[yw + vmax[x]];

                    // Sliding the window adds the entering pixel's channel and subtracts the
                    // leaving one's, keeping each sum equal to the current window's total.
                    rsum += ((p1 & 0xff0000) - (p2 & 0xff0000)) >> 16;
                    gsum += ((p1 & 0x00ff00) - (p2 & 0x00ff00)) >> 8;
                    bsum += (p1 & 0x0000ff) - (p2 & 0x0000ff);
                    yi++;
                }
                yw += w;
            }

            // The vertical pass repeats the sliding sum on the row-averaged arrays, moving down
            // each column in steps of w.
            for (x = 0; x < w; x++)
            {
                rsum = gsum = bsum = 0;
                yp = -radius * w;
                for (i = -radius; i <= radius; i++)
                {
                    // Row offsets above the top are clamped to 0, so the top pixel of each column
                    // repeats for the rows outside the image.
                    yi = max(0, yp) + x;
                    rsum += r[yi];
                    gsum += g[yi];
                    bsum += b[yi];
                    yp += w;
                }
                yi = x;
                for (y = 0; y < h; y++)
                {

                    // Alpha is forced to 255 and each averaged channel is multiplied by darkenBy
                    // before being shifted back into its ARGB position.
                    blurredPixels[yi] = unchecked((int)0xff000000) | ((int)((dv[rsum]) * darkenBy) << 16) | ((int)((dv[gsum]) * darkenBy) << 8) | unchecked((int)((uint)(dv[bsum]) * darkenBy));

                    if (x == 0)
                    {
                        // Here the entering and leaving positions are row offsets already
                        // multiplied by w. They are computed on the first column and reused for
                        // all others.
                        vmin[y] = min(y + radius + 1, hm) * w;
                        vmax[y] = max(y - radius, 0) * w;
                    }
                    int p1 = x + vmin[y];
                    int p2 = x + vmax[y];

                    rsum += r[p1] - r[p2];
                    gsum += g[p1] - g[p2];
                    bsum += b[p1] - b[p2];

                    yi += w;
                }
            }

            // The image is locked a second time to write the blurred pixels back, so the caller's
            // Bitmap holds the result when this returns.
            bmpData = SourceImage.LockBits(rct, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            System.Runtime.InteropServices.Marshal.Copy(blurredPixels, 0, bmpData.Scan0, blurredPixels.Length);
            SourceImage.UnlockBits(bmpData);
        }

        static int min(int a, int b) => Math.Min(a, b);
        static int max(int a, int b) => Math.Max(a, b);

        #endregion
    }
}
