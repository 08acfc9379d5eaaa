/*
 * Reads an iTunes XML library, a property-list file made of nested key/value dict and array
 * elements, into media items and playlists. ImportiTunesXMLLibrary can first write a copy of the
 * file with the character of code 65535 replaced by spaces. It then clears the per-import
 * collections and runs GetKeyValues, which recursively turns each dict into a Dictionary<string,
 * object>. Along the way, each entry under Tracks becomes a MediaItem through
 * MediaItemFromXMLTrackInfo, and each finished playlist item array becomes a Playlist whose items
 * are clones looked up by Track ID. A playlist entry whose track has not been parsed yet is
 * dropped, so the lookup depends on Tracks coming before Playlists in the file.
 * ValidateiTunesXMLLibrary is a separate full DOM load that only reports whether the file parses.
 */
using System.Collections.Generic;
using System.IO;
using MyMediaEchoWeb.Models;
using System.Xml;
using System;

namespace MyMediaEchoService
{
    class XMLLibraryImportManager
    {
        /// <summary>
        /// Playlists from the last import other than the master, each mapped to its own list of
        /// cloned tracks; cleared at the start of each import.
        /// </summary>
        private Dictionary<Playlist, List<MediaItem>> _playlists = new Dictionary<Playlist, List<MediaItem>>();
        public Dictionary<Playlist, List<MediaItem>> Playlists
        {
            get
            {
                return _playlists;
            }
        }
        /// <summary>
        /// Maps a track's file name to the first track seen with that file name; a later track with
        /// the same file name is left out of this map.
        /// </summary>
        private Dictionary<string, MediaItem> _cache = new Dictionary<string, MediaItem>();
        /// <summary>
        /// Returns the same dictionary instance as the Cache property, not a copy.
        /// </summary>
        public Dictionary<string, MediaItem> CachePlaylistsFromXML()
        {
            return _cache;
        }
        /// <summary>
        /// Builds a MediaItem from one track's key/value map. Missing Play Count, Year, Disc
        /// Number, Track Number and Track Count become 0, while Rating is set only when present. A
        /// missing Track ID or a value that fails to convert throws inside the try and is logged;
        /// the partly filled item is still returned, with every field after the failing one left
        /// unset.
        /// </summary>
        private MediaItem MediaItemFromXMLTrackInfo(Dictionary<string, object> trackInfo)
        {
            MediaItem m = new MediaItem();
            if (trackInfo.ContainsKey("Name"))
            {
                m.Title = (string)trackInfo["Name"];
            }
            try
            {
                // Track ID arrives as a long from GetKeyValues; converting it through int gives
                // the decimal string used as the key in _MediaItemDict and matched by playlist
                // entries, and a value above int.MaxValue throws OverflowException.
                m.SourceID = Convert.ToString(Convert.ToInt32(trackInfo["Track ID"]));
                m.SourceName = "iTunes";
                if (trackInfo.ContainsKey("Location"))
                {
                    string location = (string)trackInfo["Location"];
                    if (location.ToLower().Contains("file://"))
                    {
                        location = (new Uri(location)).LocalPath;
                        if (location.ToLower().StartsWith(@"\\localhost\"))
                        {
                            location = location.Substring(@"\\localhost".Length);
                        }
                        if (location.StartsWith(@"\\"))
                        {
                            m.FileName = location;
                        }
                        else if (location.StartsWith(@"\"))
                        {
                            m.FileName = location.Substring(1);
                        }
                        else
                        {
                            m.FileName = location;
                        }
                    }
                    else
                    {
                        m.FileName = location;
                    }
                    if (m.FileName.Contains("04 No Sympathy.mp3"))
                    {
                        Logger.Log("");
                    }
                }
                if (trackInfo.ContainsKey("Album"))
                {
                    m.Album = (string)trackInfo["Album"];
                }
                if (trackInfo.ContainsKey("Album Artist"))
                {
                    m.AlbumArtist = (string)trackInfo["Album Artist"];
                }
                if (trackInfo.ContainsKey("Artist"))
                {
                    m.ContributingArtists = (string)trackInfo["Artist"];
                }
                if (trackInfo.ContainsKey("Genre"))
                {
                    m.Genre = (string)trackInfo["Genre"];
                }
                if (trackInfo.ContainsKey("Play Count"))
                {
                    m.PlayCount = Convert.ToInt32(trackInfo["Play Count"]);
                }
                else
                {
                    m.PlayCount = 0;
                }
                if (trackInfo.ContainsKey("Rating"))
                {
                    m.Rating = Convert.ToInt32(trackInfo["Rating"]);
                }
                if (trackInfo.ContainsKey("Composer"))
                {
                    m.Composer = (string)trackInfo["Composer"];
                }
                if (trackInfo.ContainsKey("Year"))
                {
                    m.Year = Convert.ToInt32(trackInfo["Year"]);
                }
                else
                {
                    m.Year = 0;
                }
                if (trackInfo.ContainsKey("Disc Number"))
                {
                    m.DiscNumber = Convert.ToInt32(trackInfo["Disc Number"]);
                }
                else
                {
                    m.DiscNumber = 0;
                }
                if (trackInfo.ContainsKey("Track Number"))
                {
                    m.TrackNumber = Convert.ToInt32(trackInfo["Track Number"]);
                }
                else
                {
                    m.TrackNumber = 0;
                }
                if (trackInfo.ContainsKey("Track Count"))
                {
                    m.TrackCount = Convert.ToInt32(trackInfo["Track Count"]);
                }
                else
                {
                    m.TrackCount = 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("XMLLibraryImportManager::MediaItemFromXMLTrackInfo - track:" + m.Title + " - " + ex.ToString());
            }
            return m;
        }

        /// <summary>
        /// Reads forward until it reaches a node that is not whitespace or the end of the file, and
        /// it always consumes at least one node; called while the reader sits on a meaningful node,
        /// it therefore moves past that node.
        /// </summary>
        private void AdvanceWhitespace(XmlTextReader root)
        {
            while ((!root.EOF) && root.Read() && (root.NodeType == XmlNodeType.Whitespace)) ;
        }

        /// <summary>
        /// When set, each imported track keeps its raw key/value map in Tag; it has to be set
        /// before ImportiTunesXMLLibrary runs to have any effect.
        /// </summary>
        private bool _storeHashTable;
        public bool StoreHashTable
        {
            get
            {
                return _storeHashTable;
            }
            set
            {
                _storeHashTable = value;
            }
        }

        /// <summary>
        /// Reads sibling nodes at the reader's current depth until the depth changes, which happens
        /// at the parent's end tag or end of file, and returns them as a name-to-value map. Scalar
        /// values become long, string, DateTime or bool; data becomes null; dict recurses; and
        /// array becomes a list of dictionaries. xpath grows by "/" plus the key name, which is
        /// empty for dict and plist wrappers, and is used only to spot the Tracks and Playlists
        /// sections. When a key repeats, its first value is kept.
        /// </summary>
        public Dictionary<string, object> GetKeyValues(string xpath, XmlTextReader root)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            int depth = root.Depth;
            while (!root.EOF && root.Depth == depth)
            {
                bool store = false;
                object value = null;
                var name = "";
                if (root.Name == "key")
                { // It's a plist key.  These are all of the track parameters from iTunes, but we want to treat them
                    //as simple values
                    AdvanceWhitespace(root);
                    name = root.Value;
                    // Two advances: the first stops on the </key> end tag, the second moves past
                    // it and any whitespace onto the value element's start tag.
                    AdvanceWhitespace(root);
                    AdvanceWhitespace(root);
                    string type = root.Name;

                    var text = "";
                    if ((type != "dict") && (type != "array"))
                    {
                        // Self-closing elements such as <true/> or <string/> have no text node, so
                        // text stays empty; for the others, the text node is read and the reader
                        // then stops on the end tag.
                        if (!root.IsEmptyElement)
                        {
                            root.Read();
                            text = root.Value;

                            AdvanceWhitespace(root);
                        }
                        switch (type)
                        {
                            case "data":
                                break;
                            case "integer":
                                // Empty or non-numeric text makes Convert.ToInt64 throw, and
                                // nothing in this method catches it, so the whole import stops.
                                value = Convert.ToInt64(text);
                                break;
                            case "string":
                                value = text;
                                break;
                            case "date":
                                value = DateTime.Parse(text);
                                break;
                            case "true":
                                value = true;
                                break;
                            case "false":
                                value = false;
                                break;
                            default:
                                // An unknown value type is logged and still stored, with a null
                                // value.
                                Logger.Log("Unknown key type in XML: " + root.Name);
                                break;
                        }
                    }
                    if (type == "dict")
                    {
                        AdvanceWhitespace(root);
                        value = GetKeyValues(xpath + "/" + name, root);

                        // The path equals "////Tracks" exactly when the loop is reading the
                        // children of the Tracks dict, because three empty-named wrapper levels
                        // sit above the top-level dict. Each track dict becomes a MediaItem, and
                        // its value is set to null so the returned tree doesn't also keep the
                        // track map, except through Tag.
                        if (xpath == "////Tracks")
                        {
                            MediaItem m = MediaItemFromXMLTrackInfo((Dictionary<string, object>)value);
                            if (m.FileName != null && m.FileName != "")
                            {
                                // Dictionary.Add throws on a repeated Track ID and stops the
                                // import; a track with no file location is skipped entirely, so
                                // playlists cannot refer to it.
                                _MediaItemDict.Add(m.SourceID, m);
                                if (!_cache.ContainsKey(m.FileName))
                                {
                                    _cache.Add(m.FileName, m);
                                }
                                if (_storeHashTable)
                                {
                                    m.Tag = value;
                                }
                            }
                            value = null;
                        }
                    }
                    else if (type == "array")
                    {
                        List<object> objArray = new List<object>();
                        AdvanceWhitespace(root);
                        // Each array element is expected to be a dict: the advance skips its start
                        // tag and the recursive call reads its contents; with <array></array>, the
                        // first advance lands on the end tag and the list stays empty.
                        int d = root.Depth;
                        if (root.NodeType != XmlNodeType.EndElement)
                        {
                            while (!root.EOF && root.Depth == d)
                            {
                                AdvanceWhitespace(root); // Should skip <dict>
                                Dictionary<string, object> dic = GetKeyValues(xpath + "/" + name, root);
                                objArray.Add(dic);
                                AdvanceWhitespace(root);
                            }
                        }
                        value = objArray;

                        //completed array for playlists list
                        if ((xpath + "/" + name).Contains("Playlists") && dict.ContainsKey("Playlist ID"))
                        {
                            // The playlist that carries a Master key is not imported.
                            if (!dict.ContainsKey("Master"))
                            {
                                Playlist p = new Playlist();
                                p.Name = "";
                                if (dict.ContainsKey("Name"))
                                {
                                    p.Name = Convert.ToString(dict["Name"]);
                                }
                                // Playlist Persistent ID is a hex string stored as its decimal
                                // form; for example, "00000000000000FF" becomes "255". A missing
                                // key throws and stops the import.
                                ulong persistentId = ulong.Parse((string)dict["Playlist Persistent ID"], System.Globalization.NumberStyles.HexNumber);
                                int distinguishedKind = 0;
                                if (dict.ContainsKey("Distinguished Kind"))
                                {
                                    distinguishedKind = Convert.ToInt32(dict["Distinguished Kind"]);
                                }

                                p.SourceID = persistentId.ToString();
                                p.SourceName = "iTunes";
                                p.Type = Playlist.PlaylistType.iTunes;

                                Logger.Log("Importing playlist '" + p.Name + "'...");
                                List<MediaItem> playlistItems = new List<MediaItem>();
                                foreach (object playlistTrackInfo in objArray)
                                {
                                    // Each playlist item holds only a Track ID; it is matched
                                    // against SourceID keys, and a Clone of the stored item is
                                    // added instead of the stored item itself.
                                    long trackID = Convert.ToInt32(((Dictionary<string, object>)playlistTrackInfo)["Track ID"]);
                                    string id = trackID.ToString();
                                    if (_MediaItemDict.ContainsKey(id))
                                    {
                                        MediaItem track = (MediaItem)_MediaItemDict[id].Clone();
                                        playlistItems.Add(track);
                                    }
                                }
                                // A playlist whose Distinguished Kind is 4 is parsed and logged
                                // but not added to Playlists.
                                if (distinguishedKind != 4)
                                {
                                    Logger.Log("\tPlaylist has " + playlistItems.Count + " tracks");
                                    _playlists.Add(p, playlistItems);
                                }
                            }
                            // The item list is emptied after use, so the playlist's entry in the
                            // returned tree keeps an empty list.
                            objArray.Clear();
                        }
                    }
                    store = true;
                }
                else if (root.Name == "dict" || root.Name == "plist")
                {
                    // A dict or plist start tag that is not a key's value is stored under the
                    // empty name; ImportiTunesXMLLibrary strips these levels with its [""]
                    // lookups.
                    AdvanceWhitespace(root);
                    value = GetKeyValues(xpath + "/" + name, root);
                    if ((xpath + "/" + name).Contains("Playlists"))
                    {
                        Logger.Log("");
                    }
                    store = true;
                }

                if (store && !dict.ContainsKey(name))
                {
                    dict.Add(name, value);
                }
                // After the key branch the reader already sits on the next key; for any other node
                // it has to step past the current node.
                if (root.Name != "key")
                {
                    AdvanceWhitespace(root);
                }
            } //Should exit on plist EndElement since plist isn't within the Depth we are going through
            return dict;
        }

        /// <summary>
        /// Loads the whole file into an XmlDocument only to check that it parses. It returns "" on
        /// success and the exception message on an error other than an I/O error. An IOException,
        /// such as from a locked file, is retried after 30 seconds for up to 3 attempts; after the
        /// third failure the method still returns "".
        /// </summary>
        public string ValidateiTunesXMLLibrary(string strXMLFile)
        {
            int retries = 3;
            while (retries > 0)
            {
                _document = new XmlDocument();
                try
                {
                    Logger.Log("Validating iTunes XML Library: " + strXMLFile);
                    FileInfo = new FileInfo(strXMLFile);
                    using (StreamReader sr = new StreamReader(strXMLFile))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.ValidationType = ValidationType.None;
                        // Allowing a DTD lets a file that starts with a DOCTYPE load instead of
                        // throwing, and with a null resolver the referenced DTD is not fetched.
                        settings.ProhibitDtd = false;
                        settings.XmlResolver = null;

                        using (XmlReader xmlReader = XmlReader.Create(sr, settings))
                        {
                            _document.Load(xmlReader);
                        }
                    }
                    Logger.Log("Validated: " + strXMLFile);

                    retries = 0;
                }
                catch (IOException x)
                {
                    Logger.Log("ImportiTunesXMLlibrary - IO error reading XML: " + x.ToString());
                    retries--;
                    System.Threading.Thread.Sleep(30000);
                }
                catch (Exception e)
                {
                    Logger.Log("ImportiTunesXMLlibrary - error reading XML: " + e.ToString());
                    retries = 0;
                    return e.Message;
                }
            }
            return "";
        }

        public Dictionary<string, MediaItem> Cache
        {
            get
            {
                return _cache;
            }
        }
        /// <summary>
        /// Parses strXMLFile into Playlists and Cache, replacing the results of any earlier import.
        /// With cleanse, a line-by-line copy named iTunesLibraryCleansed.xml is written to the user
        /// directory with the character of code 65535 replaced by a space, and that copy is parsed
        /// instead. The method always returns "", and parse errors surface as exceptions.
        /// </summary>
        public string ImportiTunesXMLLibrary(string strXMLFile, bool cleanse = false)
        {
            // File paths are compared without regard to case, so FileInfo is only replaced when
            // the path really changes.
            if (FileInfo == null || FileInfo.FullName.ToLower() != strXMLFile.ToLower())
            {
                FileInfo = new FileInfo(strXMLFile);
            }
            if (_document == null)
            {
                _document = new XmlDocument();
            }
            if (cleanse)
            {
                //cleanse the file of illegal characters (e.g. &#65535; iTunes ? in band name messes up parsing)
                string cleansedFilename = Path.Combine(ConfigurationStatic.UserSpecificDirectory, "iTunesLibraryCleansed.xml");
                using (StreamWriter writer = new StreamWriter(cleansedFilename))
                {
                    using (StreamReader reader = new StreamReader(strXMLFile))
                    {
                        while (!reader.EndOfStream)
                        {
                            string line = reader.ReadLine();
                            line = line.Replace(Convert.ToChar(65535), ' ');
                            writer.WriteLine(line);
                        }
                    }
                }
                strXMLFile = cleansedFilename;
            }
            using (XmlTextReader xmlReader = new XmlTextReader(strXMLFile))
            {
                xmlReader.XmlResolver = null;
                xmlReader.ProhibitDtd = false;
                if (_MediaItemDict == null)
                {
                    _MediaItemDict = new Dictionary<string, MediaItem>();
                }
                // Clearing all three collections keeps a re-import from hitting duplicate-key
                // errors in _MediaItemDict.Add and from mixing in old playlists and cache entries.
                _MediaItemDict.Clear();
                _cache.Clear();
                _playlists.Clear();
                _dictionary = GetKeyValues("", xmlReader);
                // The parsed tree has three empty-named wrapper levels above the top-level dict of
                // the plist; each lookup strips one, leaving the top-level dict, in which the
                // individual track entries are already null.
                _dictionary = (Dictionary<string, object>)_dictionary[""];
                _dictionary = (Dictionary<string, object>)_dictionary[""];
                _dictionary = (Dictionary<string, object>)_dictionary[""];
            }
            return "";
        }
        /// <summary>
        /// Drops the DOM and the Track ID map, while Playlists, Cache and the parsed tree stay; the
        /// next import creates a new map.
        /// </summary>
        public void ReleaseResources()
        {
            _document = null;
            _MediaItemDict = null;
        }
        private FileInfo FileInfo;
        private XmlDocument _document;
        private System.Collections.Generic.Dictionary<string, object> _dictionary;
        private Dictionary<string, MediaItem> _MediaItemDict;
    }
}
