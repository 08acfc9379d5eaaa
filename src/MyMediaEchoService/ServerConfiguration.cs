namespace MyMediaEchoService
{
    /// <summary>
    /// Settings the cloud keeps for this media client (GET api/mediaclients/{guid}/configuration).
    /// </summary>
    public class ServerConfiguration
    {
        /// <summary>
        /// Bit 1: the library's metadata may be uploaded.
        /// </summary>
        public int AllowMetadataPush { get; set; }
    }
}
