/*
 * Event argument types that carry device transfer data, transfer completion reasons, time-cursor
 * positions, progress percentages and device-list change flags. The two transfer types derive from
 * BaseTransferEventArgs, so handlers can read the sending device from one base property.
 */
namespace loadpad.Helpers
{
    using System;
    using CommonLib.Interfaces;
    using loadpad.Interfaces;

    public class BaseTransferEventArgs : EventArgs
    {
        public IBleDevice Device { get; }

        public BaseTransferEventArgs(IBleDevice device)
        {
            Device = device;
        }
    }



    #region Классы обработки событий
    /// <summary>
    /// Класс события передачи пачки данных
    /// </summary>
    public class DataTransferEventArgs : BaseTransferEventArgs
    {
        public IMeasurementData Data { get; }
        /// <summary>
        /// The number of parcels in the packet, as reported by the raiser of the event.
        /// </summary>
        public short ParcelsInPacket { get; }

        public DataTransferEventArgs(IBleDevice device, IMeasurementData data, short parcelsInPacket) : base(device)
        {
            Data = data;
            ParcelsInPacket = parcelsInPacket;
        }
    }
    /// <summary>
    /// Класс события окончания передачи данных
    /// </summary>
    public class TransferFinishedEventArgs : BaseTransferEventArgs
    {
        /// <summary>
        /// Why the transfer ended, passed in by the raiser of the event.
        /// </summary>
        public StopReason StopReason { get; }

        public TransferFinishedEventArgs(IBleDevice device, StopReason reason) : base(device)
        {
            StopReason = reason;
        }

    }
    /// <summary>
    /// Класс события редактирования курсора времени
    /// </summary>
    public class TimeChangingEventArgs : EventArgs
    {
        public TimeSpan TimeValue;

        /// <summary>
        /// TimeSpan is a struct, so the field holds a copy. A handler that changes TimeValue does
        /// not change the caller's variable passed by ref.
        /// </summary>
        public TimeChangingEventArgs(ref TimeSpan value)
        {
            TimeValue = value;
        }

        /// <summary>
        /// Returns total seconds, fraction included. For example, 1 min 30.5 s gives 90.5.
        /// </summary>
        public double ToDouble()
        {
            return TimeValue.TotalSeconds;
        }
    }
    /// <summary>
    /// Класс события отпускания курсора времени
    /// </summary>
    public class TimeChangedEventArgs : EventArgs
    {
        public TimeSpan TimeValue;

        public TimeChangedEventArgs(TimeSpan value)
        {
            TimeValue = value;
        }

        public double ToDouble()
        {
            return TimeValue.TotalSeconds;
        }
    }

    public class ProgressChangedEventArgs : EventArgs
    {
        public int Progress;

        /// <summary>
        /// Only values above 100 are clamped, so 150 becomes 100. Negative values are kept as they
        /// are.
        /// </summary>
        public ProgressChangedEventArgs(int progress)
        {
            Progress = progress;
            if (Progress > 100)
                Progress = 100;
        }
    }
    /// <summary>
    /// Класс обработки событий
    /// </summary>
    public class DevicesWindowEventArgs : EventArgs
    {
        /// <summary>
        /// Tells handlers whether the device list itself changed.
        /// </summary>
        public bool ListChanged { get; }

        public DevicesWindowEventArgs(bool listChanged)
        {
            ListChanged = listChanged;
        }
    }

    #endregion // Классы обработки событий
}
