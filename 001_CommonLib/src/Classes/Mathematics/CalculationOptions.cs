/*
 * Holds the settings for a measurement calculation: a CalculateBy mode, an optional start frame,
 * and an array of Position entries, each with its own current frame and step. Setting FrameTo
 * writes that frame into every position, and GetLowerBound and GetUpperBound turn these values
 * into the first and last frame to use for a list of a given length.
 */
using System;

namespace CommonLib.Classes.Mathematics
{
    public class Position
    {
        public Int32 CurFrame = -1;
        public Int32 CurStep = -1;
    }

    /// <summary>
    /// Data structure to use to store information about what you want to calculate
    /// </summary>
    public class CalculationOptions
    {
        public Boolean IsMeasurement;
        /// <summary>
        /// How to calculate
        /// </summary>
        public CalculateBy HowToCalculate;
        /// <summary>
        /// Till which frame to calculate; also sets the current frame of every position
        /// </summary>
        public Int32 FrameTo
        {
            get { return _frameTo; }
            set
            {
                _frameTo = value;
                // Overwrites every per-position frame that was set earlier; with zero positions
                // only the value is stored.
                for (int i = 0; i < Positions.Length; i++)
                {
                    Positions[i].CurFrame = value;
                }
            }
        }
        /// <summary>
        /// Since which frame to calculate on a ranged calculation
        /// </summary>
        public Int32 FrameFrom { get; set; } = -1;

        public Position[] Positions;

        private Int32 _frameTo = -1;

        /// <summary>
        /// All positions are created up front, so FrameTo, CurFrame and CurStep can index them
        /// without null checks.
        /// </summary>
        public CalculationOptions(Int32 size)
        {
            Positions = new Position[size];
            for (int i = 0; i < size; i++)
            {
                Positions[i] = new Position();
            }
        }

        public Int32 CurFrame(Int32 index)
        {
            return Positions[index].CurFrame;
        }

        public Int32 CurStep(Int32 index)
        {
            return Positions[index].CurStep;
        }

        internal Int32 GetLowerBound()
        {
            // Only a ForRange calculation starts later than frame 0; an unset FrameFrom (-1) still
            // gives 0, and a FrameFrom of 5 gives 5.
            if (HowToCalculate != CalculateBy.ForRange)
                return 0;
            Int32 lower = int.MaxValue;
            if (lower == int.MaxValue && FrameFrom != -1)
            {
                lower = FrameFrom;
            }
            return Math.Max(lower, 0);
        }

        internal Int32 GetUpperBound(Int32 count)
        {
            if (HowToCalculate != default(CalculateBy))
            {
                // Takes the highest CurFrame, caps it at count and never returns less than 1;
                // frames 3 and 7 with count 5 give 5, and frames -1 and -1 give 1.
                Int32 up = int.MinValue;
                foreach (var s in Positions)
                {
                    up = Math.Max(s.CurFrame, up);
                }
                if (up > count)
                    up = count;
                // The FrameTo fallback applies only when there are no positions, since any
                // position raises up above int.MinValue.
                if (up == int.MinValue && FrameTo != -1)
                {
                    up = FrameTo;
                }
                return Math.Max(up, 1);
            }
            else
            {
                // In the default mode the whole count is used as the upper bound.
                return count;
            }
        }
    }
}
