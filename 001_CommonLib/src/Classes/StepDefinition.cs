using System;
using CommonLib.Interfaces;

namespace CommonLib.Classes
{
    /// <summary>
    /// One ground contact: the frames from StepStart to StepEnd (both inclusive) whose total force
    /// reaches the threshold.
    /// </summary>
    public class StepDefinition : IStepDefinition
    {
        public long StepStart { get; set; }

        public long StepEnd { get; set; }

        public int StepNumber { get; set; }

        /// <summary>
        /// Peak force over the time from the first contact frame to the peak, in force per second.
        /// </summary>
        public double LoadingRate { get; set; }

        /// <summary>
        /// Contact time in milliseconds.
        /// </summary>
        public int ContactTime { get; set; }

        public float PeakForce { get; set; }

        public long StepLength => StepEnd - StepStart + 1;

        /// <summary>
        /// Average peak force of this step and the steps before it that are averaged.
        /// </summary>
        public double AvgPeakForce { get; set; }

        public bool Belongs(long index) => index >= StepStart && index <= StepEnd;

        public void Calculate(IDataList data, byte timePerFrame)
        {
            var peakIndex = StepStart;
            PeakForce = float.MinValue;
            for (var i = StepStart; i <= StepEnd; i++)
            {
                var force = data[i].TotalForce();
                if (force > PeakForce)
                {
                    PeakForce = force;
                    peakIndex = i;
                }
            }

            ContactTime = (int)(StepLength * timePerFrame);
            LoadingRate = timePerFrame == 0 ? 0 : PeakForce / ((peakIndex - StepStart + 1) * timePerFrame / 1000.0);
        }
    }
}
