/*
 * Turns album and track metadata into flat files. Convert reads a text file of album names, one
 * per line, and writes a catalog JSON document with one entity per distinct album. Export walks
 * the live documents in the shared Lucene index and writes one pipe-delimited line per visible
 * non-audiobook track. It then writes one line per non-temporary server playlist into the metadata
 * dump file, which the upload client diffs against its last uploaded state.
 */
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using MyMediaEchoWeb.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace MyMediaEchoService
{
	public static class MetadataExporter
	{
        public static void Convert()
        {


            string albumsTextPath = "/Users/devuser/tmp/musicskill/albums.txt";
            string albumsJsonPath = "/Users/devuser/tmp/musicskill/albums.json";

            // Ids already written. Duplicates are detected by id, so "The Wall" and "the wall"
            // both map to "the_wall" and only the first spelling is kept.
            List<string> seenIds = new List<string>();

            using (StreamReader sr = new StreamReader(albumsTextPath))
            {
                using (StreamWriter jsonWriter = new StreamWriter(albumsJsonPath))
                {
                    jsonWriter.WriteLine("{\n\"type\": \"AMAZON.MusicAlbum\", \"version\": 2.0, \"locales\": [{ \"country\": \"US\", \"language\": \"en\" } ], \"entities\": [");

                    // Suppresses the leading comma on the first entity so the array stays valid
                    // JSON; every later entry is prefixed with one.
                    bool first = true;
                    while (!sr.EndOfStream)
                    {
                       
                        var albumName = sr.ReadLine();
                        // Double quotes are stripped because the name is pasted unescaped into a
                        // JSON string literal below.
                        albumName = albumName.Replace("\"", "");
                        albumName = albumName.Trim();
                        // Blank or whitespace-only lines produce no entity.
                        if (albumName == "") continue;

                        string id = albumName.Replace(" ", "_");
                        id = id.ToLower();
                        if (!seenIds.Contains(id))
                        {
                            seenIds.Add(id);
                            jsonWriter.WriteLine((first ? "" : ",") + @"{""id"": """ + id + @""", ""names"": [ { ""language"": ""en"", ""value"": """+ albumName + @"""} ],""popularity"": { ""default"": 100}, ""lastUpdatedTime"": ""2018-08-01T00:00:00.000Z"",""locales"": [{""country"": ""US"",""language"": ""en""}]}");
                            first = false;
                        }
                    }

                    // Closes the entities array and the root object opened by the header line;
                    // with no names read, the result holds an empty array.
                    jsonWriter.WriteLine(@"]}");
                }

            }
        }

        public static void Export()
        {
            Logger.Log("IN - Creating export...");
            // The dump is rebuilt on each export because StreamWriter truncates an existing file.
            using (StreamWriter sw = new StreamWriter(Path.Combine(ConfigurationStatic.UserSpecificDirectory,ConfigurationStatic.MetadataDumpFilename)))
            {
                try
                {
                    using (var reader = Program.ServiceAgent.LuceneManager.SharedIndexWriter.GetReader())
                    {
                        for (var i = 0; i < reader.MaxDoc; i++)
                        {
                            // MaxDoc counts deleted slots too, so deleted documents must be
                            // skipped before Document(i) is read.
                            if (reader.IsDeleted(i)) continue;
                            var doc = reader.Document(i);
                            // Documents without a song field are not tracks and are left out.
                            if (doc.GetField("song") == null) continue;
                            if (doc.GetField("hidden") != null) continue;
                            // An audiobook is excluded unless is_audiobook is exactly "false"; a
                            // document lacking the field counts as music.
                            if (doc.GetField("is_audiobook") != null && doc.GetField("is_audiobook").StringValue != "false") continue;
                            // Each of the six fields is followed by a pipe, e.g.
                            // "Album|Artist|Rock|Song|1|2|". The whole line is the identity used
                            // by the delta, so changing any field turns the old line into a
                            // removal and the new one into an addition. A missing field makes
                            // GetField return null, and the dereference throws.
                            sw.WriteLine(doc.GetField("album").StringValue + "|" + doc.GetField("artist").StringValue + "|" + doc.GetField("genre").StringValue + "|" + doc.GetField("song").StringValue + "|" + doc.GetField("discnumber").StringValue + "|" + doc.GetField("tracknumber").StringValue + "|");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("Error - "+e.ToString());
                    // A partial dump would be diffed as removals, so the caller uploads nothing.
                    throw;
                }

                // This is a separate try so that a failure while writing playlists still leaves the
                // tracks written.
                try
                {
                    // ServerPlaylists is locked while its keys are enumerated.
                    lock (Program.ServiceAgent.ServerPlaylists)
                    {
                        foreach (var pl in Program.ServiceAgent.ServerPlaylists.Keys)
                        {
                            if (pl.Temporary) continue;
                            // Six empty fields and then the name, so a playlist line cannot equal
                            // a track line, which ends right after its sixth pipe.
                            sw.WriteLine("||||||" + pl.Name);
                        }
                        
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("Error - " + e.ToString());
                }

            }
            Logger.Log("OUT");
        }
	}
}
