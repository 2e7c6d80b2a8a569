/*
 * Describes the phone's battery by charge percent, status and power source; a zeroed status reads
 * Unknown.
 */
namespace loadpad
{
    public enum BatteryStatus
    {
        Unknown = 0,
        Charging,
        Discharging,
        Full,
        NotCharging
    }

    /// <summary>
    /// The phone's battery.
    /// </summary>
    public interface IBattery
    {
        int RemainingChargePercent { get; }

        BatteryStatus Status { get; }

        PowerSource PowerSource { get; }
    }
}
