/*
 * Seven phases with implicit values 0 to 6, by declaration order.
 */
namespace Miralor.Launcher
{
    internal enum Phase
    {
        Start,
        Absent,
        Stale,
        Work,
        Ready,
        Plays,
        Self
    }
}
