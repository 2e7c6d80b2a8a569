/*
 * Plot navigation events with explicit codes; None sits apart at -99.
 */
namespace loadpad.Helpers
{
    public enum IOSPlotEvent
    {
        None = -99,
        MoveBack = -1,
        ZoomOut = 0,
        MoveForward = 1,
        ZoomIn = 2,
        ZoomZero = 3
    }
}
