/*
 * Extension methods compare float and double values within a fixed tolerance of 0.0004 rather than
 * exactly. Zero and infinity checks are built on them; the infinity checks compare against
 * LibConsts.MyInfinity. Equality uses a strict "less than" and inequality a strict "greater than",
 * so a difference of exactly 0.0004 is neither equal nor not equal.
 */
using System;
using CommonLib.Consts;

namespace CommonLib.Classes.Mathematics
{
    public static class MathHelper
    {
        #region Public and private methods
        public static bool IsEqual(this double a, double b)
        {
            return Math.Abs(a - b) < Epsilon;
        }


        public static bool IsEqual(this float a, float b)
        {
            return Math.Abs(a - b) < Epsilon;
        }

        public static bool IsNotEqual(this double a, double b, double epsilon = Epsilon)
        {
            return Math.Abs(a - b) > epsilon;
        }

        public static bool IsNotEqual(this float a, float b, double epsilon = Epsilon)
        {
            return Math.Abs(a - b) > epsilon;
        }

        public static bool IsZero(this double a)
        {
            return IsEqual(a, 0.0);
        }

        public static bool IsZero(this float a)
        {
            return IsEqual(a, 0.0f);
        }

        public static bool IsNotZero(this double a)
        {
            return IsNotEqual(a, 0.0);
        }

        public static bool IsNotZero(this float a)
        {
            return IsNotEqual(a, 0.0f);
        }

        public static int Compare(double a, double b)
        {
            var res = a - b;
            // Differences within the tolerance count as equal: 1.0 and 1.0003 return 0, and 1.0
            // and 1.001 return -1.
            if (IsZero(res))
            {
                return 0;
            }

            return res > 0 ? 1 : -1;
        }

        public static bool IsNotInfinity(this double a)
        {
            return IsNotEqual(a, Consts.LibConsts.MyInfinity);
        }

        public static bool IsNotInfinity(this float a)
        {
            return IsNotEqual(a, (float)Consts.LibConsts.MyInfinity);
        }

        #endregion
        #region Private consts

        private const double Epsilon = 0.0004;

        #endregion
    }
}
