/*
 * Contract for one sample. It holds its time as a float, as a TimeSpan and as text, plus step,
 * recovered and service flags, a side, FTI and a parcel number. Per-index forces can be read one
 * at a time, as an IForcesStruct, or as a total. CopyForces takes its values from another
 * IForcesStruct, and IsOverThreshold compares against a limit the caller passes in.
 */
using CommonLib.Classes;
using System;

namespace CommonLib.Interfaces
{
    public interface IMeasurementData
    {
        float CurrentTime { get; set; }

        TimeSpan CurrentTimeTS { get; }

        string CurrentTimeTSstring { get; }

        bool InStep { get; set; }

        bool IsRecovered { get; set; }

        bool IsService { get; set; }

        LeftRightEnum LeftRight { get; set; }

        float FTI { get; set; }

        byte CurrentParcelNumber { get; set; }

        bool IsOverThreshold(float threshold);

        /// <summary>
        /// convenient method to return sum1..sum8
        /// </summary>
        IForcesStruct GetForces();

        float GetForce(int index);

        void SetForce(int index, float value);

        float TotalForce();

        /// <summary>
        /// copies forces constantly instead of instantiating new objects
        /// </summary>
        void CopyForces(IForcesStruct forcesFrom);
    }
}
