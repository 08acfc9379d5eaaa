using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace MyMediaEchoService
{
    /// <summary>
    /// The user's settings, kept in Preferences.xml and carried by GET/POST /api/Configuration. Every setter raises
    /// PropertyChanged, on which DynamicConfigurationManager saves the file.
    /// </summary>
    [DataContract]
    public class DynamicConfiguration : INotifyPropertyChanged
    {
        /// <summary>
        /// DataContractSerializer writes enum members by name, so renaming a member breaks
        /// Preferences.xml files that already hold it.
        /// </summary>
        public enum VPNStatus { NoVPNConnected = 0, YesVPNConnected = 1, IgnoringWarning = 2 }

        public event PropertyChangedEventHandler PropertyChanged;

        public DynamicConfiguration()
        {
            SetDefaults();
        }

        /// <summary>
        /// Deserialization runs no constructor: members missing from an older file or a request keep these defaults.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        /// <summary>
        /// Writes the fields, not the properties, so building or loading an instance raises no
        /// PropertyChanged and saves nothing. Fields not listed keep their type defaults: false, 0,
        /// or NoVPNConnected.
        /// </summary>
        void SetDefaults()
        {
            _firstRun = true;
            _useIP4Address = "";
            _mediaClientGuid = "";
            _refreshToken = "";
            _label = "";
            _ffmpegLocation = "";
            _ffmpegAutoset = true;
            // A file or request that carries AudioBookGenres replaces this whole list rather than
            // adding to it.
            _audioBookGenres = new List<string> { "Audiobook", "Audiobooks", "Audio Book", "Spoken Word" };
            _sendAlbumArt = 1;
            _sendMetadata = 1;
            _pairedUser = "";
            _adminPasswordHash = "";
            _lastFMToken = "";
        }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged, so each
        /// property set leads to a save.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            // The event is raised after the field is written, so handlers read the new value.
            // CallerMemberName supplies the property's own name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        bool _waitForDebugger;
        [DataMember] public bool WaitForDebugger { get { return _waitForDebugger; } set { Set(ref _waitForDebugger, value); } }

        bool _firstRun;
        [DataMember] public bool FirstRun { get { return _firstRun; } set { Set(ref _firstRun, value); } }

        string _useIP4Address;
        [DataMember] public string UseIP4Address { get { return _useIP4Address; } set { Set(ref _useIP4Address, value); } }

        string _mediaClientGuid;
        [DataMember] public string MediaClientGuid { get { return _mediaClientGuid; } set { Set(ref _mediaClientGuid, value); } }

        string _refreshToken;
        [DataMember] public string RefreshToken { get { return _refreshToken; } set { Set(ref _refreshToken, value); } }

        string _label;
        [DataMember] public string Label { get { return _label; } set { Set(ref _label, value); } }

        VPNStatus _vpnConnectedWarning;
        [DataMember] public VPNStatus VPNConnectedWarning { get { return _vpnConnectedWarning; } set { Set(ref _vpnConnectedWarning, value); } }

        string _ffmpegLocation;
        [DataMember] public string FFmpegLocation { get { return _ffmpegLocation; } set { Set(ref _ffmpegLocation, value); } }

        /// <summary>
        /// True until the first start has looked for ffmpeg (and switched FLAC support on when found).
        /// </summary>
        bool _ffmpegAutoset;
        [DataMember] public bool FFmpegAutoset { get { return _ffmpegAutoset; } set { Set(ref _ffmpegAutoset, value); } }

        bool _flacSupport;
        [DataMember] public bool FlacSupport { get { return _flacSupport; } set { Set(ref _flacSupport, value); } }

        int _nortonWarning;
        [DataMember] public int NortonWarning { get { return _nortonWarning; } set { Set(ref _nortonWarning, value); } }

        int _avastWarning;
        [DataMember] public int AvastWarning { get { return _avastWarning; } set { Set(ref _avastWarning, value); } }

        bool _bypassProxy;
        [DataMember] public bool BypassProxy { get { return _bypassProxy; } set { Set(ref _bypassProxy, value); } }

        bool _verboseLogging;
        [DataMember] public bool VerboseLogging { get { return _verboseLogging; } set { Set(ref _verboseLogging, value); } }

        IEnumerable<string> _audioBookGenres;
        /// <summary>
        /// Null becomes an empty list, so readers never see a null here once a value has been set.
        /// </summary>
        [DataMember] public IEnumerable<string> AudioBookGenres { get { return _audioBookGenres; } set { Set(ref _audioBookGenres, value ?? new List<string>()); } }

        int _socialMediaReminderStatus;
        [DataMember] public int SocialMediaReminderStatus { get { return _socialMediaReminderStatus; } set { Set(ref _socialMediaReminderStatus, value); } }

        /// <summary>
        /// 1: send album art with a voice request's answer.
        /// </summary>
        int _sendAlbumArt;
        [DataMember] public int SendAlbumArt { get { return _sendAlbumArt; } set { Set(ref _sendAlbumArt, value); } }

        /// <summary>
        /// 0: do not upload the library's metadata.
        /// </summary>
        int _sendMetadata;
        [DataMember] public int SendMetadata { get { return _sendMetadata; } set { Set(ref _sendMetadata, value); } }

        string _pairedUser;
        [DataMember] public string PairedUser { get { return _pairedUser; } set { Set(ref _pairedUser, value); } }

        int _allowExternalAccess;
        [DataMember] public int AllowExternalAccess { get { return _allowExternalAccess; } set { Set(ref _allowExternalAccess, value); } }

        bool _replayGain;
        [DataMember] public bool ReplayGain { get { return _replayGain; } set { Set(ref _replayGain, value); } }

        bool _requirePassword;
        [DataMember] public bool RequirePassword { get { return _requirePassword; } set { Set(ref _requirePassword, value); } }

        /// <summary>
        /// ConfigurationStatic.CreatePasswordHash of the console's password.
        /// </summary>
        string _adminPasswordHash;
        [DataMember] public string AdminPasswordHash { get { return _adminPasswordHash; } set { Set(ref _adminPasswordHash, value); } }

        string _lastFMToken;
        [DataMember] public string LastFMToken { get { return _lastFMToken; } set { Set(ref _lastFMToken, value); } }
    }
}
