/*
 * Finds the iTunes library XML file from the iTunes preferences plist under the user's roaming
 * application-data folder, returning its path only if that file exists and an empty string
 * otherwise.
 */
using System;
using System.Data;
using System.Xml;
using System.IO;
using System.ServiceModel;
using Microsoft.Win32;
using System.Management;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
    class iTunesLibraryManager
    {
        /// <summary>
        /// Looks for the User Preferences key under /plist/dict, then for the iTunes Library XML
        /// Location:1 key inside the element that follows it. The next sibling's text is base64
        /// with line breaks and tabs removed, and it is decoded as UTF-16 little-endian
        /// (Encoding.Unicode) into the path. A parse or decode error is logged and gives "", as do
        /// a missing preferences file, missing keys, or a decoded path that does not exist.
        /// </summary>
        public static string DeduceiTunesLibraryLocation()
        {
            string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "iTunes", "itunesprefs.xml");
            try
            {
                if (File.Exists(filename))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filename);
                    XmlNodeList children = doc.SelectNodes("/plist/dict")[0].ChildNodes;
                    for (int i = 0; i < children.Count; i++)
                    {
                        if (children[i].Name == "key" && children[i].InnerText == "User Preferences")
                        {
                            XmlNodeList userPreferences = children[i + 1].ChildNodes;
                            for (int j = 0; j < userPreferences.Count; j++)
                            {
                                if (userPreferences[j].Name == "key" && userPreferences[j].InnerText == "iTunes Library XML Location:1")
                                {
                                    var base64 = userPreferences[j + 1].InnerText.Replace("\n", "").Replace("\r", "").Replace("\t", "");
                                    byte[] data = Convert.FromBase64String(base64);
                                    string libraryPath = System.Text.Encoding.Unicode.GetString(data);
                                    if (File.Exists(libraryPath))
                                    {
                                        return libraryPath;
                                    }
                                    else
                                    {
                                        return "";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Cannot deduce itunes location - " + e.ToString());
                return "";
            }
            return "";
        }

    }
}
