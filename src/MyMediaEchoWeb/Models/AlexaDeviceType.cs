/*
 * Lists the device kinds a device can be tagged with; Generic is the zero default.
 */
namespace MyMediaEchoWeb.Models
{
    public enum AlexaDeviceType
    {
        Generic,
        Sonos,
        MultiRoomMedia
    }
}
