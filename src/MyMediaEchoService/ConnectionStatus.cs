namespace MyMediaEchoService
{
    /// <summary>
    /// The relay connection's state as SummaryInfo.ConnectionStatus reports it.
    /// </summary>
    public static class ConnectionStatus
    {
        public const int Disconnected = 0;
        public const int Connecting = 1;
        public const int Connected = 2;
    }
}
