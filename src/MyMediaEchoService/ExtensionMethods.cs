/*
 * Extension helpers for paths, enum flags, timestamp text, image and byte conversion, and task
 * error logging. ToBinary relies on MimeType to choose between PNG, GIF and JPEG encoding, and
 * ToImage reverses it by decoding bytes of any GDI+ format.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace MyMediaEchoService
{
    public static class ExtensionMethods
    {
        public static bool IsUNC(this DirectoryInfo di)
        {
            // A path counts as UNC when its full name starts with two backslashes.
            return di.FullName.StartsWith(@"\\");
        }

        public static bool BitCheck(this System.Enum value, System.Enum t)
        {
            // True only when every bit of t is also set in value; for example, value 6 with t 4
            // gives true, and t 0 always gives true.
            return (Convert.ToInt32(t) & Convert.ToInt32(value)) == Convert.ToInt32(t);
        }        

        public static string DriveLetter(this DirectoryInfo di)
        {
            // Returns the upper-cased first character when the second is a colon, so "c:\data"
            // gives "C"; otherwise it returns an empty string.
            if (di.FullName.Substring(1, 1) == @":")
                return di.FullName.Substring(0, 1).ToUpper();
            else
                return "";
        }

        public static string ToStandardString(this System.DateTime dt)
        {
            // Builds a culture-independent day/month/year hours:minutes:seconds.milliseconds
            // string on a 24-hour clock, zero-padded to fixed widths.
            return dt.Day.ToString().PadLeft(2, '0') + "/" + dt.Month.ToString().PadLeft(2, '0') + "/" + dt.Year.ToString().PadLeft(4, '0') + " " + dt.Hour.ToString().PadLeft(2, '0') + ":" + dt.Minute.ToString().PadLeft(2, '0') + ":" + dt.Second.ToString().PadLeft(2, '0') + "." + dt.Millisecond.ToString().PadLeft(3, '0');
        }

        public static Image ToImage(this byte[] bytes)
        {
            Image image = null;
            if (bytes != null)
            {
                // The stream is left open, as GDI+ images read from their source stream for the
                // image's lifetime; null input returns null.
                MemoryStream stream = new MemoryStream(bytes, 0, bytes.Length);
                stream.Write(bytes, 0, bytes.Length);
                image = Image.FromStream(stream, true);
            }
            return image;
        }

        public static byte[] ToBinary(this Image image)
        {
            byte[] bytes = null;
            if (image != null)
            {
                using (var ms = new MemoryStream())
                {
                    try
                    {
                        ImageFormat imgFormat;
                        // Only PNG and GIF keep their format; everything else, including BMP and
                        // TIFF, is re-encoded as JPEG.
                        switch (image.MimeType())
                        {
                            case "image/png":
                                imgFormat = ImageFormat.Png;
                                break;
                            case "image/gif":
                                imgFormat = ImageFormat.Gif;
                                break;
                            default:
                                imgFormat = ImageFormat.Jpeg;
                                break;
                        }
                        image.Save(ms, imgFormat);
                        // Save leaves the position at the end, so the stream is rewound before
                        // reading it back.
                        bytes = new byte[ms.Length];
                        ms.Position = 0;
                        ms.Read(bytes, 0, (int)ms.Length);
                    }
                    catch (Exception Ex)
                    { }// ignore - best efforts..
                }
            }
            return bytes;
        }

        /// <summary>
        /// Ignore a Task without generating "unawaited function" warnings
        /// </summary>
        /// <param name="task"></param>
        public static void Forget(this Task task)
        {
            // The continuation runs only when the task faults and logs its aggregate exception;
            // success and cancellation produce nothing.
            task.ContinueWith(t =>
            {
                Logger.Log(t.Exception.ToString());
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static string MimeType(this Image image)
        {
            string retval = string.Empty;
            // Compares the RawFormat GUID with each known ImageFormat; unmatched formats fall back
            // to "image/jpeg", and in-memory bitmaps report "image/membmp", which ToBinary saves
            // as JPEG.
            if (image.RawFormat.Guid == ImageFormat.Bmp.Guid)
            {
                retval = "image/bmp";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Emf.Guid))
            {
                retval = "image/emf";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Exif.Guid))
            {
                retval = "image/exif";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Gif.Guid))
            {
                retval = "image/gif";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Icon.Guid))
            {
                retval = "image/icon";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Jpeg.Guid))
            {
                retval = "image/jpeg";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.MemoryBmp.Guid))
            {
                retval = "image/membmp";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Png.Guid))
            {
                retval = "image/png";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Tiff.Guid))
            {
                retval = "image/tiff";
            }
            else if (image.RawFormat.Guid.Equals(ImageFormat.Wmf.Guid))
            {
                retval = "image/wmf";
            }
            else
            {
                retval = "image/jpeg";
            }
            return retval;
        }
    }
}
