/*
 * Byte-backed codes for refused connections; values follow declaration order starting at zero.
 */
namespace Ixrodor.Providers.P2P
{
    public enum ErrorCode : byte
    {
        FULL_CONNECTED,
        REJECT_MAJOR,
        REJECT_MINOR,
        UNSUPPED_PROTOCOL_VERSION,
    }
}
