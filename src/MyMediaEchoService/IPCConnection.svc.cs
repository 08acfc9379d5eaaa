/*
 * Declares the WCF service contract clients use to work with the media service. It covers playlist
 * and library edits, watch folders, device and media-client management, sharing invitations,
 * configuration, drive and file browsing, and subscription and update checks. Most operations
 * carry WebGet or WebInvoke attributes that map them to relative URLs on a web endpoint. Path and
 * query variables bind to parameters by name, and for wrapped POSTs the JSON body supplies the
 * remaining parameters. Each Task-returning AsyncEx operation has a synchronous counterpart with a
 * URL mapping, while the AsyncEx ones have none. A second contract declares one one-way operation
 * that carries a started track with its image bytes and MIME type.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using MyMediaEchoWeb.Models;
using Newtonsoft.Json;
using System.Net.Http;

namespace MyMediaEchoService
{
    /// <summary>
    /// The Namespace sets the XML namespace of this contract's messages and metadata, so changing
    /// it changes what already-built clients expect; the callback contract below uses the same
    /// string.
    /// </summary>
    [ServiceContract(Namespace = "http://www.weldelin.com/MyMediaEcho")]
    public interface IIPCConnection
    {
        /// <summary>
        /// The name ends in AsyncEx rather than Async, so WCF does not treat it as the task-based
        /// form of GetMyMediaLogin and keeps it as an operation of its own; it has no URL mapping.
        /// </summary>
        [OperationContract]
        Task<String> GetMyMediaLoginAsyncEx();
        /// <summary>
        /// WebGet here sets no ResponseFormat or BodyStyle, so the endpoint's defaults apply,
        /// unlike the WebInvoke GET operations further down, which fix JSON and a wrapped body.
        /// </summary>
        [WebGet(UriTemplate = "Login")]
        [OperationContract(IsOneWay = false)]
        String GetMyMediaLogin();
        [OperationContract]
        Task SetAmazonTokenAsyncEx(string token);
        /// <summary>
        /// With a wrapped JSON body the request must be an object keyed by parameter name, e.g.
        /// {"token":"abc"}. IsOneWay=false means the caller still waits for an empty reply and can
        /// see faults, even though the method returns void.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "LastFMToken",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void SetLastFMToken(string token);
        [WebInvoke(Method = "POST",
                   UriTemplate = "Token",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void SetAmazonToken(String token);
        [WebGet(UriTemplate = "WatchFolders")]
        [OperationContract(IsOneWay = false)]
        List<WatchFolder> GetWatchFolders();
        [WebGet(UriTemplate = "AddSampleMedia")]
        [OperationContract(IsOneWay = false)]
        void AddSampleMedia();
        [OperationContract(IsOneWay = false)]
        [WebGet(UriTemplate = "Playlists")]
        List<Playlist> GetPlaylists();
        /// <summary>
        /// lastindex is a string because UriTemplate path-segment variables can only bind to string
        /// parameters; any numeric parsing happens in the implementation.
        /// </summary>
        [WebGet(UriTemplate = "Messages/{lastindex}")]
        [OperationContract(IsOneWay = false)]
        List<Message> GetMessages(string lastindex);
        [WebGet(UriTemplate = "PlaylistTracks/{playlistguid}")]
        [OperationContract(IsOneWay = false)]
        List<PlaylistMediaItemInfo> GetPlaylistTracks(string playlistguid);
        [WebGet(UriTemplate = "PlaylistLibraryTracks/{playlistguid}")]
        [OperationContract(IsOneWay = false)]
        List<MediaItem> GetLibraryPlaylistTracks(string playlistguid);
        [WebGet(UriTemplate = "RemovePlaylistLibraryTrack/{playlistguid}/{trackindex}")]
        [OperationContract(IsOneWay = false)]
        void RemovePlaylistLibraryTrack(string playlistguid, string trackindex);
        /// <summary>
        /// playlistguid comes from the URL path and trackindexes from the body, e.g.
        /// {"trackindexes":["0","2"]}; the indexes arrive as strings.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "RemoveMultiplePlaylistLibraryTrack/{playlistguid}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void RemoveMultiplePlaylistLibraryTrack(string playlistguid, List<string> trackindexes);
        /// <summary>
        /// Query-string variables are optional in WCF templates, so a request that omits type or
        /// filter binds null to that parameter.
        /// </summary>
        [WebGet(UriTemplate = "QueryItems?type={type}&filter={filter}")]
        [OperationContract(IsOneWay = false)]
        List<MediaItem> GetQueryItems(string type, string filter);
        /// <summary>
        /// For ReorderPlaylistLibraryTrack/abc/2?newindex=0 the binding gives playlistguid "abc",
        /// trackindex "2" and newindex "0"; all three are strings.
        /// </summary>
        [WebGet(UriTemplate = "ReorderPlaylistLibraryTrack/{playlistguid}/{trackindex}?newindex={newindex}")]
        [OperationContract(IsOneWay = false)]
        void ReorderPlaylistLibraryTrack(string playlistguid, string trackindex, string newindex);
        /// <summary>
        /// The query key is "name", but the variable in braces is newname, and that variable is
        /// what binds to the parameter, so clients send ?name=....
        /// </summary>
        [WebGet(UriTemplate = "RenamePlaylist/{playlistguid}?name={newname}")]
        [OperationContract(IsOneWay = false)]
        void RenamePlaylist(string playlistguid, string newname);
        /// <summary>
        /// This shares the "Playlists" URL with GetPlaylists, and WCF dispatches on the HTTP verb.
        /// The wrapped response comes back as {"CreatePlaylistResult":{...}}.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "Playlists",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        Playlist CreatePlaylist(string name);
        /// <summary>
        /// name comes from the path segment, so it must be percent-encoded; stream comes from the
        /// wrapped body as {"stream":"..."}.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "WebStreams/{name}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        Playlist CreateWebStream(string name, string stream);
        /// <summary>
        /// A GET carries no body, so every input comes from the URL; Wrapped only affects the
        /// response shape here.
        /// </summary>
        [WebInvoke(Method = "GET",
                   UriTemplate = "DeletePlaylist/{id}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void DeletePlaylist(string id);
        /// <summary>
        /// guid comes from the path and tracksguids from the body as {"tracksguids":[...]}; the
        /// same body shape applies to HideTracks, SelectTracks, RescanTracks and UnHideTracks.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "Playlists/{guid}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void AddTracksToPlaylist(string guid, List<string> tracksguids);
        [WebInvoke(Method = "POST",
                   UriTemplate = "HideTracks",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void HideTracks(List<string> tracksguids);
        [WebInvoke(Method = "POST",
                   UriTemplate = "SelectTracks",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void SelectTracks(List<string> tracksguids);
        [WebInvoke(Method = "POST",
                   UriTemplate = "RescanTracks",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void RescanTracks(List<string> tracksguids);
        [WebInvoke(Method = "POST",
                   UriTemplate = "UnHideTracks",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void UnHideTracks(List<string> tracksguids);
        [WebInvoke(Method = "GET",
                   UriTemplate = "Albums/{guid}/MarkAudioBook",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void MarkAudioBook(string guid);
        [WebInvoke(Method = "GET",
                   UriTemplate = "Albums/{guid}/UnMarkAudioBook",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void UnMarkAudioBook(string guid);
        [WebGet(UriTemplate = "AlexaDevices")]
        [OperationContract(IsOneWay = false)]
        List<AlexaDevice> GetAlexaDevices();
        /// <summary>
        /// Both values are path segments: friendlyName must be percent-encoded, and a literal "/"
        /// in it would stop the URL from matching this template.
        /// </summary>
        [WebGet(UriTemplate = "AlexaDevices/SetFriendlyName/{deviceID}/{friendlyName}")]
        [OperationContract(IsOneWay = false)]
        void SetAlexaDeviceFriendlyName(String deviceID, String friendlyName);
        [WebGet(UriTemplate = "AlexaDevices/Forget/{deviceID}")]
        [OperationContract(IsOneWay = false)]
        void ForgetAlexaDevice(String deviceID);
        [WebGet(UriTemplate = "DeleteMessage/{guid}")]
        [OperationContract(IsOneWay = false)]
        void ClearMessage(string guid);
        [OperationContract(IsOneWay = false)]
        Task<List<String>> GetSharedUsersAsyncEx();
        [OperationContract]
        Task<MediaClient> GetPreferredMediaClientAsyncEx();
        /// <summary>
        /// Because the BodyStyle is wrapped, the JSON response is an object holding the result
        /// under "GetUserInstallsResult".
        /// </summary>
        [WebInvoke(Method = "GET",
                   UriTemplate = "UserInstalls",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        UserInstalls GetUserInstalls();
        [WebInvoke(Method = "GET",
           UriTemplate = "PreferredMediaClient",
           RequestFormat = WebMessageFormat.Json,
           ResponseFormat = WebMessageFormat.Json,
           BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        MediaClient GetPreferredMediaClient();
        [WebInvoke(Method = "GET",
                   UriTemplate = "MediaClients",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        List<MediaClient> GetMediaClients();
        /// <summary>
        /// The URL segment DeleteMediaClient and the method name UnregisterAny differ; clients use
        /// the URL, and the operation name stays UnregisterAny.
        /// </summary>
        [WebInvoke(Method = "GET",
                  UriTemplate = "DeleteMediaClient/{id}",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void UnregisterAny(string id);
        /// <summary>
        /// The wrapped Boolean result arrives as {"SetPreferredMediaClientResult":true} or false.
        /// </summary>
        [WebInvoke(Method = "GET",
                  UriTemplate = "SetPreferred/{id}",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        Boolean SetPreferredMediaClient(string id);
        [WebInvoke(Method = "GET",
                  UriTemplate = "SharedUsers",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        List<String> GetSharedUsers();
        /// <summary>
        /// This template and the one below differ only in the trailing segment, so
        /// PlaylistHistory/5 reaches this overload and bare PlaylistHistory reaches the
        /// parameterless one.
        /// </summary>
        [WebInvoke(Method = "GET",
                  UriTemplate = "PlaylistHistory/{lastindex}",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        List<PlaylistHistory> GetPlaylistHistory(string lastindex);
        /// <summary>
        /// WCF needs a unique operation name for each overload, hence Name =
        /// "GetAllPlaylistHistory". The return MessageParameter keeps the wrapped JSON property as
        /// "GetPlaylistHistoryResult", so both history URLs return the same shape.
        /// </summary>
        [WebInvoke(Method = "GET",
                  UriTemplate = "PlaylistHistory",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false, Name = "GetAllPlaylistHistory")]
        [return: System.ServiceModel.MessageParameter(Name = "GetPlaylistHistoryResult")]
        List<PlaylistHistory> GetPlaylistHistory();
        [WebInvoke(Method = "GET",
                  UriTemplate = "Learnings",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        List<LearnableSubstitution> GetLearnings();
        /// <summary>
        /// The whole LearnableSubstitution arrives under the parameter name, as {"learning":{...}},
        /// and is deserialized from that object.
        /// </summary>
        [WebInvoke(Method = "POST",
                  UriTemplate = "Learnings/Create",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void CreateLearning(LearnableSubstitution learning);
        /// <summary>
        /// id comes from the path and learning from the wrapped body, so the target of an update is
        /// set by the URL, not by the body.
        /// </summary>
        [WebInvoke(Method = "POST",
                  UriTemplate = "Learnings/Update/{id}",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void UpdateLearning(String id, LearnableSubstitution learning);
        [WebInvoke(Method = "GET",
                 UriTemplate = "Learnings/Delete/{id}",
                 RequestFormat = WebMessageFormat.Json,
                 ResponseFormat = WebMessageFormat.Json,
                 BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void DeleteLearning(String id);
        [OperationContract(IsOneWay = false)]
        Task RemoveSharedUserAsyncEx(string emailaddress);
        /// <summary>
        /// The email address is a path segment, so characters that have meaning in URLs must be
        /// percent-encoded.
        /// </summary>
        [WebInvoke(Method = "GET",
                  UriTemplate = "DeleteSharedUser/{emailaddress}",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void RemoveSharedUser(string emailaddress);
        [OperationContract(IsOneWay = false)]
        Task<List<MediaClientShareUserInvitation>> GetInvitesAsyncEx();
        [WebInvoke(Method = "GET",
                  UriTemplate = "Invites",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        List<MediaClientShareUserInvitation> GetInvites();
        [OperationContract(IsOneWay = false)]
        Task CreateInvitationAsyncEx(string emailaddress);
        [WebInvoke(Method = "POST",
                  UriTemplate = "Invitation",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void CreateInvitation(string emailaddress);
        [OperationContract(IsOneWay = false)]
        Task CancelInvitationAsyncEx(string invitation);
        [WebInvoke(Method = "GET",
                  UriTemplate = "CancelInvitation/{invitation}",
                  RequestFormat = WebMessageFormat.Json,
                  ResponseFormat = WebMessageFormat.Json,
                  BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void CancelInvitation(string invitation);
        /// <summary>
        /// folder comes from the body and label from the query; e.g. POST WatchFolder?label=Music
        /// with {"folder":"D:\\Music"}.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "WatchFolder?label={label}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void AddWatchFolder(string folder, String label);
        [WebInvoke(Method = "GET",
                    UriTemplate = "SetWatchFolderLabel/{folderGuid}?label={label}",
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void SetWatchFolderLabel(String folderGuid, string label);
        /// <summary>
        /// A bare OperationContract also defaults to IsOneWay false, so this behaves like its
        /// neighbours.
        /// </summary>
        [WebInvoke(Method = "GET",
                   UriTemplate = "DeleteWatchFolder/{folderGuid}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        void RemoveWatchFolder(string folderGuid);
        [OperationContract(IsOneWay = false)]
        Task<UserSubscription> GetActiveSubscriptionAsyncEx(bool refreshFromServer);
        /// <summary>
        /// The query value is converted to bool before the call: "true" or "false" bind as
        /// expected, an omitted value binds false, and text that cannot be converted fails before
        /// the method runs.
        /// </summary>
        [WebInvoke(Method = "GET",
                   UriTemplate = "Subscription?refreshFromServer={refreshFromServer}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        UserSubscription GetActiveSubscription(bool refreshFromServer);
        [WebInvoke(Method = "GET",
                   UriTemplate = "Summary",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        SummaryInfo GetSummaryInfo();
        [OperationContract(IsOneWay = false)]
        Task<UpdateInfo> CheckForUpdateAsyncEx();
        [WebInvoke(Method = "GET",
                 UriTemplate = "Updates",
                 RequestFormat = WebMessageFormat.Json,
                 ResponseFormat = WebMessageFormat.Json,
                 BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        UpdateInfo CheckForUpdate();
        [OperationContract(IsOneWay = false)]
        Task SetiTunesLibraryFolderAsyncEx(string path);
        [WebInvoke(Method = "POST",
                   UriTemplate = "iTunesLibrary",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void SetiTunesLibraryFolder(String path);
        /// <summary>
        /// Connect has no WebGet or WebInvoke, so no explicit URL is declared for it.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        String Connect();
        [WebGet(UriTemplate = "DeduceiTunesLocation")]
        [OperationContract(IsOneWay = false)]
        String DeduceiTunesLocation();
        [WebGet(UriTemplate = "ClearAll")]
        [OperationContract(IsOneWay = false)]
        void ClearAll();
        [OperationContract(IsOneWay = false)]
        Task UnregisterAsyncEx();
        [WebInvoke(Method = "POST",
                   UriTemplate = "Unregister",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void Unregister();
        [WebGet(UriTemplate = "Drives")]
        [OperationContract(IsOneWay = false)]
        DriveInfoPassive[] GetDrives();
        [OperationContract(IsOneWay = false)]
        Shares GetLocalShares();
        /// <summary>
        /// The query key is root, and its value binds to the folder parameter; Files below uses the
        /// same key.
        /// </summary>
        [WebGet(UriTemplate = "Directories?root={folder}")]
        [OperationContract(IsOneWay = false)]
        DirectoryInfo[] GetDirectories(string folder);
        [WebGet(UriTemplate = "Files?root={folder}&filter={filter}")]
        [OperationContract(IsOneWay = false)]
        FileInfo[] GetFiles(string folder, string filter);
        /// <summary>
        /// page and pagesize may be int because they sit in the query string rather than the path.
        /// An omitted value binds 0, and non-numeric text fails conversion before the method is
        /// called.
        /// </summary>
        [WebGet(UriTemplate = "Query?type={type}&page={page}&pagesize={pagesize}&sort={sort}&sortorder={sortorder}&filter={filter}")]
        [OperationContract(IsOneWay = false)]
        MediaItemCollection GetQuery(string type, int page, int pagesize, string sort, string sortorder, string filter);
        /// <summary>
        /// DirectoryExists, FileExists and GetDriveType declare no URL mapping, unlike the
        /// web-mapped browsing calls around them.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool DirectoryExists(string folder);
        [OperationContract(IsOneWay = false)]
        bool FileExists(string filename);
        [OperationContract(IsOneWay = false)]
        DriveType GetDriveType(string folder);
        /// <summary>
        /// All four parameters come from the wrapped JSON body, whose property names must match the
        /// parameter names exactly, e.g.
        /// {"driveLetter":"Z:","UNCPath":"\\\\host\\share","username":"u","password":"p"}.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "NetworkDrives",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void ConnectNetworkDrive(string driveLetter, string UNCPath, string username, string password);
        /// <summary>
        /// This uses the same "NetworkDrives" URL as ConnectNetworkDrive and is told apart by the
        /// GET verb; the Configuration GET and POST pair works the same way.
        /// </summary>
        [WebInvoke(Method = "GET",
                   UriTemplate = "NetworkDrives",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        List<Credential> GetNetworkDrives();
        [WebInvoke(Method = "GET",
                   UriTemplate = "Configuration",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        DynamicConfiguration GetConfiguration();
        [WebInvoke(Method = "GET",
                   UriTemplate = "Initialize",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        InitializeInfo Initialize();
        [WebInvoke(Method = "POST",
                   UriTemplate = "Configuration",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void SetConfiguration(DynamicConfiguration newConfiguration);
        [OperationContract(IsOneWay = false)]
        List<Credential> GetSavedCredentials();
        [WebInvoke(Method = "GET",
                   UriTemplate = "DisconnectNetworkDrive/{resourceName}",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        string DisconnectNetworkDrive(string resourceName);
        /// <summary>
        /// The password travels in the JSON body as {"password":"..."} rather than in the URL.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "AdminPassword",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void SetAdminPassword(string password);
        /// <summary>
        /// The flag comes in the body as {"clearHistory":true}.
        /// </summary>
        [WebInvoke(Method = "POST",
                   UriTemplate = "Rescan",
                   RequestFormat = WebMessageFormat.Json,
                   ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract(IsOneWay = false)]
        void Rescan(Boolean clearHistory);
    }

    /// <summary>
    /// A separate contract whose only member is one-way, declared in the same namespace as the main
    /// contract.
    /// </summary>
    [ServiceContract(Namespace = "http://www.weldelin.com/MyMediaEcho")]
    public interface IIPCConnectionCallback
    {
        /// <summary>
        /// Being one-way, this operation must return void; the sender gets no reply message, does
        /// not wait for the handler, and receives no fault if the handler fails.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnTrackStarted(MediaItem mediaItem, Byte[] image, String mimetype);
    }
}
