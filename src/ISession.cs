/*
 * Read-only contract for a connected session: passive flag, both versions, peer identifier and
 * remote endpoint.
 */
using System;
using System.Net;

namespace Ixrodor.Providers.P2P
{
    public interface ISession
    {
        bool Passive { get; }
        Version ProtocolVersion { get; }
        Version ProgramVersion { get; }
        Guid PeerId { get; }
        IPEndPoint RemoteEndPoint { get; }
    }
}
