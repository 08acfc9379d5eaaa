using System;
using System.IO;

namespace MyMediaEchoService
{
    public static class Utils
    {
        /// <summary>
        /// Creates the directory (and its parents) unless it exists; a failure is logged.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                Logger.Log("Cannot create directory " + path + " - " + ex.ToString());
            }
        }
    }
}
