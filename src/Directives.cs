/*
 * Names of directives; it declares a single member, BoostFrequentcy.
 */
namespace Ixrodor.Providers.P2P
{
    public enum Directives
    {
        BoostFrequentcy,
    }
}
