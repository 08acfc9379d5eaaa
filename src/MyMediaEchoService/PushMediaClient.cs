/*
 * Uploads one indexed media file to the cloud in two phases. First a JSON POST describes the
 * file's length, block size, block count, extension and checksum; then each fixed-size block goes
 * in its own PUT to the same URI with the block index appended. The item is looked up in the
 * shared index under its searcher lock, and web streams and files missing from disk are skipped.
 * Every failure ends in a log line rather than an exception.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
    /// <summary>
    /// Sends a media item's file to the cloud when the relay asks for it (PushMediaItemRequest):
    /// first the PushMediaData that describes the file, then each block of BlockSize bytes. The
    /// caller doesn't await it, so errors are logged and never thrown.
    /// </summary>
    public class PushMediaClient
    {
        const int BlockSize = 1024 * 1024;

        /// <summary>
        /// A property, so every use asks HttpClientFactory again instead of holding one client in a
        /// field.
        /// </summary>
        private static HttpClient client
        {
            get
            {
                return HttpClientFactory.GetMyMediaClient();
            }
        }

        public async Task PushMediaAsync(Guid mediaItemId)
        {
            try
            {
                // Off the relay's receive thread before reading the file.
                await Task.Yield();

                MediaItem mi;
                lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                {
                    mi = Program.ServiceAgent.LuceneManager.GetMediaItem(mediaItemId);
                }

                if (mi == null || Program.ServiceAgent.IsWebStream(mi.FileName) || !File.Exists(mi.FileName))
                {
                    Logger.Log("Push media - no local file for media item " + mediaItemId);
                    return;
                }

                await AmazonLoginManager.Login();

                var fi = new FileInfo(mi.FileName);
                var data = new PushMediaData();
                data.Length = fi.Length;
                data.BlockSize = BlockSize;
                // Ceiling division. A 2,500,000-byte file with 1,048,576-byte blocks gives
                // (2500000 + 1048575) / 1048576 = 3 blocks. An empty file gives 0, so only the
                // descriptor is posted.
                data.Blocks = (int)((fi.Length + BlockSize - 1) / BlockSize);
                data.Extension = fi.Extension;
                // The content's checksum, which the receiver can check on the reassembled file.
                data.CheckSum = Program.ServiceAgent.CalculateChecksum(fi.FullName);

                var uri = "api/mediaclients/" + MediaClientController.GetGuid() + "/pushmedia/" + mediaItemId;
                Logger.Log("Pushing " + fi.FullName + " (" + data.Length + " bytes in " + data.Blocks + " blocks)");

                using (HttpResponseMessage response = await client.PostAsJsonAsync(uri, data))
                {
                    response.EnsureSuccessStatusCode();
                }

                var buffer = new byte[BlockSize];
                using (var fs = File.OpenRead(fi.FullName))
                {
                    for (int block = 0; block < data.Blocks; block++)
                    {
                        int read = 0, n;
                        // One ReadAsync may return fewer bytes than asked for, so reads repeat
                        // until the block is full or the stream ends. Only the last block can come
                        // out short.
                        while (read < BlockSize && (n = await fs.ReadAsync(buffer, read, BlockSize - read)) > 0)
                        {
                            read += n;
                        }

                        // Only the first read bytes are sent, so the bytes left in the buffer from
                        // the previous block never go out with the shorter last block.
                        using (var content = new ByteArrayContent(buffer, 0, read))
                        {
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            using (HttpResponseMessage response = await client.PutAsync(uri + "/" + block, content))
                            {
                                response.EnsureSuccessStatusCode();
                            }
                        }
                    }
                }

                Logger.Log("Pushed media item " + mediaItemId);
            }
            catch (Exception ex)
            {
                Logger.Log("Error pushing media item " + mediaItemId + " - " + ex.ToString());
            }
        }
    }
}
