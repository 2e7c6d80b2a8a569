namespace CommonLib.Interfaces
{
    /// <summary>
    /// One detected step as an index range within a device list.
    /// </summary>
    public interface IStepDefinition
    {
        /// <summary>
        /// first index of step
        /// </summary>
        long StepStart { get; set; }

        /// <summary>
        /// last index of step
        /// </summary>
        long StepEnd { get; set; }

        int StepNumber { get; set; }

        /// <summary>
        /// Recalculated by Calculate; do not set by hand without recalculating the other values.
        /// </summary>
        double LoadingRate { get; set; }

        int ContactTime { get; set; }

        float PeakForce { get; set; }

        /// <summary>
        /// Derived from StepStart and StepEnd, both inclusive indexes.
        /// </summary>
        long StepLength { get; }

        double AvgPeakForce { get; set; }

        /// <summary>
        /// Is index belongs to this step?
        /// </summary>
        bool Belongs(long index);

        /// <summary>
        /// Recalculate properties
        /// </summary>
        /// <param name="data">source</param>
        /// <param name="timePerFrame">multimeasurefactor</param>
        void Calculate(IDataList data, byte timePerFrame);
    }
}
