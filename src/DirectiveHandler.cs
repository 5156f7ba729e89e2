/*
 * Callback for commands Respond does not recognize; returning true marks the command as handled.
 */
namespace Ixrodor.Providers.P2P
{
    public delegate bool DirectiveHandler(ISession session, string command, string[] args);
}
