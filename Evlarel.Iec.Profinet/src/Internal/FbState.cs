/*
 * Lists the states a function block instance can be in while it runs.
 */
namespace Evlarel.Iec.Profinet.Internal
{
    public enum FbState
    {
        Init,
        Idle,
        Waiting,
        Done,
        Error
    }
}
