/*
 * Plain holder for one force sample: timestamp, per-sensor values and sensor count.
 */
namespace loadpad
{
    public class MeasurmentForceValues
    {
        public float mTimeStamp;
        public float[] mSensValues;
        public int numberOfsensor;

        public MeasurmentForceValues()
        {

        }
    }
}
