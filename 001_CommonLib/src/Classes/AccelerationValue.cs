namespace CommonLib.Classes
{
    /// <summary>
    /// One accelerometer sample: the time in seconds and the three axes.
    /// </summary>
    public struct AccelerationValue
    {
        public float time;
        public float mAX;
        public float mAY;
        public float mAZ;

        public AccelerationValue(float ax, float ay, float az, float time)
        {
            mAX = ax;
            mAY = ay;
            mAZ = az;
            this.time = time;
        }
    }
}
