/*
 * Chooses the averaging mode for left and right sides; None is zero.
 */
namespace loadpad.Helpers
{
    public enum AverageLeftRightMode
    {
        None,
        Walking,
        Running
    }
}
