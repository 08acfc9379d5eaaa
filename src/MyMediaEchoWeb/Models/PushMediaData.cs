/*
 * Describes media sent in blocks: block count, block size, total length, file extension and
 * checksum.
 */
namespace MyMediaEchoWeb.Models
{
    public class PushMediaData
    {
        public int Blocks { get; set; }
        public int BlockSize { get; set; }
        public long Length { get; set; }
        public string Extension { get; set; }
        public string CheckSum { get; set; }
    }
}
