/*
 * Delegate that hands over a TCP connection together with the protocol version, program version
 * and peer id agreed for it.
 */
namespace Ixrodor.Providers.P2P
{
    using System;
    using System.Net.Sockets;

    public delegate void ConnectionHandler(TcpClient connection, Version protocol, Version program, Guid peerId);
}
