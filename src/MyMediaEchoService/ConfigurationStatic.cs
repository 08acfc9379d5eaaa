/*
 * Holds process-wide settings as mutable static fields, and works out a few values lazily, caching
 * each in a private field the first time it is read. The main lazy value is UserSpecificDirectory.
 * On its first read it checks environment variables, then a registry value, for a data path it can
 * write to. If none works it probes standard system folders in a fixed order. CredentialStore
 * joins this directory with the file names defined here to find its credential and key files.
 * CreatePasswordHash turns a password into a hyphenated hex SHA-1 digest.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using MyMediaEchoService;
using Newtonsoft.Json;

namespace MyMediaEchoService
{
    public static class ConfigurationStatic
    {
        public static string ServerVersion = "1.0";

        public static int MaxTaggingErrors = 2;
        public static int BatchSize = 50;
        public static int BatchPauseMS = 5000;
        public static int RetrySecondsToWait = 10;
        /// <summary>
        /// The seconds argument of 60 is normalised by TimeSpan, so this equals one minute.
        /// </summary>
        public static TimeSpan MinYieldTime = new TimeSpan(0, 0, 60);
        public static string StoredServerListFilename = "RemoteServers.txt";
        public static string MetadataIgnoreWords = "MetadataIgnoreWords.txt";
        public static string MetadataDumpFilename = "metadata.dat";
        public static string RatingsXMLFilename = "ratings.xml";
        public static string TVRegExRuleFilename = "tvregex.xml";
        public static string WatchFolderDatafile = "WatchFolders.xml";
        public static string iTunesPlaylistDatafile = "iTunesPlaylists.xml";
        public static string ServerPlaylistDatafile = "ServerPlaylists.xml";
        public static string ServerReadyFile = "serverready.mark";
        public static string MessagesDatafile = "Messages.xml";
        public static string PlaylistHistoryDatafile = "PlaylistHistory.xml";
        public static string LearnedSubstitutionsDatafile = "LearnedSubstitutions.xml";
        public static string BookmarksDatafile = "Bookmarks.xml";
        public static string CredentialFile = "Credentials.xml";
        public static string AlexaDevicesFile = "Devices.xml";
        public static string PublicKeyFile = "Encryption.key";
        public static string CredentialKeyContainer = "MyMediaForAlexaKeys";
        public static string LibraryDatafile = "Library.xml";
        public static string ImageCacheDirectory = "ImageCache";
        public static string TranscodeCacheDirectory = "TranscodeCache";
        public static string WatchFolderLogsDirectory = "WatchLogs";
        public static string LuceneIndex = "Index";
        public static string ServiceName = "MyMediaForAlexa";
        public static string ConfigurationDataFile = "Preferences.xml";
        public static string elnoToForegroundToken = "ELNOTO_FOREGROUND";
        public static string elnoToBackgroundToken = "ELNOTO_BACKGROUND";
        public static int StreamingSessionLifetime = 5;
        /// <summary>
        /// Null means the platform has not been detected yet; the getter fills it on first read and
        /// returns the cached string afterwards.
        /// </summary>
        private static string _os = null;
        public static string OS
        {
            get
            {
                if (_os != null)
                {
                    return _os;
                }
                // The Program.IsRunningOnMac result is checked before the platform switch, so when
                // it is true the result is "macos" whatever Environment.OSVersion.Platform
                // reports.
                if (Program.IsRunningOnMac())
                {
                    _os = "macos";
                }
                else
                {
                    switch (Environment.OSVersion.Platform)
                    {
                        case PlatformID.Unix:
                            _os = "linux";
                            break;

                        case PlatformID.MacOSX:
                            _os = "macos";
                            break;

                        // PlatformID is cast from the raw value 128 because no named member is
                        // used here; that value maps to "linux".
                        case (PlatformID)128:
                            _os = "linux";
                            break;

                        // Every other platform value, including the Windows ones, gives "win".
                        default:
                            _os = "win";
                            break;
                    }
                }
                return _os;
            }
        }
        public static TimeSpan ServeriTunesKeepAliveTime = new TimeSpan(0, 30, 0);
        public static int MaxEventsToProcess = 100;
        public static int MaxAttemptsToStart = 120;
        public static uint InactivityTimeout = 300000;
        public static string MessageBoxTitle = "My Media for Amazon Alexa";
        public static bool ShowInternetSearch = true;
        public static bool ForceiTunesMetadataEdit = false;
        public static int CurrentEULAVersion = 2;
        public static int GenericWebRequestTimeoutMS = 30000;
        public static int VersionUpdateWebRequestTimeoutMS = 15000;
        public static bool UseHTTPS = false;
        /// <summary>
        /// 1073741824 bytes is 1024^3 (1 GiB). The next field copies this value once, during type
        /// initialisation. Assigning WCFMaxReceivedMessageSize later does not change
        /// WCFMaxArrayLength.
        /// </summary>
        public static int WCFMaxReceivedMessageSize = 1073741824;
        public static int WCFMaxArrayLength = WCFMaxReceivedMessageSize;
        public static int WCFMaxAutoReConnects = 2;

        public static int CachedFilePageSize = 100;

        public static string WCFAddress = "net.pipe://localhost/IPCMyMedia";
        public static int WebPortStream = 52050;
        public static int WebPort = 52051;

        /// <summary>
        /// WebPort and WebPortAPI have the same value; only WebPortAPI is used to build
        /// WCFAddressJSON.
        /// </summary>
        public static int WebPortAPI = 52051;

        public static string WCFAddressJSON
        {
            get
            {
                return (MyMediaEchoService.ConfigurationStatic.UseHTTPS ? "https" : "http") + "://127.0.0.1:" + WebPortAPI + "/api";
            }
        }

        public static TimeSpan WCFClientConnectionTimeout = new TimeSpan(0, 3, 0);
        public static TimeSpan WCFClientCreateConnectionTimeout = new TimeSpan(0, 0, 10);
        public static TimeSpan ClientRefreshInterval = new TimeSpan(0, 0, 30);

        /// <summary>
        /// A fixed prefix is put in front of the password and the result is ASCII-encoded, so any
        /// non-ASCII character becomes '?'. The 20-byte SHA-1 digest is formatted by
        /// BitConverter.ToString as 59 characters: uppercase hex pairs joined by hyphens. Because
        /// the prefix is constant, the same password always gives the same string.
        /// </summary>
        public static string CreatePasswordHash(string password)
        {
            string strPasswordKey = "PASSWORD_SALT_PLACEHOLDER";
            byte[] byteValue;
            byte[] byteHash;
            byteValue = System.Text.Encoding.ASCII.GetBytes(strPasswordKey + password);
            System.Security.Cryptography.SHA1CryptoServiceProvider SHA = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            byteHash = SHA.ComputeHash(byteValue);
            return BitConverter.ToString(byteHash);
        }

        /// <summary>
        /// An empty string means "not computed yet". The path is built once, joining the Program
        /// Files folder and the subfolder with a literal backslash.
        /// </summary>
        private static string _programDirectory = "";
        public static string ProgramDirectory
        {
            get
            {
                if (_programDirectory != "")
                {
                    return _programDirectory;
                }
                _programDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\MyMediaForAlexa";
                return _programDirectory;
            }
        }

        /// <summary>
        /// The registry lookup below uses the HKEY_LOCAL_MACHINE hive.
        /// </summary>
        public static Microsoft.Win32.RegistryKey RegistryBase { get { return Microsoft.Win32.Registry.LocalMachine; } }

        /// <summary>
        /// Returns "" when the subkey or the DataDirectory value is missing, and also on any
        /// exception. That includes access errors and a non-string value failing the string cast.
        /// </summary>
        public static String GetDataDirectoryFromRegistry
        {
            get
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey subkey = MyMediaEchoService.ConfigurationStatic.RegistryBase.OpenSubKey(@"Software\weldelin\MyMediaForAlexa"))
                    {
                        if (subkey != null)
                        {
                            return (string)subkey.GetValue("DataDirectory", "");
                        }
                    }
                }
                catch (Exception e)
                {
                }
                return "";
            }
        }

        /// <summary>
        /// Gives the folder that holds the executing assembly's file, worked out again on every
        /// read.
        /// </summary>
        public static string InstallLocation
        {
            get
            {
                FileInfo fi = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return fi.DirectoryName;
            }
        }

        /// <summary>
        /// Appends an empty line to test.txt in the folder, creating the file if needed; success
        /// means writable. Any exception returns false. The finally block then deletes test.txt if
        /// it exists, including a file of that name that was already there, and ignores delete
        /// failures.
        /// </summary>
        private static bool CanWriteFolder(string folder)
        {
            string testfile = Path.Combine(folder, "test.txt");
            try
            {
                using (StreamWriter sw = new StreamWriter(testfile, true))
                {
                    sw.WriteLine("");
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
            finally
            {
                if (File.Exists(testfile))
                {
                    try
                    {
                        File.Delete(testfile);
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Set to true only as a side effect of the first UserSpecificDirectory read. Until that
        /// getter has run, LogToConsole reports false.
        /// </summary>
        private static bool _logToConsole = false;
        public static bool LogToConsole { get { return _logToConsole; } }

        /// <summary>
        /// Cleared before the overrides are read, so the environment variables and the registry are
        /// consulted at most once per process, even when the override they give is rejected.
        /// </summary>
        private static bool _tryReadEnv = true;
        private static string _userSpecificDirectory = "";
        public static string UserSpecificDirectory
        {
            get
            {
                if (_userSpecificDirectory != "")
                {
                    return _userSpecificDirectory;
                }

                string dir = "";

                if (_tryReadEnv)
                {

                    //See if a data path is defined
                    _tryReadEnv = false;

                    string overrideLog = Environment.GetEnvironmentVariable("MYMEDIALOGTOCONSOLE");
                    // The comparison ignores case, so "TRUE" or "True" also turns on console
                    // logging.
                    if (overrideLog != null && overrideLog.ToLower() == "true")
                    {
                        _logToConsole = true;
                    }

                    string dataPath = Environment.GetEnvironmentVariable("MYMEDIADATAPATH");
                    // The environment variable takes precedence; the registry is read only when
                    // the variable is missing or empty.
                    if (dataPath == null || dataPath == "")
                    {
                        dataPath = ConfigurationStatic.GetDataDirectoryFromRegistry;
                    }
                    if (dataPath != null && dataPath != "")
                    {
                        try
                        {
                            if (!Directory.Exists(dataPath))
                            {
                                Console.WriteLine("Cannot set data directory to " + dataPath + " as it does not exist");
                            }
                            else
                            {
                                if (CanWriteFolder(dataPath))
                                {
                                    // An accepted override is used exactly as given, without the
                                    // subfolder name that the fallback path below appends.
                                    _userSpecificDirectory = dataPath;
                                    return _userSpecificDirectory;
                                }
                                else
                                {
                                    Console.WriteLine("Cannot set data directory to " + dataPath + " as the directory is not writable");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Error setting data diretory to " + dataPath + " - " + e.ToString());
                        }
                    }
                }
                // Fallback order: Program Files, then the per-user application data folder, then
                // common application data. The last one is used without a write test. Example: if
                // only the per-user folder is writable, the result is that folder plus the fixed
                // subfolder.
                dir = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                if (!CanWriteFolder(dir))
                {
                    //Need to go elsewhere
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (!CanWriteFolder(dir))
                    {
                        //Try common app data
                        dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    }
                }

                // The combined path is cached but not created here; callers get the path whether
                // or not the subfolder exists yet.
                _userSpecificDirectory = Path.Combine(dir, "MyMediaForAlexa");
                return _userSpecificDirectory;
            }
        }

    }

}
