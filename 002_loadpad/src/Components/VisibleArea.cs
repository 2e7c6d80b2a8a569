/*
 * Enumerates foot areas that can be shown, with None as zero.
 */
namespace loadpad.Components
{
    public enum VisibleArea
    {
        None,
        Heel,
        Midfoot,
        Forefoot,
        Lateral,
        Medial
    }
}
