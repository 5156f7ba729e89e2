/*
 * Declares packet direction and two callbacks: filters get session, transaction id, command and
 * lines; handlers get only the session.
 */
using Ixrodor.Providers.P2P;

namespace Ixrodor.Providers.P2P
{
    public enum PacketDirection
    {
        Outgoing,
        Incoming
    }
    
    public delegate void PacketFilter(ISession session, int transactionId, string command, string[] lines);
    public delegate void SessionHandler(ISession session);
}
