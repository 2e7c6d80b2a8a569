/*
 * Integer range with inclusive bounds; Contains tests both ends. The constructor does not check
 * that min ≤ max, so an inverted range contains nothing.
 */
namespace CommonLib.Classes
{
    /// <summary>
    /// recording works with the integer range
    /// </summary>
    public class OurRange
    {


        #region Public and private methods
        public bool Contains(int val)
        {
            return Lower <= val && val <= Upper;
        }
        #endregion
        #region Public and private properties

        public int Lower { get; set; }

        public int Upper { get; set; }

        #endregion
        #region Constructor and destructor

        public OurRange(int min, int max)
        {
            Lower = min;
            Upper = max;
        }
        #endregion

    }
}
