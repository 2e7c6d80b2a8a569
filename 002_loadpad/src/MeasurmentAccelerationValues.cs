/*
 * Plain mutable holder for one acceleration sample: a timestamp and X, Y, Z values.
 */
namespace loadpad
{
    public class MeasurmentAccelerationValues
    {
        public float mTimeStamp;
        public float mX;
        public float mY;
        public float mZ;

        public MeasurmentAccelerationValues()
        {
        }
    }
}
