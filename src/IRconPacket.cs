/*
 * Any reply packet, giving event subscribers only its text body.
 */
namespace RCONPlugin {
    public interface IRconPacket {
        string Body { get; }
    }
}
