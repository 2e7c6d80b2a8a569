/*
 * Forces read and written by integer index, together with their total.
 */
namespace CommonLib.Interfaces
{
    public interface IForcesStruct
    {
        float this[int i] { get; set; }

        float TotalForce { get; }
    }
}
