/*
 * Stages of a handshake, passed with handshake failure reports; values follow declaration order.
 */
namespace Ixrodor.Providers.P2P
{
    public enum HandshakePhase
    {
        ExchangeProtocolVersion,
        EstablishSession,

        ExchangeProgramVersion,
        ExchangePeerId,
        Engage,
    }
}
