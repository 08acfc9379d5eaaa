/*
 * Maps image checksums to cached JPEG paths under the user-specific image cache directory. Files
 * are spread into subfolders named after the first two characters of the hash. Helpers create
 * those subfolders, move files from the older flat layout into them, and wipe the whole cache.
 */
using System;
using System.IO;

namespace MyMediaEchoService
{
  public static class ImageCache
  {
    /// <summary>
    /// Builds root/cache/xx/hash.WxW.jpg; for example, width 300 gives a file name ending in
    /// ".300x300.jpg" inside the folder named by the hash's first two characters.
    /// </summary>
    public static string GetImageFilename(string checksum, int width)
    {
      string hash = Program.ServiceAgent.CalculateChecksumAsHash(checksum);
      return Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory, SubFolder(hash), hash + "." + width + "x" + width + ".jpg");
    }

    public static string SubFolder(string checksum)
    {
      // Throws if the string is shorter than two characters.
      return checksum.Substring(0, 2);
    }

    public static string CheckCreateImageFolder(string hash)
    {
      string subFolder = SubFolder(hash);
      string subFolderName = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory, subFolder);

      var di = new DirectoryInfo(subFolderName);
      if (!di.Exists)
      {
        di.Create();
      }

      return subFolderName;
    }

    public static void MigrateFolderStructure()
    {
      Logger.Log("Migrating image cache folder structure");

      try
      {
        int i = 0;
        var rootdir = new DirectoryInfo(Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory));
        // Only .jpg files directly in the cache root are moved; each goes into the subfolder named
        // by the first two characters of its file name. The catch sits outside the loop, so the
        // first failure ends the whole migration.
        foreach (var file in rootdir.EnumerateFiles("*.jpg"))
        {
          i++;
          var subfolder = SubFolder(file.Name);
          var subfoldername = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory,subfolder);

          var di = new DirectoryInfo(subfoldername);
          if (!di.Exists)
          {
            di.Create();
          }

          file.MoveTo(System.IO.Path.Combine(subfoldername, file.Name));
          if (i % 1000 == 0) Logger.Log("Progress - " + i);
        }
      }
      catch (Exception ex)
      {
        Logger.Log("Error - " + ex.ToString());
      }

      Logger.Log("Done.");
    }

    public static void ClearImageCache()
    {
      try
      {
        var imageDir = new DirectoryInfo(Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory));
        // Deletes the cache recursively and then recreates an empty root; subfolders are recreated
        // later on demand by CheckCreateImageFolder.
        imageDir.Delete(true);
        imageDir.Create();
      }
      catch (Exception ex)
      {
        Logger.Log("Error - " + ex.ToString());
      }
    }



  }
}
