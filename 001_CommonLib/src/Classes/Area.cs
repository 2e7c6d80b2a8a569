/*
 * Holds one area value in square centimetres and square metres at once, keeping the two in step:
 * setting either property converts the value through ConvertArea and stores it in the other field.
 * Equality and hashing use only the square-metre value.
 */
using System;

namespace CommonLib.Classes
{
    public class Area : IEquatable<Area>
    {
        public float Value
        {
            get => _value;

            set
            {
                _value = value;
                _valueM = ConvertArea(value, AreaUnits.cm2, AreaUnits.m2);
            }
        }

        public float ValueM
        {
            get => _valueM;

            set
            {
                _valueM = value;
                _value = ConvertArea(value, AreaUnits.m2, AreaUnits.cm2);
            }
        }

        /// <summary>
        /// Converts by passing through square metres: it multiplies by the source unit's
        /// coefficient and divides by the target unit's coefficient. For example, 2500 cm2 gives
        /// 2500 × 0.0001 / 1 = 0.25 m2.
        /// </summary>
        public static float ConvertArea(float value, AreaUnits unitsFrom, AreaUnits unitsTo)
        {
            var unitsCoefficient = GetCoefficient(unitsFrom);
            var newValue = value * unitsCoefficient;

            unitsCoefficient = GetCoefficient(unitsTo);

            return newValue / unitsCoefficient;
        }

        /// <summary>
        /// Each coefficient is the number of square metres in one unit; m2 and any unit not listed
        /// fall through to 1.
        /// </summary>
        public static float GetCoefficient(AreaUnits units) => units switch
        {
            AreaUnits.in2 => 0.00064516f,
            AreaUnits.cm2 => 0.0001f,
            AreaUnits.mm2 => 0.000001f,
            _ => 1f
        };

        private float _value;
        private float _valueM;

        public override bool Equals(object? obj)
        {
            return Equals(obj as Area);
        }

        public bool Equals(Area? other)
        {
            return other != null &&
                   ValueM == other.ValueM;
        }

        public override int GetHashCode()
        {
            return 1436586285 + ValueM.GetHashCode();
        }
    }
}
