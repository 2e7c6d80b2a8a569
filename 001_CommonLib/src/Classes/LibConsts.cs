/*
 * File-layout constants of the .pdo format and the "not computed" marker. The library files reach
 * them unqualified (CommonLib.Classes), as Consts.LibConsts and through the alias
 * CommonLib.Classes.Constants.LibConsts; the two other names inherit every constant from this one.
 */
namespace CommonLib.Classes
{
    public class LibConsts
    {
        /// <summary>
        /// Fixed size of the comment field of a device header.
        /// </summary>
        public const int CommentLength = 256;

        /// <summary>
        /// One device header: 800 bytes up to the comment length, the comment, then the 1-byte
        /// kennung, two float limits and the layout (13 bytes).
        /// </summary>
        public const int MainHeaderLength = 817 + CommentLength;

        /// <summary>
        /// File position of the first device's comment length: the 4-byte device count plus 800.
        /// </summary>
        public const int CommentBaseOffcet = 804;

        /// <summary>
        /// The additional data block after the force blocks.
        /// </summary>
        public const int AdditionalHeaderLength = 8162;

        /// <summary>
        /// "ONLY_ACCELERATOR", the frame time and the sample count.
        /// </summary>
        public const int MotionHeaderLength = 24;

        /// <summary>
        /// Marks a value that could not be computed.
        /// </summary>
        public const int MyInfinity = 999999;
    }
}

namespace CommonLib.Consts
{
    public class LibConsts : Classes.LibConsts
    {
    }
}

namespace CommonLib.Classes.Constants
{
    public class LibConsts : Classes.LibConsts
    {
    }
}

namespace CommonLib.Enums
{
}

namespace CommonLib.Events
{
}
