/*
 * Reads a playlist file held as a FileInfo and yields its display name and the full paths of its
 * entries. PlaylistFiles reopens and rereads the file on every access, and errors are logged
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MyMediaEchoService
{
    public class PLSParser
    {
        private FileInfo _file;

        public PLSParser(FileInfo fi)
        {
            _file = fi;

        }

        public string PlaylistName
        {
            get
            {
                try
                {
                    // Drops the extension from the file name, so "Road Trip.pls" gives "Road
                    // Trip"; any exception falls back to "Unknown".
                    return _file.Name.Substring(0, _file.Name.Length - _file.Extension.Length);
                }
                catch (Exception ex)
                {
                    Logger.Log("Error reading playlist name: " + ex.ToString());

                    return "Unknown";
                }

            }
        }

        public List<string> PlaylistFiles 
        { 
            get
            {
                List<string> ret = new List<string>();
                // A read failure is logged, and the entries collected before it are still
                // returned.
                try
                {

                    using (StreamReader sr = new StreamReader(_file.FullName))
                    {

                        while (!sr.EndOfStream)
                        {
                            
                            string line = sr.ReadLine();
                            line = line.Trim();
                            // Quotes are stripped so a quoted value resolves as a plain path.
                            line = line.Replace("\"", "");
                            // Only lines beginning with "File" (case-sensitive), such as
                            // "File1=...", count, so other keys are skipped.
                            if (line != "" && line.StartsWith("File"))
                            {
                                int eqPos = line.IndexOf('=');
                                if (eqPos > -1)
                                {
                                    // The value is everything after the first '=', so any later
                                    // '=' stays part of the path.
                                    string filePath = line.Substring(eqPos + 1);
                                    string path = "";
                                    if (Path.IsPathRooted(filePath))
                                    {
                                        path = filePath;
                                    }
                                    else
                                    {
                                        // Relative entries resolve against the playlist's folder:
                                        // "songs\x.mp3" in C:\Music\a.pls gives
                                        // C:\Music\songs\x.mp3.
                                        path = Path.Combine(_file.DirectoryName, filePath);
                                    }
                                    try
                                    {
                                        // A path that GetFullPath rejects is logged and skipped
                                        // without dropping the other entries.
                                        ret.Add(Path.GetFullPath(path));
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Log("Error creating path - " + path + ".  " + ex.ToString());

                                    }
                                }
                            }
                        }
                        sr.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Error reading playlist: " + ex.ToString());
                    

                }


                return ret;


            }
        }

    }
}
