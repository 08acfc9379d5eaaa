/*
 * Pairs a device ID and name with playback info that is created non-null.
 */
namespace MyMediaEchoWeb.Models
{
    public class AlexaDevice
    {
        public string DeviceId;
        public string Name;
        public NowPlayingInfo NowPlayingInfo = new NowPlayingInfo();
    }
}
